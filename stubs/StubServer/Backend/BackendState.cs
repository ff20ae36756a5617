// Stand-in for the program's own backend (sign-in, session, presence, service period): what
// ZentelinApiService in src/Services/ApiClient.cs calls. Not the real service: users come from
// seed.json ("backend"), sessions, tokens and presence reports live in memory. The service period is
// a purchase check: every user is unpaid until a test's own in-process call grants a period.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StubServer.Backend;

public sealed class BackendState
{
    public sealed record User(int No, string MberId, string Password, string Name, string Phone, string Email, int Point, bool TrialUsed);

    public sealed class Session(User user, string deviceId, string deviceName, DateTime loginAt, DateTime expiresAt)
    {
        public User User { get; } = user;
        public string DeviceId { get; } = deviceId;
        public string DeviceName { get; } = deviceName;
        public DateTime LoginAt { get; } = loginAt;
        /// <summary>When the session (and its refresh tokens) runs out.</summary>
        public DateTime ExpiresAt { get; set; } = expiresAt;
        /// <summary>Another device signed in with force.</summary>
        public bool Revoked { get; set; }
        /// <summary>Signed out.</summary>
        public bool Ended { get; set; }
    }

    public sealed record PresenceRecord(string MberId, string DeviceId, string Kind, string? Source, string? AppVersion, string? OsVersion, string? BidStatus, DateTime At);

    public sealed record Period(DateOnly Start, DateOnly End);

    public enum AuthStatus { Ok, Revoked, Expired, Invalid }

    private sealed record AccessToken(Session Session, DateTime ExpiresAt);

    private readonly object _lock = new();
    private readonly Dictionary<string, User> _users = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Session> _current = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AccessToken> _access = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Session> _refresh = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Period> _periods = new(StringComparer.Ordinal);
    private readonly List<PresenceRecord> _presence = [];
    private readonly TimeSpan _accessLifetime;
    private readonly TimeSpan _sessionLifetime;

    public BackendState(JsonNode? seed)
    {
        _accessLifetime = TimeSpan.FromMinutes((int?)seed?["accessTokenMinutes"] ?? 30);
        _sessionLifetime = TimeSpan.FromDays((int?)seed?["refreshTokenDays"] ?? 14);
        foreach (var u in seed?["users"]?.AsArray() ?? [])
        {
            var user = new User((int?)u!["no"] ?? _users.Count + 1, (string)u["mberId"]!, (string)u["password"]!,
                (string?)u["name"] ?? "", (string?)u["phone"] ?? "", (string?)u["email"] ?? "",
                (int?)u["point"] ?? 0, (bool?)u["trialUsed"] ?? false);
            _users[user.MberId] = user;
        }
    }

    public enum LoginStatus { Ok, UnknownUser, WrongPassword, AlreadyLoggedIn }

    /// <summary>Signs a user in. Another device's live session blocks it unless force, which revokes that session.</summary>
    public (LoginStatus Status, Session? Session, string? Access, string? Refresh) Login(string mberId, string password, string deviceId, string deviceName, bool force)
    {
        lock (_lock)
        {
            if (!_users.TryGetValue(mberId, out var user)) return (LoginStatus.UnknownUser, null, null, null);
            if (user.Password != password) return (LoginStatus.WrongPassword, null, null, null);

            var now = DateTime.UtcNow;
            if (_current.TryGetValue(mberId, out var live) && live.ExpiresAt > now)
            {
                if (live.DeviceId != deviceId && !force) return (LoginStatus.AlreadyLoggedIn, live, null, null);
                live.Revoked = true;
            }

            var session = new Session(user, deviceId, deviceName, now, now + _sessionLifetime);
            _current[mberId] = session;
            var (access, refresh) = Issue(session);
            return (LoginStatus.Ok, session, access, refresh);
        }
    }

    /// <summary>Checks a bearer access token.</summary>
    public (AuthStatus Status, Session? Session) Authenticate(string? accessToken)
    {
        lock (_lock)
        {
            if (accessToken is null || !_access.TryGetValue(accessToken, out var token)) return (AuthStatus.Invalid, null);
            return (StatusOf(token.Session, token.ExpiresAt), token.Session);
        }
    }

    /// <summary>Rotates a refresh token: the presented one is spent, a new pair is issued for the same session.</summary>
    public (AuthStatus Status, Session? Session, string? Access, string? Refresh) Refresh(string? refreshToken)
    {
        lock (_lock)
        {
            if (refreshToken is null || !_refresh.Remove(refreshToken, out var session)) return (AuthStatus.Invalid, null, null, null);
            var status = StatusOf(session, session.ExpiresAt);
            if (status != AuthStatus.Ok) return (status, session, null, null);
            var (access, refresh) = Issue(session);
            return (AuthStatus.Ok, session, access, refresh);
        }
    }

    /// <summary>Ends the session the refresh token belongs to.</summary>
    public void Logout(string? refreshToken)
    {
        lock (_lock)
        {
            if (refreshToken is null || !_refresh.Remove(refreshToken, out var session)) return;
            session.Ended = true;
            if (_current.TryGetValue(session.User.MberId, out var live) && ReferenceEquals(live, session))
                _current.Remove(session.User.MberId);
        }
    }

    public Period? PeriodOf(string mberId)
    {
        lock (_lock) return _periods.GetValueOrDefault(mberId);
    }

    public void Record(Session session, string kind, string? source, string? appVersion, string? osVersion, string? bidStatus)
    {
        lock (_lock)
            _presence.Add(new PresenceRecord(session.User.MberId, session.DeviceId, kind, source, appVersion, osVersion, bidStatus, DateTime.UtcNow));
    }

    // ── Test hooks: called in-process by a test, never over HTTP. ──

    /// <summary>Gives a user a paid service period (the purchase a test stands for).</summary>
    public void GrantPaidPeriod(string mberId, DateOnly start, DateOnly end)
    {
        lock (_lock) _periods[mberId] = new Period(start, end);
    }

    /// <summary>Lets the user's live session run out: its access and refresh tokens answer EXPIRED.</summary>
    public void ExpireSession(string mberId)
    {
        lock (_lock)
        {
            if (_current.TryGetValue(mberId, out var live)) live.ExpiresAt = DateTime.UtcNow.AddSeconds(-1);
        }
    }

    /// <summary>Lets the user's access tokens run out (the session, and so refresh, stays).</summary>
    public void ExpireAccessTokens(string mberId)
    {
        lock (_lock)
        {
            foreach (var (key, token) in _access.Where(kv => kv.Value.Session.User.MberId == mberId).ToList())
                _access[key] = token with { ExpiresAt = DateTime.UtcNow.AddSeconds(-1) };
        }
    }

    /// <summary>The presence reports taken for a user, in order.</summary>
    public IReadOnlyList<PresenceRecord> PresenceOf(string mberId)
    {
        lock (_lock) return _presence.Where(p => p.MberId == mberId).ToList();
    }

    private AuthStatus StatusOf(Session session, DateTime expiresAt)
    {
        if (session.Revoked) return AuthStatus.Revoked;
        if (session.Ended) return AuthStatus.Invalid;
        return expiresAt <= DateTime.UtcNow || session.ExpiresAt <= DateTime.UtcNow ? AuthStatus.Expired : AuthStatus.Ok;
    }

    private (string Access, string Refresh) Issue(Session session)
    {
        var access = NewToken();
        var refresh = NewToken();
        _access[access] = new AccessToken(session, DateTime.UtcNow + _accessLifetime);
        _refresh[refresh] = session;
        return (access, refresh);
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
