/*
 * Drives the viewer side of one remote-control connection over a single FrameChannel.
 * AuthenticateAsync sends a password proof or a bare answer and, once the host accepts, sets up
 * the file, tunnel, audio and clipboard helpers from the granted permissions. RunAsync then runs a
 * receive loop that routes each frame by its channel to video decoding, control handling, file
 * transfer, audio, tunnels, clipboard or chat. Beside the loop, two pumps share a token linked to
 * the caller's token and to the session lifetime: one flushes queued input every 8 ms and one
 * sends a heartbeat every 10 s. EndAsync records a reason and cancels the lifetime, which the loop
 * reports through Ended, and DisposeAsync releases the helpers and the channel.
 */
using System.Diagnostics;
using EvnoNo.Agent.Clipboard;
using EvnoNo.Agent.Encoding;
using EvnoNo.Agent.FileSystem;
using EvnoNo.Agent.Tunnels;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;

namespace EvnoNo.Agent.Session;

/// <summary>
/// An authenticated remote-control session. Owns the channel, the decode pipeline and the input
/// queue for the lifetime of one viewer.
/// </summary>
public sealed class ViewerSession : IAsyncDisposable
{
    /// <summary>
    /// The one channel every helper and pump sends on; disposed last in DisposeAsync.
    /// </summary>
    private readonly FrameChannel _channel;
    /// <summary>
    /// Cancelled by EndAsync and DisposeAsync; Core links it with the caller's token so that either
    /// one stops the loop and both pumps.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;
    /// <summary>
    /// Holds the single Core task, so repeated RunAsync calls return the same running loop instead
    /// of starting a second receiver.
    /// </summary>
    private Task? _run;
    /// <summary>
    /// Guards _pendingInput, which SendInput fills from the caller's thread while the input pump
    /// drains it from another.
    /// </summary>
    private readonly Lock _inputGate = new();
    private readonly List<InputEvent> _pendingInput = [];
    /// <summary>
    /// Monotonic clock used only by SampleFrameRate; it starts at construction, so the first rate
    /// window also covers the handshake.
    /// </summary>
    private readonly Stopwatch _uptime = Stopwatch.StartNew();
    private FileTransferService? _files;
    private ClipboardSync? _clipboard;
    private TcpTunnelClient? _tunnels;
    /// <summary>
    /// Holds only the latest print request; a new RequestPrintAsync replaces it, and the receive
    /// loop completes or fails whichever one is current.
    /// </summary>
    private TaskCompletionSource<RequestPrintToPdf>? _printing;
    private Audio.IAudioPlayback? _audioPlayback;
    private Audio.OpusAudioDecoder? _audioDecoder;

    private int _framesThisSecond;
    private long _lastFpsSampleMs;
    private Task? _inputPump;
    /// <summary>
    /// First reason passed to EndAsync; the loop reports it when cancellation ends the session.
    /// </summary>
    private string? _endReason;
    /// <summary>
    /// Starts far in the past so the first KeyFrameNeeded always passes the one-second throttle:
    /// any tick count minus -10,000 is at least 10,000.
    /// </summary>
    private long _lastKeyFrameRequest = -10_000;

    public ViewerSession(FrameChannel channel, Transport.TransportMode transport)
    {
        _channel = channel;
        Statistics.Transport = transport;

        // Limits key-frame requests to one per second. For example, a request sent at tick 5,000
        // causes a second signal at 5,600 to be dropped (600 < 1,000), while a signal at 6,100 is
        // sent. The send is fire-and-forget.
        Decoder.KeyFrameNeeded += () =>
        {
            var now = Environment.TickCount64;
            if (now - _lastKeyFrameRequest < 1_000)
            {
                return;
            }

            _lastKeyFrameRequest = now;
            _ = RequestKeyFrameQuietlyAsync();
        };
    }

    /// <summary>
    /// Swallows the send failures expected while the connection closes, so the discarded task from
    /// the KeyFrameNeeded handler does not fault with them.
    /// </summary>
    private async Task RequestKeyFrameQuietlyAsync()
    {
        try
        {
            await RequestKeyFrameAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OperationCanceledException)
        {
        }
    }

    public FrameDecoder Decoder { get; } = new();

    public SessionStatistics Statistics { get; } = new();

    /// <summary>The rights granted by the host. A session without <see cref="SessionPermissions.ControlInput"/> shows, it does not drive.</summary>
    public SessionPermissions Permissions { get; private set; } = new();

    /// <summary>
    /// When <see cref="Permissions"/> allows file transfers, whether the clipboard may move files as well
    /// as text. The text still syncs either way.
    /// </summary>
    public bool ShareClipboardFiles { get; set; } = true;

    /// <summary>Where a PDF printed on the remote machine lands.</summary>
    public string DownloadDirectory { get; set; } = new Client.AgentSettings().ResolveDownloadDirectory();

    /// <summary>
    /// Null until AuthenticateAsync has received SessionReady.
    /// </summary>
    public SessionReady? Ready { get; private set; }

    /// <summary>The host pointer, last reported through <see cref="VideoPacketType.CursorPosition"/>.</summary>
    public RemoteCursor? Cursor { get; private set; }

    /// <summary>
    /// Throws until AuthenticateAsync succeeds, because _files is only created there.
    /// </summary>
    public FileTransferService Files => _files ?? throw new InvalidOperationException("The session is not ready yet.");

    /// <summary>
    /// Raised on the receive loop after each frame that decodes successfully.
    /// </summary>
    public event Action? FrameArrived;

    /// <summary>
    /// Raw video-channel payloads as they come off the wire, before decoding. The viewer records these
    /// verbatim so a session can be played back later without re-encoding anything. Delivered on the
    /// receive loop, so a handler must be cheap - it should hand the bytes off rather than do work.
    /// </summary>
    public event Action<ReadOnlyMemory<byte>>? VideoPacketReceived;
    public event Action<RemoteCursor>? CursorMoved;
    public event Action<ChatMessage>? ChatReceived;
    public event Action<SessionPermissions>? PermissionsChanged;
    public event Action<MonitorLayout>? MonitorsChanged;
    public event Action<SystemStats>? SystemStatsReceived;
    public event Action<ElevationResult>? ElevationAnswered;
    public event Action<HostNotice>? NoticeReceived;
    /// <summary>
    /// Raised once from the finally block of the receive loop, with the reason the session ended.
    /// </summary>
    public event Action<string?>? Ended;

    /// <summary>
    /// Performs the password handshake the host asks for, or answers without a proof.
    /// </summary>
    public async Task<string?> AuthenticateAsync(
        AuthChallenge challenge,
        string? unattendedPassword,
        byte[] viewerEphemeralKey,
        byte[] hostEphemeralKey,
        CancellationToken cancellationToken)
    {
        AuthProof proof;

        // The proof path needs all three: a password from the caller, a host that accepts the
        // password method, and a salt. Otherwise the answer carries no proof.
        if (unattendedPassword is not null
            && challenge.AcceptedMethods.Contains(AuthMethod.SessionPassword)
            && challenge.PasswordSalt is { } salt)
        {
            // The host accepts a proof made against its earlier salts too.
            var salts = new List<string> { salt };
            // Proofs are built in order, current salt first. With one alternate salt, the host
            // receives two proofs.
            salts.AddRange(challenge.AlternatePasswordSalts);

            // The transcript is built from the host's challenge and both ephemeral keys, and every
            // proof below is computed over it.
            var transcript = HandshakeTranscript.ForPasswordProof(
                Convert.FromBase64String(challenge.Challenge), viewerEphemeralKey, hostEphemeralKey);

            var proofs = new List<string>(salts.Count);
            foreach (var s in salts)
            {
                var derived = PasswordHasher.DeriveKey(unattendedPassword, Convert.FromBase64String(s));
                proofs.Add(Convert.ToBase64String(PasswordHasher.ComputeProof(derived, transcript)));
                // Clears the derived key as soon as its proof is made, so it does not stay in
                // memory while the next salt is processed.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(derived);
            }

            proof = new AuthProof { Method = AuthMethod.SessionPassword, Proofs = proofs.ToArray() };
        }
        else
        {
            // No signed proof: the host decides by its own policy whether to let the session in.
            proof = new AuthProof { Method = AuthMethod.None };
        }

        await SessionHandshake.SendControlAsync(_channel, proof, cancellationToken).ConfigureAwait(false);

        var result = await SessionHandshake.ReceiveControlAsync<AuthResult>(_channel, cancellationToken).ConfigureAwait(false);
        // Returns a reason on refusal. The method returns null only on success, so callers treat
        // null as accepted.
        if (result.Success != true)
        {
            return result.FailureReason ?? "The remote machine refused the connection.";
        }

        // The permissions from AuthResult are replaced right after by those in SessionReady, and
        // only the latter are announced.
        Permissions = result.Permissions;

        var ready = await SessionHandshake.ReceiveControlAsync<SessionReady>(_channel, cancellationToken).ConfigureAwait(false);
        Ready = ready;
        Permissions = ready.Permissions;
        PermissionsChanged?.Invoke(Permissions);

        // Helpers are created only after SessionReady. StartAudio and StartClipboard read
        // Permissions, so they must follow its assignment above.
        _files = new FileTransferService(_channel);
        _tunnels = new TcpTunnelClient(_channel);
        StartAudio();
        StartClipboard();

        return null;
    }

    /// <summary>Text copied on the remote machine, applied to the local clipboard.</summary>
    public event Action<string>? ClipboardReceived;

    public bool IsClipboardShared => _clipboard is not null;

    /// <summary>Files copied on the remote machine, after they finish downloading here.</summary>
    public event Action<IReadOnlyList<string>>? ClipboardFilesReceived;

    /// <summary>
    /// Safe to call more than once. It returns early when a clipboard sync already exists, when
    /// sharing is not permitted, or when no local clipboard access can be created. PermissionUpdate
    /// calls it again when sharing is granted later.
    /// </summary>
    private void StartClipboard()
    {
        if (_clipboard is not null || !Permissions.ShareClipboard)
        {
            return;
        }

        var access = ClipboardFactory.TryCreate();
        if (access is null)
        {
            return;
        }

        // File copying through the clipboard needs both the host's file-transfer right and the
        // local ShareClipboardFiles choice; uploads are routed through the file service.
        _clipboard = new ClipboardSync(_channel, access)
        {
            FilesEnabled = Permissions.TransferFiles && ShareClipboardFiles,
            SendFile = (local, remote, token) => _files?.UploadAsync(local, remote, token) ?? Task.CompletedTask,
        };
        _clipboard.Received += text => ClipboardReceived?.Invoke(text);
        _clipboard.FilesReceived += paths => ClipboardFilesReceived?.Invoke(paths);
        _clipboard.Start();
    }

    /// <summary>Playback volume of the remote machine's sound, 0-100. 0 when Opus is unavailable.</summary>
    public int AudioVolume
    {
        // Reads as 0 and ignores writes while no playback exists.
        get => _audioPlayback?.Volume ?? 0;
        set => _audioPlayback?.Volume = value;
    }

    public bool IsAudioPlaying => _audioPlayback is not null;

    /// <summary>
    /// Starts audio only when the host allows audio capture and the platform supports playback.
    /// </summary>
    private void StartAudio()
    {
        // Where playback is unavailable the session runs without audio rather than failing to connect.
        if (!Permissions.CaptureAudio || !Audio.AudioFactory.IsSupported)
        {
            return;
        }

        try
        {
            _audioPlayback = Audio.AudioFactory.TryCreatePlayback();
            if (_audioPlayback is null)
            {
                return;
            }

            _audioDecoder = new Audio.OpusAudioDecoder();
            _audioPlayback.Start();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure while starting audio leaves both fields null, so HandleAudio drops audio
            // frames instead of half-using a broken pipeline. What was created is released first.
            _audioPlayback?.Dispose();
            _audioDecoder?.Dispose();
            _audioPlayback = null;
            _audioDecoder = null;
        }
    }

    /// <summary>
    /// Audio frames are dropped unless both the decoder and the playback started. Only the decoded
    /// sample count is written, so a packet that yields zero frames writes nothing.
    /// </summary>
    private void HandleAudio(ReadOnlySpan<byte> payload)
    {
        if (_audioDecoder is null || _audioPlayback is null)
        {
            return;
        }

        var frames = _audioDecoder.Decode(payload, out var pcm);
        if (frames > 0)
        {
            _audioPlayback.Write(pcm.AsSpan(0, frames));
        }
    }

    /// <summary>
    /// Runs the session until either side disconnects.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken)
    {
        // The session window's tabs share one view, which asks again each time a tab is shown.
        return _run ??= Core(cancellationToken);

        // Started once through _run; owns both pumps and raises Ended exactly when it finishes.
        async Task Core(CancellationToken cancellationToken)
        {
            // Linked so that either the caller's token or EndAsync and DisposeAsync stop the loop
            // and both pumps together.
            using var pumps = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            var token = pumps.Token;

            // Kept in a field, unlike the heartbeat task, though only this method awaits it.
            _inputPump = InputPumpAsync(token);
            var heartbeat = HeartbeatAsync(token);

            // Default reason, used when the loop stops because the token was cancelled without an
            // exception.
            string? reason = "The session ended.";

            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The frame is disposed at the end of each pass, so anything kept beyond this
                    // pass must be copied out of it first.
                    using var frame = await _channel.ReceiveAsync(token).ConfigureAwait(false);
                    // A null frame means the peer closed the channel in an orderly way rather than
                    // with an error.
                    if (frame is null)
                    {
                        EndKind = SessionEndKind.ConnectionLost;
                        reason = "The remote machine closed the connection.";
                        break;
                    }

                    Statistics.BytesReceived = _channel.BytesReceived;
                    Statistics.BytesSent = _channel.BytesSent;

                    switch (frame.Channel)
                    {
                        case ChannelId.Video:
                            // The payload must outlive the pooled frame before it reaches the viewer's
                            // recorder, so the copy is taken once and shared by decoder and recorder.
                            var packet = frame.ToArray();
                            // A decode fault or an exception from the recorder counts as one
                            // dropped frame, and the loop keeps running instead of ending the
                            // session.
                            try
                            {
                                HandleVideo(packet);
                                VideoPacketReceived?.Invoke(packet);
                            }
                            catch (Exception decodeFault) when (decodeFault is not OperationCanceledException)
                            {
                                Statistics.DroppedFrames++;
                            }
                            break;

                        case ChannelId.Control:
                            // A non-null reason from a control message ends the loop. The return
                            // still runs the finally block, so Ended fires with that reason.
                            var controlReason = await HandleControlAsync(frame.ToArray(), token).ConfigureAwait(false);
                            if (controlReason is not null)
                            {
                                reason = controlReason;
                                return;
                            }
                            break;

                        case ChannelId.FileTransfer:
                            if (_files is not null)
                            {
                                await _files.HandleFrameAsync(frame.ToArray(), token).ConfigureAwait(false);
                            }
                            break;

                        case ChannelId.Audio:
                            // Audio is decoded straight from the pooled payload without a copy,
                            // since HandleAudio finishes before the frame is disposed.
                            HandleAudio(frame.Payload);
                            break;

                        case ChannelId.TcpTunnel:
                            // Tunnels get their own copy of the payload.
                            _tunnels?.HandleFrame(frame.Payload.ToArray());
                            break;

                        case ChannelId.Clipboard:
                            _clipboard?.HandleFrame(frame.Payload);
                            break;

                        case ChannelId.Chat:
                            // A chat payload that deserializes to null is dropped silently.
                            var chat = EvnoNoJson.Deserialize<ChatMessage>(frame.Payload);
                            if (chat is not null)
                            {
                                ChatReceived?.Invoke(chat);
                            }
                            break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from EndAsync reports the reason the viewer gave; a cancellation
                // without one gets the generic text.
                reason = _endReason ?? "The session was closed.";
            }
            catch (Exception exception)
            {
                // Any other exception counts as a lost connection unless an end kind was already
                // recorded, and its message becomes the reason.
                if (EndKind is SessionEndKind.Unknown)
                {
                    EndKind = SessionEndKind.ConnectionLost;
                }
                reason = exception.Message;
            }
            finally
            {
                // Cancels the pumps before awaiting them. Without this, the heartbeat's 10-second
                // timer could delay Ended when the loop exits on a closed connection. The linked
                // source, as DisposeAsync may already have disposed _lifetime.
                await pumps.CancelAsync().ConfigureAwait(false);
                await SwallowAsync(heartbeat).ConfigureAwait(false);
                await SwallowAsync(_inputPump).ConfigureAwait(false);

                // A print request still waiting fails with the session's end reason instead of
                // hanging.
                _printing?.TrySetException(new IOException(reason));
                Ended?.Invoke(reason);
            }
        }
    }

    /// <summary>
    /// The first byte selects the packet kind. Empty payloads and unknown kinds are ignored.
    /// </summary>
    private void HandleVideo(ReadOnlyMemory<byte> payload)
    {
        if (payload.IsEmpty)
        {
            return;
        }

        var type = (VideoPacketType)payload.Span[0];
        switch (type)
        {
            case VideoPacketType.Frame:
                if (Decoder.Decode(payload))
                {
                    Statistics.FramesReceived++;
                    Statistics.PipelineLatencyMs = Decoder.LastLatencyMs;
                    SampleFrameRate();
                    FrameArrived?.Invoke();
                }
                else
                {
                    // On a rejected frame, the statistic takes the decoder's own dropped count.
                    Statistics.DroppedFrames = Decoder.DroppedFrames;
                }
                break;

            case VideoPacketType.CursorShape:
                var shape = CursorShapePacket.Parse(payload);
                // A new shape keeps the last known position, or 0,0 when no position has arrived
                // yet.
                Cursor = new RemoteCursor(
                    Cursor?.X ?? 0, Cursor?.Y ?? 0,
                    shape.Pixels.ToArray(), (int)shape.Width, (int)shape.Height,
                    (int)shape.HotspotX, (int)shape.HotspotY,
                    IsVisible: !shape.IsHidden);
                CursorMoved?.Invoke(Cursor);
                break;

            case VideoPacketType.CursorPosition:
                var position = CursorPositionPacket.Parse(payload.Span);
                // A position update before the first shape is still worth showing, so the cursor
                // moves well before its skin arrives.
                Cursor = Cursor is null
                    ? new RemoteCursor(position.X, position.Y, null, 0, 0, 0, 0, IsVisible: true)
                    : Cursor with { X = position.X, Y = position.Y };
                CursorMoved?.Invoke(Cursor);
                break;
        }
    }

    /// <summary>
    /// Reports the rate over windows of at least one second. For example, 45 frames over 1,020 ms
    /// gives 45 × 1000 / 1020 ≈ 44.1 fps, after which the count and the window start reset.
    /// </summary>
    private void SampleFrameRate()
    {
        _framesThisSecond++;
        var now = _uptime.ElapsedMilliseconds;
        if (now - _lastFpsSampleMs >= 1000)
        {
            Statistics.FramesPerSecond = _framesThisSecond * 1000.0 / (now - _lastFpsSampleMs);
            _framesThisSecond = 0;
            _lastFpsSampleMs = now;
        }
    }

    /// <summary>
    /// Returns null to keep the session running, or a reason that makes the receive loop end the
    /// session.
    /// </summary>
    private async Task<string?> HandleControlAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        var message = EvnoNoJson.DeserializeRequired<ControlMessage>(payload.Span);

        switch (message)
        {
            // Must stay before the general Heartbeat case; otherwise replies would be echoed back
            // as new replies. Round trip uses the timestamp carried in the reply, clamped at 0.
            case Heartbeat heartbeat when heartbeat.IsReply:
                Statistics.RoundTripMs = (int)Math.Max(
                    0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - heartbeat.SentAtUnixMs);
                break;

            // A heartbeat from the host is answered with the same message marked as a reply.
            case Heartbeat heartbeat:
                await SessionHandshake.SendControlAsync(_channel, heartbeat with { IsReply = true }, cancellationToken)
                    .ConfigureAwait(false);
                break;

            case ElevationResult elevation:
                ElevationAnswered?.Invoke(elevation);
                break;

            // An existing clipboard sync is toggled in place. Without one, StartClipboard is tried
            // again in case sharing was just granted. Audio is not started or stopped here.
            case PermissionUpdate update:
                Permissions = update.Permissions;
                if (_clipboard is not null)
                {
                    _clipboard.Enabled = update.Permissions.ShareClipboard;
                    _clipboard.FilesEnabled = update.Permissions.TransferFiles && ShareClipboardFiles;
                }
                else
                {
                    StartClipboard();
                }
                PermissionsChanged?.Invoke(update.Permissions);
                break;

            case SystemStats stats:
                SystemStatsReceived?.Invoke(stats);
                break;

            // Drops the decoder's reference frames, since frames from the old layout cannot
            // predict the new one.
            case MonitorLayout layout:
                // The old reference chain must not survive a monitor change.
                Decoder.Reset();
                MonitorsChanged?.Invoke(layout);
                break;

            case HostNotice notice:
                // Only these two topics affect a pending print. A "print-off" notice fails it with
                // UnauthorizedAccessException, a "print" notice with IOException, and every notice
                // is still announced.
                if (notice.Topic is "print" or "print-off")
                {
                    _printing?.TrySetException(notice.Topic == "print-off"
                        ? new UnauthorizedAccessException(notice.Message)
                        : new IOException(notice.Message));
                }
                NoticeReceived?.Invoke(notice);
                break;

            case RequestPrintToPdf printed:
                _printing?.TrySetResult(printed);
                break;

            case SessionEnd end:
                // ByServer marks the end as revoked; otherwise the peer hung up. The reason
                // returned here ends the loop.
                EndKind = end.ByServer ? SessionEndKind.Revoked : SessionEndKind.PeerHungUp;
                return end.Reason;

            case ProtocolError error:
                return error.Message;
        }

        return null;
    }

    /// <summary>
    /// The password the viewer entered, when the session asked for one.
    /// </summary>
    public string? PasswordUsed { get; set; }

    /// <summary>
    /// Queues input for sending. Mouse motion is coalesced in the queue so a fast pointer does not
    /// flood the channel with thousands of one-pixel moves per second.
    /// </summary>
    public void SendInput(in InputEvent inputEvent)
    {
        // Without the ControlInput right, input is dropped before it is queued.
        if (!Permissions.ControlInput)
        {
            return;
        }

        // A move only replaces the last queued event when that event is also a move. For example,
        // [KeyDown, Move(1,1)] plus Move(2,2) becomes [KeyDown, Move(2,2)], while [Move, KeyDown]
        // plus Move grows to three events, so moves never jump past keys.
        using (_inputGate.EnterScope())
        {
            if (inputEvent.Type == InputEventType.MouseMove && _pendingInput.Count > 0)
            {
                var last = _pendingInput[^1];
                if (last.Type == InputEventType.MouseMove)
                {
                    _pendingInput[^1] = inputEvent;
                    return;
                }
            }

            _pendingInput.Add(inputEvent);
        }
    }

    /// <summary>
    /// Every 8 ms, takes the whole queue under the lock, then encodes and sends it outside the lock
    /// in one Input frame.
    /// </summary>
    private async Task InputPumpAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(8));
        while (await SafeTickAsync(timer, cancellationToken).ConfigureAwait(false))
        {
            InputEvent[] batch;
            using (_inputGate.EnterScope())
            {
                if (_pendingInput.Count == 0)
                {
                    continue;
                }

                batch = [.. _pendingInput];
                _pendingInput.Clear();
            }

            // Sized by each event's maximum encoded size. The rented array may be larger, and only
            // the bytes actually written are sent.
            var size = batch.Sum(e => e.MaxEncodedSize);
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(size);
            try
            {
                var offset = 0;
                foreach (var inputEvent in batch)
                {
                    offset += inputEvent.WriteTo(buffer.AsSpan(offset));
                }

                await _channel.SendAsync(ChannelId.Input, buffer.AsMemory(0, offset), cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
                // A send failure stops this pump for the rest of the session; events queued
                // afterwards are not sent.
                return;
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }

    /// <summary>
    /// The first heartbeat goes out 10 s after the loop starts, and a send failure stops the
    /// heartbeats.
    /// </summary>
    private async Task HeartbeatAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        while (await SafeTickAsync(timer, cancellationToken).ConfigureAwait(false))
        {
            try
            {
                await SessionHandshake.SendControlAsync(_channel, new Heartbeat(), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
                return;
            }
        }
    }

    public Task SelectMonitorAsync(int index, CancellationToken cancellationToken = default)
    {
        // The decoder is reset before the request, so frames from the old monitor are not decoded
        // against new references.
        Decoder.Reset();
        return SessionHandshake.SendControlAsync(_channel, new SelectMonitor { Index = index }, cancellationToken).AsTask();
    }

    public Task SetQualityAsync(QualityPreset preset, int? maxFps = null, CancellationToken cancellationToken = default)
    {
        return SessionHandshake.SendControlAsync(_channel, new SetQuality { Preset = preset, MaxFps = maxFps }, cancellationToken).AsTask();
    }

    /// <summary>
    /// Recovers a lost frame cheaply: the host answers with one intra frame instead of the viewer
    /// having to reconnect.
    /// </summary>
    public Task RequestKeyFrameAsync(CancellationToken cancellationToken = default)
    {
        return SessionHandshake.SendControlAsync(_channel, new RequestKeyFrame(), cancellationToken).AsTask();
    }

    /// <summary>
    /// Asks the host to render a document to a PDF instead of sending it, downloads the PDF into
    /// <see cref="DownloadDirectory"/> and, with <paramref name="printOnArrival"/>, prints it here.
    /// Returns where the PDF landed; the host's refusal or render error is thrown.
    /// </summary>
    public async Task<string> RequestPrintAsync(string remotePath, bool printOnArrival, CancellationToken cancellationToken = default)
    {
        // Continuations run asynchronously, so completing this request on the receive loop does
        // not run the rest of this method there.
        var answer = new TaskCompletionSource<RequestPrintToPdf>(TaskCreationOptions.RunContinuationsAsynchronously);
        _printing = answer;
        await SessionHandshake.SendControlAsync(
            _channel,
            new RequestPrintToPdf { SourcePath = remotePath, PrintOnArrival = printOnArrival },
            cancellationToken).ConfigureAwait(false);

        // The answer names the PDF on the host, whose separator may not be this machine's.
        var pdf = (await answer.Task.WaitAsync(cancellationToken).ConfigureAwait(false)).SourcePath;
        // Keeps the part after the last '/' or '\\', so a host path "C:\\out\\doc.pdf" lands as
        // "doc.pdf" in DownloadDirectory.
        var local = Path.Combine(DownloadDirectory, pdf[(pdf.LastIndexOfAny(['/', '\\']) + 1)..]);
        await Files.DownloadAsync(pdf, local, cancellationToken).ConfigureAwait(false);
        // Local printing runs on the thread pool. A false result throws after the download, and
        // the message gives the PDF's location.
        if (printOnArrival && !await Task.Run(() => RemotePrinting.PrintLocally(local, printDirectly: true), cancellationToken).ConfigureAwait(false))
        {
            throw new IOException($"The PDF is in {local}, but nothing on this machine could print or open it.");
        }
        return local;
    }

    /// <summary>Asks the host for elevation.</summary>
    public Task RequestElevationAsync(string? reason = null, CancellationToken cancellationToken = default)
    {
        return SessionHandshake.SendControlAsync(
            _channel,
            new RequestElevation { Reason = reason },
            cancellationToken).AsTask();
    }

    /// <summary>What someone at the remote machine is shown while you work on it.</summary>
    public Task SetPrivacyModeAsync(
        bool blankScreen,
        bool blockInput,
        bool lockOnDisconnect,
        CancellationToken cancellationToken = default)
    {
        return SessionHandshake.SendControlAsync(
            _channel,
            new SetPrivacyMode
            {
                BlankRemoteScreen = blankScreen,
                BlockRemoteInput = blockInput,
                LockOnDisconnect = lockOnDisconnect,
            },
            cancellationToken).AsTask();
    }

    /// <summary>The tunnel client of this session.</summary>
    public TcpTunnelClient? Tunnels => _tunnels;

    public ValueTask SendSecureAttentionAsync(CancellationToken cancellationToken = default)
    {
        return SessionHandshake.SendControlAsync(_channel, new RequestSecureAttention(), cancellationToken);
    }

    public ValueTask SendPowerActionAsync(PowerAction action, CancellationToken cancellationToken = default)
    {
        return SessionHandshake.SendControlAsync(_channel, new RequestPowerAction { Action = action }, cancellationToken);
    }

    public ValueTask SendSwitchSidesAsync(
        string numericId, string? displayName, CancellationToken cancellationToken = default)
    {
        return SessionHandshake.SendControlAsync(
            _channel,
            new RequestSwitchSides { NumericId = numericId, DisplayName = displayName },
            cancellationToken);
    }

    public ValueTask SendClipboardAsync(string text, CancellationToken cancellationToken = default)
    {
        return _clipboard?.PublishAsync(text, cancellationToken) ?? ValueTask.CompletedTask;
    }

    public ValueTask SendChatAsync(string sender, string text, CancellationToken cancellationToken = default)
    {
        var payload = EvnoNoJson.SerializeToUtf8(new ChatMessage { Sender = sender, Text = text });
        return _channel.SendAsync(ChannelId.Chat, payload, 0, true, cancellationToken);
    }

    public SessionEndKind EndKind { get; private set; }

    /// <summary>
    /// Viewer-initiated end; the reason becomes _endReason unless one was already recorded.
    /// </summary>
    public Task EndAsync(string reason = "Closed by the viewer.") => EndAsync(reason, byServer: false);

    public async Task EndAsync(string reason, bool byServer)
    {
        // The first reason wins, and the end kind is set only if nothing has set it yet, so a
        // later call cannot overwrite an earlier cause.
        _endReason ??= reason;
        if (EndKind is SessionEndKind.Unknown)
        {
            EndKind = byServer ? SessionEndKind.Revoked : SessionEndKind.LocalHungUp;
        }

        try
        {
            // Sent without a token so the notice is still attempted when the caller's token is
            // cancelled; a closed channel is ignored.
            await SessionHandshake.SendControlAsync(
                    _channel, new SessionEnd { Reason = reason, ByServer = byServer }, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
        }

        // Cancelling the lifetime makes the receive loop end with cancellation and report
        // _endReason.
        await _lifetime.CancelAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Turns cancellation into false, so both pump loops simply stop instead of throwing.
    /// </summary>
    private static async Task<bool> SafeTickAsync(PeriodicTimer timer, CancellationToken cancellationToken)
    {
        try
        {
            return await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Awaits a pump and ignores the faults expected on shutdown: cancellation, IO errors and
    /// disposal. A null task is allowed because _inputPump may not have been set.
    /// </summary>
    internal static async Task SwallowAsync(Task? task)
    {
        if (task is null)
        {
            return;
        }

        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Cancels the lifetime first so the loop and pumps wind down, then releases tunnels, files,
    /// clipboard, audio, decoder and channel, and disposes the lifetime source last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // A refused retry disposes the session once in the loop and once on failure.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        await _lifetime.CancelAsync().ConfigureAwait(false);

        if (_tunnels is not null)
        {
            await _tunnels.DisposeAsync().ConfigureAwait(false);
        }

        if (_files is not null)
        {
            await _files.DisposeAsync().ConfigureAwait(false);
        }
        if (_clipboard is not null)
        {
            await _clipboard.DisposeAsync().ConfigureAwait(false);
            _clipboard = null;
        }

        _audioPlayback?.Stop();
        _audioPlayback?.Dispose();
        _audioDecoder?.Dispose();
        _audioPlayback = null;
        _audioDecoder = null;

        Decoder.Dispose();
        await _channel.DisposeAsync().ConfigureAwait(false);
        _lifetime.Dispose();
    }
}
