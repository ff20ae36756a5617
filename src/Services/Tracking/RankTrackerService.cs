/*
 * Finds a keyword's current ad rank by fetching the search results page and reading its ad list.
 * CheckAsync builds the URL from the ad type and the PC/mobile standard. It retries 429, 5xx,
 * timeouts and connection errors with doubling delays, and passes a fetched page to Parse. Parse
 * numbers the ad items in order and matches them against the request's IDs. HTTP failures,
 * timeouts and cancellation come back as RankCode values in the result. CheckBatchAsync runs
 * requests one at a time through CheckAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BeltaVex.Services.Tracking;

/// <summary>
/// 키워드 현재 광고 순위 체크.
/// </summary>
public interface IRankTrackerService
{
    /// <summary>단일 결과.</summary>
    Task<RankCheckResult> CheckAsync(RankCheckRequest request, CancellationToken ct = default);

    /// <summary>
    /// 배치: 진행률은 완료 즉시 1건씩 콜백.
    /// </summary>
    Task<IReadOnlyList<RankCheckResult>> CheckBatchAsync(
        IEnumerable<RankCheckRequest> requests,
        IProgress<RankCheckResult>? progress = null,
        CancellationToken ct = default);
}

/// <summary>순위 기준 PC/Mobile.</summary>
public enum RankStandard
{
    Pc,
    Mobile,
}

/// <summary>
/// 검색 결과 페이지를 받아 노출된 광고를 순서대로 읽고, 요청의 키워드ID·광고ID·채널키와 맞는
/// 첫 광고의 순위를 돌려준다(미노출 0). 실패는 예외가 아니라 <see cref="RankCode"/> 코드로 돌려준다.
/// </summary>
public sealed class RankTrackerService : IRankTrackerService
{
    /// <summary>검색 결과 본문 영역 — 이것이 없으면 결과 페이지가 아니다(파싱 오류).</summary>
    private static readonly Regex ResultsPageMarker = new("<div\\b[^>]*\\bid=\"main_pack\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>광고 영역(ul.lst_ad). 광고가 하나도 없으면 페이지에 없다.</summary>
    private static readonly Regex AdListBlock = new("<ul\\b[^>]*\\bclass=\"[^\"]*\\blst_ad\\b[^\"]*\"[^>]*>(.*?)</ul>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// Captures only the attribute text of each opening li tag; the item's contents are not read.
    /// </summary>
    private static readonly Regex ListItemTag = new("<li\\b([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches double-quoted name=value pairs. Names may contain hyphens, so data-ad-id is matched.
    /// </summary>
    private static readonly Regex Attribute = new("([\\w-]+)\\s*=\\s*\"([^\"]*)\"", RegexOptions.Compiled);

    private readonly IHttpClientFactory _httpFactory;
    private readonly RankTrackerOptions _options;
    private readonly ILogger<RankTrackerService> _logger;

    public RankTrackerService(IHttpClientFactory httpFactory, IOptions<RankTrackerOptions> options, ILogger<RankTrackerService> logger)
    {
        _httpFactory = httpFactory;
        // Options are read once, at construction.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Makes up to MaxRetries+1 attempts, or a single attempt when MaxRetries is zero or negative.
    /// When every attempt fails, the last retryable failure is returned.
    /// </summary>
    public async Task<RankCheckResult> CheckAsync(RankCheckRequest request, CancellationToken ct = default)
    {
        var url = BuildUrl(request);
        var http = _httpFactory.CreateClient(nameof(RankTrackerService));
        var last = Fail(RankCode.ErrMaxRetry, "재시도 초과");
        try
        {
            for (var attempt = 0; attempt <= Math.Max(0, _options.MaxRetries); attempt++)
            {
                // Before each retry, the wait doubles from RetryDelayMs. With 500, retries 1, 2
                // and 3 wait 500, 1000 and 2000 ms.
                if (attempt > 0)
                {
                    // 재시도 간격은 시도마다 배로 늘려 검색 사이트에 부담을 주지 않는다.
                    var delay = TimeSpan.FromMilliseconds(Math.Max(0, _options.RetryDelayMs) * (1L << (attempt - 1)));
                    _logger.LogDebug("[순위조회] '{Keyword}' 재시도 {Attempt}/{Max} ({Delay}ms 대기): {Reason}",
                        request.Keyword, attempt, _options.MaxRetries, delay.TotalMilliseconds, last.Message);
                    // Cancellation during this wait falls to the outer handler and becomes
                    // ErrCanceled.
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }

                // A fresh timeout per attempt, linked to the caller's token and never under one
                // second, so one attempt's timeout cannot cancel the next.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, _options.TimeoutSec)));
                try
                {
                    using var response = await http.GetAsync(url, timeout.Token).ConfigureAwait(false);
                    // A 429 is retried; if it is the last failure, the result keeps the
                    // ErrRateLimit code.
                    if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        last = Fail(RankCode.ErrRateLimit, "요청 제한(429)");
                        continue;
                    }
                    // Server errors are retried and report ErrMaxRetry with the status once
                    // attempts run out.
                    if ((int)response.StatusCode >= 500)
                    {
                        last = Fail(RankCode.ErrMaxRetry, $"HTTP {(int)response.StatusCode}");
                        continue;
                    }
                    // Any other non-success status, such as 404, fails at once with ErrHttp and is
                    // not retried.
                    if (!response.IsSuccessStatusCode)
                    {
                        return Fail(RankCode.ErrHttp, $"HTTP {(int)response.StatusCode}");
                    }
                    // Reading the body shares this attempt's timeout.
                    var html = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
                    return Parse(request, html);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Reached only when the attempt timeout fired and the caller did not cancel.
                    // The filter sends caller cancellation to the outer handler instead.
                    last = Fail(RankCode.ErrMaxRetry, $"시간 초과({_options.TimeoutSec}초)");
                }
                catch (HttpRequestException ex)
                {
                    // Connection failures are retried, and the exception message is kept.
                    last = Fail(RankCode.ErrMaxRetry, "연결 오류: " + ex.Message);
                }
            }
            _logger.LogWarning("[순위조회] '{Keyword}' 실패(code={Code}): {Message}", request.Keyword, last.Code, last.Message);
            return last;
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation at any point, including during a retry wait, becomes
            // ErrCanceled.
            return Fail(RankCode.ErrCanceled, "취소됨");
        }
    }

    /// <summary>
    /// Returns one result per request, in input order.
    /// </summary>
    public async Task<IReadOnlyList<RankCheckResult>> CheckBatchAsync(
        IEnumerable<RankCheckRequest> requests,
        IProgress<RankCheckResult>? progress = null,
        CancellationToken ct = default)
    {
        // 검색 사이트 부담을 줄이기 위해 1건씩 차례로 조회하고, 끝나는 대로 알린다.
        var results = new List<RankCheckResult>();
        foreach (var request in requests)
        {
            // Once ct is cancelled, the remaining requests are still listed and reported, each as
            // ErrCanceled without a network call.
            var result = ct.IsCancellationRequested
                ? Fail(RankCode.ErrCanceled, "취소됨")
                : await CheckAsync(request, ct).ConfigureAwait(false);
            results.Add(result);
            // Progress is reported once per request, right after its result is added.
            progress?.Report(result);
        }
        return results;
    }

    /// <summary>광고 타입·매체별 검색 결과 주소(모바일은 'm_' 접두).</summary>
    private Uri BuildUrl(RankCheckRequest request)
    {
        // PowerLink and any other type search the ad section.
        var where = request.Type switch
        {
            AdRankType.Shopping => "shopping",
            AdRankType.Place => "place",
            _ => "ad",
        };
        // Mobile adds a prefix to the section, so Shopping on mobile becomes m_shopping.
        if (request.Standard == RankStandard.Mobile) where = "m_" + where;
        // The keyword is trimmed and URL-escaped, so "a b" is sent as a%20b.
        return new Uri(new Uri(_options.BaseUrl), $"search.naver?where={where}&query={Uri.EscapeDataString(request.Keyword.Trim())}");
    }

    /// <summary>결과 페이지의 광고 목록을 노출 순서대로 읽고 요청과 맞는 첫 광고의 순위를 찾는다.</summary>
    private RankCheckResult Parse(RankCheckRequest request, string html)
    {
        // A page without the results block is ErrParse rather than "no ads". A blocked or changed
        // page is therefore not reported as rank 0.
        if (!ResultsPageMarker.IsMatch(html))
        {
            return Fail(RankCode.ErrParse, "검색 결과 페이지 형식이 아닙니다.");
        }

        var exposed = new List<ExposedAd>();
        // Only the first ad list is read. With none, exposed stays empty and the result is Success
        // with rank 0.
        var block = AdListBlock.Match(html);
        if (block.Success)
        {
            foreach (Match li in ListItemTag.Matches(block.Groups[1].Value))
            {
                // Attribute names are lowercased for lookup, and values are HTML-decoded, so &amp;
                // in an ID reads as &.
                var attrs = Attribute.Matches(li.Groups[1].Value)
                    .ToDictionary(a => a.Groups[1].Value.ToLowerInvariant(), a => WebUtility.HtmlDecode(a.Groups[2].Value), StringComparer.Ordinal);
                // 광고 항목만 센다(구분선 등 다른 li는 순위에 넣지 않는다). ID를 읽지 못한 광고도 자리는 차지한다.
                if (!attrs.TryGetValue("class", out var cls) || !cls.Split(' ').Contains("ad_item")) continue;
                // Positions count from 1 over ad items only. For li items ad, divider, ad, the two
                // ads get positions 1 and 2.
                exposed.Add(new ExposedAd(exposed.Count + 1, attrs.TryGetValue("data-ad-id", out var id) ? id.Trim() : string.Empty));
            }
        }

        // The keyword ID, ad ID or channel key can each match. Blank ones are dropped and the rest
        // are trimmed.
        var keys = new[] { request.KeywordId, request.AdId, request.ChannelKey }
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k!.Trim())
            .ToList();
        // The match ignores case and the first matching ad wins. Empty IDs never match, so no
        // match still gives Code Success with Rank 0.
        var mine = exposed.FirstOrDefault(a => a.Id.Length > 0 && keys.Contains(a.Id, StringComparer.OrdinalIgnoreCase));
        // Exposed holds every counted ad, whether or not one matched.
        return new RankCheckResult
        {
            Code = RankCode.Success,
            Rank = mine?.Position ?? 0,
            Exposed = exposed,
        };
    }

    /// <summary>
    /// Failure results set only Code and Message, leaving Rank and Exposed at their defaults.
    /// </summary>
    private static RankCheckResult Fail(int code, string message) => new() { Code = code, Message = message };
}
