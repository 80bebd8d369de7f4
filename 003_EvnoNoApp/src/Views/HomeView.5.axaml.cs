/*
 * Builds one card for the home view in code: a bordered Border holding a five-column Grid with an
 * avatar, a title and subtitle block, a session-length readout and two command buttons. Build_4
 * creates each element, adds it to its parent, and pushes it on the context's parent stack while
 * its properties and bindings are set. It pops the element again before the next sibling starts,
 * so every extension call sees the current chain of parents. Three helpers serve that path:
 * BindResource attaches theme brushes, BindPath binds text and commands to data-context
 * properties, and Localize fetches a translated value for a key.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using EvnoNo.App.CompiledAvaloniaXaml;
using EvnoNo.App.Localization;

namespace EvnoNo.App.Views;

public partial class HomeView : UserControl
{
    private partial class XamlClosure_5
    {
        public static object Build_4(IServiceProvider serviceProvider)
        {
            // The same context is passed to every helper below. Each PushParent in this method is
            // matched by a PopParent before that element's EndInit, which keeps the parent stack
            // balanced.
            XamlIlContext.Context<HomeView> context = CreateContext(serviceProvider);

            var card = new Border();
            // The card is recorded as the context's root before any child is built, so it is
            // already set when the bindings below are created.
            context.IntermediateRoot = card;
            ((ISupportInitialize)card).BeginInit();
            context.PushParent(card);
            card.Classes.Add("card");
            card.Classes.Add("page-in");
            // A bottom-only margin of 12 separates this card from whatever follows it in the
            // surrounding layout.
            card.Margin = new Thickness(0, 0, 0, 12);
            card.Padding = new Thickness(16, 14, 16, 14);
            // Background and border brushes are resolved by resource key instead of fixed colors,
            // so switching resources repaints the card without rebuilding it.
            BindResource(context, card, Border.BackgroundProperty, "SdAccentSoftBrush");
            BindResource(context, card, Border.BorderBrushProperty, "SdAccentBrush");
            card.BorderThickness = new Thickness(1, 1, 1, 1);

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            card.Child = grid;
            context.PushParent(grid);
            // The capacity matches the five columns added next. Columns 0 to 4 hold, in order, the
            // avatar, details, session panel, show button and disconnect button.
            var columns = new ColumnDefinitions { Capacity = 5 };
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            // Only column 1 is Star, so it receives whatever width the Auto columns leave. For
            // example, a 600-wide card minus 32 of padding leaves 568, and four gaps of 14 take
            // 56. If the avatar takes 44 and the session panel and buttons need 60, 90 and 100,
            // the details column gets 568 - 56 - 44 - 250 = 218.
            columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;
            grid.ColumnSpacing = 14;

            var avatar = new Border();
            ((ISupportInitialize)avatar).BeginInit();
            // Each child is added to its parent before it is pushed and configured, so it is
            // already in the tree when its bindings are made.
            grid.Children.Add(avatar);
            context.PushParent(avatar);
            Grid.SetColumn(avatar, 0);
            avatar.Width = 44;
            avatar.Height = 44;
            // A radius of half the 44 width and height turns the avatar into a circle. Changing
            // the size needs a matching radius change.
            avatar.CornerRadius = new CornerRadius(22, 22, 22, 22);
            BindResource(context, avatar, Border.BackgroundProperty, "SdAccentBrush");

            var avatarText = new TextBlock();
            ((ISupportInitialize)avatarText).BeginInit();
            avatar.Child = avatarText;
            context.PushParent(avatarText);
            // The avatar text is read from a data-context property through BindPath. It updates
            // when that property raises a change notification.
            BindPath(context, avatarText, TextBlock.TextProperty, XamlIlHelpers.bxl());
            // This foreground is a fixed brush rather than a resource, so it does not follow
            // resource changes the way the accent background behind it does.
            avatarText.Foreground = new ImmutableSolidColorBrush(uint.MaxValue);
            avatarText.FontWeight = FontWeight.SemiBold;
            avatarText.FontSize = 16;
            avatarText.HorizontalAlignment = HorizontalAlignment.Center;
            avatarText.VerticalAlignment = VerticalAlignment.Center;
            // Pops mirror the pushes: the text is popped first, then the avatar, leaving the grid
            // on top for the next column.
            context.PopParent();
            ((ISupportInitialize)avatarText).EndInit();
            context.PopParent();
            ((ISupportInitialize)avatar).EndInit();

            var details = new StackPanel();
            ((ISupportInitialize)details).BeginInit();
            grid.Children.Add(details);
            context.PushParent(details);
            // Details sit in the Star column, so long title or subtitle text gets only the width
            // the other four columns leave.
            Grid.SetColumn(details, 1);
            details.Spacing = 3;
            details.VerticalAlignment = VerticalAlignment.Center;

            var titleRow = new StackPanel();
            ((ISupportInitialize)titleRow).BeginInit();
            details.Children.Add(titleRow);
            context.PushParent(titleRow);
            titleRow.Orientation = Orientation.Horizontal;
            titleRow.Spacing = 8;

            var titleIcon = new TextBlock();
            ((ISupportInitialize)titleIcon).BeginInit();
            titleRow.Children.Add(titleIcon);
            context.PushParent(titleIcon);
            titleIcon.Classes.Add("glyph");
            titleIcon.FontSize = 13;
            // The text is a literal icon character styled by the glyph class. It has no binding
            // and never changes.
            titleIcon.Text = "\uE7F4";
            titleIcon.VerticalAlignment = VerticalAlignment.Center;
            BindResource(context, titleIcon, TextBlock.ForegroundProperty, "SdAccentBrush");
            context.PopParent();
            ((ISupportInitialize)titleIcon).EndInit();

            var titleText = new TextBlock();
            ((ISupportInitialize)titleText).BeginInit();
            titleRow.Children.Add(titleText);
            context.PushParent(titleText);
            BindPath(context, titleText, TextBlock.TextProperty, XamlIlHelpers.bxn());
            titleText.FontWeight = FontWeight.SemiBold;
            titleText.FontSize = 14;
            titleText.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)titleText).EndInit();

            var codeText = new TextBlock();
            ((ISupportInitialize)codeText).BeginInit();
            titleRow.Children.Add(codeText);
            context.PushParent(codeText);
            codeText.Classes.Add("mono");
            codeText.Classes.Add("faint");
            // This is the third item in the horizontal title row, after the icon and the bound
            // title, and it is styled with the mono and faint classes.
            BindPath(context, codeText, TextBlock.TextProperty, XamlIlHelpers.bxp());
            codeText.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)codeText).EndInit();

            context.PopParent();
            ((ISupportInitialize)titleRow).EndInit();

            var subtitleText = new TextBlock();
            ((ISupportInitialize)subtitleText).BeginInit();
            details.Children.Add(subtitleText);
            context.PushParent(subtitleText);
            subtitleText.Classes.Add("faint");
            BindPath(context, subtitleText, TextBlock.TextProperty, XamlIlHelpers.bxs());
            subtitleText.FontSize = 11.5;
            context.PopParent();
            ((ISupportInitialize)subtitleText).EndInit();

            context.PopParent();
            ((ISupportInitialize)details).EndInit();

            var sessionPanel = new StackPanel();
            ((ISupportInitialize)sessionPanel).BeginInit();
            grid.Children.Add(sessionPanel);
            context.PushParent(sessionPanel);
            Grid.SetColumn(sessionPanel, 2);
            sessionPanel.VerticalAlignment = VerticalAlignment.Center;
            sessionPanel.Spacing = 2;

            var durationText = new TextBlock();
            ((ISupportInitialize)durationText).BeginInit();
            sessionPanel.Children.Add(durationText);
            context.PushParent(durationText);
            durationText.Classes.Add("mono");
            BindPath(context, durationText, TextBlock.TextProperty, XamlIlHelpers.bxv());
            durationText.FontSize = 17;
            durationText.HorizontalAlignment = HorizontalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)durationText).EndInit();

            var durationLabel = new TextBlock();
            ((ISupportInitialize)durationLabel).BeginInit();
            sessionPanel.Children.Add(durationLabel);
            context.PushParent(durationLabel);
            durationLabel.Classes.Add("faint");
            // Localize returns the translated value for the key, and the setter assigns it to the
            // label's Text. The label sits under the bound duration value.
            XamlDynamicSetters.djw(durationLabel, Localize(context, TextBlock.TextProperty, "SessionLength"));
            durationLabel.FontSize = 10.5;
            durationLabel.HorizontalAlignment = HorizontalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)durationLabel).EndInit();

            context.PopParent();
            ((ISupportInitialize)sessionPanel).EndInit();

            var showButton = new Button();
            ((ISupportInitialize)showButton).BeginInit();
            grid.Children.Add(showButton);
            context.PushParent(showButton);
            Grid.SetColumn(showButton, 3);
            showButton.Classes.Add("small");
            showButton.VerticalAlignment = VerticalAlignment.Center;
            // Clicks run the bound data-context command. Avalonia's Button also follows that
            // command's CanExecute for its enabled state.
            BindPath(context, showButton, Button.CommandProperty, XamlIlHelpers.bxx());

            var showContent = new StackPanel();
            ((ISupportInitialize)showContent).BeginInit();
            showButton.Content = showContent;
            context.PushParent(showContent);
            showContent.Orientation = Orientation.Horizontal;
            showContent.Spacing = 7;

            var showIcon = new TextBlock();
            ((ISupportInitialize)showIcon).BeginInit();
            showContent.Children.Add(showIcon);
            // This icon is never pushed on the parent stack. It sets only classes, size and
            // literal text, with no extension call that would read the stack.
            showIcon.Classes.Add("glyph");
            showIcon.FontSize = 13;
            showIcon.Text = "\uE7C4";
            ((ISupportInitialize)showIcon).EndInit();

            var showLabel = new TextBlock();
            ((ISupportInitialize)showLabel).BeginInit();
            showContent.Children.Add(showLabel);
            context.PushParent(showLabel);
            // Unlike the disconnect button, this button's content is a panel, so only the inner
            // label is localized.
            XamlDynamicSetters.djw(showLabel, Localize(context, TextBlock.TextProperty, "ShowSession"));
            context.PopParent();
            ((ISupportInitialize)showLabel).EndInit();

            context.PopParent();
            ((ISupportInitialize)showContent).EndInit();
            context.PopParent();
            ((ISupportInitialize)showButton).EndInit();

            var disconnectButton = new Button();
            ((ISupportInitialize)disconnectButton).BeginInit();
            grid.Children.Add(disconnectButton);
            context.PushParent(disconnectButton);
            Grid.SetColumn(disconnectButton, 4);
            disconnectButton.Classes.Add("danger");
            disconnectButton.Classes.Add("small");
            disconnectButton.VerticalAlignment = VerticalAlignment.Center;
            BindPath(context, disconnectButton, Button.CommandProperty, XamlIlHelpers.bxz());
            // Here the localized value becomes the button's whole content, with no icon beside it.
            XamlDynamicSetters.dju(disconnectButton, Localize(context, ContentControl.ContentProperty, "Disconnect"));
            context.PopParent();
            ((ISupportInitialize)disconnectButton).EndInit();

            context.PopParent();
            ((ISupportInitialize)grid).EndInit();
            context.PopParent();
            ((ISupportInitialize)card).EndInit();
            // Every push has been popped by now, so the context's parent stack is back where it
            // was on entry.
            return card;
        }

        /// <summary>
        /// Wraps the key in a DynamicResourceExtension, asks it for a binding while the target
        /// property is set on the context, and then binds the target to that binding.
        /// </summary>
        private static void BindResource(XamlIlContext.Context<HomeView> context, AvaloniaObject target, AvaloniaProperty property, string resourceKey)
        {
            var extension = new DynamicResourceExtension((object)resourceKey);
            context.ProvideTargetProperty = property;
            BindingBase binding = extension.ProvideValue((IServiceProvider)context);
            // Clearing the property after the call keeps a stale target from reaching the next
            // extension that uses this shared context.
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }

        private static void BindPath(XamlIlContext.Context<HomeView> context, AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source)
        {
            // Builds a one-step path that reads the given property with an INPC accessor. The
            // target then refreshes when the source object raises PropertyChanged for that
            // property.
            var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(source, new Func<WeakReference<object>, IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(PropertyInfoAccessorFactory.CreateInpcPropertyAccessor))
                .Build());
            context.ProvideTargetProperty = property;
            CompiledBinding binding = extension.ProvideValue((IServiceProvider)context);
            // This is cleared before binding, just as in BindResource, so only ProvideValue sees
            // the target property.
            context.ProvideTargetProperty = null;
            target.Bind(property, (BindingBase)binding);
        }

        private static object Localize(XamlIlContext.Context<HomeView> context, AvaloniaProperty property, string key)
        {
            // Returns the extension's raw value instead of binding it. Callers apply it through
            // their own setter, as the two label setters and the button content above do.
            var extension = new LocalizeExtension(key);
            context.ProvideTargetProperty = property;
            object value = extension.ProvideValue((IServiceProvider)context);
            context.ProvideTargetProperty = null;
            return value;
        }
    }
}
