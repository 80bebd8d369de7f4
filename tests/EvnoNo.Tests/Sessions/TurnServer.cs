using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace EvnoNo.Tests.Sessions;

/// <summary>Debian's coturn on loopback, one user (evnono / turn-pass), killed again on dispose.</summary>
internal sealed class TurnServer : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// GetTempFileName creates the empty file that coturn is given as its database, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _database = Path.GetTempFileName();

    private TurnServer(int port)
    {
        Port = port;
        var start = new ProcessStartInfo("turnserver")
        {
            ArgumentList =
            {
                "-n", "--listening-ip=127.0.0.1", "--relay-ip=127.0.0.1", $"--listening-port={port}",
                "--lt-cred-mech", "--user=evnono:turn-pass", "--realm=evnono.test", "--allow-loopback-peers",
                "--no-cli", "--no-tls", "--no-dtls", "--no-udp", $"--db={_database}", "--log-file=stdout",
            },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        _process = Process.Start(start)!;
        // Both redirected streams are drained in the background, so coturn never blocks on a full
        // pipe while it logs to stdout.
        _ = _process.StandardOutput.ReadToEndAsync();
        _ = _process.StandardError.ReadToEndAsync();
    }

    public int Port { get; }

    /// <summary>Started and accepting on a free port.</summary>
    public static TurnServer Start()
    {
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            // Port 0 lets the OS choose a free loopback port. The probe is disposed before coturn
            // starts, so coturn can bind that port.
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        var server = new TurnServer(port);
        // Polls every 50 ms until a TCP connect succeeds. After about 5 seconds the filter no
        // longer matches, and the SocketException escapes from Start.
        for (var waited = 0; ; waited += 50)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return server;
            }
            catch (SocketException) when (waited < 5_000)
            {
                Thread.Sleep(50);
            }
        }
    }

    public void Dispose()
    {
        // Waiting for the exit before deleting keeps the database file from being in use.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        File.Delete(_database);
    }
}
