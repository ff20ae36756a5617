using BeltaVex.Models;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.AutoBid;
using BeltaVex.Services.Tracking;
using Microsoft.Extensions.DependencyInjection;
using StubServer.NaverApi;
using Xunit;

namespace BeltaVex.Tests;

/// <summary>
/// Job 13 (auto-bid cycle) and job 14 (its log, as the auto-bid log window reads it): AutoBidEngine joined
/// with the real API services and RankTrackerService, against the stand-in's API and results pages.
/// </summary>
public class AutoBidTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    /// <summary>A signed-in user with the stand-in's accounts registered and certified.</summary>
    private async Task<ServiceProvider> SignedIn(params string[] customerIds)
    {
        // A fresh eight-character user name gives each provider its own data folder, so one test's
        // day log file never holds another test's entries.
        var sp = AppServices.Build(server.BaseUrl, "autobid-" + Guid.NewGuid().ToString("N")[..8], AppServices.QuickRankRetries);
        await sp.GetRequiredService<AccountManager>().ReplaceAccountsAsync(customerIds.Select(id =>
            new NaverAccount { Label = "계정" + id, CustomerId = id, AccessLicense = "ak-" + id, SecretKey = $"sk-{id}-secret", IsCertified = true }));
        return sp;
    }

    /// <summary>
    /// Standard is Pc, so ranks are read from the PC results page, and the keyword serves as both
    /// the target name and the rank-search keyword.
    /// </summary>
    private static AutoBidTarget Target(string account, AdProductType product, string group, string id, string keyword,
        long bid, int targetRank, long step, long max, string adType = "") => new()
    {
        TargetId = id, AdGroupId = group, AdType = adType, AccountId = account, Product = product,
        AdProduct = product switch { AdProductType.Shopping => AdProductMap.Shopping, AdProductType.Place => AdProductMap.Place, _ => AdProductMap.PowerLink },
        TargetName = keyword, RankKeyword = keyword,
        CurrentBid = bid, TargetRank = targetRank, AddAmount = step, MaxBid = max, Standard = BidStandard.Pc,
    };

    /// <summary>Starts the engine on the targets, waits for the end of its first cycle and stops it.</summary>
    private static async Task<IReadOnlyList<AutoBidLogEntry>> RunOneCycle(IAutoBidEngine engine, IReadOnlyList<AutoBidTarget> targets)
    {
        // Continuations run asynchronously so the awaiting test does not run inline on the engine
        // thread that raises the event.
        var waiting = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Handlers are attached before Start so the first cycle's phase change cannot be missed.
        engine.CycleChanged += c => { if (c.Phase == "대기 중") waiting.TrySetResult(); };
        engine.RunningChanged += running => { if (!running) stopped.TrySetResult(); };
        // The ten-minute interval keeps a second cycle from starting before Stop.
        engine.Start(() => targets, () => TimeSpan.FromMinutes(10));
        // WaitAsync throws after the limit, so a stuck engine fails the test instead of hanging
        // it.
        await waiting.Task.WaitAsync(TimeSpan.FromSeconds(60));
        engine.Stop();
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return engine.GetHistory();
    }

    [Fact]
    public async Task A_cycle_raises_lowers_caps_and_skips_by_group_state_and_bizmoney()
    {
        using var sp = await SignedIn("1001", "1002", "1003");
        var naver = server.App.Services.GetRequiredService<NaverApiState>();
        // 광고주가 광고 관리에서 '텐트' 그룹을 중지했다
        lock (naver.Sync) naver.Adgroups.Single(g => g.NccAdgroupId == "grp-pl-tent").Status = "PAUSED";
        // 학습된 최소 비즈머니 80,000원: 잔액이 꼭 그만큼인 1003 계정은 보류된다
        sp.GetRequiredService<AutoBidSettings>().MinBizmoney = 80_000;

        var entries = await RunOneCycle(sp.GetRequiredService<IAutoBidEngine>(),
        [
            // PC 경쟁 1500·1200·900·650 다음 5위, 목표 3위 → +100
            Target("1001", AdProductType.PowerLink, "grp-pl-chair", "nkw-chair", "캠핑의자", 600, 3, 100, 2000),
            // 단독 노출 1위, 목표 3위 → −50
            Target("1001", AdProductType.PowerLink, "grp-pl-chair", "nkw-chair2", "접이식 캠핑의자", 400, 3, 50, 2000),
            Target("1001", AdProductType.PowerLink, "grp-pl-tent", "nkw-tent", "캠핑텐트", 800, 1, 100, 2000),
            // 2000 다음 2위, 목표 1위 → 1800이 아니라 최대 1500
            Target("1002", AdProductType.PowerLink, "grp-1002-pl", "nkw-1002-tent", "캠핑텐트", 1300, 1, 500, 1500),
            // 쇼핑 경쟁 500·400 다음 3위, 목표 1위 → +50 (소재 단건 수정)
            Target("1002", AdProductType.Shopping, "grp-sh-chair", "nad-sh-chair1", "캠핑의자", 350, 1, 50, 1000, "SHOPPING_PRODUCT_AD"),
            Target("1003", AdProductType.Place, "grp-pc-store", "nad-pc-store", "강남 캠핑샵", 200, 1, 50, 1000, "PLACE_AD"),
        ]);

        // ToDictionary throws on a repeated TargetId, which also checks that each target got one
        // entry.
        var byId = entries.ToDictionary(e => e.TargetId);
        Assert.Equal((5, "증액", "입찰성공", 700L), (byId["nkw-chair"].CurrentRank, byId["nkw-chair"].Action, byId["nkw-chair"].Status, byId["nkw-chair"].NewBid));
        Assert.Equal((1, "감액", "입찰성공", 350L), (byId["nkw-chair2"].CurrentRank, byId["nkw-chair2"].Action, byId["nkw-chair2"].Status, byId["nkw-chair2"].NewBid));
        Assert.Equal((2, "증액", 1500L), (byId["nkw-1002-tent"].CurrentRank, byId["nkw-1002-tent"].Action, byId["nkw-1002-tent"].NewBid));
        Assert.Contains("최대입찰가", byId["nkw-1002-tent"].Message);
        Assert.Equal((3, "입찰성공", 400L), (byId["nad-sh-chair1"].CurrentRank, byId["nad-sh-chair1"].Status, byId["nad-sh-chair1"].NewBid));
        // A skipped target has rank -1 because no results page was read for it.
        Assert.Equal(("스킵", "중지", -1), (byId["nkw-tent"].Action, byId["nkw-tent"].RowStatus, byId["nkw-tent"].CurrentRank));
        Assert.Equal(("스킵", "비즈머니 부족", -1), (byId["nad-pc-store"].Action, byId["nad-pc-store"].RowStatus, byId["nad-pc-store"].CurrentRank));

        lock (naver.Sync)
        {
            long Keyword(string id) => naver.Keywords.Single(k => k.NccKeywordId == id).BidAmt;
            // Every written bid (700, 350, 1500) is a multiple of 10 within 70 to 100,000, so
            // ValidBid accepts it. nkw-tent keeps 800 because it was skipped.
            Assert.Equal((700L, 350L, 800L, 1500L), (Keyword("nkw-chair"), Keyword("nkw-chair2"), Keyword("nkw-tent"), Keyword("nkw-1002-tent")));
            Assert.Equal(400L, naver.Ads.Single(a => a.NccAdId == "nad-sh-chair1").BidAmt);
            // The place group stays at 200 because the bizmoney check skipped it.
            Assert.Equal(200L, naver.Adgroups.Single(g => g.NccAdgroupId == "grp-pc-store").BidAmt);
        }

        // 올린 입찰가로 다음 조회에서는 한 칸 위(650 경쟁사 앞)
        var next = await sp.GetRequiredService<IRankTrackerService>().CheckAsync(new RankCheckRequest { Keyword = "캠핑의자", KeywordId = "chair" });
        Assert.Equal(4, next.Rank);

        // 사이클 로그는 당일 파일에 남는다
        var saved = sp.GetRequiredService<IBidLogFileStore>().LoadDay(DateTime.Today, 100);
        // The day file holds every target's entry, skipped ones included.
        Assert.Equal(byId.Keys.Order(), saved.Select(e => e.TargetId).Order());
        Assert.Equal(700L, saved.Single(e => e.TargetId == "nkw-chair").NewBid);
    }

    [Fact]
    public async Task The_log_window_reads_the_cycle_back_from_the_day_file_and_a_new_engine_restores_it()
    {
        using var sp = await SignedIn("1001");
        // 단독 노출 1위 = 목표 1위: 입찰가 유지
        var run = await RunOneCycle(sp.GetRequiredService<IAutoBidEngine>(),
            [Target("1001", AdProductType.PowerLink, "grp-pl-chair", "nkw-chair3", "캠핑체어", 300, 1, 50, 1000)]);
        // Assert.Single holds because this user's folder holds only this cycle.
        var held = Assert.Single(run);
        Assert.Equal(("유지(목표유지)", "입찰성공", 300L), (held.Action, held.Status, held.NewBid));

        // 기간 조회(LoadRange)와, 재시작 후 당일 목록(엔진이 LoadDay로 복원)
        var store = sp.GetRequiredService<IBidLogFileStore>();
        // The range covers seven days, from six days ago through today.
        var read = Assert.Single(store.LoadRange(DateTime.Today.AddDays(-6), DateTime.Today, 1000));
        // A second engine built from the same provider gets its history only from the day file.
        var restored = Assert.Single(ActivatorUtilities.CreateInstance<AutoBidEngine>(sp).GetHistory());
        foreach (var e in new[] { read, restored })
        {
            Assert.Equal((held.TargetId, held.Account, held.Keyword, held.Action, held.Status, held.Message),
                (e.TargetId, e.Account, e.Keyword, e.Action, e.Status, e.Message));
            Assert.Equal((1, 1, 300L, 300L), (e.CurrentRank, e.TargetRank, e.OldBid, e.NewBid));
            // The stored time text keeps whole seconds, so it is compared to the held entry's time
            // in the same format.
            Assert.Equal(held.Time.ToString("yyyy-MM-dd HH:mm:ss"), e.TimeText);
        }
    }
}
