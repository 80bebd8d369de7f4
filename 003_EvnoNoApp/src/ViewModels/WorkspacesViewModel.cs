/*
 * Shows the signed-in user's workspaces as rows and lets the user switch the active one or create
 * a new one through the shell's agent. Each command sets IsBusy and clears Error first, turns
 * network, session-expiry and cancellation failures into Error text, and resets IsBusy in finally.
 * After a successful switch or create, it re-runs the shell's signed-in setup, reports Status and
 * reloads the list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Net.Http;
using EvnoNo.Agent.Client;
using EvnoNo.App.Localization;

namespace EvnoNo.App.ViewModels;

// Lists the workspaces the user belongs to, switches the active one and creates new ones.
// Switching or creating re-runs the signed-in setup so the rest of the shell follows.
public sealed partial class WorkspacesViewModel : ModalViewModel
{
    private readonly ShellViewModel _shell;

    /// <summary>
    /// The first load starts without being awaited; its own catch routes failures into Error, so
    /// construction does not fail.
    /// </summary>
    public WorkspacesViewModel(ShellViewModel shell) { _shell = shell; _ = RefreshAsync(); }

    public ObservableCollection<WorkspaceRowViewModel> Workspaces { get; } = new();

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error, _status;
    [ObservableProperty] private string _newName = string.Empty;

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsBusy = true; Error = null;
        try
        {
            var workspaces = await _shell.Agent.Api.GetWorkspacesAsync();
            // The collection is cleared only after the fetch succeeds, so a failed refresh keeps
            // the previous rows on screen.
            Workspaces.Clear();
            // Unrecognised or missing roles fall back to the member label.
            foreach (var w in workspaces)
                Workspaces.Add(new WorkspaceRowViewModel
                {
                    Id = w.Id,
                    Name = w.Name,
                    // The server speaks in invariant terms; the interface does not have to.
                    Role = Localizer.Get(w.Role switch
                    {
                        "Administrator" => "RoleAdministrator",
                        "Operator" => "RoleOperator",
                        _ => "RoleMember"
                    }),
                    IsCurrent = w.IsCurrent,
                    IsOwner = w.IsOwner,
                    DeviceCount = w.DeviceCount,
                    MemberCount = w.MemberCount
                });
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SwitchAsync(WorkspaceRowViewModel workspace)
    {
        // Clicking the current workspace, or any command while another is running, does nothing.
        if (workspace.IsCurrent || IsBusy) return;
        IsBusy = true; Error = null;
        try
        {
            // A non-null return is a failure message from the agent; it is shown as Error and the
            // shell is left untouched.
            if (await _shell.Agent.SwitchWorkspaceAsync(workspace.Id) is { } message)
            { Error = message; return; }

            // Everything downstream of the active workspace changes at once.
            await _shell.OnSignedInAsync();
            Status = Localizer.Format("WorkspaceSwitched", workspace.Name);
            // RefreshAsync does not check IsBusy, so it runs here; its finally clears IsBusy
            // early, and the outer finally clears it again.
            await RefreshAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        if (string.IsNullOrWhiteSpace(NewName) || IsBusy) return;
        IsBusy = true; Error = null;
        try
        {
            // The name is trimmed before sending, and a null result means success.
            if (await _shell.Agent.CreateWorkspaceAsync(NewName.Trim()) is { } message)
            { Error = message; return; }

            await _shell.OnSignedInAsync();
            Status = Localizer.Format("WorkspaceCreated", NewName.Trim());
            // The input is cleared only on success, so a failed attempt keeps the typed name for a
            // retry.
            NewName = string.Empty;
            await RefreshAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        { Error = ex.Message; }
        finally { IsBusy = false; }
    }
}
