using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BeltaVex.Models;
using BeltaVex.Services.ClientPresence;
using BeltaVex.Services.Storage;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services;

/// <summary>
/// 로그인 시도 결과. 이미 로그인된 계정이면 상대 PC 정보를 함께 전달한다.
/// </summary>
public sealed class LoginAttempt
{
    /// <summary>결과 유형</summary>
    public required LoginOutcome Outcome { get; init; }

    /// <summary>성공 시 로그인 결과(토큰 포함)</summary>
    public LoginResult? Result { get; init; }

    /// <summary>충돌 시 기존 접속 중인 PC 이름</summary>
    public string? OtherDeviceName { get; init; }

    /// <summary>충돌 시 기존 PC 로그인 시각(로컬)</summary>
    public DateTime? OtherLoginAt { get; init; }
}

/// <summary>
/// 로그인 성공 결과.
/// </summary>
public sealed class LoginResult
{
    /// <summary>로그인된 사용자 정보</summary>
    public required UserInfo User { get; init; }

    /// <summary>액세스(JWT) 토큰</summary>
    public required string AccessToken { get; init; }

    /// <summary>리프레시 토큰</summary>
    public required string RefreshToken { get; init; }
}

/// <summary>
/// ZENTELIN REST API 클라이언트 (LoginDLL.dll 대체). /app 경량 REST API를 호출한다.
/// 토큰은 백엔드 JWT(access + refresh)를 사용하며, 디바이스 ID는 서버 연동을 위해 이 클라이언트가 발급·보관한 값을 사용한다.
/// </summary>
public sealed class ZentelinApiService : IZentelinApiService
{
    /// <summary>HttpClient (DI)</summary>
    private readonly HttpClient _http;

    /// <summary>메모리 토큰 저장소</summary>
    private readonly AuthTokenStore _tokens;

    /// <summary>디바이스 ID·자동 로그인용 refresh 토큰 보관(DPAPI)</summary>
    private readonly ILoginStore _loginStore;

    /// <summary>로거</summary>
    private readonly ILogger<ZentelinApiService> _logger;

    /// <summary>access 재발급 진행 중 여부(중첩 갱신 방지) — 호출 흐름별로 두어 다른 호출은 게이트에서 기다린다</summary>
    private readonly AsyncLocal<bool> _renewing = new();

    /// <summary>
    /// 생성자.
    /// </summary>
    public ZentelinApiService(HttpClient http, AuthTokenStore tokens, ILoginStore loginStore, ILogger<ZentelinApiService> logger)
    {
        _http = http;
        _tokens = tokens;
        _loginStore = loginStore;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<LoginAttempt> LoginAsync(string mberId, string password, bool force = false, CancellationToken ct = default)
    {
        try
        {
            var deviceId = await _loginStore.GetOrCreateDeviceIdAsync(ct).ConfigureAwait(false);
            var deviceName = SafeMachineName();

            using var resp = await _http
                .PostAsJsonAsync("app/auth/login", new { mberId, password, deviceId, deviceName, force }, ct)
                .ConfigureAwait(false);

            // 동시 로그인: 다른 PC가 접속 중 (409 ALREADY_LOGGED_IN)
            if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                var conflict = await resp.Content.ReadFromJsonAsync<LoginConflictDto>(ct).ConfigureAwait(false);
                // Only the ALREADY_LOGGED_IN code yields the conflict outcome; any other 409 falls
                // through to InvalidCredentials.
                if (conflict?.Code == "ALREADY_LOGGED_IN")
                {
                    _logger.LogInformation("[Auth] 다른 PC 접속 중: {MberId} ({Device})", mberId, conflict.Device?.Name ?? "-");
                    return new LoginAttempt
                    {
                        Outcome = LoginOutcome.AlreadyLoggedIn,
                        OtherDeviceName = conflict.Device?.Name,
                        OtherLoginAt = TryParseLocal(conflict.Device?.LoginAt)
                    };
                }

                _logger.LogWarning("[Auth] 예상치 못한 409 응답: {Code}", conflict?.Code);
                return new LoginAttempt { Outcome = LoginOutcome.InvalidCredentials };
            }

            // 인증 실패 (401 NOT_FOUND/INVALID_PASSWORD, 400 검증 실패)
            if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.BadRequest)
            {
                _logger.LogWarning("[Auth] 로그인 인증 실패: {MberId} ({Status})", mberId, (int)resp.StatusCode);
                return new LoginAttempt { Outcome = LoginOutcome.InvalidCredentials };
            }

            // Other non-success codes, such as 5xx, throw and are logged and rethrown below rather
            // than reported as bad credentials.
            resp.EnsureSuccessStatusCode();

            var dto = await resp.Content.ReadFromJsonAsync<AuthResponseDto>(ct).ConfigureAwait(false);
            if (dto is null || string.IsNullOrEmpty(dto.AccessToken) || string.IsNullOrEmpty(dto.RefreshToken))
            {
                _logger.LogWarning("[Auth] 로그인 응답이 올바르지 않습니다: {MberId}", mberId);
                return new LoginAttempt { Outcome = LoginOutcome.InvalidCredentials };
            }

            // Tokens are stored before BuildUserAsync because its follow-up calls to me and
            // summary need the new access token.
            _tokens.Set(dto.AccessToken, dto.RefreshToken);

            var user = await BuildUserAsync(dto.Member, ct).ConfigureAwait(false);

            _logger.LogInformation("[Auth] 로그인 성공: {MberId}{Forced}", mberId, force ? " (기존 접속 종료)" : "");
            return new LoginAttempt
            {
                Outcome = LoginOutcome.Success,
                Result = new LoginResult { User = user, AccessToken = dto.AccessToken, RefreshToken = dto.RefreshToken }
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Auth] 로그인 요청 실패: {MberId}", mberId);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<SessionCheckResult> CheckSessionAsync(CancellationToken ct = default)
    {
        var token = _tokens.AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            return SessionCheckResult.Unknown;
        }

        try
        {
            // 1) 현재 access로 세션 확인 — 401이면 본문으로 만료/무효화 구분
            var first = await ProbeSessionAsync(token, ct).ConfigureAwait(false);
            // Valid, Revoked and Unknown are final; only Expired is worth a refresh, since a
            // revoked session cannot be renewed.
            if (first != SessionCheckResult.Expired)
            {
                return first;
            }

            // 2) 만료된 access면 refresh로 조용히 갱신(회전된 refresh도 저장) 후 재확인
            if (!await TryRenewAccessAsync(token, ct).ConfigureAwait(false))
            {
                return SessionCheckResult.Expired; // refresh 없음/만료
            }

            var renewed = _tokens.AccessToken;
            if (string.IsNullOrEmpty(renewed))
            {
                return SessionCheckResult.Expired;
            }

            // Re-probe with the new token so the result reflects the server, not just a successful
            // refresh.
            return await ProbeSessionAsync(renewed, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Network or parse errors give Unknown so the caller keeps its current state instead
            // of treating them as logout.
            _logger.LogDebug(ex, "[Auth] 세션 확인 실패(무시)");
            return SessionCheckResult.Unknown;
        }
    }

    /// <summary>서버에서 현재 access 토큰이 유효한지 확인한다. 401 본문으로 만료(EXPIRED)와 무효화(SESSION_REVOKED) 구분. 갱신은 호출자 책임.</summary>
    private async Task<SessionCheckResult> ProbeSessionAsync(string accessToken, CancellationToken ct)
    {
        using var req = BuildAuthorized(HttpMethod.Get, "app/auth/session", accessToken);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);

        if (resp.IsSuccessStatusCode)
        {
            return SessionCheckResult.Valid;
        }

        if (resp.StatusCode != System.Net.HttpStatusCode.Unauthorized)
        {
            _logger.LogDebug("[Auth] 세션 확인 응답 {Status}", (int)resp.StatusCode);
            return SessionCheckResult.Unknown;
        }

        var err = await resp.Content.ReadFromJsonAsync<ApiErrorDto>(ct).ConfigureAwait(false);
        // Any 401 without the SESSION_REVOKED code, including an unreadable body, is treated as
        // Expired and so triggers a refresh attempt.
        return err?.Code == "SESSION_REVOKED" ? SessionCheckResult.Revoked : SessionCheckResult.Expired;
    }

    /// <summary>머신 이름(최대 64자). 조회 불가 시 빈 값.</summary>
    private static string SafeMachineName()
    {
        try
        {
            var name = Environment.MachineName ?? string.Empty;
            // Clamped to 64 characters, e.g. a 70-character name keeps its first 64.
            return name.Length <= 64 ? name : name[..64];
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>UTC ISO 문자열을 로컬 시각으로 변환한다(파싱 실패 시 null).</summary>
    private static DateTime? TryParseLocal(string? iso)
    {
        // AssumeUniversal treats a string without offset as UTC and AdjustToUniversal keeps the
        // result in UTC, so ToLocalTime converts exactly once.
        return DateTime.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc)
            ? utc.ToLocalTime()
            : null;
    }

    /// <inheritdoc />
    public async Task<LoginResult?> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(refreshToken))
        {
            return null;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "app/auth/refresh")
            {
                Content = JsonContent.Create(new { refreshToken })
            };
            // The refresh token is sent both in the body and in a header so either form the server
            // reads is supplied.
            req.Headers.TryAddWithoutValidation("x-refresh-token", refreshToken);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);

            // A 401 means the refresh token is expired or revoked; null tells the caller to
            // require a new login rather than retry.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                _logger.LogInformation("[Auth] refresh 만료/무효 — 재로그인 필요");
                return null;
            }

            resp.EnsureSuccessStatusCode();

            var dto = await resp.Content.ReadFromJsonAsync<AuthResponseDto>(ct).ConfigureAwait(false);
            if (dto is null || string.IsNullOrEmpty(dto.AccessToken) || string.IsNullOrEmpty(dto.RefreshToken))
            {
                return null;
            }

            // The pair is replaced together, because the server rotates the refresh token on each
            // exchange and the old one is no longer usable.
            _tokens.Set(dto.AccessToken, dto.RefreshToken);

            var user = await BuildUserAsync(dto.Member, ct).ConfigureAwait(false);
            return new LoginResult { User = user, AccessToken = dto.AccessToken, RefreshToken = dto.RefreshToken };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Auth] 토큰 갱신 실패");
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<UserInfo?> GetMeAsync(CancellationToken ct = default)
    {
        var member = await FetchMemberDtoAsync(ct).ConfigureAwait(false);
        return member is null ? null : await BuildUserAsync(member, ct).ConfigureAwait(false);
    }

    /// <summary>현재 세션의 회원 상세(/app/auth/me). 실패 시 null(호출자는 부분 정보로 계속 진행).</summary>
    private async Task<MemberDto?> FetchMemberDtoAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await SendAuthorizedAsync(
                    t => BuildAuthorized(HttpMethod.Get, "app/auth/me", t), ct)
                .ConfigureAwait(false);

            if (resp is null || !resp.IsSuccessStatusCode)
            {
                return null;
            }

            var dto = await resp.Content.ReadFromJsonAsync<MeResponseDto>(ct).ConfigureAwait(false);
            return dto?.Member;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Auth] 내 정보(/me) 조회 실패");
            return null;
        }
    }

    /// <inheritdoc />
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Read before the request so Clear in finally still runs even with no refresh token.
        var rt = _tokens.RefreshToken;

        try
        {
            if (!string.IsNullOrEmpty(rt))
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, "app/auth/logout")
                {
                    Content = JsonContent.Create(new { refreshToken = rt })
                };
                req.Headers.TryAddWithoutValidation("x-refresh-token", rt);

                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                // 실패해도 로컬 토큰은 폐기한다(서버는 만료 시 자연 정리)
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Auth] 로그아웃 요청 실패(무시)");
        }
        finally
        {
            // Local tokens are always cleared, whether the server call succeeded, failed or was
            // skipped.
            _tokens.Clear();
        }
    }

    /// <inheritdoc />
    public async Task<bool> ReportClientPresenceAsync(ClientPresenceReport report, bool bidding = false, CancellationToken ct = default)
    {
        if (!_tokens.HasAccessToken)
        {
            _logger.LogDebug("[접속현황] 토큰이 없어 {Report} 보고를 건너뜁니다.", report);
            return false;
        }

        // Unknown report values map to null and are skipped without a request.
        var path = report switch
        {
            ClientPresenceReport.Connect => "app/client/connect",
            ClientPresenceReport.Heartbeat => "app/client/heartbeat",
            ClientPresenceReport.BidStatus => "app/client/bid-status",
            ClientPresenceReport.Disconnect => "app/client/disconnect",
            _ => null
        };

        if (path is null)
        {
            return false;
        }

        try
        {
            // 매 시도마다 현재 access 토큰으로 JSON을 새로 조립(만료 시 /app/auth/refresh로 재발급 후 1회 재시도)
            using var resp = await SendAuthorizedAsync(
                    t =>
                    {
                        var r = BuildAuthorized(HttpMethod.Post, path, t);
                        // The body is rebuilt inside the factory because the retry needs fresh
                        // content; the first request's content is disposed with it.
                        r.Content = JsonContent.Create(new
                        {
                            source = "WINDOW",
                            appVersion = ClientEnvironment.AppVersion,
                            osVersion = ClientEnvironment.OsVersion,
                            bidStatus = bidding ? "BIDDING" : "IDLE"
                        });
                        return r;
                    },
                    ct)
                .ConfigureAwait(false);

            if (resp is null)
            {
                _logger.LogDebug("[접속현황] {Report} 보고 생략(인증 만료)", report);
                return false;
            }

            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogDebug("[접속현황] {Report} 보고 응답 {Status}", report, (int)resp.StatusCode);
                return false;
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // 무증상: 보고 실패가 운영 기능을 막지 않도록 경고만 남기고 계속한다.
            _logger.LogDebug(ex, "[접속현황] {Report} 보고 실패(무시)", report);
            return false;
        }
    }

    /// <summary>회원 + 서비스 기간 요약으로 호환 UserInfo를 만든다. 실패해도 부분 정보로 반환.</summary>
    private async Task<UserInfo> BuildUserAsync(MemberDto? member, CancellationToken ct)
    {
        // When the response carried no member, fetch it; if that also fails the user has empty id
        // and email rather than failing the login.
        member ??= await FetchMemberDtoAsync(ct).ConfigureAwait(false);

        var user = new UserInfo
        {
            UserId = member?.MberId ?? string.Empty,
            Email = member?.Email ?? string.Empty
        };

        try
        {
            using var resp = await SendAuthorizedAsync(
                    t => BuildAuthorized(HttpMethod.Get, "app/auth/summary", t), ct)
                .ConfigureAwait(false);

            // Summary failure leaves Plan and ExpiresAt at their defaults; the user is still
            // returned.
            if (resp is not null && resp.IsSuccessStatusCode)
            {
                var dto = await resp.Content.ReadFromJsonAsync<SummaryResponseDto>(ct).ConfigureAwait(false);
                var svc = dto?.Service;
                if (svc is not null)
                {
                    user.Plan = MapPlan(svc.PayType);
                    if (TryParseDate(svc.EndDate, out var end))
                    {
                        user.ExpiresAt = end;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[Auth] 이용기간 요약 조회 생략");
        }

        return user;
    }

    /// <inheritdoc />
    public async Task<ServicePeriod?> GetServiceStatusAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await SendAuthorizedAsync(
                    t => BuildAuthorized(HttpMethod.Get, "app/auth/summary", t), ct)
                .ConfigureAwait(false);

            if (resp is null || !resp.IsSuccessStatusCode)
            {
                return null;
            }

            var dto = await resp.Content.ReadFromJsonAsync<SummaryResponseDto>(ct).ConfigureAwait(false);
            var svc = dto?.Service;
            // HasService false with a non-null period means the server answered but the member has
            // no service, unlike null which means the call failed.
            var period = new ServicePeriod { HasService = svc is not null };
            if (svc is not null)
            {
                period.DaysLeft = svc.DaysLeft;
                period.Status = svc.Status;
                if (TryParseDate(svc.EndDate, out var end))
                {
                    period.ExpiresAt = end;
                }
            }
            return period;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[Auth] 서비스 상태 조회 실패(상태 유지)");
            return null;
        }
    }

    /// <summary>Bearer 인증 요청을 보낸다. 401이면 access를 재발급해 1회 재시도. 토큰이 없으면 null.</summary>
    private async Task<HttpResponseMessage?> SendAuthorizedAsync(
        Func<string, HttpRequestMessage> factory, CancellationToken ct)
    {
        var token = _tokens.AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        // The first request is disposed before any retry, because an HttpRequestMessage cannot be
        // sent twice; the factory builds a fresh one with the new token.
        using (var first = factory(token))
        {
            var resp = await _http.SendAsync(first, ct).ConfigureAwait(false);
            if (resp.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            {
                return resp;
            }

            // The 401 response is disposed here since it is not returned; every other response is
            // owned and disposed by the caller.
            resp.Dispose();
        }

        // 만료된 access를 사용한 시점(token) 기준으로 갱신 1회
        if (!await TryRenewAccessAsync(token, ct).ConfigureAwait(false))
        {
            return null; // refresh 없음/만료 — 호출자는 기존 화면 상태를 유지
        }

        var renewed = _tokens.AccessToken;
        if (string.IsNullOrEmpty(renewed))
        {
            return null;
        }

        using (var second = factory(renewed))
        {
            // The second attempt is returned as is, even if it is another 401; there is at most
            // one renewal per call.
            return await _http.SendAsync(second, ct).ConfigureAwait(false);
        }
    }

    /// <summary>staleToken이 현재 저장된 access와 같을 때만 refresh 교환을 수행한다(동시 갱신 경합 방지).
    /// 게이트 대기 중 다른 호출이 이미 갱신했다면 그 토큰을 쓴다. 회전된 refresh는 파일 저장 세션에서 저장.</summary>
    private async Task<bool> TryRenewAccessAsync(string? staleToken, CancellationToken ct)
    {
        // A nested call from inside a renewal (RefreshAsync itself never calls back here, but the
        // flag guards re-entry) returns false at once instead of waiting on the gate it already
        // holds, which would deadlock. The flag follows the async flow, so a concurrent caller from
        // another flow waits on the gate instead.
        if (_renewing.Value)
        {
            return false;
        }

        // The gate serializes renewals: with rotating refresh tokens, two parallel exchanges would
        // make the second present an already-spent refresh token and fail.
        await _tokens.RefreshGate.WaitAsync(ct).ConfigureAwait(false);
        _renewing.Value = true;
        try
        {
            // 보유 토큰이 그대로인지 확인 — 다른 호출이 이미 갱신했으면 그 토큰 사용
            var current = _tokens.AccessToken;
            // If another caller renewed while this one waited, the stored token differs from the
            // one that got 401, so reuse it rather than spend the refresh token again.
            if (!string.IsNullOrEmpty(current) && current != staleToken)
            {
                return true;
            }

            var rt = _tokens.RefreshToken;
            if (string.IsNullOrEmpty(rt))
            {
                return false;
            }

            var result = await RefreshAsync(rt, ct).ConfigureAwait(false);
            if (result is null)
            {
                _logger.LogInformation("[Auth] access 재발급 실패 — 재로그인이 필요합니다.");
                return false;
            }

            // 파일 저장 세션이면 회전된 refresh 토큰도 저장한다(DPAPI)
            try
            {
                // Only overwrite the persisted refresh token when one is already stored, so a
                // session that was not saved for auto-login is never written to disk by a renewal.
                var storedRefresh = await _loginStore.LoadRefreshTokenAsync(ct).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(storedRefresh))
                {
                    await _loginStore.SaveRefreshTokenAsync(result.RefreshToken, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // A failed save does not fail the renewal; the in-memory tokens are already
                // rotated, only the next start loses auto-login.
                _logger.LogWarning(ex, "[Auth] 회전된 refresh 토큰 저장 실패(다음 시작 시 수동 로그인)");
            }

            _logger.LogInformation("[Auth] access 토큰 재발급 완료");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Auth] access 재발급 중 오류");
            return false;
        }
        finally
        {
            // Cleared before releasing the gate, so this flow can renew again later.
            _renewing.Value = false;
            _tokens.RefreshGate.Release();
        }
    }

    /// <summary>Bearer 요청 메시지를 만든다.</summary>
    private static HttpRequestMessage BuildAuthorized(HttpMethod method, string url, string accessToken)
    {
        var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return req;
    }

    /// <summary>결제 유형 → 표시용 플랜명.</summary>
    private static string MapPlan(string? payType)
    {
        // Unknown or missing pay types map to an empty plan name.
        return payType switch
        {
            "FREE" => "무료체험",
            "PAID" => "이용권",
            _ => string.Empty
        };
    }

    /// <summary>날짜 문자열을 보수적으로 파싱한다(날짜만 오면 해당 일 끝까지 유효). 실패 시 기존 값을 유지하도록 false.</summary>
    private static bool TryParseDate(string? value, out DateTime result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
        {
            return false;
        }

        // 자정(날짜만)으로 해석되면 그 날의 끝으로 보정
        if (result.TimeOfDay == TimeSpan.Zero)
        {
            // A date-only value such as 2024-05-31 becomes 23:59:59.9999999 that day, so the
            // service stays valid through the whole last day; an actual midnight time is treated
            // the same way.
            result = result.Date.AddDays(1).AddTicks(-1);
        }

        return true;
    }

    /// <summary>로그인 응답 DTO.</summary>
    private sealed class AuthResponseDto
    {
        /// <summary>액세스 토큰</summary>
        [JsonPropertyName("accessToken")]
        public string? AccessToken { get; set; }

        /// <summary>리프레시 토큰</summary>
        [JsonPropertyName("refreshToken")]
        public string? RefreshToken { get; set; }

        /// <summary>회원 정보</summary>
        [JsonPropertyName("member")]
        public MemberDto? Member { get; set; }
    }

    /// <summary>/app/auth/me 응답 DTO.</summary>
    private sealed class MeResponseDto
    {
        /// <summary>회원 정보</summary>
        [JsonPropertyName("member")]
        public MemberDto? Member { get; set; }
    }

    /// <summary>표준 오류 응답 DTO.</summary>
    private sealed class ApiErrorDto
    {
        /// <summary>오류 코드</summary>
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        /// <summary>오류 메시지</summary>
        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    /// <summary>로그인 충돌(409) 응답 DTO.</summary>
    private sealed class LoginConflictDto
    {
        /// <summary>오류 코드</summary>
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        /// <summary>오류 메시지</summary>
        [JsonPropertyName("message")]
        public string? Message { get; set; }

        /// <summary>기존 접속 중인 PC 정보</summary>
        [JsonPropertyName("device")]
        public ConflictDeviceDto? Device { get; set; }
    }

    /// <summary>로그인 충돌의 기존 접속 PC 정보 DTO.</summary>
    private sealed class ConflictDeviceDto
    {
        /// <summary>PC 식별 이름</summary>
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>로그인 시각(ISO, UTC)</summary>
        [JsonPropertyName("loginAt")]
        public string? LoginAt { get; set; }
    }

    /// <summary>/app/auth/summary 응답 DTO.</summary>
    private sealed class SummaryResponseDto
    {
        /// <summary>회원 정보</summary>
        [JsonPropertyName("member")]
        public MemberDto? Member { get; set; }

        /// <summary>이용기간 정보</summary>
        [JsonPropertyName("service")]
        public ServiceDto? Service { get; set; }
    }

    /// <summary>응답의 회원 정보 DTO.</summary>
    private sealed class MemberDto
    {
        /// <summary>회원 일련번호</summary>
        [JsonPropertyName("no")]
        public int No { get; set; }

        /// <summary>로그인 아이디</summary>
        [JsonPropertyName("mberId")]
        public string? MberId { get; set; }

        /// <summary>이름</summary>
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>전화번호</summary>
        [JsonPropertyName("phone")]
        public string? Phone { get; set; }

        /// <summary>이메일</summary>
        [JsonPropertyName("email")]
        public string? Email { get; set; }

        /// <summary>보유 포인트</summary>
        [JsonPropertyName("point")]
        public int Point { get; set; }

        /// <summary>무료체험 사용 여부</summary>
        [JsonPropertyName("trialUsed")]
        public bool TrialUsed { get; set; }
    }

    /// <summary>서비스(이용기간) 정보 DTO.</summary>
    private sealed class ServiceDto
    {
        /// <summary>결제 유형(FREE/PAID)</summary>
        [JsonPropertyName("payType")]
        public string? PayType { get; set; }

        /// <summary>시작일</summary>
        [JsonPropertyName("startDate")]
        public string? StartDate { get; set; }

        /// <summary>종료일</summary>
        [JsonPropertyName("endDate")]
        public string? EndDate { get; set; }

        /// <summary>남은 일수</summary>
        [JsonPropertyName("daysLeft")]
        public int DaysLeft { get; set; }

        /// <summary>상태(Y/N)</summary>
        [JsonPropertyName("status")]
        public string? Status { get; set; }
    }
}

/// <summary>
/// JWT 토큰 메모리 저장소.
/// </summary>
public sealed class AuthTokenStore
{
    /// <summary>토큰 접근 동기화용 잠금</summary>
    private readonly object _lock = new();

    /// <summary>토큰 재발급(refresh) 요청 직렬화 게이트 — 백그라운드 잡/화면 호출이 겹쳐도 갱신은 한 번만 수행(refresh 로테이션 경합 방지)</summary>
    public SemaphoreSlim RefreshGate { get; } = new(1, 1);

    /// <summary>액세스 토큰</summary>
    private string? _accessToken;

    /// <summary>리프레시 토큰</summary>
    private string? _refreshToken;

    /// <summary>액세스 토큰</summary>
    public string? AccessToken
    {
        get { lock (_lock) { return _accessToken; } }
        set { lock (_lock) { _accessToken = value; } }
    }

    /// <summary>리프레시 토큰</summary>
    public string? RefreshToken
    {
        get { lock (_lock) { return _refreshToken; } }
        set { lock (_lock) { _refreshToken = value; } }
    }

    /// <summary>액세스 토큰 보유 여부</summary>
    public bool HasAccessToken
    {
        get { lock (_lock) { return !string.IsNullOrEmpty(_accessToken); } }
    }

    /// <summary>액세스·리프레시 토큰을 함께 갱신</summary>
    public void Set(string accessToken, string refreshToken)
    {
        // Both tokens are written under one lock so readers never see a new access token paired
        // with an old refresh token.
        lock (_lock)
        {
            _accessToken = accessToken;
            _refreshToken = refreshToken;
        }
    }

    /// <summary>토큰 비우기(로그인 전 상태)</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _accessToken = null;
            _refreshToken = null;
        }
    }
}
