using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EvnoNo.App.ViewModels;

public sealed partial class RemotePasswordViewModel : ModalViewModel
{
    /// <summary>
    /// Continuations run asynchronously so the awaiting code doesn't run inline inside Submit,
    /// Cancel or Dismiss before Close finishes.
    /// </summary>
    private readonly TaskCompletionSource<string?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public RemotePasswordViewModel(string machineName, bool retry)
    {
        MachineName = machineName;
        IsRetry = retry;
    }

    public string MachineName { get; }

    public bool IsRetry { get; }

    /// <summary>The operator's password, or null when they cancelled.</summary>
    public Task<string?> Answer => _answer.Task;

    [ObservableProperty]
    private string _password = string.Empty;

    /// <summary>
    /// Remember starts on, so the operator must opt out.
    /// </summary>
    [ObservableProperty]
    private bool _remember = true;

    [RelayCommand]
    private void Submit()
    {
        // An empty password isn't sent.
        if (Password.Length == 0)
        {
            return;
        }

        // TrySetResult keeps the first answer; a later Dismiss or Cancel setting null is ignored,
        // so the password is never overwritten.
        _answer.TrySetResult(Password);
        Close();
    }

    [RelayCommand]
    private void Cancel()
    {
        _answer.TrySetResult(null);
        Close();
    }

    public override void Dismiss()
    {
        // Closed any other way than Submit or Cancel: treat it as a cancel, so the one
        // connection waiting on this box doesn't wait forever.
        _answer.TrySetResult(null);
        base.Dismiss();
    }
}
