using BeltaVex.Services.Tracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeltaVex.Tests;

/// <summary>RankTrackerService against the stand-in's results pages (competitor ads from the seed).</summary>
public class RankTrackerTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    /// <summary>The tracker as RegisterAppServices registers it, pointed at the stand-in.</summary>
    private IRankTrackerService Tracker()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["RankTracker:BaseUrl"] = server.BaseUrl,
            ["RankTracker:MaxRetries"] = "1",
            ["RankTracker:RetryDelayMs"] = "10",
        }).Build();
        var services = new ServiceCollection().AddLogging().AddHttpClient();
        services.Configure<RankTrackerOptions>(config.GetSection("RankTracker"));
        services.AddSingleton<IRankTrackerService, RankTrackerService>();
        return services.BuildServiceProvider().GetRequiredService<IRankTrackerService>();
    }

    [Theory]
    [InlineData("c-hk-02", RankStandard.Pc, 2)]     // 1200, 900, 700 순: 두 번째
    [InlineData("C-HK-03", RankStandard.Mobile, 3)] // 대소문자 무시
    [InlineData("a001-01-000000099999", RankStandard.Pc, 0)] // 노출되지 않은 광고
    public async Task Rank_is_the_position_of_the_matching_ad_or_zero(string keywordId, RankStandard standard, int rank)
    {
        var result = await Tracker().CheckAsync(new RankCheckRequest
        {
            Keyword = "등산화", KeywordId = keywordId, Type = AdRankType.PowerLink, Standard = standard,
        });

        Assert.True(result.IsSuccess, result.Message);
        Assert.Equal(rank, result.Rank);
        Assert.Equal(["c-hk-01", "c-hk-02", "c-hk-03"], result.Exposed.Select(a => a.Id));
        Assert.Equal([1, 2, 3], result.Exposed.Select(a => a.Position));
    }

    [Fact]
    public async Task Batch_reports_each_result_and_ends_rate_limited_after_retries()
    {
        // 스탠드인은 같은 페이지를 분당 30회까지 답한다 — 그 뒤는 429(재시도 후에도).
        var reported = new List<RankCheckResult>();
        var requests = Enumerable.Range(0, 31).Select(_ => new RankCheckRequest { Keyword = "요청제한 테스트", KeywordId = "x", Type = AdRankType.Shopping });

        var results = await Tracker().CheckBatchAsync(requests, new SyncProgress(reported.Add));

        Assert.Equal(31, reported.Count);
        Assert.All(results.Take(30), r => Assert.Equal((RankCode.Success, 0), (r.Code, r.Rank)));
        Assert.Equal(RankCode.ErrRateLimit, results[30].Code);
        Assert.False(results[30].IsSuccess);
    }

    [Fact]
    public async Task A_cancelled_check_comes_back_as_a_code()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        var result = await Tracker().CheckAsync(new RankCheckRequest { Keyword = "등산화", KeywordId = "c-hk-01" }, cts.Token);
        Assert.Equal(RankCode.ErrCanceled, result.Code);
    }

    /// <summary>Progress that reports on the calling thread (Progress&lt;T&gt; posts to the pool).</summary>
    private sealed class SyncProgress(Action<RankCheckResult> report) : IProgress<RankCheckResult>
    {
        public void Report(RankCheckResult value) => report(value);
    }
}
