/*
 * Exposes an image file picker to the profile view model: while attached, the view publishes its
 * picker on a static ProfileViewModel slot and clears it on detach.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views;

public partial class ProfileView : UserControl
{
    /// <summary>
    /// One delegate instance, so the detach check can compare by reference.
    /// </summary>
    private readonly System.Func<Task<string?>> _picker;

    public ProfileView()
    {
        InitializeComponent();
        _picker = PickImageAsync;
        AttachedToVisualTree += (_, _) => ProfileViewModel.ImagePicker = _picker;
        DetachedFromVisualTree += (_, _) =>
        {
            // Clears only its own delegate, so a newer attached view keeps its picker.
            if (ProfileViewModel.ImagePicker == _picker)
            {
                ProfileViewModel.ImagePicker = null;
            }
        };
    }

    private async Task<string?> PickImageAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        // With no top level or storage provider there is no picker to show.
        if (top?.StorageProvider is not { } storage)
        {
            return null;
        }

        var options = new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("Resim")
                {
                    Patterns = new List<string> { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp" },
                    MimeTypes = new List<string> { "image/png", "image/jpeg", "image/gif", "image/webp" },
                },
            },
        };

        var files = await storage.OpenFilePickerAsync(options).ConfigureAwait(true);
        // Null when cancelled or when the chosen file has no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
