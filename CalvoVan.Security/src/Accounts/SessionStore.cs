using System.Security.Cryptography;
using System.Text;
using CalvoVan.Security.Authorization;

namespace CalvoVan.Security.Accounts;

/// <summary>The admin seat's own sessions, held in memory and keyed by the hash of their token.</summary>
public sealed class SessionStore
{
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(8);

    private readonly object _gate = new();
    private readonly Dictionary<string, SessionInfo> _sessions = new();

    /// <summary>Mints a session, returning the raw token (the cookie value); only its hash is kept.</summary>
    public string Issue(UserAccount user, DateTimeOffset now, TimeSpan? lifetime = null)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        lock (_gate)
        {
            Purge(now);
            _sessions[Hash(token)] = new(user.Name, user.DisplayName, user.Role, now + (lifetime ?? DefaultLifetime));
        }
        return token;
    }

    /// <summary>Validates a token and — when <paramref name="currentUser"/> is given — revalidates against the
    /// directory's <i>current</i> role and disabled state. A deleted or disabled account is refused.</summary>
    public SessionInfo? Validate(string? token, DateTimeOffset now, Func<string, UserAccount?>? currentUser = null)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (_gate)
        {
            if (!_sessions.TryGetValue(Hash(token), out var session)) return null;
            if (session.ExpiresUtc <= now)
            {
                _sessions.Remove(Hash(token));
                return null;
            }
            if (currentUser is not null)
            {
                var user = currentUser(session.UserName);
                if (user is null || user.Disabled) return null;
                return session with { Role = user.Role, DisplayName = user.DisplayName };
            }
            return session;
        }
    }

    public void Revoke(string token)
    {
        lock (_gate) _sessions.Remove(Hash(token));
    }

    public void RevokeUser(string userName)
    {
        lock (_gate)
        {
            foreach (var key in _sessions.Where(s => string.Equals(s.Value.UserName, userName, StringComparison.OrdinalIgnoreCase)).Select(s => s.Key).ToList())
                _sessions.Remove(key);
        }
    }

    private void Purge(DateTimeOffset now)
    {
        foreach (var key in _sessions.Where(s => s.Value.ExpiresUtc <= now).Select(s => s.Key).ToList())
            _sessions.Remove(key);
    }

    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}

/// <summary>What a valid session resolves: who is asking and with which <i>current</i> role. The reason role
/// changes apply on the next request rather than at logout.</summary>
public sealed record SessionInfo(
    string UserName,
    string DisplayName,
    SecurityRole Role,
    DateTimeOffset ExpiresUtc);
