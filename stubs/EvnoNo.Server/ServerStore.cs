// Stand-in for the EvnoNo server, which is not part of this repository: everything it knows lives
// in this in-memory store, and nothing survives a restart.

using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Contracts;
using EvnoNo.Protocol.Security;

namespace EvnoNo.Server;

public sealed class Account
{
    public required string Id { get; init; }
    public required string Email { get; set; }
    public required string DisplayName { get; set; }
    public required byte[] PasswordHash { get; set; }
    public string? TwoFactorSecret { get; init; }
    public byte[]? Avatar { get; set; }
    public string AvatarType { get; set; } = "image/png";
    public required string LastWorkspaceId { get; set; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
}

public sealed class Workspace
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string OwnerId { get; init; }

    /// <summary>Account id → role and the time it joined.</summary>
    public Dictionary<string, (string Role, DateTimeOffset JoinedAt)> Members { get; } = new();
}

/// <summary>One signed-in client: the token pair it holds and the workspace it acts in.</summary>
public sealed class SignIn
{
    public required Account Account { get; init; }
    public required Workspace Workspace { get; set; }
    public required string AccessToken { get; set; }
    public required string RefreshToken { get; set; }
    public DateTimeOffset AccessTokenExpiresAt { get; set; }
}

public sealed class Device
{
    public required string Id { get; init; }
    public required string NumericId { get; init; }
    public required string IdentityKey { get; init; }
    public required string MachineName { get; set; }
    public required string Platform { get; set; }
    public string? OsVersion { get; set; }
    public string? AppVersion { get; set; }
    public string? Alias { get; set; }
    public string[] Tags { get; set; } = [];
    public string? GroupId { get; set; }
    public string? UnattendedPasswordHash { get; set; }
    public DeviceInventory? Inventory { get; set; }
    public Workspace? Workspace { get; set; }
    public Account? Owner { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public string? LastKnownAddress { get; set; }
    public IceCandidate[] Candidates { get; set; } = [];

    /// <summary>Its open hub connections; online while there is at least one.</summary>
    public HashSet<string> Connections { get; } = new();

    public bool IsAnonymous => Workspace is null;
}

/// <summary>A session the server brokered between a viewer and a host.</summary>
public sealed class BrokeredSession
{
    public required string Id { get; init; }
    public required string Ticket { get; init; }
    public required Device Viewer { get; init; }
    public required Device Host { get; init; }
    public Workspace? Workspace { get; init; }
    public required string InitiatedByUser { get; init; }
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedAt { get; set; }
    public long BytesTransferred { get; set; }
    public int FileTransferCount { get; set; }
    public string TransportMode { get; set; } = "relay";
    public string? EndReason { get; set; }
    public bool Accepted { get; set; }

    /// <summary>The host's answer over the hub: accepted, reason, its candidates.</summary>
    public TaskCompletionSource<(bool Accepted, string? Reason, IceCandidate[] Candidates)> Answer { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The relay's socket slots, one per role.</summary>
    public TaskCompletionSource<RelaySide> RelayHost { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource<RelaySide> RelayViewer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SessionRecord ToRecord() => new()
    {
        Id = Id,
        ViewerDeviceName = Viewer.Alias ?? Viewer.MachineName,
        HostDeviceName = Host.Alias ?? Host.MachineName,
        InitiatedByUser = InitiatedByUser,
        StartedAt = StartedAt,
        EndedAt = EndedAt,
        BytesTransferred = BytesTransferred,
        TransportMode = TransportMode,
        FileTransferCount = FileTransferCount,
        EndReason = EndReason,
    };
}

public sealed class Invitation
{
    public required Guid Id { get; init; }
    public required Workspace Workspace { get; init; }
    public required string Code { get; init; }
    public string? Email { get; init; }
    public string? Message { get; init; }
    public required string Role { get; init; }
    public string? InvitedBy { get; init; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public required DateTimeOffset ExpiresAt { get; init; }
    public DateTimeOffset? AcceptedAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }

    public string Status => RevokedAt is not null ? "Revoked"
        : AcceptedAt is not null ? "Accepted"
        : ExpiresAt <= DateTimeOffset.UtcNow ? "Expired"
        : "Pending";

    public InvitationSummary ToSummary(string baseUrl) => new()
    {
        Id = Id,
        Email = Email,
        Code = Code,
        Link = $"{baseUrl}/invite/{Code}",
        Role = Role,
        Message = Message,
        InvitedBy = InvitedBy,
        CreatedAt = CreatedAt,
        ExpiresAt = ExpiresAt,
        AcceptedAt = AcceptedAt,
        RevokedAt = RevokedAt,
        Status = Status,
        // This stand-in sends no e-mail.
        EmailSent = false,
    };
}

public sealed class Notification
{
    public required long Id { get; init; }
    public required Account Account { get; init; }
    public required string Kind { get; init; }
    public string? Severity { get; init; }
    public string? Title { get; init; }
    public string? Body { get; init; }
    public string? Link { get; init; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public bool IsRead { get; set; }
}

/// <summary>Who a request or hub connection acts for: a signed-in account, or an anonymous device.</summary>
public sealed record Caller(SignIn? SignIn, Device? AnonymousDevice)
{
    public Account? Account => SignIn?.Account;
    public Workspace? Workspace => SignIn?.Workspace;
}

/// <summary>
/// Every record of the stand-in server. All access goes through <see cref="Gate"/>; it is a
/// small server, and one lock keeps each request's view consistent.
/// </summary>
public sealed class ServerStore
{
    public object Gate { get; } = new();

    public TimeSpan AccessTokenLifetime { get; init; } = TimeSpan.FromHours(12);
    public static readonly TimeSpan AnonymousTokenLifetime = TimeSpan.FromDays(30);

    public List<Account> Accounts { get; } = new();
    public Dictionary<string, Workspace> Workspaces { get; } = new();
    public List<SignIn> SignIns { get; } = new();
    public Dictionary<string, Device> Devices { get; } = new();
    public Dictionary<string, (Device Device, DateTimeOffset ExpiresAt)> AnonymousTokens { get; } = new();
    public Dictionary<string, BrokeredSession> Sessions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Invitation> Invitations { get; } = new();
    public List<Notification> Notifications { get; } = new();

    /// <summary>Numeric device id → why an administrator blocked it, and when.</summary>
    public Dictionary<string, (string Reason, DateTimeOffset At)> Blocked { get; } = new();

    /// <summary>Remote address → the account whose token was last used from it.</summary>
    public Dictionary<string, Account> LastAccountFrom { get; } = new();
    private long _nextNotificationId;

    /// <summary>Signs the session tickets; made at start, its public key is in api/server/info.</summary>
    public DeviceIdentity TicketKey { get; } = DeviceIdentity.Generate();

    /// <summary>A <see cref="SessionTicket"/> letting this viewer's identity key open this session to this host's.</summary>
    public string IssueTicket(string sessionId, Device host, Device viewer)
    {
        var body = EvnoNoJson.SerializeToUtf8(new { SessionId = sessionId, HostKey = host.IdentityKey, ViewerKey = viewer.IdentityKey });
        return $"{Base64Url.EncodeToString(body)}.{Base64Url.EncodeToString(TicketKey.Sign(body))}";
    }

    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public Account? FindAccount(string email) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Creates an account; without an invitation it gets a workspace of its own.</summary>
    public Account CreateAccount(string email, string password, string displayName, string? twoFactorSecret, Invitation? invitation)
    {
        var id = Guid.NewGuid().ToString();
        var workspace = invitation?.Workspace ?? CreateWorkspace($"{displayName}'s workspace", id);
        var account = new Account
        {
            Id = id,
            Email = email.Trim(),
            DisplayName = displayName,
            PasswordHash = HashPassword(password),
            TwoFactorSecret = twoFactorSecret,
            LastWorkspaceId = workspace.Id,
        };
        Accounts.Add(account);
        if (invitation is not null)
        {
            workspace.Members[id] = (invitation.Role, DateTimeOffset.UtcNow);
            invitation.AcceptedAt = DateTimeOffset.UtcNow;
        }
        else
        {
            workspace.Members[id] = ("Administrator", DateTimeOffset.UtcNow);
        }
        return account;
    }

    public Workspace CreateWorkspace(string name, string ownerId)
    {
        var workspace = new Workspace { Id = Guid.NewGuid().ToString(), Name = name, OwnerId = ownerId };
        Workspaces[workspace.Id] = workspace;
        return workspace;
    }

    public SignIn StartSignIn(Account account, Workspace workspace)
    {
        var signIn = new SignIn { Account = account, Workspace = workspace, AccessToken = "", RefreshToken = "" };
        Rotate(signIn);
        SignIns.Add(signIn);
        account.LastWorkspaceId = workspace.Id;
        return signIn;
    }

    /// <summary>Issues a fresh token pair; the previous refresh token can no longer be used.</summary>
    public void Rotate(SignIn signIn)
    {
        signIn.AccessToken = NewToken();
        signIn.RefreshToken = NewToken();
        signIn.AccessTokenExpiresAt = DateTimeOffset.UtcNow + AccessTokenLifetime;
    }

    public Caller? Authenticate(string accessToken)
    {
        var now = DateTimeOffset.UtcNow;
        var signIn = SignIns.FirstOrDefault(s => s.AccessToken == accessToken);
        if (signIn is not null)
        {
            return signIn.AccessTokenExpiresAt > now ? new Caller(signIn, null) : null;
        }

        return AnonymousTokens.TryGetValue(accessToken, out var anonymous) && anonymous.ExpiresAt > now
            && Devices.ContainsKey(anonymous.Device.Id)
            ? new Caller(null, anonymous.Device)
            : null;
    }

    /// <summary>The device holding this identity key, created on first sight with a stable 9-digit id.</summary>
    public Device DeviceForKey(string identityKey, string machineName, string platform)
    {
        var device = Devices.Values.FirstOrDefault(d => d.IdentityKey == identityKey);
        if (device is not null)
        {
            device.MachineName = machineName;
            device.Platform = platform;
            return device;
        }

        device = new Device
        {
            Id = Guid.NewGuid().ToString(),
            NumericId = NumericIdFor(identityKey),
            IdentityKey = identityKey,
            MachineName = machineName,
            Platform = platform,
        };
        Devices[device.Id] = device;
        return device;
    }

    /// <summary>
    /// The id the device derives from its key and shows until it registers, so the same machine
    /// keeps one id before and after registering and after a restart too (the next free one if taken).
    /// </summary>
    private string NumericIdFor(string identityKey)
    {
        var value = ulong.Parse(DeviceIdentity.FromPublicKey(Convert.FromBase64String(identityKey)).NumericId) - 100_000_000UL;
        while (Devices.Values.Any(d => d.NumericId == (100_000_000UL + value).ToString()))
        {
            value = (value + 1) % 900_000_000UL;
        }
        return (100_000_000UL + value).ToString();
    }

    /// <summary>
    /// What the user typed to reach a device: its 9-digit id (spaces and dashes allowed), else an
    /// alias or machine name in the caller's workspace, else its server id.
    /// </summary>
    public Device? ResolveTarget(string target, Workspace? workspace)
    {
        target = target.Trim();
        var digits = new string(target.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 9 && target.All(c => char.IsAsciiDigit(c) || c is ' ' or '-'))
        {
            return Devices.Values.FirstOrDefault(d => d.NumericId == digits);
        }

        return Devices.Values.FirstOrDefault(d => workspace is not null && d.Workspace == workspace
                   && (string.Equals(d.Alias, target, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(d.MachineName, target, StringComparison.OrdinalIgnoreCase)))
               ?? Devices.GetValueOrDefault(target);
    }

    public DeviceSummary Summarise(Device device) => new()
    {
        Id = device.Id,
        NumericId = device.NumericId,
        MachineName = device.MachineName,
        Alias = device.Alias,
        Platform = device.Platform,
        IdentityKey = device.IdentityKey,
        Fingerprint = FingerprintOf(device.IdentityKey),
        IsOnline = device.Connections.Count > 0,
        UnattendedAccessEnabled = device.UnattendedPasswordHash is not null,
        LastSeenAt = device.LastSeenAt,
        LastKnownAddress = device.LastKnownAddress,
        Tags = device.Tags,
        GroupId = device.GroupId,
        OsVersion = device.OsVersion,
        AppVersion = device.AppVersion,
        Inventory = device.Inventory,
        OwnerName = device.Owner?.DisplayName,
        WorkspaceName = device.Workspace?.Name,
        IsAnonymous = device.IsAnonymous,
        IsBlocked = Blocked.ContainsKey(device.NumericId),
        BlockedReason = Blocked.GetValueOrDefault(device.NumericId).Reason,
        BlockedAt = Blocked.TryGetValue(device.NumericId, out var blocked) ? blocked.At : null,
    };

    public static string FingerprintOf(string identityKey)
    {
        try
        {
            return Fingerprint.ForPublicKey(Convert.FromBase64String(identityKey));
        }
        catch (FormatException)
        {
            return Fingerprint.ForPublicKey(Encoding.UTF8.GetBytes(identityKey));
        }
    }

    public AccountProfile Profile(SignIn signIn, string baseUrl) => new()
    {
        Id = signIn.Account.Id,
        Email = signIn.Account.Email,
        DisplayName = signIn.Account.DisplayName,
        AvatarUrl = signIn.Account.Avatar is null ? null : $"{baseUrl}/v1/auth/account/avatar",
        OrganizationId = signIn.Workspace.Id,
        OrganizationName = signIn.Workspace.Name,
        Role = signIn.Workspace.Members.TryGetValue(signIn.Account.Id, out var member) ? member.Role : "Member",
        TwoFactorEnabled = signIn.Account.TwoFactorSecret is not null,
        CreatedAt = signIn.Account.CreatedAt,
    };

    public LoginResponse Tokens(SignIn signIn, string baseUrl) => new()
    {
        Success = true,
        Tokens = new AuthTokens
        {
            AccessToken = signIn.AccessToken,
            RefreshToken = signIn.RefreshToken,
            AccessTokenExpiresAt = signIn.AccessTokenExpiresAt,
        },
        Profile = Profile(signIn, baseUrl),
    };

    public Notification Notify(Account account, string kind, string? severity, string? title, string? body, string? link)
    {
        var notification = new Notification
        {
            Id = ++_nextNotificationId,
            Account = account,
            Kind = kind,
            Severity = severity,
            Title = title,
            Body = body,
            Link = link,
        };
        Notifications.Add(notification);
        return notification;
    }

    public static byte[] HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);
        return [.. salt, .. hash];
    }

    public static bool VerifyPassword(byte[] stored, string password)
    {
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, stored[..16], 10_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(hash, stored[16..]);
    }

    /// <summary>
    /// A time-based one-time code (RFC 6238: HMAC-SHA1, 30-second steps, 6 digits) for a base32
    /// secret, accepting the step before and after for clock drift.
    /// </summary>
    public static bool VerifyTwoFactorCode(string base32Secret, string code)
    {
        var key = Base32Decode(base32Secret);
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        for (var drift = -1; drift <= 1; drift++)
        {
            var counter = BitConverter.GetBytes(step + drift);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(counter);
            }

            var mac = HMACSHA1.HashData(key, counter);
            var offset = mac[^1] & 0x0F;
            var value = ((mac[offset] & 0x7F) << 24 | mac[offset + 1] << 16 | mac[offset + 2] << 8 | mac[offset + 3]) % 1_000_000;
            if (value.ToString("D6") == code.Replace(" ", string.Empty))
            {
                return true;
            }
        }
        return false;
    }

    private static byte[] Base32Decode(string text)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text.ToUpperInvariant().TrimEnd('='))
        {
            var index = alphabet.IndexOf(c);
            if (index < 0)
            {
                continue;
            }

            buffer = buffer << 5 | index;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
            }
        }
        return bytes.ToArray();
    }
}
