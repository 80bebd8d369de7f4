using CommunityToolkit.Mvvm.Input;

namespace EvnoNo.App.ViewModels;

/// <summary>
/// Content shown over the main window, one at a time (<see cref="ShellViewModel.ShowModal"/>).
/// Closing it raises <see cref="Closed"/> once, which takes it off the window.
/// </summary>
public abstract partial class ModalViewModel : ViewModelBase
{
    public event Action? Closed;

    public bool IsClosed { get; private set; }

    /// <summary>False while the content must stay up, e.g. a required update.</summary>
    public virtual bool CanDismiss => true;

    /// <summary>The user closed it without an answer.</summary>
    [RelayCommand]
    public virtual void Dismiss() => Close();

    protected void Close()
    {
        if (IsClosed) return;
        IsClosed = true;
        Closed?.Invoke();
    }
}
