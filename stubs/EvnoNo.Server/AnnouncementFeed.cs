// Stand-in for the EvnoNo server, which is not part of this repository: where its current
// announcement comes from. The stand-in reads it from a JSON file named at start (setting
// "Announcement") and watches that file: writing it publishes the announcement to the devices
// online, deleting or emptying it withdraws it.

using System.Text.Json;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace EvnoNo.Server;

public sealed class AnnouncementFeed(IHubContext<SignalingHub> hub, ServerStore store, ILogger<AnnouncementFeed> logger) : IDisposable
{
    private FileSystemWatcher? _watcher;
    private string? _path;
    private string _text = "";

    public Announcement? Current { get; private set; }

    public void Start(string? path)
    {
        if (path is null)
        {
            return;
        }

        _path = Path.GetFullPath(path);
        Current = Read(out _text);
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path)!, Path.GetFileName(_path));
        _watcher.Changed += (_, _) => _ = ReloadAsync();
        _watcher.Created += (_, _) => _ = ReloadAsync();
        _watcher.Deleted += (_, _) => _ = ReloadAsync();
        _watcher.Renamed += (_, _) => _ = ReloadAsync();
        _watcher.EnableRaisingEvents = true;
    }

    private Announcement? Read(out string text)
    {
        text = _text;
        try
        {
            text = File.Exists(_path) ? File.ReadAllText(_path) : "";
            return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<Announcement>(text, EvnoNoJson.Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            logger.LogWarning("The announcement file could not be read: {Message}", ex.Message);
            text = _text;
            return Current;
        }
    }

    private async Task ReloadAsync()
    {
        // Editors write in several steps; read once they are done.
        await Task.Delay(300);
        Announcement? next;
        lock (_watcher!)
        {
            next = Read(out var text);
            // One save raises several events; only a change of content publishes.
            if (text == _text)
            {
                return;
            }

            _text = text;
            Current = next;
        }

        if (next is null)
        {
            await hub.Clients.All.SendAsync("AnnouncementWithdrawn");
            return;
        }

        lock (store.Gate)
        {
            // Every account also finds it among its notifications.
            foreach (var account in store.Accounts)
            {
                store.Notify(account, "announcement", next.Severity, next.Title, next.Body, next.ActionUrl);
            }
        }

        var audience = next.IncludeUnregistered
            ? hub.Clients.All
            : hub.Clients.Group(SignalingHub.AccountsGroup);
        await audience.SendAsync("Announcement", next);
    }

    public void Dispose() => _watcher?.Dispose();
}
