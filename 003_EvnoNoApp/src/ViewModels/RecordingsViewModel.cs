using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Session;

namespace EvnoNo.App.ViewModels;

/// <summary>The session recordings in the recording folder: play, show in the folder, delete.</summary>
public sealed partial class RecordingsViewModel : ViewModelBase
{
    private readonly ShellViewModel _shell;

    [ObservableProperty] private string? _error;

    public RecordingsViewModel(ShellViewModel shell)
    {
        _shell = shell;
    }

    /// <summary>The player window is the view's business; the page only asks for it.</summary>
    public event Action<RecordingInfo>? PlayRequested;

    public ObservableCollection<RecordingRowViewModel> Recordings { get; } = [];

    public bool IsEmpty => Recordings.Count == 0;

    /// <summary>Where recordings are written; the recorder's default folder when none is chosen.</summary>
    public string Directory => _shell.Settings.RecordingDirectory ?? SessionRecorder.DefaultDirectory;

    [RelayCommand]
    public void Refresh()
    {
        Error = null;
        Recordings.Clear();
        try
        {
            foreach (var info in SessionRecorder.List(Directory))
            {
                Recordings.Add(new RecordingRowViewModel(info));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = ex.Message;
        }

        OnPropertyChanged(nameof(Directory));
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>The folder is a setting; choosing it goes through the settings page, then the list follows.</summary>
    [RelayCommand]
    private async Task ChooseFolderAsync()
    {
        await _shell.SettingsPage.PickRecordingFolderCommand.ExecuteAsync(null).ConfigureAwait(true);
        Refresh();
    }

    [RelayCommand]
    private void Play(RecordingRowViewModel row) => PlayRequested?.Invoke(row.Info);

    /// <summary>Opens the folder with the file selected where the platform can, else the folder alone.</summary>
    [RelayCommand]
    private void Reveal(RecordingRowViewModel row)
    {
        var path = row.Info.FilePath;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open",
                Arguments = OperatingSystem.IsWindows() ? "/select,\"" + path + "\"" : Path.GetDirectoryName(path) ?? path,
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    private void Delete(RecordingRowViewModel row)
    {
        try
        {
            if (row.Info.FilePath is { } path)
            {
                File.Delete(path);
            }

            Recordings.Remove(row);
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = ex.Message;
        }
    }
}
