using CommunityToolkit.Mvvm.Input;

namespace EvnoNo.App.ViewModels;

/// <summary>
/// Content of the window-level overlay (update, install, invitations, profile, workspaces, the
/// password prompt). The shell shows one at a time and takes it away when it raises Closed.
/// </summary>
public abstract partial class ModalViewModel : ViewModelBase
{
    /// <summary>Raised once, when the modal closes for whatever reason.</summary>
    public event Action? Closed;

    public bool IsClosed { get; private set; }

    /// <summary>Whether the customer may close the modal without answering it.</summary>
    public virtual bool CanDismiss => true;

    /// <summary>The ✕ and "not now" buttons; also used by the shell when another modal replaces this one.</summary>
    [RelayCommand]
    public virtual void Dismiss() => Close();

    /// <summary>Closes the modal. A second call does nothing, so Closed is raised only once.</summary>
    protected void Close()
    {
        if (IsClosed)
        {
            return;
        }

        IsClosed = true;
        Closed?.Invoke();
    }
}
