/*
 * Builds, in code, the row shown for each remote machine in the home view's host list, and handles
 * double-taps on a machine card. Each row's controls bind to the item's own properties for
 * display. Its three buttons reach up to the HomeViewModel held by the enclosing UserControl for
 * their commands and pass the item itself as the parameter. Double-tapping a card and pressing a
 * row's connect button both run ConnectToMachineCommand.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using EvnoNo.App.Converters;
using EvnoNo.App.Localization;
using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Because recycling is on, one built row may be reused for another item. This works because
    /// every item-specific value in BuildHostRow comes from a binding rather than being set once.
    /// </summary>
    public static readonly IDataTemplate HostRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildHostRow(), supportsRecycling: true);

    private void OnCardDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Both checks must pass: the view's DataContext must be the HomeViewModel, and the tapped
        // control's DataContext must be a RemoteMachineViewModel. A tap on anything else does
        // nothing.
        if (DataContext is ViewModels.HomeViewModel vm && sender is Control { DataContext: RemoteMachineViewModel h })
        {
            // CanExecute is asked first, so a double-tap follows the same enablement rule the
            // connect button uses.
            if (vm.ConnectToMachineCommand.CanExecute(h))
                vm.ConnectToMachineCommand.Execute(h);
        }
    }

    /// <summary>
    /// A row's DataContext is the machine item, so commands on the page's view model need this
    /// detour. For example, "WakeCommand" becomes the path "DataContext.WakeCommand", resolved on
    /// the nearest UserControl ancestor.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };

    private static Control BuildHostRow()
    {
        var row = new Border
        {
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 0, 2)
        };
        row.Classes.Add("row");

        // Columns: thumbnail, text that takes the remaining width, favourite, wake, connect. Only the
        // star column shrinks, so long names get trimmed instead of pushing the buttons off.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = 11
        };
        row.Child = grid;

        // Thumbnail
        var thumbnailFrame = new Border
        {
            Width = 46,
            Height = 34,
            CornerRadius = new CornerRadius(7),
            ClipToBounds = true
        };
        Grid.SetColumn(thumbnailFrame, 0);
        // The brush is taken as a resource observable, so it resolves once the row is in the tree
        // and follows later changes to that resource.
        thumbnailFrame.Bind(Border.BackgroundProperty, thumbnailFrame.GetResourceObservable("SdHoverBrush"));

        var thumbnailPanel = new Panel();
        thumbnailPanel.Children.Add(new TextBlock
        {
            Text = "🖥",
            FontSize = 15,
            Opacity = 0.35,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The image is added after the glyph, so it draws over it; the faint glyph shows through
        // only while the image has no source.
        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("ThumbnailPath") { Converter = AppConverters.Thumbnail });
        thumbnailPanel.Children.Add(thumbnail);
        thumbnailFrame.Child = thumbnailPanel;
        grid.Children.Add(thumbnailFrame);

        // Name and subtitle
        var textColumn = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textColumn, 1);

        var titleLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7
        };
        var onlineDot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        // When the machine is offline the dot is hidden rather than recoloured, so it takes no
        // space in the horizontal title line.
        onlineDot.Bind(Visual.IsVisibleProperty, new Binding("IsOnline"));
        onlineDot.Bind(Shape.FillProperty, onlineDot.GetResourceObservable("SdSuccessBrush"));
        titleLine.Children.Add(onlineDot);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        titleLine.Children.Add(title);
        textColumn.Children.Add(titleLine);

        var subtitle = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        subtitle.Classes.Add("faint");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        textColumn.Children.Add(subtitle);
        grid.Children.Add(textColumn);

        // Favourite toggle
        var favouriteButton = new Button
        {
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        favouriteButton.Classes.Add("subtle");
        favouriteButton.Classes.Add("small");
        Grid.SetColumn(favouriteButton, 2);
        favouriteButton.Bind(Button.CommandProperty, ViewModelBinding("ToggleFavouriteCommand"));
        // A Binding with no path yields the row's own DataContext, so the command receives the
        // machine item itself. The wake and connect buttons pass their parameter the same way.
        favouriteButton.Bind(Button.CommandParameterProperty, new Binding());

        var favouriteGlyph = new TextBlock { FontSize = 14 };
        favouriteGlyph.Bind(TextBlock.TextProperty, new Binding("IsFavourite") { Converter = AppConverters.FavouriteGlyph });
        favouriteGlyph.Bind(TextBlock.ForegroundProperty, new Binding("IsFavourite") { Converter = AppConverters.FavouriteBrush });
        favouriteButton.Content = favouriteGlyph;
        grid.Children.Add(favouriteButton);

        // Wake-on-LAN, as My devices' rows show it
        var wakeButton = new Button { Content = "⏻", VerticalAlignment = VerticalAlignment.Center };
        wakeButton.Classes.Add("small");
        Grid.SetColumn(wakeButton, 3);
        wakeButton.Bind(Button.CommandProperty, ViewModelBinding("WakeCommand"));
        wakeButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(wakeButton, "Wake-on-LAN");
        grid.Children.Add(wakeButton);

        // Connect
        var connectButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        connectButton.Classes.Add("primary");
        connectButton.Classes.Add("small");
        Grid.SetColumn(connectButton, 4);
        connectButton.Bind(Button.CommandProperty, ViewModelBinding("ConnectToMachineCommand"));
        connectButton.Bind(Button.CommandParameterProperty, new Binding());
        AutomationProperties.SetName(connectButton, "Bu makineye bağlan");

        var connectContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        connectContent.Children.Add(new TextBlock { Text = "→" });

        var connectLabel = new TextBlock();
        // The localisation extension is called directly because no XAML markup is involved here.
        // Its result may be a binding, which is attached to the label, or a plain string, which is
        // set once.
        var connectText = new LocalizeExtension("Connect").ProvideValue(null!);
        if (connectText is BindingBase connectBinding)
            connectLabel.Bind(TextBlock.TextProperty, connectBinding);
        else
            connectLabel.Text = connectText as string;
        connectContent.Children.Add(connectLabel);

        connectButton.Content = connectContent;
        grid.Children.Add(connectButton);

        // The outer Border is returned as the template's root, and styles select it and its parts
        // through the "row", "faint", "subtle", "small" and "primary" classes.
        return row;
    }
}
