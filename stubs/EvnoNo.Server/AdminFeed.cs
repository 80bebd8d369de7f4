// Stand-in for the EvnoNo server, which is not part of this repository: what its administrators
// do from their console, which the stand-in does not have. Each comes from a file named at start
// and watched, as the announcement is (AnnouncementFeed):
//   Policy   saving it tells every device online to fetch the policy again (ConfigurationChanged)
//   Release  the installer appearing or changing publishes ReleaseVersion on ReleaseChannel
//            (ReleasePublished)
//   Blocked  one numeric device id a line, optionally followed by the reason: a device newly listed
//            is blocked (AccessBlocked), one taken off the list is let back in (AccessRestored)

using System.Security.Cryptography;
using System.Text.Json;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace EvnoNo.Server;

public sealed class AdminFeed(IHubContext<SignalingHub> hub, ServerStore store, IConfiguration configuration, ILogger<AdminFeed> logger) : IDisposable
{
    public const string DefaultBlockedReason = "This machine has been blocked by an administrator.";

    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly SemaphoreSlim _reloading = new(1, 1);

    /// <summary>The ClientPolicy every device gets, sent as written.</summary>
    public string Policy { get; private set; } = "{}";

    /// <summary>The installer offered and its SHA-256; null while there is none.</summary>
    public (FileInfo File, string Sha256)? Release { get; private set; }

    public void Start()
    {
        Watch(configuration["Policy"], ReloadPolicyAsync);
        Watch(configuration["Release"], ReloadReleaseAsync);
        Watch(configuration["Blocked"], ReloadBlockedAsync);
    }

    /// <summary>Reads the file now (a bad one stops the server), then again after each save.</summary>
    private void Watch(string? path, Func<string, Task> reload)
    {
        if (path is null)
        {
            return;
        }

        path = Path.GetFullPath(path);
        reload(path).GetAwaiter().GetResult();
        var watcher = new FileSystemWatcher(Path.GetDirectoryName(path)!, Path.GetFileName(path));
        watcher.Changed += (_, _) => _ = ReloadAsync();
        watcher.Created += (_, _) => _ = ReloadAsync();
        watcher.Deleted += (_, _) => _ = ReloadAsync();
        watcher.Renamed += (_, _) => _ = ReloadAsync();
        watcher.EnableRaisingEvents = true;
        _watchers.Add(watcher);

        async Task ReloadAsync()
        {
            // Editors write in several steps; read once they are done, one file at a time.
            await Task.Delay(300);
            await _reloading.WaitAsync();
            try
            {
                await reload(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                logger.LogWarning("{Path} could not be read: {Message}", path, ex.Message);
            }
            finally
            {
                _reloading.Release();
            }
        }
    }

    private async Task ReloadPolicyAsync(string path)
    {
        var text = File.Exists(path) ? File.ReadAllText(path) : "{}";
        // Checked before it is handed out; one save raises several events, only a change is sent.
        _ = JsonSerializer.Deserialize<ClientPolicy>(text, EvnoNoJson.Options);
        if (text == Policy)
        {
            return;
        }

        Policy = text;
        await hub.Clients.All.SendAsync("ConfigurationChanged");
    }

    private async Task ReloadReleaseAsync(string path)
    {
        var file = new FileInfo(path);
        var sha256 = file.Exists ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : null;
        if (sha256 == Release?.Sha256)
        {
            return;
        }

        Release = sha256 is null ? null : (file, sha256);
        if (sha256 is not null)
        {
            await hub.Clients.All.SendAsync("ReleasePublished", configuration["ReleaseChannel"] ?? "stable", configuration["ReleaseVersion"]);
        }
    }

    private async Task ReloadBlockedAsync(string path)
    {
        var listed = new Dictionary<string, string>();
        foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : [])
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
            if (parts[0].Length > 0)
            {
                listed[parts[0]] = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : DefaultBlockedReason;
            }
        }

        // Device id → the reason it is now blocked for, or null where the block was lifted.
        var changed = new List<(string DeviceId, string? Reason)>();
        lock (store.Gate)
        {
            var lifted = store.Blocked.Keys.Where(id => !listed.ContainsKey(id)).ToList();
            foreach (var numericId in lifted)
            {
                store.Blocked.Remove(numericId);
            }

            var blocked = listed.Keys.Where(id => store.Blocked.GetValueOrDefault(id).Reason != listed[id]).ToList();
            foreach (var numericId in blocked)
            {
                store.Blocked[numericId] = (listed[numericId], DateTimeOffset.UtcNow);
            }

            changed.AddRange(store.Devices.Values
                .Where(d => lifted.Contains(d.NumericId) || blocked.Contains(d.NumericId))
                .Select(d => (d.Id, listed.GetValueOrDefault(d.NumericId))));
        }

        foreach (var (deviceId, reason) in changed)
        {
            var device = hub.Clients.Group(SignalingHub.DeviceGroup(deviceId));
            await (reason is null ? device.SendAsync("AccessRestored") : device.SendAsync("AccessBlocked", reason));
        }
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }
    }
}
