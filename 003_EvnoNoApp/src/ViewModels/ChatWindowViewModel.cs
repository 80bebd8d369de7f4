/*
 * Backs a chat window for one host session. Incoming messages are appended by Receive, which also
 * raises MessageArrived. Outgoing drafts are echoed locally under the machine name before being
 * sent through the session. Close switches the window out of the live state so sending stops while
 * the history stays visible.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Session;
using EvnoNo.Protocol.Messages;
using System.Collections.ObjectModel;

namespace EvnoNo.App.ViewModels;

/// <summary>
/// Ziyaretçiyle yazışma penceresi. Oturum kapandığında pencere açık kalır; gönderme durur ve nedeni gösterilir.
/// </summary>
public sealed partial class ChatWindowViewModel : ViewModelBase
{
    private readonly HostSession _session;

    public ChatWindowViewModel(HostSession session, string machineName)
    {
        _session = session;
        MachineName = machineName;
        Title = string.IsNullOrWhiteSpace(session.ViewerName) ? "Sohbet" : $"Sohbet — {session.ViewerName}";
    }

    [ObservableProperty]
    private string _draft = string.Empty;

    [ObservableProperty]
    private bool _isLive = true;

    [ObservableProperty]
    private string _status = string.Empty;

    public ObservableCollection<ChatEntry> Messages { get; } = new();

    public string Title { get; }

    public string MachineName { get; }

    /// <summary>Yeni bir ileti geldiğinde tetiklenir.</summary>
    public event Action? MessageArrived;

    public void Receive(ChatMessage message)
    {
        // A timestamp of zero or less counts as missing and is replaced with the receive time.
        Messages.Add(new ChatEntry(message.Sender, message.Text, message.SentAtUnixMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(message.SentAtUnixMs) : DateTimeOffset.UtcNow));
        MessageArrived?.Invoke();
    }

    public void Close(string reason)
    {
        IsLive = false;
        // An empty reason falls back to a default ending message.
        Status = string.IsNullOrWhiteSpace(reason) ? "Oturum sona erdi." : reason;
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        if (!IsLive || string.IsNullOrWhiteSpace(Draft))
        {
            return;
        }

        string text = Draft.Trim();
        // The draft is cleared and echoed before the await, so the entry stays even if sending
        // fails; the failure shows only in Status.
        Draft = string.Empty;
        Messages.Add(new ChatEntry(MachineName, text, DateTimeOffset.UtcNow));

        try
        {
            await _session.SendChatAsync(text).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
    }
}
