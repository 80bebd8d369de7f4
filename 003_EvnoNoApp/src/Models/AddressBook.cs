/*
 * Keeps a list of saved remote destinations in memory and mirrors it to a JSON file in the agent's
 * data directory. Load reads the file once into a fresh book. Each method that changes an entry
 * (Touch, Add, Remove, SetSavedPassword, ToggleFavourite) edits the shared list and then calls
 * Save, which rewrites the whole file. Lookups go through Normalise, so different spellings of one
 * target resolve to one entry.
 */
using System.Text.Json;
using EvnoNo.Agent.Client;
using EvnoNo.Protocol;

namespace EvnoNo.App.Models;

// One saved remote destination.
public sealed class AddressBookEntry
{
    public required string Target { get; set; }
    public string? Alias { get; set; }
    public string? MachineName { get; set; }
    public string? Platform { get; set; }
    public bool IsFavourite { get; set; }
    public string? Group { get; set; }
    public string? Notes { get; set; }
    public string? MacAddress { get; set; }         // for Wake-on-LAN when unreachable
    public string? WakeOnLanBroadcast { get; set; }
    public DateTimeOffset? LastConnectedAt { get; set; }
    /// <summary>
    /// Incremented by Touch, and carried over by Add when an entry is replaced.
    /// </summary>
    public int ConnectionCount { get; set; }
    public string? ThumbnailFile { get; set; }      // stored under the data directory
    public string? SavedPassword { get; set; }      // sealed at rest; the plaintext never touches disk

    public bool HasSavedPassword => !string.IsNullOrWhiteSpace(SavedPassword);

    /// <summary>
    /// Alias wins over the reported machine name, which wins over the raw target; with no alias and
    /// MachineName "lab-pc", this shows "lab-pc".
    /// </summary>
    public string DisplayName => Alias ?? MachineName ?? Target;
}

// Favourites, groups and recent connections, kept as JSON in the local data directory.
public sealed class AddressBook
{
    private readonly List<AddressBookEntry> _entries = new();
    public IReadOnlyList<AddressBookEntry> Entries => _entries;

    public IEnumerable<AddressBookEntry> Favourites => _entries.Where(e => e.IsFavourite).OrderBy(e => e.DisplayName);
    /// <summary>
    /// Only entries that have been connected to at least once appear, newest first, capped at 24.
    /// </summary>
    public IEnumerable<AddressBookEntry> Recent => _entries.Where(e => e.LastConnectedAt is not null)
        .OrderByDescending(e => e.LastConnectedAt).Take(24);
    /// <summary>
    /// Empty or whitespace group names are dropped and each remaining name appears once, sorted;
    /// the trailing ! only silences the nullable warning, since nulls are already filtered out.
    /// </summary>
    public IEnumerable<string> Groups => _entries.Select(e => e.Group).Where(g => !string.IsNullOrWhiteSpace(g))
        .Distinct().OrderBy(g => g)!;

    public static string FilePath => Path.Combine(AgentSettings.DataDirectory, "address-book.json");

    public static string ThumbnailDirectory => Path.Combine(AgentSettings.DataDirectory, "thumbnails");

    public static AddressBook Load()
    {
        var book = new AddressBook();
        try
        {
            // A missing file, or JSON that deserialises to null, leaves the book empty.
            if (File.Exists(FilePath))
                if (EvnoNoJson.Deserialize<List<AddressBookEntry>>(File.ReadAllText(FilePath)) is { } entries)
                    book._entries.AddRange(entries);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // Read, parse and access errors are swallowed above, so callers always get a usable book,
        // possibly an empty one.
        return book;
    }

    public AddressBookEntry? Find(string target) =>
        _entries.FirstOrDefault(e => Normalise(e.Target) == Normalise(target));

    /// <summary>
    /// Records a connection: creates the entry if the target is new, refreshes the reported
    /// details, stamps the time, bumps the count, then saves.
    /// </summary>
    public AddressBookEntry Touch(string target, string? machineName, string? platform)
    {
        var entry = Find(target);
        if (entry is null)
        {
            entry = new AddressBookEntry { Target = target };
            _entries.Add(entry);
        }
        // A null argument keeps the previously known value rather than erasing it.
        entry.MachineName = machineName ?? entry.MachineName;
        entry.Platform = platform ?? entry.Platform;
        entry.LastConnectedAt = DateTimeOffset.UtcNow;
        entry.ConnectionCount++;
        Save();
        return entry;
    }

    public AddressBookEntry Add(AddressBookEntry entry)
    {
        // Replacing an entry keeps its connection history and, unless the new entry brings its
        // own, its thumbnail; the replacement is appended, so it moves to the end of the list.
        if (Find(entry.Target) is { } existing)
        {
            _entries.Remove(existing);
            entry.ConnectionCount = existing.ConnectionCount;
            entry.LastConnectedAt = existing.LastConnectedAt;
            entry.ThumbnailFile ??= existing.ThumbnailFile;
        }
        _entries.Add(entry);
        Save();
        return entry;
    }

    public void Remove(string target)
    {
        if (Find(target) is not { } entry) return;
        _entries.Remove(entry);
        // The thumbnail is deleted best-effort; an IOException leaves the file behind, but the
        // entry is still removed and the book saved.
        if (entry.ThumbnailFile is not null)
        {
            try
            {
                var path = Path.Combine(ThumbnailDirectory, entry.ThumbnailFile);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (IOException) { }
        }
        Save();
    }

    public void SetSavedPassword(string target, string? sealedPassword)
    {
        var entry = Find(target);
        if (entry is null)
        {
            // Clearing a password for an unknown target creates nothing, while a non-null value
            // creates a bare entry to hold it.
            if (sealedPassword is null) return;
            entry = new AddressBookEntry { Target = target };
            _entries.Add(entry);
        }
        // Null on an existing entry clears the password, so HasSavedPassword becomes false.
        entry.SavedPassword = sealedPassword;
        Save();
    }

    public void ToggleFavourite(string target)
    {
        if (Find(target) is { } entry) { entry.IsFavourite = !entry.IsFavourite; Save(); }
    }

    // 123 456 789, with or without the spaces, resolves to the same entry.
    private static string Normalise(string target)
    {
        // A target containing exactly nine digits compares by those digits alone, so "123-456-789"
        // becomes "123456789"; anything else compares trimmed and lower-cased, so " Host " matches
        // "host".
        var digits = new string(target.Where(char.IsDigit).ToArray());
        return digits.Length == 9 ? digits : target.Trim().ToLowerInvariant();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AgentSettings.DataDirectory);
            // Writing a temporary file and then moving it over the real one means a failed write
            // leaves the previous file intact; write failures are swallowed and the in-memory list
            // stays as it is.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, EvnoNoJson.Serialize(_entries));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
