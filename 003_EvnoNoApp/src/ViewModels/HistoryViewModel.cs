using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Client;

namespace EvnoNo.App.ViewModels;

/// <summary>The account's session history as the server logged it, newest first.</summary>
public sealed partial class HistoryViewModel : ViewModelBase
{
    private readonly ShellViewModel _shell;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private int _itemCount;

    public HistoryViewModel(ShellViewModel shell)
    {
        _shell = shell;
    }

    public ObservableCollection<SessionRowViewModel> Rows { get; } = [];

    /// <summary>True when the list has nothing to show.</summary>
    public bool IsEmpty => Rows.Count == 0 && !IsLoading;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Anonymous use has no server-side history.
        if (!_shell.IsSignedIn)
        {
            Rows.Clear();
            ItemCount = 0;
            OnPropertyChanged(nameof(IsEmpty));
            return;
        }

        IsLoading = true;
        try
        {
            var page = await _shell.Agent.Api.GetSessionsAsync().ConfigureAwait(true);
            // A failed request keeps the rows already on screen.
            if (page is null)
            {
                return;
            }

            Rows.Clear();
            foreach (var record in page.Items)
            {
                Rows.Add(new SessionRowViewModel(record));
            }

            ItemCount = page.Total;
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        {
        }
        finally
        {
            IsLoading = false;
            // IsEmpty depends on both Rows and IsLoading, so it is raised after every outcome.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }
}
