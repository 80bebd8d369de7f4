using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace EvnoNo.Agent.Client;

/// <summary>
/// Ensures the agent is a singleton per data directory and gives the second instance
/// a way to hand its work (typically a remote-support request that relaunched us
/// elevated) to the running one.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private CancellationTokenSource? _listening;

    private SingleInstance(Mutex mutex, string pipeName, bool isFirst)
    {
        _mutex = mutex;
        _pipeName = pipeName;
        IsFirst = isFirst;
    }

    public bool IsFirst { get; }

    public event Action<string>? MessageReceived;

    /// <param name="waitFor">
    /// How long to hold for the singleton to become free before giving up. An instance
    /// relaunching itself elevated starts before the original has closed, so claiming
    /// the mutex immediately loses the race and exits a second too soon.
    /// </param>
    public static SingleInstance Acquire(TimeSpan waitFor = default)
    {
        // One agent per data directory: the mutex and pipe names are keyed on it.
        var scope = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(AgentSettings.DataDirectory.ToLowerInvariant())))[..16];
        // With the default waitFor the deadline is now, so only one attempt is made; 2 seconds
        // allows about ten attempts 200 ms apart. The data directory is lowercased so paths that
        // differ only in case share one instance.
        var deadline = DateTime.UtcNow + waitFor;
        while (true)
        {
            // Ownership is granted only when this call creates the mutex; a non-first instance
            // holds an unowned handle.
            var mutex = new Mutex(initiallyOwned: true, $"Local\\EvnoNo-{scope}", out var isFirst);
            if (isFirst || DateTime.UtcNow >= deadline)
            {
                return new SingleInstance(mutex, $"EvnoNo-{scope}", isFirst);
            }

            // An open handle keeps the named mutex alive after the owner exits, so it is closed
            // before retrying, or every later attempt would find it existing.
            mutex.Dispose();
            Thread.Sleep(200);
        }
    }

    public void Listen()
    {
        if (!IsFirst || _listening is not null)
        {
            return;
        }

        _listening = new CancellationTokenSource();
        _ = ListenAsync(_listening.Token);
    }

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    _pipeName, PipeDirection.In, maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);

                using var reader = new StreamReader(server, System.Text.Encoding.UTF8);
                // A message ends when the sender closes its end, so each connection carries
                // exactly one message.
                var message = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    MessageReceived?.Invoke(message.Trim());
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Not cancellable, so the pause cannot throw out of the loop; the loop condition
                // ends it instead.
                await Task.Delay(200, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Sends a message to the running instance. Returns false when there is none.</summary>
    public bool TrySend(string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            // Returns false when no instance accepts within 2 seconds.
            client.Connect(timeout: 2000);
            using var writer = new StreamWriter(client, System.Text.Encoding.UTF8);
            writer.Write(message);
            writer.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _listening?.Cancel();
        _listening?.Dispose();
        if (IsFirst)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when called from a thread that does not
                // own the mutex; it is swallowed so the handle is still closed.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        _mutex.Dispose();
    }
}
