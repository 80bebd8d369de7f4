/*
 * Builds the session screen's whole control tree in code: a DockPanel with a top toolbar and a
 * bottom status line, both hidden while IsFullScreen is true, a chat panel on the right, and a
 * stage Panel filling the rest. The stage holds the remote screen first and its overlays after it,
 * so children added later draw on top. Dynamic values come from Binding paths resolved against the
 * inherited DataContext, and theme brushes come from resource observables. Text comes through the
 * localization extension. Named controls are registered in a NameScope that is attached and
 * completed only after the tree is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using EvnoNo.App.Controls;
using EvnoNo.App.Converters;
using EvnoNo.App.Localization;
using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views;

public partial class SessionView : UserControl
{
    private void InitializeComponent()
    {
        var names = new NameScope();

        var root = new DockPanel();
        Content = root;

        // Toolbar along the top, hidden in full screen.
        var topBar = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        DockPanel.SetDock(topBar, Dock.Top);
        root.Children.Add(topBar);
        ApplyBarBrushes(topBar);
        BindTo(topBar, IsVisibleProperty, "!IsFullScreen");
        topBar.Child = new SessionToolbar();

        // Status line along the bottom.
        var statusBar = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);
        ApplyBarBrushes(statusBar);
        BindTo(statusBar, IsVisibleProperty, "!IsFullScreen");

        var statusGrid = new Grid
        {
            Margin = new Thickness(14, 7, 14, 7),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto")
        };
        statusBar.Child = statusGrid;

        var statusLeft = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(statusLeft, 0);
        statusGrid.Children.Add(statusLeft);

        var statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        statusLeft.Children.Add(statusText);
        BindTo(statusText, TextBlock.TextProperty, "StatusLine");
        statusText.Classes.Add("faint");

        var resolutionText = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        statusLeft.Children.Add(resolutionText);
        BindTo(resolutionText, TextBlock.TextProperty, "RemoteLoad");
        resolutionText.Classes.Add("faint");
        resolutionText.Classes.Add("mono");
        BindTo(resolutionText, IsVisibleProperty, "RemoteLoad", StringConverters.IsNotNullOrEmpty);

        var activity = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Margin = new Thickness(14, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(activity, 1);
        statusGrid.Children.Add(activity);
        AddActivity(activity, "NetworkActivity", "\uE968", "IsNetworkBusy", "NetworkRate");
        AddActivity(activity, "DiskActivity", "\uEDA2", "IsDiskBusy", "DiskRate");

        var warningText = new TextBlock
        {
            Margin = new Thickness(14, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(warningText, 2);
        statusGrid.Children.Add(warningText);
        BindTo(warningText, TextBlock.TextProperty, "ElevationMessage");
        warningText.Classes.Add("faint");
        BindResource(warningText, TextBlock.ForegroundProperty, "SdDangerBrush");
        BindTo(warningText, IsVisibleProperty, "ElevationMessage", StringConverters.IsNotNullOrEmpty);

        var latencyText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(latencyText, 3);
        statusGrid.Children.Add(latencyText);
        BindTo(latencyText, TextBlock.TextProperty, "RecordingLabel");
        latencyText.Classes.Add("faint");
        BindTo(latencyText, IsVisibleProperty, "RecordingLabel", StringConverters.IsNotNullOrEmpty);

        // Chat side panel.
        var chatPanel = new Border { Width = 300, BorderThickness = new Thickness(1, 0, 0, 0) };
        DockPanel.SetDock(chatPanel, Dock.Right);
        root.Children.Add(chatPanel);
        BindTo(chatPanel, IsVisibleProperty, "IsChatOpen");
        ApplyBarBrushes(chatPanel);

        var chatDock = new DockPanel { Margin = new Thickness(12) };
        chatPanel.Child = chatDock;

        var chatTitle = new TextBlock { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(chatTitle, Dock.Top);
        chatDock.Children.Add(chatTitle);
        chatTitle.Classes.Add("heading");
        Localize(chatTitle, TextBlock.TextProperty, "Chat");

        var chatInput = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 10, 0, 0)
        };
        DockPanel.SetDock(chatInput, Dock.Bottom);
        chatDock.Children.Add(chatInput);

        var chatDraft = new TextBox { Name = "ChatDraft", AcceptsReturn = false };
        Grid.SetColumn(chatDraft, 0);
        chatInput.Children.Add(chatDraft);
        names.Register("ChatDraft", chatDraft);
        BindTo(chatDraft, TextBox.TextProperty, "ChatDraft");
        Localize(chatDraft, TextBox.PlaceholderTextProperty, "ChatWrite");

        var sendButton = new Button { Content = "→" };
        Grid.SetColumn(sendButton, 1);
        chatInput.Children.Add(sendButton);
        sendButton.Classes.Add("primary");
        sendButton.Classes.Add("small");
        BindTo(sendButton, Button.CommandProperty, "SendChatCommand");

        var chatList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ChatEntry>((entry, _) => BuildChatEntry(entry))
        };
        BindTo(chatList, ItemsControl.ItemsSourceProperty, "Chat");
        chatDock.Children.Add(new ScrollViewer { Content = chatList });

        // Remote screen with its overlays.
        var stage = new Panel();
        root.Children.Add(stage);

        var screen = new RemoteScreenView { Name = "Screen" };
        stage.Children.Add(screen);
        names.Register("Screen", screen);
        BindTo(screen, RemoteScreenView.SessionProperty, "Session");
        BindTo(screen, RemoteScreenView.ScaleToFitProperty, "ScaleToFit");
        BindTo(screen, RemoteScreenView.ShowRemoteCursorProperty, "ShowRemoteCursor");

        // Connecting.
        var connectingOverlay = CreateShade(stage, "IsConnecting", 0xB3000000);
        var connectingCard = CreateStatusCard(connectingOverlay);
        var connectingBody = new StackPanel { Spacing = 14 };
        connectingCard.Child = connectingBody;

        var connectingTitle = new TextBlock();
        connectingBody.Children.Add(connectingTitle);
        connectingTitle.Classes.Add("heading");
        Localize(connectingTitle, TextBlock.TextProperty, "Connecting");

        var connectingText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
        connectingBody.Children.Add(connectingText);
        connectingText.Classes.Add("faint");
        Localize(connectingText, TextBlock.TextProperty, "ConnectingBody");

        connectingBody.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3 });

        var cancelConnect = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        connectingBody.Children.Add(cancelConnect);
        cancelConnect.Classes.Add("danger");
        BindTo(cancelConnect, Button.CommandProperty, "DisconnectCommand");
        Localize(cancelConnect, ContentProperty, "Cancel");

        // Connection failed.
        var errorOverlay = CreateShade(stage, "IsEnded", 0xB3000000);
        var errorCard = CreateStatusCard(errorOverlay);
        var errorBody = new StackPanel { Spacing = 14 };
        errorCard.Child = errorBody;

        var errorTitle = new TextBlock();
        errorBody.Children.Add(errorTitle);
        errorTitle.Classes.Add("heading");
        BindTo(errorTitle, TextBlock.TextProperty, "EndedTitle");

        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
        errorBody.Children.Add(errorText);
        errorText.Classes.Add("faint");
        BindTo(errorText, TextBlock.TextProperty, "EndedReason");

        var errorButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        errorBody.Children.Add(errorButtons);

        var retryButton = new Button();
        errorButtons.Children.Add(retryButton);
        retryButton.Classes.Add("danger");
        BindTo(retryButton, Button.CommandProperty, "RetryCommand");
        Localize(retryButton, ContentProperty, "Retry");

        var dismissErrorButton = new Button();
        errorButtons.Children.Add(dismissErrorButton);
        BindTo(dismissErrorButton, Button.CommandProperty, "AcknowledgeCommand");
        Localize(dismissErrorButton, ContentProperty, "Ok");

        // File transfers.
        var transfersPanel = new Border();
        stage.Children.Add(transfersPanel);
        BindResource(transfersPanel, Border.BackgroundProperty, "SdBackgroundBrush");
        BindTo(transfersPanel, IsVisibleProperty, "IsFilesOpen");
        var transfers = new TransfersView();
        transfersPanel.Child = transfers;
        BindTo(transfers, DataContextProperty, "Files");

        // Screenshot notice.
        var screenshotNotice = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 26),
            Padding = new Thickness(16, 12, 16, 12),
            MaxWidth = 720
        };
        stage.Children.Add(screenshotNotice);
        screenshotNotice.Classes.Add("card");
        BindTo(screenshotNotice, IsVisibleProperty, "Toast", StringConverters.IsNotNullOrEmpty);

        var screenshotRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        screenshotNotice.Child = screenshotRow;

        var screenshotText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        screenshotRow.Children.Add(screenshotText);
        BindTo(screenshotText, TextBlock.TextProperty, "Toast");

        var openFolderButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        screenshotRow.Children.Add(openFolderButton);
        openFolderButton.Classes.Add("small");
        Localize(openFolderButton, ContentProperty, "ScreenshotOpenFolder");
        BindTo(openFolderButton, Button.CommandProperty, "OpenScreenshotFolderCommand");
        BindTo(openFolderButton, IsVisibleProperty, "LastScreenshot", StringConverters.IsNotNullOrEmpty);

        var dismissScreenshotButton = new Button { Content = "✕", VerticalAlignment = VerticalAlignment.Center };
        screenshotRow.Children.Add(dismissScreenshotButton);
        dismissScreenshotButton.Classes.Add("small");
        dismissScreenshotButton.Classes.Add("subtle");
        BindTo(dismissScreenshotButton, Button.CommandProperty, "DismissToastCommand");

        // Confirmation.
        var confirmOverlay = CreateShade(stage, "IsPowerConfirmOpen", 0xB0000000);
        var confirmCard = CreateDialogCard(confirmOverlay, 440);
        var confirmBody = new StackPanel { Spacing = 16 };
        confirmCard.Child = confirmBody;

        var confirmText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        confirmBody.Children.Add(confirmText);
        BindTo(confirmText, TextBlock.TextProperty, "PowerConfirmText");

        var confirmButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        confirmBody.Children.Add(confirmButtons);

        var cancelConfirmButton = new Button();
        confirmButtons.Children.Add(cancelConfirmButton);
        Localize(cancelConfirmButton, ContentProperty, "Cancel");
        BindTo(cancelConfirmButton, Button.CommandProperty, "CancelPowerCommand");

        var acceptConfirmButton = new Button();
        confirmButtons.Children.Add(acceptConfirmButton);
        acceptConfirmButton.Classes.Add("danger");
        Localize(acceptConfirmButton, ContentProperty, "Confirm");
        BindTo(acceptConfirmButton, Button.CommandProperty, "ConfirmPowerCommand");

        // Port tunnels.
        var tunnelOverlay = CreateShade(stage, "IsTunnelsOpen", 0xB0000000);
        var tunnelCard = CreateDialogCard(tunnelOverlay, 560);
        var tunnelBody = new StackPanel { Spacing = 14 };
        tunnelCard.Child = tunnelBody;

        var tunnelTitle = new TextBlock();
        tunnelBody.Children.Add(tunnelTitle);
        tunnelTitle.Classes.Add("heading");
        Localize(tunnelTitle, TextBlock.TextProperty, "TunnelTitle");

        var tunnelExplain = new TextBlock { TextWrapping = TextWrapping.Wrap };
        tunnelBody.Children.Add(tunnelExplain);
        tunnelExplain.Classes.Add("faint");
        Localize(tunnelExplain, TextBlock.TextProperty, "TunnelExplain");

        var tunnelFields = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        tunnelBody.Children.Add(tunnelFields);
        AddField(tunnelFields, "TunnelLocalPort", "TunnelLocalPort", 90);
        AddField(tunnelFields, "TunnelRemoteHost", "TunnelRemoteHost", 190);
        AddField(tunnelFields, "TunnelRemotePort", "TunnelRemotePort", 90);

        var addTunnelButton = new Button { VerticalAlignment = VerticalAlignment.Bottom };
        tunnelFields.Children.Add(addTunnelButton);
        addTunnelButton.Classes.Add("primary");
        Localize(addTunnelButton, ContentProperty, "TunnelAdd");
        BindTo(addTunnelButton, Button.CommandProperty, "AddTunnelCommand");

        var tunnelError = new TextBlock { TextWrapping = TextWrapping.Wrap };
        tunnelBody.Children.Add(tunnelError);
        tunnelError.Classes.Add("danger");
        tunnelError.Classes.Add("small");
        BindTo(tunnelError, TextBlock.TextProperty, "TunnelError");
        BindTo(tunnelError, IsVisibleProperty, "TunnelError", ObjectConverters.IsNotNull);

        var noTunnels = new TextBlock();
        tunnelBody.Children.Add(noTunnels);
        noTunnels.Classes.Add("faint");
        Localize(noTunnels, TextBlock.TextProperty, "TunnelNone");
        BindTo(noTunnels, IsVisibleProperty, "!Tunnels.Count");

        var tunnelList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TunnelRow>((row, _) => BuildTunnelRow(row))
        };
        tunnelBody.Children.Add(tunnelList);
        BindTo(tunnelList, ItemsControl.ItemsSourceProperty, "Tunnels");

        var closeTunnelsButton = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        tunnelBody.Children.Add(closeTunnelsButton);
        Localize(closeTunnelsButton, ContentProperty, "Ok");
        BindTo(closeTunnelsButton, Button.CommandProperty, "ToggleTunnelsCommand");

        // Toolbar floating over the screen in full screen.
        var floatingToolbar = new Border
        {
            Name = "FloatingToolbar",
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0)
        };
        stage.Children.Add(floatingToolbar);
        floatingToolbar.Classes.Add("floating-toolbar");
        names.Register("FloatingToolbar", floatingToolbar);
        BindTo(floatingToolbar, IsVisibleProperty, "IsFloatingToolbarVisible");
        floatingToolbar.Child = new SessionToolbar();

        var toolbarReveal = new Border
        {
            Name = "ToolbarReveal",
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 6,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        };
        stage.Children.Add(toolbarReveal);
        names.Register("ToolbarReveal", toolbarReveal);
        BindTo(toolbarReveal, IsVisibleProperty, "IsFullScreen");

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    private static void AddActivity(StackPanel host, string tipKey, string glyph, string activePath, string ratePath)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        host.Children.Add(panel);
        Localize(panel, ToolTip.TipProperty, tipKey);

        var icon = new TextBlock { FontSize = 12, Text = glyph, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(icon);
        icon.Classes.Add("glyph");
        // The icon and the rate both take their colour from the same busy flag through
        // ActivityBrush, so they light and dim together.
        BindTo(icon, TextBlock.ForegroundProperty, activePath, AppConverters.ActivityBrush);

        var rate = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(rate);
        rate.Classes.Add("mono");
        BindTo(rate, TextBlock.TextProperty, ratePath);
        BindTo(rate, TextBlock.ForegroundProperty, activePath, AppConverters.ActivityBrush);
    }

    private static void AddField(StackPanel host, string labelKey, string path, double width)
    {
        var field = new StackPanel { Spacing = 4 };
        host.Children.Add(field);

        var label = new TextBlock();
        field.Children.Add(label);
        label.Classes.Add("faint");
        label.Classes.Add("small");
        Localize(label, TextBlock.TextProperty, labelKey);

        var input = new TextBox { Width = width };
        field.Children.Add(input);
        BindTo(input, TextBox.TextProperty, path);
    }

    /// <summary>
    /// The shade joins the host at once, so the order of calls in InitializeComponent sets the
    /// stacking: a shade created later covers earlier shades and the screen.
    /// </summary>
    private static Border CreateShade(Panel host, string visiblePath, uint color)
    {
        var shade = new Border { Background = new ImmutableSolidColorBrush(color) };
        host.Children.Add(shade);
        BindTo(shade, IsVisibleProperty, visiblePath);
        return shade;
    }

    private static Border CreateStatusCard(Border shade)
    {
        var card = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 380,
            Padding = new Thickness(26, 22, 26, 22)
        };
        shade.Child = card;
        card.Classes.Add("card");
        BindResource(card, Border.BackgroundProperty, "SdSurfaceBrush");
        return card;
    }

    private static Border CreateDialogCard(Border shade, double maxWidth)
    {
        var card = new Border
        {
            MaxWidth = maxWidth,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(24)
        };
        shade.Child = card;
        card.Classes.Add("card");
        return card;
    }

    private static void ApplyBarBrushes(Border border)
    {
        BindResource(border, Border.BackgroundProperty, "SdSurfaceBrush");
        BindResource(border, Border.BorderBrushProperty, "SdBorderBrush");
    }

    /// <summary>
    /// GetResourceObservable keeps the property tracking the resource, so a brush replaced under
    /// that key, for example by a theme change, updates the control.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// A path such as "!IsFullScreen" uses Avalonia's negation syntax, and a null converter passes
    /// the bound value through unchanged.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null) =>
        target.Bind(property, new Binding(path) { Converter = converter });

    /// <summary>
    /// The markup extension is invoked by hand, with ValueTarget acting as the XAML service
    /// provider. A binding result is bound to the property, and any other result is set once as a
    /// fixed value.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new LocalizeExtension(key).ProvideValue(new ValueTarget(target, property));
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Answers only requests for IProvideValueTarget, returning itself; any other service type gets
    /// null.
    /// </summary>
    private sealed class ValueTarget : IServiceProvider, IProvideValueTarget
    {
        public ValueTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
