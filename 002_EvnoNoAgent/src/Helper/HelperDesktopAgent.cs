using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using EvnoNo.Agent.Capture.Windows;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Helper;

/// <summary>
/// The <c>--helper-desktop N</c> process the helper service starts in console session N as the
/// system account. It follows the input desktop wherever it goes (the user's, the lock screen, a
/// consent prompt), and serves that picture and takes input for it over the session's pipe, for
/// the agent's <see cref="HelperClient"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HelperDesktopAgent
{
    private const int FrameIntervalMs = 100;
    private const int KeepaliveMs = 1000;

    public static async Task<int> RunAsync(int sessionId, CancellationToken cancellationToken)
    {
        HelperLog.Write($"desktop: serving session {sessionId}");
        HelperNative.UsePhysicalPixels();
        while (!cancellationToken.IsCancellationRequested)
        {
            using var pipe = CreatePipe(sessionId);
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                await ServeAsync(pipe, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidDataException)
            {
                // The agent went away; wait for the next one.
                HelperLog.Write("desktop: connection ended: " + ex.Message);
            }
        }
        HelperLog.Write("desktop: stopped");
        return 0;
    }

    /// <summary>
    /// The pipe is created by this system-account process, so its owner is the system account,
    /// which is what the agent checks before it trusts a frame; the user it serves may read and
    /// write it.
    /// </summary>
    private static NamedPipeServerStream CreatePipe(int sessionId)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(HelperChannel.PipeName(sessionId), PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>
    /// Reads input on one task while one thread, which can move between desktops because it owns
    /// no windows, captures, plays the input and sends the frames.
    /// </summary>
    private static async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var inputs = new ConcurrentQueue<InputEvent>();
        var injector = new SendInputInjector();
        var desk = new Thread(() => DeskLoop(pipe, inputs, injector, connection.Token)) { IsBackground = true, Name = "EvnoNo helper desk" };
        desk.Start();
        try
        {
            var buffer = Array.Empty<byte>();
            while (!connection.IsCancellationRequested)
            {
                var message = await HelperChannel.ReadAsync(pipe, length =>
                {
                    if (buffer.Length < length) buffer = new byte[length];
                    return buffer;
                }, connection.Token).ConfigureAwait(false);
                if (message is null)
                    break;
                if (message.Value.Kind == HelperMessage.Input)
                {
                    try { inputs.Enqueue(JsonSerializer.Deserialize<InputEvent>(message.Value.Body.Span, EvnoNoJson.Options)); }
                    catch (JsonException) { }
                }
                else if (message.Value.Kind == HelperMessage.SecureAttention)
                {
                    // This process runs as the system account, which SendSAS asks for.
                    HelperLog.Write(injector.TrySendSecureAttention() ? "desktop: Ctrl+Alt+Del sent" : "desktop: Ctrl+Alt+Del could not be sent");
                }
            }
        }
        finally
        {
            await connection.CancelAsync().ConfigureAwait(false);
            desk.Join(TimeSpan.FromSeconds(2));
        }
    }

    private static void DeskLoop(NamedPipeServerStream pipe, ConcurrentQueue<InputEvent> inputs, SendInputInjector injector, CancellationToken cancellationToken)
    {
        string? desktop = null;
        var pixels = Array.Empty<byte>();
        var previous = Array.Empty<byte>();
        var lastSent = 0L;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var name = HelperNative.AttachToInputDesktop();
                if (name is not null && name != desktop)
                {
                    desktop = name;
                    Write(pipe, HelperMessage.Hello, JsonSerializer.SerializeToUtf8Bytes(new { desktop = name }), cancellationToken);
                }

                var (width, height) = HelperNative.PrimaryScreen();
                var screen = new MonitorDescriptor { Index = 0, Name = desktop ?? "", X = 0, Y = 0, Width = width, Height = height, IsPrimary = true };
                while (inputs.TryDequeue(out var input))
                    injector.Inject(input, screen);

                if (HelperNative.CapturePrimaryScreen(ref pixels, out width, out height, out var stride))
                {
                    var length = stride * height;
                    // An unchanged picture is not sent again; a keepalive shows the helper is still there.
                    if (previous.Length != length || !pixels.AsSpan(0, length).SequenceEqual(previous))
                    {
                        var body = new byte[12 + length];
                        BinaryPrimitives.WriteInt32LittleEndian(body, width);
                        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(4), height);
                        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(8), stride);
                        pixels.AsSpan(0, length).CopyTo(body.AsSpan(12));
                        previous = pixels.AsSpan(0, length).ToArray();
                        Write(pipe, HelperMessage.Frame, body, cancellationToken);
                        lastSent = Environment.TickCount64;
                    }
                }
                if (Environment.TickCount64 - lastSent >= KeepaliveMs)
                {
                    Write(pipe, HelperMessage.Keepalive, ReadOnlyMemory<byte>.Empty, cancellationToken);
                    lastSent = Environment.TickCount64;
                }
                cancellationToken.WaitHandle.WaitOne(FrameIntervalMs);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The pipe closed; the reader ends the connection.
        }
    }

    private static void Write(Stream pipe, HelperMessage kind, ReadOnlyMemory<byte> body, CancellationToken cancellationToken)
        => HelperChannel.WriteAsync(pipe, kind, body, cancellationToken).GetAwaiter().GetResult();
}
