// Stand-in for the program's own backend: the /app routes that ZentelinApiService in
// src/Services/ApiClient.cs calls, answered from BackendState (see there). Not the real service.
using System.Text.Json.Nodes;

namespace StubServer.Backend;

public static class BackendEndpoints
{
    private sealed record LoginBody(string? MberId, string? Password, string? DeviceId, string? DeviceName, bool Force);
    private sealed record RefreshBody(string? RefreshToken);
    private sealed record PresenceBody(string? Source, string? AppVersion, string? OsVersion, string? BidStatus);

    /// <summary>Registers the state (seed key "backend") so tests reach it through the app's services.</summary>
    public static IServiceCollection AddBackend(this IServiceCollection services, JsonObject seed) =>
        services.AddSingleton(new BackendState(seed["backend"]));

    public static WebApplication MapBackend(this WebApplication app)
    {
        var state = app.Services.GetRequiredService<BackendState>();
        var api = app.MapGroup("/app");

        api.MapPost("/auth/login", (LoginBody? body) =>
        {
            if (string.IsNullOrWhiteSpace(body?.MberId) || string.IsNullOrEmpty(body.Password) || string.IsNullOrWhiteSpace(body.DeviceId))
                return Error(400, "VALIDATION", "mberId, password, deviceId are required");
            var (status, session, access, refresh) = state.Login(body.MberId, body.Password, body.DeviceId, body.DeviceName ?? "", body.Force);
            return status switch
            {
                BackendState.LoginStatus.UnknownUser => Error(401, "NOT_FOUND", "unknown member"),
                BackendState.LoginStatus.WrongPassword => Error(401, "INVALID_PASSWORD", "wrong password"),
                BackendState.LoginStatus.AlreadyLoggedIn => Results.Json(new
                {
                    code = "ALREADY_LOGGED_IN",
                    message = "already logged in on another device",
                    device = new { name = session!.DeviceName, loginAt = session.LoginAt.ToString("o") },
                }, statusCode: 409),
                _ => Results.Json(new { accessToken = access, refreshToken = refresh, member = Member(session!.User) }),
            };
        });

        api.MapPost("/auth/refresh", (HttpRequest req, RefreshBody? body) =>
        {
            var token = body?.RefreshToken ?? req.Headers["x-refresh-token"].FirstOrDefault();
            var (status, session, access, refresh) = state.Refresh(token);
            return status == BackendState.AuthStatus.Ok
                ? Results.Json(new { accessToken = access, refreshToken = refresh, member = Member(session!.User) })
                : AuthError(status);
        });

        api.MapPost("/auth/logout", (HttpRequest req, RefreshBody? body) =>
        {
            state.Logout(body?.RefreshToken ?? req.Headers["x-refresh-token"].FirstOrDefault());
            return Results.Json(new { ok = true });
        });

        api.MapGet("/auth/session", (HttpRequest req) => WithSession(state, req, s =>
            Results.Json(new { valid = true, deviceId = s.DeviceId, loginAt = s.LoginAt.ToString("o") })));

        api.MapGet("/auth/me", (HttpRequest req) => WithSession(state, req, s => Results.Json(new { member = Member(s.User) })));

        api.MapGet("/auth/summary", (HttpRequest req) => WithSession(state, req, s =>
        {
            var period = state.PeriodOf(s.User.MberId);
            var today = DateOnly.FromDateTime(DateTime.Now);
            // No paid period: service is null (no service)
            object? service = period is null ? null : new
            {
                payType = "PAID",
                startDate = period.Start.ToString("yyyy-MM-dd"),
                endDate = period.End.ToString("yyyy-MM-dd"),
                daysLeft = period.End.DayNumber - today.DayNumber,
                status = period.End >= today ? "Y" : "N",
            };
            return Results.Json(new { member = Member(s.User), service });
        }));

        foreach (var kind in new[] { "connect", "heartbeat", "bid-status", "disconnect" })
        {
            api.MapPost("/client/" + kind, (HttpRequest req, PresenceBody? body) => WithSession(state, req, s =>
            {
                state.Record(s, kind, body?.Source, body?.AppVersion, body?.OsVersion, body?.BidStatus);
                return Results.Json(new { ok = true });
            }));
        }

        return app;
    }

    private static IResult WithSession(BackendState state, HttpRequest req, Func<BackendState.Session, IResult> then)
    {
        var header = req.Headers.Authorization.FirstOrDefault();
        var token = header is not null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
        var (status, session) = state.Authenticate(token);
        return status == BackendState.AuthStatus.Ok ? then(session!) : AuthError(status);
    }

    private static IResult AuthError(BackendState.AuthStatus status) => status switch
    {
        BackendState.AuthStatus.Revoked => Error(401, "SESSION_REVOKED", "signed in on another device"),
        BackendState.AuthStatus.Expired => Error(401, "EXPIRED", "token expired"),
        _ => Error(401, "INVALID_TOKEN", "unknown token"),
    };

    private static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

    private static object Member(BackendState.User u) => new
    {
        no = u.No, mberId = u.MberId, name = u.Name, phone = u.Phone, email = u.Email, point = u.Point, trialUsed = u.TrialUsed,
    };
}
