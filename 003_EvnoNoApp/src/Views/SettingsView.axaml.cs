/*
 * Lends SettingsViewModel a folder-picker delegate while a view is shown, and supplies two
 * list-item templates for the settings page. The picker is set on attach and cleared on detach
 * only if it is still that view's own, so whichever view attached last keeps control.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Platform.Storage;
using EvnoNo.App.Converters;
using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        ProvideFolderPicker(this);
    }

    /// <summary>
    /// The recording-folder command asks through <paramref name="view"/>'s picker while the view
    /// is shown: this page's, or the Recordings page's.
    /// </summary>
    internal static void ProvideFolderPicker(Control view)
    {
        Func<Task<string?>> picker = () => PickFolderAsync(view);
        view.AttachedToVisualTree += (_, _) => SettingsViewModel.FolderPicker = picker;
        view.DetachedFromVisualTree += (_, _) =>
        {
            // Each view's closure is a distinct delegate, so a view detaching late cannot clear
            // another view's picker.
            if (SettingsViewModel.FolderPicker == picker)
            {
                SettingsViewModel.FolderPicker = null;
            }
        };
    }

    private static async Task<string?> PickFolderAsync(Control view)
    {
        // A view outside any window has no top level, so the caller gets null, as if the dialog
        // were cancelled.
        if (TopLevel.GetTopLevel(view)?.StorageProvider is not { } storage)
        {
            return null;
        }

        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false })
            .ConfigureAwait(true);
        // A cancelled dialog returns an empty list.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public static readonly FuncDataTemplate<object?> NameItemTemplate =
        new FuncDataTemplate<object?>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name")
        });

    public static readonly FuncDataTemplate<object?> QualityItemTemplate =
        new FuncDataTemplate<object?>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = AppConverters.QualityName }
        });
}
