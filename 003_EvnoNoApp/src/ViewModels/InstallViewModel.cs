using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Client;
using EvnoNo.App.Localization;

namespace EvnoNo.App.ViewModels;

/// <summary>Installs the portable copy that is running into a fixed folder, with its shortcuts.</summary>
public sealed partial class InstallViewModel : ModalViewModel
{
    [ObservableProperty] private string _installDirectory;
    [ObservableProperty] private bool _createStartMenuShortcut = true;
    [ObservableProperty] private bool _createDesktopShortcut = true;
    [ObservableProperty] private bool _launchAtStartup = true;
    [ObservableProperty] private bool _isInstalling;
    [ObservableProperty] private string? _successMessage;
    [ObservableProperty] private string? _errorMessage;

    public InstallViewModel(ShellViewModel shell)
    {
        // Starts from the installer's default folder; the user may edit it before installing.
        _installDirectory = InstallationService.Describe().DefaultTargetDirectory;
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Ignores a second press while an install runs, and a blank folder.
        if (IsInstalling || string.IsNullOrWhiteSpace(InstallDirectory))
        {
            return;
        }

        IsInstalling = true;
        ErrorMessage = null;
        // The working text sits in the success slot until the outcome replaces it.
        SuccessMessage = Localizer.Get("InstallWorking");
        try
        {
            // Trimmed once so the install and the done message name the same folder.
            var directory = InstallDirectory.Trim();
            // Copying the program is file work; it stays off the UI thread.
            var failure = await Task.Run(() => InstallationService.Install(
                directory, CreateStartMenuShortcut, CreateDesktopShortcut, LaunchAtStartup)).ConfigureAwait(true);
            // Install reports a failure as a message; null means it succeeded.
            if (failure is not null)
            {
                SuccessMessage = null;
                ErrorMessage = failure;
                return;
            }

            SuccessMessage = Localizer.Format("InstallDone", directory);
        }
        finally
        {
            // Reset on every outcome, an exception included, so installing can be tried again.
            IsInstalling = false;
        }
    }
}
