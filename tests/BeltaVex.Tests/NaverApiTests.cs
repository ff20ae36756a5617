/*
 * Exercises the Naver API services and the settings, import, keyword report, schedule and chart
 * view models without windows. Each test uses its own provider from AppServices.Build over the
 * shared stub server. Services() gives each product its own customer's credentials. Calls made
 * outside a view model first choose a product or a credential with a using scope on
 * MutableCredentialProvider, and that scope decides how requests are signed. Outcomes are checked
 * both on returned objects and on the stub's NaverApiState, read under its Sync lock.
 */
using System.Net;
using BeltaVex.Infrastructure.Storage;
using BeltaVex.Models;
using BeltaVex.Services.NaverApi;
using BeltaVex.Services.NaverApi.Adgroups;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Estimates;
using BeltaVex.Services.NaverApi.Keywords;
using BeltaVex.Services.NaverApi.Models;
using BeltaVex.Services.NaverApi.Reports;
using BeltaVex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using StubServer.NaverApi;
using Xunit;

namespace BeltaVex.Tests;

/// <summary>
/// Jobs 6, 7, 10, 11, 13, 16-19: the Naver API layer joined by RegisterNaverApi, against the stand-in
/// (stubs/StubServer/NaverApi). The view models run below their windows; the average-bid (11) and
/// bid (10, 13) jobs go through the services MainViewModel and AutoBidEngine call.
/// </summary>
public sealed class NaverApiTests(StubServerFixture fx) : IClassFixture<StubServerFixture>
{
    /// <summary>
    /// Each product's customer id, access license and secret key; the stub verifies signatures
    /// against these, as the failed-status cases below show.
    /// </summary>
    private static readonly NaverApiCredentials PowerLink = new("1001", "ak-1001", "sk-1001-secret");
    private static readonly NaverApiCredentials Shopping = new("1002", "ak-1002", "sk-1002-secret");
    private static readonly NaverApiCredentials Place = new("1003", "ak-1003", "sk-1003-secret");

    private NaverApiState Stub => fx.App.Services.GetRequiredService<NaverApiState>();

    /// <summary>The program's services at the stand-in, each product signed with its own account's key.</summary>
    private ServiceProvider Services()
    {
        // Unlike MainListTests, every call passes the same fixed name to Build.
        var sp = AppServices.Build(fx.BaseUrl, "naverapi-tests");
        var creds = sp.GetRequiredService<MutableCredentialProvider>();
        creds.SetProductCredential(AdProductType.PowerLink, PowerLink);
        creds.SetProductCredential(AdProductType.Shopping, Shopping);
        creds.SetProductCredential(AdProductType.Place, Place);
        return sp;
    }

    [Fact]
    public async Task Job6_RegisterAccount_CertifiesRightKey_RefusesWrongSecretWithItsMessage()
    {
        await using var sp = Services();
        var vm = sp.GetRequiredService<SettingsViewModel>();

        // Opening the register form gives an editable EditingAccount, which both attempts below
        // reuse.
        vm.ShowRegisterCommand.Execute(null);
        var wrong = vm.EditingAccount!;
        (wrong.Label, wrong.CustomerId, wrong.AccessLicense, wrong.SecretKey) = ("본계정", "1001", "ak-1001", "not-the-secret");
        // With a wrong secret the API's 401 becomes the account's status message. Nothing is added
        // to Accounts, and the form stays on the same object.
        await vm.RegisterAccountCommand.ExecuteAsync(null);
        Assert.False(wrong.IsCertified);
        Assert.Equal("인증 정보가 올바르지 않습니다. (401)", wrong.StatusMessage);
        Assert.Empty(vm.Accounts);
        Assert.Same(wrong, vm.EditingAccount);

        wrong.SecretKey = "sk-1001-secret";
        // The same object, retried with the right secret, is certified, added and the form closes.
        await vm.RegisterAccountCommand.ExecuteAsync(null);
        var account = Assert.Single(vm.Accounts);
        Assert.True(account.IsCertified);
        Assert.Equal("인증되었습니다.", account.StatusMessage);
        Assert.False(vm.IsAccountRegisterView);
        // The account manager now signs with it.
        Assert.Equal(PowerLink, sp.GetRequiredService<Services.Accounts.AccountManager>().GetCredentialsByCustomerId("1001"));
    }

    [Fact]
    public async Task Job7_AdImportLoad_ListsEachRegisteredProductsCampaignsAndGroups_AndFilters()
    {
        await using var sp = Services();
        var vm = sp.GetRequiredService<AdImportViewModel>();
        // grp-pl-tent is preselected, so SelectedCount is 1 after loading.
        vm.SetPreselectedAdGroupIds(["grp-pl-tent"]);

        var active = sp.GetRequiredService<MutableCredentialProvider>().Get();
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Equal(active, sp.GetRequiredService<MutableCredentialProvider>().Get());   // 앱의 활성 상품은 그대로

        // Each product lists the campaigns of its own account, of its own type only.
        var tree = vm.Products.ToDictionary(p => p.Product,
            p => p.Campaigns.Select(c => c.CampaignName + ":" + string.Join(",", c.Groups.Select(g => g.AdGroupId))).ToList());
        Assert.Equal(["파워링크 캠핑:grp-pl-chair,grp-pl-tent,grp-pl-winter"], tree[AdProductType.PowerLink]);
        Assert.Equal(["쇼핑 캠핑용품:grp-sh-chair"], tree[AdProductType.Shopping]);
        Assert.Equal(["플레이스 매장:grp-pc-store"], tree[AdProductType.Place]);
        // Products[0] is PowerLink and its first group is grp-pl-chair; BidAmt 500 is that group's
        // bid.
        var chair = vm.Products[0].Campaigns[0].Groups[0].Item;
        Assert.Equal((500L, "WEB_SITE", "캠핑의자"), (chair.BidAmt, chair.CampaignType, chair.GroupName));
        Assert.Equal(1, vm.SelectedCount);

        // The search text filters groups at once. Only the two chair groups stay visible, and
        // Place, which has no visible group, is hidden as a whole.
        vm.SearchText = "의자";
        var visible = vm.Products.SelectMany(p => p.Campaigns).SelectMany(c => c.Groups).Where(g => g.IsVisible).Select(g => g.AdGroupId);
        Assert.Equal(["grp-pl-chair", "grp-sh-chair"], visible);
        Assert.False(vm.Products.Single(p => p.Product == AdProductType.Place).IsVisible);
    }

    [Fact]
    public async Task Job11_AveragePositionEstimate_ForKeywordAndDevice()
    {
        await using var sp = Services();
        var estimates = sp.GetRequiredService<IEstimateService>();
        var creds = sp.GetRequiredService<MutableCredentialProvider>();

        IReadOnlyList<BidEstimateResult> pc, mobile;
        // UseProduct scopes the PowerLink credentials to this block, so both estimate calls are
        // signed as customer 1001.
        using (creds.UseProduct(AdProductType.PowerLink))
        {
            pc = await estimates.GetAveragePositionBidAsync("keyword", new BidEstimateRequest
            {
                Device = Device.Pc,
                Items = [new() { Key = "캠핑의자", Position = 2 }, new() { Key = "캠핑텐트", Position = 1 }, new() { Key = "캠핑의자", Position = 9 }],
            });
            mobile = await estimates.GetAveragePositionBidAsync("keyword", new BidEstimateRequest
            {
                Device = Device.Mobile,
                Items = [new() { Key = "캠핑의자", Position = 1 }],
            });
        }

        // Just above the competitor in that place (the other account's 캠핑텐트 bid counts too); past them all, the minimum.
        Assert.Equal([("캠핑의자", 1210L), ("캠핑텐트", 2010L), ("캠핑의자", 70L)], pc.Select(e => (e.MatchKey, e.Bid!.Value)));
        Assert.Equal(1810L, Assert.Single(mobile).Bid);
    }

    [Fact]
    public async Task Job10_13_KeywordBidAndBulkUpdate_ChangeTheStandInsState()
    {
        await using var sp = Services();
        var keywords = sp.GetRequiredService<IKeywordService>();
        // The scope lasts to the end of the method, so every call below signs as customer 1001.
        using var scope = sp.GetRequiredService<MutableCredentialProvider>().UseProduct(AdProductType.PowerLink);

        // A single update also turns off UseGroupBidAmt, so the keyword keeps its own bid from
        // then on.
        var one = await keywords.UpdateBidAmtAsync("nkw-chair2", "grp-pl-chair", 550);
        Assert.Equal(550, one?.BidAmt);
        Assert.Equal(550, StubKeyword("nkw-chair2").BidAmt);
        Assert.False(StubKeyword("nkw-chair2").UseGroupBidAmt);

        // A bid the API refuses throws with its status and leaves the bid as it was.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => keywords.UpdateBidAmtAsync("nkw-chair2", "grp-pl-chair", 555));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("400", refused.Message);
        Assert.Equal(550, StubKeyword("nkw-chair2").BidAmt);

        // Bulk: only the keywords that changed come back (not a refused bid, not another customer's keyword).
        var changed = await keywords.UpdateBidAmtBulkAsync(
            [("nkw-chair3", "grp-pl-chair", 320), ("nkw-tent2", "grp-pl-tent", 15), ("nkw-1002-tent", "grp-1002-pl", 900)]);
        Assert.Equal("nkw-chair3", Assert.Single(changed).NccKeywordId);
        Assert.Equal((320L, 500L, 1300L), (StubKeyword("nkw-chair3").BidAmt, StubKeyword("nkw-tent2").BidAmt, StubKeyword("nkw-1002-tent").BidAmt));
        // An empty batch gives an empty result.
        Assert.Empty(await keywords.UpdateBidAmtBulkAsync([]));

        var locked = await keywords.SetUserLockAsync("nkw-chair3", true);
        Assert.True(locked?.UserLock);
        Assert.True(StubKeyword("nkw-chair3").UserLock);
    }

    [Fact]
    public async Task Job16_KeywordReport_ListsRelatedKeywords_SearchedOneFirst()
    {
        await using var sp = Services();
        var vm = sp.GetRequiredService<KeywordReportViewModel>();
        // A row with only AdProduct set is enough to start the report view.
        vm.Initialize(new BidTargetRow { AdProduct = AdProductMap.PowerLink });

        // Surrounding spaces are trimmed. The searched keyword comes first, flagged IsSearched,
        // and is selected.
        vm.SearchText = " 캠핑의자 ";
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal(["캠핑의자", "캠핑용품", "캠핑체어", "접이식 캠핑의자"], vm.Keywords.Select(k => k.Keyword));
        Assert.Equal([true, false, false, false], vm.Keywords.Select(k => k.IsSearched));
        // Small query counts are shown as the text "< 10" instead of a number.
        Assert.Equal("< 10", vm.Keywords[3].PcQcText);
        Assert.Same(vm.Keywords[0], vm.SelectedKeyword);

        string? chosen = null;
        vm.KeywordChosen += k => chosen = k;
        // PickCommand raises KeywordChosen with the picked row's keyword.
        vm.PickCommand.Execute(vm.Keywords[2]);
        Assert.Equal("캠핑체어", chosen);
    }

    [Fact]
    public async Task Job17_WeeklyHours_LoadSaveAndClear()
    {
        await using var sp = Services();
        var vm = sp.GetRequiredService<ScheduleTargetViewModel>();

        // Initialize starts LoadCommand itself, and awaiting ExecutionTask waits for that load
        // without starting another.
        vm.Initialize([new ScheduleGroupOption("grp-pl-tent", AdProductType.PowerLink, "텐트")]);
        await vm.LoadCommand.ExecutionTask!;
        Assert.True(vm.IsEnabled);
        // A mask has one bit per hour; the save below shows hour 10 as 1 << 10. 0xFFFF00 sets bits
        // 8 to 23. Days run Monday first, so the five weekdays carry hours 8-23 and the weekend
        // has none.
        Assert.Equal([0xFFFF00, 0xFFFF00, 0xFFFF00, 0xFFFF00, 0xFFFF00, 0, 0], vm.Days.Select(d => d.Mask));

        vm.Days[5].Hours[10].IsSelected = true;
        vm.Days[0].SetAll(false);
        await vm.SaveCommand.ExecuteAsync(null);
        var saved = StubGroup("grp-pl-tent").WeeklySchedule!;
        // Days[0] maps to MON and Days[5] to SAT; clearing Monday saves 0, and the one ticked
        // Saturday hour saves 1 << 10.
        Assert.Equal((0, 0xFFFF00, 1 << 10, 0), (saved["MON"], saved["TUE"], saved["SAT"], saved["SUN"]));

        vm.IsEnabled = false;
        // Saving while disabled removes the schedule (null) instead of writing empty masks.
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Null(StubGroup("grp-pl-tent").WeeklySchedule);

        // A group without an hour limit loads as all hours, locked.
        vm.SelectedGroup = null;
        vm.Initialize([new ScheduleGroupOption("grp-pl-tent", AdProductType.PowerLink, "텐트")]);
        await vm.LoadCommand.ExecutionTask!;
        // A group with no schedule comes back disabled, with every day's mask at 0xFFFFFF, all 24
        // bits.
        Assert.False(vm.IsEnabled);
        Assert.All(vm.Days, d => Assert.Equal(0xFFFFFF, d.Mask));
    }

    [Fact]
    public async Task Job18_StatChart_TotalsARangeDayByDay()
    {
        await using var sp = Services();
        var vm = sp.GetRequiredService<StatChartViewModel>();
        vm.Initialize(new BidTargetRow { TargetId = "nkw-chair", AccountId = "1001", AdProduct = AdProductMap.PowerLink, TargetName = "캠핑의자" });

        await vm.LoadCommand.ExecuteAsync(null);

        // Today and the 13 days before it: the seeded days 1, 2, 5 and 13 ago (not 20).
        Assert.Equal(14, vm.Points.Count);
        // The totals sum only the seeded days in range. RoasText is revenue over cost: 142000 /
        // 57600 = 2.465…, shown as 246.5%.
        Assert.Equal((3500L, 96L, 57600L, 4.0, 142000L), (vm.TotalImp, vm.TotalClk, vm.TotalCost, vm.TotalConv, vm.TotalRev));
        Assert.Equal(1000, vm.Points.Single(p => p.Date == DateOnly.FromDateTime(DateTime.Today.AddDays(-2))).Imp);
        Assert.Equal("246.5%", vm.RoasText);
        Assert.True(vm.HasData);
    }

    [Fact]
    public async Task Job19_Prewarm_BuildsDownloadsAndCachesYesterdaysReportOnce_AndDeletesOldOwnJobs()
    {
        await using var sp = Services();
        var reports = sp.GetRequiredService<IKeywordReportService>();
        var creds = sp.GetRequiredService<MutableCredentialProvider>();
        // KstToday is the stub's current date in Korea time, so yesterday matches the date of the
        // report the service asks for.
        var yesterday = NaverApiState.KstToday.AddDays(-1);
        var reportDir = sp.GetRequiredService<AppDataPaths>().ReportDir;

        // 지난번에 우리가 만든 잡(기록에 있음)과 남이 만든 잡이 서버에 남아 있다
        NaverApiState.ReportJob theirs, ours;
        lock (Stub.Sync)
        {
            // theirs is created through the stub and takes the stub's next id. ours is added by
            // hand 1000 ids higher, so it does not advance that counter.
            theirs = Stub.CreateReportJob("1002", "SHOPPINGKEYWORD_DETAIL", yesterday.AddDays(-3));
            ours = new() { ReportJobId = theirs.ReportJobId + 1000, CustomerId = "1002", ReportTp = "SHOPPINGKEYWORD_DETAIL", StatDt = yesterday.AddDays(-3), RegTm = DateTimeOffset.UtcNow.AddDays(-3) };
            Stub.ReportJobs.Add(ours);
        }
        // Listing ours in the created-jobs file for customer 1002 and this report type marks it as
        // made by the app; theirs is not listed.
        File.WriteAllText(Path.Combine(reportDir, "1002_SHOPPINGKEYWORD_DETAIL_created-jobs.txt"), $"{ours.ReportJobId}\n");

        using (creds.UseCredential(Shopping))
        {
            await reports.PrewarmAsync();
            // The second call must find yesterday's file in the cache and create no job.
            await reports.PrewarmAsync();
        }

        // 보고서는 한 번만 만들어 받았고, 기록된 지난 우리 잡만 지웠다(오늘 만든 잡은 남는다)
        lock (Stub.Sync)
        {
            // A probe job shows how many ids were used. theirs + 2 means prewarm created exactly
            // one job, theirs + 1.
            Assert.Equal(theirs.ReportJobId + 2, Stub.CreateReportJob("9999", "X", yesterday).ReportJobId);
            // Customer 1002 keeps theirs and today's job; only the recorded ours was deleted.
            Assert.Equal([theirs.ReportJobId, theirs.ReportJobId + 1], Stub.ReportJobs.Where(j => j.CustomerId == "1002").Select(j => j.ReportJobId));
        }
        var rows = File.ReadAllLines(Path.Combine(reportDir, $"1002_SHOPPINGKEYWORD_DETAIL_{yesterday:yyyyMMdd}.tsv"));
        Assert.Equal(3, rows.Length);
        // One line carries grp-sh-chair's ad nad-sh-chair1; the list pattern pins the first six
        // fields and the second- and third-to-last ones.
        Assert.Contains(rows, r => r.Split('\t') is [_, "1002", _, "grp-sh-chair", "경량 캠핑의자", "nad-sh-chair1", .., "300", "9", _]);
    }

    [Theory]
    [InlineData("sk-1001-secret", "ak-1001", "1002", HttpStatusCode.Unauthorized)]   // key of another customer
    [InlineData("wrong-secret", "ak-1001", "1001", HttpStatusCode.Unauthorized)]     // bad signature
    [InlineData("sk-1001-secret", "ak-9999", "1001", HttpStatusCode.Unauthorized)]   // unknown key
    public async Task Client_FailedStatus_ThrowsWithStatusAndBodyStart(string secret, string key, string customer, HttpStatusCode expected)
    {
        await using var sp = Services();
        var client = sp.GetRequiredService<INaverApiClient>();
        using var scope = sp.GetRequiredService<MutableCredentialProvider>().UseCredential(new(customer, key, secret));

        // Any signed GET works here. Every case fails signature verification, and the exception
        // carries the status and the start of the response body.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetRawAsync("/billing/bizmoney"));
        Assert.Equal(expected, ex.StatusCode);
        Assert.Contains("Signature verification failed", ex.Message);
    }

    [Fact]
    public async Task Client_NotFound_GetGivesNull_WriteThrows_AndScopesSignPerCall()
    {
        await using var sp = Services();
        var groups = sp.GetRequiredService<IAdgroupService>();
        var creds = sp.GetRequiredService<MutableCredentialProvider>();

        using (creds.UseProduct(AdProductType.PowerLink))
        {
            // A 404 on a read gives null instead of throwing.
            Assert.Null(await groups.GetAsync("grp-missing"));
            // Another customer's group is not found either.
            Assert.Null(await groups.GetAsync("grp-sh-chair"));
            // A 404 on a write throws with NotFound as its StatusCode.
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => groups.UpdateBidAmtAsync("grp-missing", 500));
            Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
            Assert.Equal("캠핑의자", (await groups.GetAsync("grp-pl-chair"))?.Name);
        }
        using (creds.UseProduct(AdProductType.Shopping))
            Assert.Equal(["grp-sh-chair"], (await groups.GetByIdsAsync(["grp-pl-chair", "grp-sh-chair"])).Select(g => g.NccAdgroupId));
    }

    private NaverApiState.NccKeyword StubKeyword(string id)
    {
        // The stub object is found under the lock and read afterwards by the caller.
        lock (Stub.Sync) return Stub.Keywords.Single(k => k.NccKeywordId == id);
    }

    private NaverApiState.NccAdgroup StubGroup(string id)
    {
        lock (Stub.Sync) return Stub.Adgroups.Single(g => g.NccAdgroupId == id);
    }
}
