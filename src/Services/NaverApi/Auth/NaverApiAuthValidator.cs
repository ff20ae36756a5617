/*
 * Checks a set of credentials by sending one signed GET to the bizmoney billing path and turning
 * the outcome into an AuthValidationResult. Incomplete credentials fail before any request is
 * built. Otherwise the request headers are signed with NaverApiSigner, and the HTTP status decides
 * success or failure. On success the body is searched for a balance to show in the message.
 * Cancellation and every other exception become failure results instead of escaping to the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BeltaVex.Services.NaverApi.Auth;

/// <summary>
/// 광고API 인증 검증기.
/// 입력된 자격증명으로 GET /billing/bizmoney 엔드포인트를 1회 호출한 뒤 응답으로
/// 인증 성공/실패를 판정한다.
/// </summary>
public sealed class NaverApiAuthValidator : INaverApiAuthValidator
{
    private readonly NaverApiOptions _options;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<NaverApiAuthValidator> _logger;

    private const string TestPath = "/billing/bizmoney";

    public NaverApiAuthValidator(
        IHttpClientFactory httpFactory,
        IOptions<NaverApiOptions> options,
        ILogger<NaverApiAuthValidator> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
        // The options value is captured once here, and every call takes its timeout and base URL
        // from it.
        _options = options.Value;
    }

    public async Task<AuthValidationResult> ValidateAsync(
        NaverApiCredentials credentials,
        CancellationToken ct = default)
    {
        if (!credentials.IsValid)
            return AuthValidationResult.Fail("CUSTOMER ID / 액세스 라이선스 / 비밀키를 모두 입력하세요.");

        // A client is created per call, so setting Timeout here affects only this validation
        // request.
        var http = _httpFactory.CreateClient();
        http.Timeout = TimeSpan.FromSeconds(_options.RequestTimeoutSec);

        var baseUrl = _options.BaseUrl.TrimEnd('/');
        using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + TestPath);

        try
        {
            // The same timestamp string must go into both the signature and the X-Timestamp
            // header, so it is taken once.
            var ts = NaverApiSigner.Timestamp();
            // The signature covers only the method and TestPath, with no host or query, so it must
            // match the path actually appended to the URL.
            var sig = NaverApiSigner.Sign(ts, "GET", TestPath, credentials.SecretKey);
            req.Headers.TryAddWithoutValidation("X-Timestamp", ts);
            req.Headers.TryAddWithoutValidation("X-API-KEY", credentials.ApiKey);
            req.Headers.TryAddWithoutValidation("X-Customer", credentials.CustomerId);
            req.Headers.TryAddWithoutValidation("X-Signature", sig);

            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status check so that failed responses can still be
            // logged; it is null if reading failed.
            var body = await SafeReadAsync(resp, ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                // Status codes without a specific message fall to the default arm, e.g. 500 gives
                // "(500)" in the text.
                var msg = MapError(resp.StatusCode);
                _logger.LogWarning("[Auth] 인증 실패 {Status}: {Body}",
                    (int)resp.StatusCode, Trunc(body));
                return AuthValidationResult.Fail(msg);
            }

            // A missing or unreadable balance does not turn success into failure; it only drops
            // the balance from the message.
            var balance = TryExtractBizmoney(body);
            _logger.LogInformation(
                "[Auth] 인증 성공: customerId={CustomerId}, bizMoney={BizMoney}",
                credentials.CustomerId, balance);

            // N0 formats with group separators in the current culture, e.g. 1234567 shows as
            // 1,234,567 under en-US.
            return balance.HasValue
                ? AuthValidationResult.Ok($"비즈머니 잔액 {balance.Value:N0}원")
                : AuthValidationResult.Ok();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Reached only when the caller's token was cancelled. A timeout from http.Timeout also
            // throws OperationCanceledException, but with ct not cancelled, so it falls to the
            // general catch below.
            return AuthValidationResult.Fail("인증 요청이 취소되었습니다.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Auth] 인증 요청 중 오류");
            return AuthValidationResult.Fail("인증에 실패했습니다.");
        }
    }

    /// <summary>응답 본문을 안전하게 읽는다</summary>
    private static async Task<string?> SafeReadAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Any read failure, including cancellation, yields null so that body reading never decides
        // the result.
        try { return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch { return null; }
    }

    /// <summary>bizmoney 필드 추출 — 숫자/문자열/소수 모두 흡수</summary>
    private static long? TryExtractBizmoney(string? body)
    {
        // The first property named bizmoney, in any letter case, that holds a readable number
        // wins; if such a property can't be read, later matching properties are still tried.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            foreach (var p in root.EnumerateObject())
            {
                if (!string.Equals(p.Name, "bizmoney", StringComparison.OrdinalIgnoreCase))
                    continue;
                switch (p.Value.ValueKind)
                {
                    case JsonValueKind.Number:
                        if (p.Value.TryGetInt64(out var l)) return l;
                        // Non-integer numbers are truncated toward zero, e.g. 1500.9 becomes 1500.
                        if (p.Value.TryGetDouble(out var d)) return (long)d;
                        break;
                    case JsonValueKind.String:
                        var s = p.Value.GetString();
                        // long.TryParse uses the current culture and accepts integers only, so
                        // "1500.5" is rejected and the loop moves on.
                        if (long.TryParse(s, out var parsed)) return parsed;
                        break;
                }
            }
        }
        catch
        {
            // 파싱 실패는 null
        }
        return null;
    }

    /// <summary>HTTP 상태 코드를 사용자 친화적 메시지로 매핑</summary>
    private static string MapError(HttpStatusCode status) => status switch
    {
        HttpStatusCode.BadRequest          => "요청 인증에 실패했습니다. 입력값을 확인하세요. (400)",
        HttpStatusCode.Unauthorized        => "인증 정보가 올바르지 않습니다. (401)",
        HttpStatusCode.Forbidden           => "접근 권한이 없습니다. 계정 권한을 확인하세요. (403)",
        HttpStatusCode.NotFound            => "요청 경로를 찾을 수 없습니다. (404)",
        HttpStatusCode.TooManyRequests     => "요청이 일시적으로 제한되었습니다. 잠시 후 다시 시도하세요. (429)",
        _                                  => $"인증에 실패했습니다. ({(int)status})",
    };

    /// <summary>
    /// Keeps at most the first 300 characters, so large error bodies don't flood the log.
    /// </summary>
    private static string? Trunc(string? s) => s is null || s.Length <= 300 ? s : s[..300];
}
