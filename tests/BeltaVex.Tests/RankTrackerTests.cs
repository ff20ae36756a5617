/*
 * Runs RankTrackerService against the stub server's search result pages. A single check returns
 * the position of the first exposed ad whose id matches KeywordId (0 if none) and the list of
 * exposed ads. A batch reports each result through IProgress. Cancellation comes back as a result
 * code, not as an exception. Each test builds its tracker with QuickRankRetries settings.
 */
using BeltaVex.Services.Tracking;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeltaVex.Tests;

/// <summary>RankTrackerService against the stand-in's results pages.</summary>
public class RankTrackerTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    /// <summary>The tracker as RegisterAppServices registers it, pointed at the stand-in.</summary>
    private IRankTrackerService Tracker() =>
        AppServices.Build(server.BaseUrl, settings: AppServices.QuickRankRetries).GetRequiredService<IRankTrackerService>();

    [Theory]
    [InlineData("chair", RankStandard.Pc, 5, 5)]      // PC 경쟁 1500·1200·900·650 다음
    [InlineData("CHAIR", RankStandard.Mobile, 3, 3)]  // 모바일 경쟁 1800·1100 다음, 대소문자 무시
    [InlineData("chair9", RankStandard.Pc, 0, 5)]     // 노출되지 않은 광고
    public async Task Rank_is_the_position_of_the_first_matching_ad_or_zero(string keywordId, RankStandard standard, int rank, int shown)
    {
        // KeywordId is matched ignoring case, so CHAIR finds chair; chair9 matches no exposed ad,
        // so its rank is 0 while five ads are still listed.
        var result = await Tracker().CheckAsync(new RankCheckRequest
        {
            Keyword = "캠핑의자", KeywordId = keywordId, Type = AdRankType.PowerLink, Standard = standard,
        });

        Assert.True(result.IsSuccess, result.Message);
        Assert.Equal(rank, result.Rank);
        // Positions run from 1 with no gaps, and the first exposed ad is the same competitor in
        // every case.
        Assert.Equal(Enumerable.Range(1, shown), result.Exposed.Select(a => a.Position));
        Assert.Equal("ext-경쟁사A", result.Exposed[0].Id);
    }

    [Fact]
    public async Task Batch_reports_each_result_and_ends_rate_limited_after_retries()
    {
        // 스탠드인은 같은 페이지를 분당 30회까지 답한다 — 그 뒤는 429(재시도 후에도).
        var reported = new List<RankCheckResult>();
        // 31 identical requests for one page, one more than the stub answers per minute.
        var requests = Enumerable.Range(0, 31).Select(_ => new RankCheckRequest { Keyword = "요청제한 테스트", KeywordId = "x", Type = AdRankType.Shopping });

        // SyncProgress fills reported on the calling thread, so the count is complete once the
        // await returns.
        var results = await Tracker().CheckBatchAsync(requests, new SyncProgress(reported.Add));

        Assert.Equal(31, reported.Count);
        // The first 30 succeed with rank 0, since no ad matches KeywordId x.
        Assert.All(results.Take(30), r => Assert.Equal((RankCode.Success, 0), (r.Code, r.Rank)));
        Assert.Equal(RankCode.ErrRateLimit, results[30].Code);
        Assert.False(results[30].IsSuccess);
    }

    [Fact]
    public async Task A_cancelled_check_comes_back_as_a_code()
    {
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call, so the check ends at once.
        cts.Cancel();
        var result = await Tracker().CheckAsync(new RankCheckRequest { Keyword = "캠핑의자", KeywordId = "chair" }, cts.Token);
        Assert.Equal(RankCode.ErrCanceled, result.Code);
    }

    /// <summary>Progress that reports on the calling thread (Progress&lt;T&gt; posts to the pool).</summary>
    private sealed class SyncProgress(Action<RankCheckResult> report) : IProgress<RankCheckResult>
    {
        public void Report(RankCheckResult value) => report(value);
    }
}
