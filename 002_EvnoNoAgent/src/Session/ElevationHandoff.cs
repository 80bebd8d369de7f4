/*
 * Passes a permission grant from a writer process to a reader process through a JSON file in the
 * data directory. Write saves the grant with an expiry three minutes ahead. LoadPending copies the
 * file into one static in-memory slot and then deletes the file. TryConsume hands the permissions
 * to a connection with a matching fingerprint and empties the slot. LoadPending must run before
 * TryConsume can return anything.
 */
using EvnoNo.Agent.Client;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Messages;
using System.Text.Json;

namespace EvnoNo.Agent.Session;

/// <summary>
/// 昇格後の許可を UI 版から Agent へファイルで受け渡す。
/// </summary>
public static class ElevationHandoff
{
    /// <summary>
    /// For example, a grant written at 10:00:00 UTC expires at 10:03:00, and both checks already
    /// treat that exact instant as expired.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Guards _pending across LoadPending, TryConsume and Clear.
    /// </summary>
    private static readonly Lock Gate = new();

    /// <summary>
    /// A single slot, so each LoadPending replaces whatever was pending before, possibly with null.
    /// </summary>
    private static Grant? _pending;

    private static string FilePath =>
        Path.Combine(AgentSettings.DataDirectory, "elevation-handoff.json");

    /// <summary>UI 版が、昇格後の許可を Agent へ残す。</summary>
    public static void Write(string viewerFingerprint, SessionPermissions permissions, string? viewerName)
    {
        // A blank fingerprint writes nothing and leaves any existing file in place.
        if (string.IsNullOrWhiteSpace(viewerFingerprint)) return;

        var grant = new Grant
        {
            ViewerFingerprint = viewerFingerprint,
            Permissions = permissions,
            ViewerName = viewerName,
            ExpiresAt = DateTimeOffset.UtcNow + Lifetime,
        };

        try
        {
            Directory.CreateDirectory(AgentSettings.DataDirectory);
            // Overwrites any earlier file, so only the latest grant survives.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(grant, EvnoNoJson.Options));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                     or NotSupportedException)
        {
            // 書けなければ引き受けられないだけで、元の操作は進む。
        }
    }

    /// <summary>
    /// 残された許可を手元へ読み込み、ファイルを捨てる。期限切れの物は取り込まない。
    /// </summary>
    public static void LoadPending()
    {
        var path = FilePath;
        try
        {
            if (!File.Exists(path)) return;

            // Reading and parsing happen outside the lock, and only the assignment is locked.
            var grant = JsonSerializer.Deserialize<Grant>(File.ReadAllText(path), EvnoNoJson.Options);
            using (Gate.EnterScope())
            {
                // An expired or empty file also clears any grant that was already pending.
                _pending = grant is not null && grant.ExpiresAt > DateTimeOffset.UtcNow ? grant : null;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                     or JsonException)
        {
            // 読めなければ引き受けないだけ。
        }
        finally
        {
            // The file is deleted even when reading or parsing failed, so a bad file is never read
            // twice.
            Discard(path);
        }
    }

    /// <summary>
    /// 同じ viewer の接続だけが受け取れ、受け取った時点で保留を捨てる。
    /// </summary>
    /// <returns>
    /// 昇格した許可。保留がないとき・期限切れのとき・別の viewer のときは
    /// <see langword="null"/>。
    /// </returns>
    public static SessionPermissions? TryConsume(string viewerFingerprint)
    {
        using (Gate.EnterScope())
        {
            var grant = _pending;
            if (grant is null) return null;

            // 期限の切れた物を残しておくと、後から届いた別の viewer に渡りうる。
            if (grant.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                _pending = null;
                return null;
            }
            // A mismatch leaves the grant pending, so the right viewer can still take it before
            // expiry.
            if (!string.Equals(grant.ViewerFingerprint, viewerFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            _pending = null;
            return grant.Permissions;
        }
    }

    /// <summary>手渡しを取りやめる。手元の保留とファイルの両方を捨てる。</summary>
    public static void Clear()
    {
        using (Gate.EnterScope()) _pending = null;
        // Discard ignores IO and access errors, so the in-memory slot is empty even if the file
        // remains.
        Discard(FilePath);
    }

    private static void Discard(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>UI 版から Agent へ渡す許可。</summary>
    public sealed record Grant
    {
        public required string ViewerFingerprint { get; init; }
        public required SessionPermissions Permissions { get; init; }

        /// <summary>
        /// 期限。取りに来るまでのずれで生き残ったファイルが、
        /// 後から届いた別の viewer を自動で認めないようにする。
        /// </summary>
        public required DateTimeOffset ExpiresAt { get; init; }

        /// <summary>画面へ出す表示名。</summary>
        public string? ViewerName { get; init; }
    }
}
