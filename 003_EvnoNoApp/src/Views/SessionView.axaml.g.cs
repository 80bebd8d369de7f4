using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using EvnoNo.App.Localization;

namespace EvnoNo.App.Views
{
    public partial class SessionView : UserControl
    {
        /// <summary>One chat line; its bindings read the <see cref="EvnoNo.App.ViewModels.ChatEntry"/> the template hands it.</summary>
        private static Control BuildChatEntry(EvnoNo.App.ViewModels.ChatEntry entry) =>
            (Control)SessionTemplates.BuildOutputBlock(null!);

        /// <summary>One open tunnel; its bindings read the <see cref="EvnoNo.App.ViewModels.TunnelRow"/> the template hands it.</summary>
        private static Control BuildTunnelRow(EvnoNo.App.ViewModels.TunnelRow row) =>
            (Control)SessionTemplates.BuildTunnelRow(null!);

        private static class SessionTemplates
        {
            public static object BuildOutputBlock(IServiceProvider serviceProvider)
            {
                var root = new StackPanel
                {
                    Margin = new Thickness(0, 0, 0, 12),
                    Spacing = 2
                };

                var header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };
                root.Children.Add(header);

                var title = new TextBlock();
                header.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Sender"));
                title.FontWeight = FontWeight.SemiBold;
                title.FontSize = 12.5;

                var subtitle = new TextBlock();
                header.Children.Add(subtitle);
                subtitle.Bind(TextBlock.TextProperty, new Binding("TimeLabel"));
                subtitle.Classes.Add("faint");

                var output = new TextBlock();
                root.Children.Add(output);
                output.Bind(TextBlock.TextProperty, new Binding("Text"));
                output.TextWrapping = TextWrapping.Wrap;
                output.FontSize = 13;

                return root;
            }

            public static object BuildTunnelRow(IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.Classes.Add("row");
                border.Padding = new Thickness(10, 10, 10, 10);
                border.Margin = new Thickness(0, 4, 0, 4);

                var grid = new Grid();
                border.Child = grid;
                var columns = new ColumnDefinitions();
                columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                grid.ColumnDefinitions = columns;

                var details = new StackPanel();
                grid.Children.Add(details);
                details.Spacing = 2;

                var name = new TextBlock();
                details.Children.Add(name);
                name.Bind(TextBlock.TextProperty, new Binding("Route"));

                var vendor = new TextBlock();
                details.Children.Add(vendor);
                vendor.Classes.Add("faint");
                vendor.Classes.Add("small");
                vendor.Bind(TextBlock.TextProperty, new Binding("Traffic"));

                var error = new TextBlock();
                details.Children.Add(error);
                error.Classes.Add("danger");
                error.Classes.Add("small");
                error.Bind(TextBlock.TextProperty, new Binding("Error"));
                error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));

                var closeButton = new Button();
                grid.Children.Add(closeButton);
                Grid.SetColumn(closeButton, 1);
                closeButton.Classes.Add("small");
                var content = new LocalizeExtension("TunnelClose").ProvideValue(serviceProvider);
                if (content is BindingBase contentBinding)
                    closeButton.Bind(ContentControl.ContentProperty, contentBinding);
                else
                    closeButton.Content = content;
                closeButton.Bind(Button.CommandProperty, new Binding("DataContext.CloseTunnelCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                closeButton.Bind(Button.CommandParameterProperty, new Binding());

                return border;
            }
        }
    }
}
