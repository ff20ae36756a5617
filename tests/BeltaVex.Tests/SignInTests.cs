/*
 * Drives sign-in, token refresh, session watching, presence reporting and service-period checks
 * through the program's own services, which AppServices.Build joins, against the StubServer
 * backend that StubServerFixture hosts once for the whole class. Each test builds its own
 * provider, so tests share only the backend. The tests read and change the backend's BackendState
 * directly to expire sessions, expire access tokens or grant paid periods. Tests with timed work
 * pass a FakeTimeProvider and advance it by the services' own interval constants, so a check or
 * heartbeat runs at once instead of after a real wait.
 */
using System.Net;
using System.Net.Http.Json;
using BeltaVex.Models;
using BeltaVex.Services;
using BeltaVex.Services.AutoBid;
using BeltaVex.Services.ClientPresence;
using BeltaVex.Services.Session;
using BeltaVex.Services.Storage;
using BeltaVex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using StubServer.Backend;
using Xunit;

namespace BeltaVex.Tests;

/// <summary>
/// Jobs 2-5: sign-in, auto sign-in, session watch and presence, service period, through the program's
/// own classes joined as RegisterAppServices joins them, against the stand-in backend. The takeover
/// question (a MessageBox) and the DPAPI-sealed token on disk need Windows: the paths below them are tested.
/// </summary>
public sealed class SignInTests(StubServerFixture fx) : IClassFixture<StubServerFixture>
{
    /// <summary>
    /// BackendState comes from the hosted app's container, so changes made through it are seen by
    /// the same server that the program's HttpClient calls.
    /// </summary>
    private BackendState Backend => fx.App.Services.GetRequiredService<BackendState>();

    /// <summary>The program's services at the stand-in; the session watcher and presence run on the given clock.</summary>
    private ServiceProvider Services(TimeProvider? time = null) =>
        AppServices.Build(fx.BaseUrl, overrides: s => { if (time is not null) s.AddSingleton(time); });

    /// <summary>
    /// One provider serves both view models, so the second LoginViewModel reads the ID that the
    /// first one's successful sign-in stored. The wrong password is tried first to show that a
    /// failed attempt raises no LoginSucceeded and leaves a message.
    /// </summary>
    [Fact]
    public async Task Job2_LoginCommand_RightPasswordSignsInAndKeepsId_WrongOneSaysSo()
    {
        await using var sp = Services();
        var vm = sp.GetRequiredService<LoginViewModel>();
        UserInfo? signedIn = null;
        // The captured user stays null after a failed attempt, which is how the test tells the two
        // attempts apart.
        vm.LoginSucceeded += u => signedIn = u;

        vm.UserId = "login-user";
        vm.Password = "not-the-password";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Null(signedIn);
        // The message is compared word for word with the text LoginViewModel sets for rejected
        // credentials, so any change to that wording must be matched here.
        Assert.Equal("아이디 또는 비밀번호가 올바르지 않습니다.", vm.ErrorMessage);

        vm.Password = "login-pass-2";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("login-user", signedIn?.UserId);
        Assert.Equal("login@example.com", signedIn?.Email);
        // A successful attempt clears the message left by the failed one.
        Assert.Empty(vm.ErrorMessage);

        // The next start restores the saved ID; auto-login is off, so it stops there.
        var next = sp.GetRequiredService<LoginViewModel>();
        Assert.False(await next.TryAutoLoginAsync());
        Assert.Equal("login-user", next.UserId);
        Assert.True(next.SaveId);
    }

    [Fact]
    public async Task Job2And4_TakeoverAsksFirst_ForcedLoginRevokesOtherPc_WatcherReportsTakenOver()
    {
        // Only the Advance call below moves this clock, so the watcher checks once, after the
        // other PC has taken the session back.
        var time = new FakeTimeProvider();
        await using var sp = Services(time);
        var api = sp.GetRequiredService<IZentelinApiService>();
        // A separate HttpClient with its own device ID and name plays the other PC. It shares only
        // the backend with the program's services.
        using var otherPc = new HttpClient { BaseAddress = new Uri(fx.BaseUrl) };

        // This gives watch-user an active session on device other-pc, which the program's own
        // login then runs into.
        var other = await OtherPcLoginAsync(otherPc, "watch-user", "watch-pass-4", force: false);

        // Another PC is signed in: the first attempt reports it (LoginViewModel then asks), the forced one takes over.
        var attempt = await api.LoginAsync("watch-user", "watch-pass-4");
        Assert.Equal(LoginOutcome.AlreadyLoggedIn, attempt.Outcome);
        // The reported name is the deviceName that OtherPcLoginAsync sent, carried back by the
        // backend to the program.
        Assert.Equal("OFFICE-PC", attempt.OtherDeviceName);
        Assert.NotNull(attempt.OtherLoginAt);
        attempt = await api.LoginAsync("watch-user", "watch-pass-4", force: true);
        Assert.Equal(LoginOutcome.Success, attempt.Outcome);
        // After the forced takeover, the session endpoint refuses the other PC's access token with
        // an unauthorized status whose body names the revocation.
        using (var probe = new HttpRequestMessage(HttpMethod.Get, "app/auth/session"))
        {
            probe.Headers.Authorization = new("Bearer", other.AccessToken);
            using var resp = await otherPc.SendAsync(probe);
            Assert.Equal(HttpStatusCode.Unauthorized, resp.StatusCode);
            Assert.Contains("SESSION_REVOKED", await resp.Content.ReadAsStringAsync());
        }

        var watcher = sp.GetRequiredService<ISessionWatchService>();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises SessionEnded.
        var ended = new TaskCompletionSource<SessionEndReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult tolerates a second SessionEnded, which SetResult would reject with an
        // exception.
        watcher.SessionEnded += r => ended.TrySetResult(r);
        watcher.Start();

        // The other PC now forces its way back and revokes the program's session, so the next
        // watcher check must report TakenOver.
        await OtherPcLoginAsync(otherPc, "watch-user", "watch-pass-4", force: true);
        time.Advance(SessionWatchService.CheckInterval);
        // The ten-second real-time limit only bounds a failing run; the Advance above is what
        // starts the check.
        Assert.Equal(SessionEndReason.TakenOver, await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        watcher.Stop();
    }

    [Fact]
    public async Task Job4_Watcher_UnknownChangesNothing_ExpiredSessionEndsIt()
    {
        var time = new FakeTimeProvider();
        await using var sp = Services(time);
        var watcher = sp.GetRequiredService<ISessionWatchService>();
        var ended = new TaskCompletionSource<SessionEndReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        watcher.SessionEnded += r => ended.TrySetResult(r);
        watcher.Start();

        // No token yet: the check answers Unknown and the watcher goes on.
        time.Advance(SessionWatchService.CheckInterval);
        // A short real delay lets the check started by Advance finish; if that check had ended the
        // session, the task would already be complete.
        await Task.Delay(300);
        Assert.False(ended.Task.IsCompleted);

        var api = sp.GetRequiredService<IZentelinApiService>();
        // The login happens while the watcher is already running, so its next check uses the
        // tokens stored now.
        Assert.Equal(LoginOutcome.Success, (await api.LoginAsync("expire-user", "expire-pass-7")).Outcome);
        Backend.ExpireSession("expire-user");   // access and refresh both run out: renewal fails too
        time.Advance(SessionWatchService.CheckInterval);
        // The result is Expired rather than TakenOver, because no other device revoked the
        // session: it ran out, and the attempted renewal failed as well.
        Assert.Equal(SessionEndReason.Expired, await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        watcher.Stop();
    }

    [Fact]
    public async Task Job3_RefreshRotatesToken_OldOneRefused_ExpiredAccessRenewedSilently_LogoutEndsIt()
    {
        await using var sp = Services();
        var api = sp.GetRequiredService<IZentelinApiService>();
        var tokens = sp.GetRequiredService<AuthTokenStore>();
        // The null-forgiving Result! relies on the login succeeding; a failure would surface as a
        // NullReferenceException where first is used.
        var first = (await api.LoginAsync("refresh-user", "refresh-pass-3")).Result!;

        // TryAutoLoginAsync hands the stored token to RefreshAsync and stores the rotated one it returns.
        var rotated = await api.RefreshAsync(first.RefreshToken);
        Assert.NotNull(rotated);
        Assert.Equal("refresh-user", rotated.User.UserId);
        Assert.NotEqual(first.RefreshToken, rotated.RefreshToken);
        Assert.Equal(rotated.RefreshToken, tokens.RefreshToken);
        // The superseded refresh token is refused, and RefreshAsync reports the refusal as null
        // rather than throwing.
        Assert.Null(await api.RefreshAsync(first.RefreshToken));

        // An expired access token is renewed inside the session check, with the refresh token rotated again.
        Backend.ExpireAccessTokens("refresh-user");
        // The check returns Valid despite the expired access token because it renews first. The
        // stored refresh token changing on the next line proves a renewal happened.
        Assert.Equal(SessionCheckResult.Valid, await api.CheckSessionAsync());
        Assert.NotEqual(rotated.RefreshToken, tokens.RefreshToken);

        // Callers that meet the expired token at once all wait for the one renewal.
        Backend.ExpireAccessTokens("refresh-user");
        // If each of the four checks renewed on its own, the later ones would send a refresh token
        // already rotated away, and the earlier reuse test shows such tokens are refused.
        Assert.All(await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => api.CheckSessionAsync())),
            r => Assert.Equal(SessionCheckResult.Valid, r));

        // The token is read before logout clears the store, then used to show that logout also
        // revokes it on the server.
        var last = tokens.RefreshToken!;
        await api.LogoutAsync();
        Assert.False(tokens.HasAccessToken);
        Assert.Null(await api.RefreshAsync(last));
    }

    [Fact]
    public async Task Job4_Presence_ConnectBidStatusHeartbeatDisconnectReported()
    {
        var time = new FakeTimeProvider();
        await using var sp = Services(time);
        var engine = sp.GetRequiredService<IAutoBidEngine>();
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the false transition completes the task, so the test can wait until the engine has
        // fully stopped after Stop.
        engine.RunningChanged += running => { if (!running) stopped.TrySetResult(); };
        var api = sp.GetRequiredService<IZentelinApiService>();
        Assert.Equal(LoginOutcome.Success, (await api.LoginAsync("presence-user", "presence-pass-5")).Outcome);
        var presence = sp.GetRequiredService<IClientPresenceService>();

        await presence.StartAsync(default);
        // A connect record is sent when presence starts. ReportedAsync polls the backend because
        // reports are sent off the test's own flow.
        await ReportedAsync("connect", 1);
        // No targets and no accounts: the running engine's cycle calls no server and then waits.
        engine.Start(() => [], () => TimeSpan.FromMinutes(10));
        // Starting the engine changes its running state, and presence reports that change as a
        // bid-status record carrying BIDDING.
        await ReportedAsync("bid-status", 1);
        // Advancing by exactly one heartbeat interval makes one heartbeat due, and the expected
        // records show that it still carries BIDDING.
        time.Advance(ClientPresenceService.HeartbeatInterval);
        await ReportedAsync("heartbeat", 1);
        // StopBlocking waits up to five seconds and yields the disconnect record. The expected
        // records show that record with IDLE, even though the engine is still running at this
        // point.
        presence.StopBlocking(TimeSpan.FromSeconds(5));
        engine.Stop();   // after stop the engine's changes are no longer reported
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var records = Backend.PresenceOf("presence-user");
        // Exactly four records in this order; any extra record, such as one for the engine
        // stopping, breaks the comparison.
        Assert.Equal(["connect", "bid-status", "heartbeat", "disconnect"], records.Select(r => r.Kind));
        Assert.Equal(["IDLE", "BIDDING", "BIDDING", "IDLE"], records.Select(r => r.BidStatus));
        // The device ID comes from the same provider's ILoginStore, so every record must carry the
        // ID this installation holds.
        var deviceId = await sp.GetRequiredService<ILoginStore>().GetOrCreateDeviceIdAsync();
        Assert.All(records, r =>
        {
            Assert.Equal(deviceId, r.DeviceId);
            Assert.Equal("WINDOW", r.Source);
            Assert.Equal(ClientEnvironment.AppVersion, r.AppVersion);
        });
    }

    [Fact]
    public async Task Job5_ServicePeriod_UnpaidIsExpired_PaidIsNot_PastEndIsExpired()
    {
        await using var sp = Services();
        var api = sp.GetRequiredService<IZentelinApiService>();
        var user = (await api.LoginAsync("period-user", "period-pass-6")).Result!.User;
        // A user with no paid period has an empty Plan.
        Assert.Equal(string.Empty, user.Plan);

        var unpaid = await api.GetServiceStatusAsync();
        Assert.NotNull(unpaid);
        Assert.False(unpaid.HasService);
        Assert.True(unpaid.IsExpired);

        // Uses the local date, so the granted ranges below are relative to the day the program
        // sees.
        var today = DateOnly.FromDateTime(DateTime.Now);
        Backend.GrantPaidPeriod("period-user", today.AddDays(-10), today.AddDays(30));
        var paid = await api.GetServiceStatusAsync();
        Assert.False(paid!.IsExpired);
        // An end date of today+30 gives 30 days left. ExpiresAt is the last tick of that end day:
        // midnight starting today+31, minus one tick.
        Assert.Equal(30, paid.DaysLeft);
        Assert.Equal(today.AddDays(31).ToDateTime(TimeOnly.MinValue).AddTicks(-1), paid.ExpiresAt);
        var me = await api.GetMeAsync();
        // Once a paid period is granted, GetMeAsync reports a plan name, compared with the literal
        // the backend returns.
        Assert.Equal("이용권", me!.Plan);

        // An end date of yesterday puts the period in the past, so the status counts as expired
        // again.
        Backend.GrantPaidPeriod("period-user", today.AddDays(-40), today.AddDays(-1));
        Assert.True((await api.GetServiceStatusAsync())!.IsExpired);
    }

    /// <summary>
    /// Polls the backend every 50 ms for up to 100 rounds, about five seconds, until count records
    /// of the kind exist. It then asserts the exact count, so a late or duplicate report fails.
    /// </summary>
    private async Task ReportedAsync(string kind, int count)
    {
        for (var i = 0; i < 100 && Backend.PresenceOf("presence-user").Count(r => r.Kind == kind) < count; i++)
            await Task.Delay(50);
        Assert.Equal(count, Backend.PresenceOf("presence-user").Count(r => r.Kind == kind));
    }

    /// <summary>
    /// Logs in as a second client would, posting its own device ID and name; with force set, the
    /// backend revokes the session held elsewhere. Both tokens are returned.
    /// </summary>
    private static async Task<(string AccessToken, string RefreshToken)> OtherPcLoginAsync(HttpClient http, string id, string password, bool force)
    {
        using var resp = await http.PostAsJsonAsync("app/auth/login",
            new { mberId = id, password, deviceId = "other-pc", deviceName = "OFFICE-PC", force });
        resp.EnsureSuccessStatusCode();
        // Dictionary<string, object> values come back as JsonElement, and ToString on a string
        // element gives the token text.
        var body = await resp.Content.ReadFromJsonAsync<Dictionary<string, object>>();
        return (body!["accessToken"].ToString()!, body["refreshToken"].ToString()!);
    }
}
