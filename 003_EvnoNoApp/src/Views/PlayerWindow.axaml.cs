/*
 * Plays back a recorded remote session in a window by opening a SessionPlayer for the recording's
 * file and handing its decoder to the Screen view. The play button switches between PlayAsync,
 * started with a new cancellation token, and Stop. Player events are posted to the UI thread to
 * update the position text, progress bar and button label. Closing the window stops playback, and
 * Closed disposes the player.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using EvnoNo.Agent.Session;
using EvnoNo.App.Controls;

namespace EvnoNo.App.Views;

public partial class PlayerWindow : Window
{
    private SessionPlayer? _player;
    private CancellationTokenSource? _playback;

    public PlayerWindow()
    {
        InitializeComponent();
    }

    public PlayerWindow(RecordingInfo info) : this()
    {
        Title = $"EvnoNo — {info.RemoteName}  ({info.StartedAt.ToLocalTime():dd.MM.yyyy HH:mm})";

        // A missing path and a failed Open both end in the error path below, which leaves _player
        // null, so toggling and position updates do nothing.
        var player = info.FilePath is not null ? SessionPlayer.Open(info.FilePath) : null;
        if (player is null)
        {
            if (this.FindControl<TextBlock>("InfoText") is { } tb) tb.Text = "Kayıt açılamadı.";
            return;
        }
        _player = player;

        if (this.FindControl<RemoteScreenView>("Screen") is { } screen)
            screen.Decoder = player.Decoder;
        if (this.FindControl<TextBlock>("InfoText") is { } info2)
            info2.Text = $"{info.Width}x{info.Height} · {info.Duration:mm\\:ss}";

        // The handlers post to the UI thread so that the controls are only touched there.
        player.FrameShown += () => Dispatcher.UIThread.Post(UpdatePosition, DispatcherPriority.Background);
        player.Finished += () => Dispatcher.UIThread.Post(() => SetPlayLabel("▶"));

        if (this.FindControl<Button>("PlayButton") is { } play)
            play.Click += (_, _) => TogglePlayback();

        Closing += (_, _) => Stop();
        Closed += async (_, _) =>
        {
            if (_player is not null)
            {
                // The field is cleared before the await, so any UpdatePosition still queued
                // returns early instead of reading a disposed player.
                var p = _player;
                _player = null;
                await p.DisposeAsync();
            }
        };
    }

    private void TogglePlayback()
    {
        if (_player is null) return;
        if (_player.IsPlaying)
        {
            Stop();
        }
        else
        {
            _playback = new CancellationTokenSource();
            SetPlayLabel("⏸");
            _ = _player.PlayAsync(_playback.Token);
        }
    }

    private void Stop()
    {
        _playback?.Cancel();
        _player?.Stop();
        SetPlayLabel("▶");
    }

    private void SetPlayLabel(string text)
    {
        if (this.FindControl<Button>("PlayButton") is { } play)
            play.Content = text;
    }

    private void UpdatePosition()
    {
        if (_player is null) return;
        if (this.FindControl<TextBlock>("PositionText") is { } pos)
            pos.Text = _player.Position.ToString(@"mm\:ss");
        // The zero-duration guard prevents dividing by zero.
        if (this.FindControl<ProgressBar>("Progress") is { } bar && _player.Info.Duration > TimeSpan.Zero)
            bar.Value = Math.Clamp(_player.Position / _player.Info.Duration, 0, 1);
    }
}
