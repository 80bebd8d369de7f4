/*
 * Builds, in code, the highlighted card shown while a session is connected, and returns it for
 * placement elsewhere in the view. Every data binding is created with only a path and no source,
 * so it resolves against whatever DataContext the card inherits once it is in the visual tree.
 * Fixed labels go through SetLocalized, which asks a LocalizeExtension for a value and either
 * binds it or sets it directly. BuildActivityIndicator is used twice, for network and disk, to
 * make a small glyph-and-rate pair that is coloured by an activity flag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using EvnoNo.App.Converters;
using EvnoNo.App.Localization;

namespace EvnoNo.App.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Card for the currently connected session: who is connected, live network and disk
    /// activity, session length and the chat / end-session actions.
    /// </summary>
    private static Control BuildActiveSessionCard(IServiceProvider services)
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(16, 14),
            BorderThickness = new Thickness(1),
        };
        card.Classes.Add("card");
        card.Classes.Add("page-in");
        // GetResourceObservable follows the named resource, so the brush changes if the resource
        // is replaced after the card is built, which a one-time lookup would not.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SdSuccessSoftBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("SdSuccessBrush"));

        // There are five columns, matched by the SetColumn calls below: avatar (0), details (1,
        // star so it takes the leftover width), duration (2), chat (3) and end session (4).
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = 14,
        };
        card.Child = grid;

        // Avatar with initials
        var avatar = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
        };
        Grid.SetColumn(avatar, 0);
        avatar.Bind(Border.BackgroundProperty, avatar.GetResourceObservable("SdSuccessBrush"));
        var initials = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A path-only Binding reads Initials from the inherited DataContext, so the avatar is
        // empty until a context with that property is set.
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatar.Child = initials;
        grid.Children.Add(avatar);

        // Name, live badge, address, status and activity
        var details = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
        };
        details.Children.Add(header);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        header.Children.Add(name);

        var liveBadge = new Border { VerticalAlignment = VerticalAlignment.Center };
        liveBadge.Classes.Add("badge");
        liveBadge.Classes.Add("live");
        var badgeContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        badgeContent.Children.Add(new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = Brushes.White,
        });
        var connectedText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetLocalized(connectedText, TextBlock.TextProperty, "ConnectedNow", services);
        badgeContent.Children.Add(connectedText);
        liveBadge.Child = badgeContent;
        header.Children.Add(liveBadge);

        var address = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        address.Classes.Add("faint");
        address.Classes.Add("mono");
        address.Bind(TextBlock.TextProperty, new Binding("RemoteAddress"));
        // The address is hidden whenever RemoteAddress is null or empty, so the header then shows
        // only the name and the live badge.
        address.Bind(Visual.IsVisibleProperty, new Binding("RemoteAddress") { Converter = StringConverters.IsNotNullOrEmpty });
        header.Children.Add(address);

        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
        };
        status.Classes.Add("faint");
        status.Bind(TextBlock.TextProperty, new Binding("StatusDetail"));
        details.Children.Add(status);

        var activity = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
        };
        // Both indicators use the same helper and differ only in tooltip key, glyph and the two
        // property paths they bind to.
        activity.Children.Add(BuildActivityIndicator("NetworkActivity", "\uE968", "IsNetworkActive", "NetworkRate", services));
        activity.Children.Add(BuildActivityIndicator("DiskActivity", "\uEDA2", "IsDiskActive", "DiskRate", services));
        details.Children.Add(activity);

        // Session length
        var duration = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        Grid.SetColumn(duration, 2);
        var elapsed = new TextBlock
        {
            FontSize = 17,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        elapsed.Classes.Add("mono");
        // SessionDuration is shown as supplied; this card does no formatting of its own.
        elapsed.Bind(TextBlock.TextProperty, new Binding("SessionDuration"));
        duration.Children.Add(elapsed);
        var durationLabel = new TextBlock
        {
            FontSize = 10.5,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        durationLabel.Classes.Add("faint");
        SetLocalized(durationLabel, TextBlock.TextProperty, "SessionLength", services);
        duration.Children.Add(durationLabel);
        grid.Children.Add(duration);

        // Chat
        var chatButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chatButton, 3);
        chatButton.Classes.Add("small");
        // The button runs whatever OpenChatCommand the DataContext exposes, so its enabled state
        // comes from that command.
        chatButton.Bind(Button.CommandProperty, new Binding("OpenChatCommand"));
        var chatContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
        };
        var chatGlyph = new TextBlock
        {
            FontSize = 14,
            Text = "\uE8BD",
        };
        chatGlyph.Classes.Add("glyph");
        chatContent.Children.Add(chatGlyph);
        var chatText = new TextBlock();
        SetLocalized(chatText, TextBlock.TextProperty, "Chat", services);
        chatContent.Children.Add(chatText);
        chatButton.Content = chatContent;
        grid.Children.Add(chatButton);

        // End session
        var endButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(endButton, 4);
        endButton.Classes.Add("danger");
        endButton.Classes.Add("small");
        endButton.Bind(Button.CommandProperty, new Binding("EndSessionCommand"));
        // The button's content is the localized text itself, bound or set through ContentProperty,
        // rather than a separate TextBlock as on the chat button.
        SetLocalized(endButton, ContentControl.ContentProperty, "ConsentEndSession", services);
        grid.Children.Add(endButton);

        return card;
    }

    /// <summary>
    /// Returns a horizontal pair of glyph and rate text. Both parts bind their Foreground to
    /// activePath through AppConverters.ActivityBrush, so they always change colour together. The
    /// text comes from ratePath, and the tooltip on the whole pair comes from tipKey.
    /// </summary>
    private static StackPanel BuildActivityIndicator(string tipKey, string glyphText, string activePath, string ratePath, IServiceProvider services)
    {
        var indicator = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        // The tooltip is set on the panel, so hovering either the glyph or the rate shows it.
        SetLocalized(indicator, ToolTip.TipProperty, tipKey, services);

        var glyph = new TextBlock
        {
            FontSize = 11,
            Text = glyphText,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.Classes.Add("glyph");
        glyph.Bind(TextBlock.ForegroundProperty, new Binding(activePath) { Converter = AppConverters.ActivityBrush });
        indicator.Children.Add(glyph);

        var rate = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        rate.Classes.Add("mono");
        rate.Bind(TextBlock.TextProperty, new Binding(ratePath));
        // This is a second binding to the same activePath. It is needed because a TextBlock's
        // Foreground is not taken from its sibling glyph.
        rate.Bind(TextBlock.ForegroundProperty, new Binding(activePath) { Converter = AppConverters.ActivityBrush });
        indicator.Children.Add(rate);

        return indicator;
    }

    /// <summary>
    /// Applies a localized value to any Avalonia property, such as Text, Content or ToolTip.Tip. If
    /// the extension returns a BindingBase, it is bound so the target can follow later changes. Any
    /// other result, including null, is written once with SetValue.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
    {
        // A new extension is made for each call, and the caller's services are handed to
        // ProvideValue, so what it returns depends on that provider.
        object? value = new LocalizeExtension(key).ProvideValue(services);
        // This pattern match chooses between a live binding and a fixed value. Without it, a
        // returned binding would be stored as a plain object instead of being bound.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
