/*
 * Drives the main list end to end. Each test builds its own service provider over the shared stub
 * server and stores three certified accounts. It then opens MainViewModel on the all tab, runs the
 * import window's view model, and hands that view model's selection to MainViewModel. Results are
 * read from Keywords, from IKeywordDataStore, or from the stub's NaverApiState under its Sync
 * lock. Order matters: accounts and product selections are set before any view model is resolved,
 * and ListAsync waits for every account's bizmoney before anything is imported.
 */
using BeltaVex.Models;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.AutoBid;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.Storage;
using BeltaVex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using StubServer.NaverApi;
using Xunit;

namespace BeltaVex.Tests;

/// <summary>
/// Jobs 7-10 and 12: the main list through MainViewModel, joined as RegisterNaverApi and RegisterAppServices
/// join it, against the stand-in (PowerLink on account 1001, Shopping on 1002, Place on 1003). Initialize
/// (DispatcherTimer), the handlers of account and credential changes (Application.Current) and the search and
/// sort overlay (Dispatcher.Yield) name WPF types: accounts are set before a view model is made, the import
/// window's part is AdImportViewModel, and rows are read from Keywords on the all tab.
/// </summary>
public sealed class MainListTests(StubServerFixture fx) : IClassFixture<StubServerFixture>
{
    /// <summary>
    /// Resolved from the fixture's host, not from a test's provider, so every test reads and writes
    /// one NaverApiState; access goes through its Sync lock.
    /// </summary>
    private NaverApiState Naver => fx.App.Services.GetRequiredService<NaverApiState>();

    private async Task<ServiceProvider> SignedInAsync()
    {
        // The first eight hex digits of a new Guid make the second argument to Build differ on
        // every call.
        var sp = AppServices.Build(fx.BaseUrl, "main-" + Guid.NewGuid().ToString("N")[..8]);

        // Ids 1001, 1002 and 1003 are the PowerLink, Shopping and Place customers of the stub
        // data; the key and secret follow the ak-/sk-…-secret pattern that NaverApiTests also
        // signs with.
        var accounts = new[] { "1001", "1002", "1003" }.Select(id => new NaverAccount
        {
            Label = "계정" + id, CustomerId = id, AccessLicense = "ak-" + id, SecretKey = $"sk-{id}-secret", IsCertified = true,
        }).ToList();
        var manager = sp.GetRequiredService<AccountManager>();
        await manager.ReplaceAccountsAsync(accounts);
        // The selections name accounts by the Id of the same objects just stored: Shopping gets
        // 1002 and Place gets 1003, while PowerLink is not set here.
        manager.SetSelected(AdProductType.Shopping, accounts[1].Id);
        manager.SetSelected(AdProductType.Place, accounts[2].Id);
        return sp;
    }

    /// <summary>The import window's part, as App runs it: the listed groups (all, or none) of one product or all.</summary>
    private static async Task ImportAsync(ServiceProvider sp, MainViewModel vm, AdProductType? product = null, bool choose = true)
    {
        var window = sp.GetRequiredService<AdImportViewModel>();
        // Already imported group ids are passed in, so the window starts with those groups ticked.
        window.SetPreselectedAdGroupIds(vm.ImportedAdGroupIds);
        window.SetProductFilter(product);
        await window.LoadCommand.ExecuteAsync(null);
        // Setting true and then the wanted value makes the last assignment a real change, even if
        // everything was already selected; with choose false every group is cleared, including
        // preselected ones.
        window.IsAllSelected = true;
        window.IsAllSelected = choose;
        window.ImportCommand.Execute(null);
        // The window's selection and its scope products go to the main view model; with choose
        // false and a product filter, the scope still names that product, which the archive test
        // relies on to drop all Shopping rows.
        await vm.ImportAdGroupsAsync(window.SelectedItems, true, window.ScopeProducts);
    }

    /// <summary>
    /// A view model on the all tab, once the tab's bizmoney look-ups (which switch the active product) are done.
    /// </summary>
    private static async Task<MainViewModel> ListAsync(ServiceProvider sp)
    {
        var vm = sp.GetRequiredService<MainViewModel>();
        // Choosing the all tab starts a bizmoney look-up per account, and these look-ups switch
        // the active product while they run.
        vm.SelectedAdProduct = MainViewModel.AllTab;
        // Until polls until all three account statuses report their bizmoney as loaded.
        await Until(() => vm.AccountStatuses.Count == 3 && vm.AccountStatuses.All(s => s.BizMoneyLoaded));
        return vm;
    }

    private static List<BidTargetRow> Rows(MainViewModel vm) => vm.Keywords.ToList();

    /// <summary>
    /// Polls up to 200 times, 50 ms apart (about ten seconds), then asserts once more, so a timeout
    /// fails with the condition still false.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    private long KeywordBid(string id)
    {
        // The stub's bid is read under its Sync lock because background bid updates write the same
        // list.
        lock (Naver.Sync) return Naver.Keywords.Single(k => k.NccKeywordId == id).BidAmt;
    }

    /// <summary>
    /// Listed in the order Order() gives, so tests compare with the rows' sorted TargetIds: one
    /// Place ad, two Shopping ads and five PowerLink keywords.
    /// </summary>
    private static readonly string[] ImportedIds =
        ["nad-pc-store", "nad-sh-chair1", "nad-sh-chair2", "nkw-chair", "nkw-chair2", "nkw-chair3", "nkw-tent", "nkw-tent2"];

    [Fact]
    public async Task Job7_ChosenGroupsBecomeKeywordRowsForPowerLinkAndAdRowsForShoppingAndPlace_AndAreSaved()
    {
        await using var sp = await SignedInAsync();
        var vm = await ListAsync(sp);
        // The active credential is taken before importing, for the comparison after it.
        var active = sp.GetRequiredService<MutableCredentialProvider>().Get();

        await ImportAsync(sp, vm);

        var rows = Rows(vm);
        // With choose true every group of every product is imported, giving exactly these eight
        // rows.
        Assert.Equal(ImportedIds, rows.Select(r => r.TargetId).Order());
        Assert.Equal(active, sp.GetRequiredService<MutableCredentialProvider>().Get());   // 가져오기는 활성 상품을 바꾸지 않는다
        var chair = rows.Single(r => r.TargetId == "nkw-chair");
        Assert.Equal(("캠핑의자", "1001", "WEB_SITE", 600L, "운영중"), (chair.TargetName, chair.AccountId, chair.AdCampaignType, chair.CurrentBid, chair.Status));
        var ad = rows.Single(r => r.TargetId == "nad-sh-chair1");
        Assert.Equal(("경량 캠핑의자 블랙", "1002", AdProductType.Shopping, "SHOPPING_PRODUCT_AD"), (ad.TargetName, ad.AccountId, ad.Product, ad.AdType));
        // The Place ad's row is tied to account 1003, the one selected for Place in SignedInAsync.
        Assert.Equal(("1003", AdProductType.Place), (rows.Single(r => r.TargetId == "nad-pc-store").AccountId, rows.Single(r => r.TargetId == "nad-pc-store").Product));
        // 그룹 입찰가를 쓰는 소재는 그룹 입찰가로 시작한다
        Assert.Equal(300, rows.Single(r => r.TargetId == "nad-sh-chair2").CurrentBid);

        // The store is read back at once, so import writes the rows and groups without a flush.
        var saved = await sp.GetRequiredService<IKeywordDataStore>().LoadAsync();
        Assert.Equal(ImportedIds, saved.Rows.Select(r => r.TargetId).Order());
        // Groups are saved as a list of their own beside the rows, one entry per chosen group.
        Assert.Equal(["grp-pc-store", "grp-pl-chair", "grp-pl-tent", "grp-pl-winter", "grp-sh-chair"], saved.Groups.Select(g => g.AdGroupId).Order());
    }

    [Fact]
    public async Task Job8_LoadCommandOfANewViewModelBringsTheSavedRowsBack()
    {
        await using var sp = await SignedInAsync();
        var vm = await ListAsync(sp);
        await ImportAsync(sp, vm);
        // Changing TargetRank queues a save, and FlushPendingPersistAsync writes it before the
        // second view model reads the store.
        Rows(vm).Single(r => r.TargetId == "nkw-tent2").TargetRank = 7;
        await vm.FlushPendingPersistAsync();

        var next = await ListAsync(sp);
        // LoadCommand restores both the rows and ImportedAdGroupIds from the store written above.
        await next.LoadCommand.ExecuteAsync(null);

        var rows = Rows(next);
        Assert.Equal(ImportedIds, rows.Select(r => r.TargetId).Order());
        Assert.Equal(7, rows.Single(r => r.TargetId == "nkw-tent2").TargetRank);
        Assert.Equal(["grp-pc-store", "grp-pl-chair", "grp-pl-tent", "grp-pl-winter", "grp-sh-chair"], next.ImportedAdGroupIds.Order());
    }

    [Fact]
    public async Task Job9_RefreshTakesTheNewBidAndKeepsEachRowsTargetRankAndMaxBid()
    {
        await using var sp = await SignedInAsync();
        var vm = await ListAsync(sp);
        await ImportAsync(sp, vm);
        var before = Rows(vm).Single(r => r.TargetId == "nkw-tent");
        before.TargetRank = 4;
        before.MaxBid = 1990;
        // 광고주가 광고 관리에서 입찰가를 바꿨다
        lock (Naver.Sync) Naver.Keywords.Single(k => k.NccKeywordId == "nkw-tent").BidAmt = 1110;

        // Refresh rebuilds the rows from the API. The row object is replaced, so NotSame holds.
        // CurrentBid takes the stub's 1110, while TargetRank 4 and MaxBid 1990 carry over from the
        // old row with the same id.
        await vm.RefreshCommand.ExecuteAsync(null);

        var after = Rows(vm).Single(r => r.TargetId == "nkw-tent");
        Assert.NotSame(before, after);
        Assert.Equal((1110L, 4, 1990L), (after.CurrentBid, after.TargetRank, after.MaxBid));
        Assert.Equal(ImportedIds, Rows(vm).Select(r => r.TargetId).Order());
    }

    [Fact]
    public async Task Job10_ANewCurrentBidIsSentToTheApi_ARefusedOneAndAmountsOutsideTheRulesAreReverted()
    {
        await using var sp = await SignedInAsync();
        var vm = await ListAsync(sp);
        await ImportAsync(sp, vm);
        var row = Rows(vm).Single(r => r.TargetId == "nkw-chair2");

        // Setting CurrentBid sends the bid in the background, and Until waits for the stub to hold
        // 650.
        row.CurrentBid = 650;
        await Until(() => KeywordBid("nkw-chair2") == 650);

        row.CurrentBid = 655; // 10원 단위가 아니라 API가 거절한다
        // Once the API refuses 655, the row falls back to the last accepted 650.
        await Until(() => row.CurrentBid == 650);
        Assert.Equal(650, KeywordBid("nkw-chair2"));

        row.MaxBid = 75;   // 70원 이상 10원 단위
        row.AddAmount = 15; // 10원 이상 10원 단위
        row.StartBid = 60;
        row.CurrentBid = 50; // 50원 이하는 보내지 않는다
        // These setters act at once. MaxBid 75 and AddAmount 15 break the 10-won steps and fall
        // back to 400 and 10. StartBid 60 falls back to 400. CurrentBid 50 is neither kept nor
        // sent, so 650 stays.
        Assert.Equal((400L, 10L, 400L, 650L), (row.MaxBid, row.AddAmount, row.StartBid, row.CurrentBid));
        Assert.Equal(650, KeywordBid("nkw-chair2"));
    }

    [Fact]
    public async Task Job12_BatchChangeAppliesToTheSelectedRowsOnly_AndTurningAutoBidOffClearsIt()
    {
        await using var sp = await SignedInAsync();
        var vm = await ListAsync(sp);
        await ImportAsync(sp, vm);
        // PowerLink rows are sorted by id; only the first two are marked selected.
        var rows = Rows(vm).Where(r => r.Product == AdProductType.PowerLink).OrderBy(r => r.TargetId).ToList();
        rows[0].IsSelected = rows[1].IsSelected = true;
        IReadOnlyList<BidTargetRow>? chosen = null;
        // BatchChangeRequested hands out the selected rows, the list the batch window would work
        // on.
        vm.BatchChangeRequested += r => chosen = r;

        vm.BatchChangeCommand.Execute(null);
        Assert.Equal(rows[..2], chosen!.OrderBy(r => r.TargetId));
        // The settings go to the chosen rows only; StartBid 333 is kept as 340, rounded up to the
        // next 10-won step.
        await vm.ApplyBatchChangeAsync(chosen, new BatchChangeSettings
        {
            AutoBid = true, MaxBid = 1500, AddAmount = 20, BidStandard = BidStandard.Mobile, TargetRank = 2,
            StartBidMode = StartBidMode.Manual, StartBid = 333,
        });

        Assert.All(rows[..2], r => Assert.Equal((true, 2, 1500L, 20L, BidStandard.Mobile, 340L),
            (r.IsAutoBid, r.TargetRank, r.MaxBid, r.AddAmount, r.BidStandard, r.StartBid)));
        // The unselected rows keep their imported values: auto bid off, rank 1 and PC.
        Assert.All(rows[2..], r => Assert.Equal((false, 1, BidStandard.Pc), (r.IsAutoBid, r.TargetRank, r.BidStandard)));

        // A settings object with only AutoBid false turns auto bid off and leaves the other
        // values, such as MaxBid 1500, in place.
        await vm.ApplyBatchChangeAsync(chosen, new BatchChangeSettings { AutoBid = false });
        Assert.All(rows, r => Assert.False(r.IsAutoBid));
        Assert.Equal(1500, rows[0].MaxBid);
    }

    [Fact]
    public async Task RemovingAProductsScopeArchivesItsRowsSettings_AndALaterImportRestoresThem()
    {
        await using var sp = await SignedInAsync();
        var vm = await ListAsync(sp);
        await ImportAsync(sp, vm);
        var ad = Rows(vm).Single(r => r.TargetId == "nad-sh-chair1");
        ad.TargetRank = 2;
        ad.MaxBid = 880;
        ad.ManualKeyword = "캠핑의자";
        // The edits are flushed so the restarted list below loads them from the store.
        await vm.FlushPendingPersistAsync();
        vm = await ListAsync(sp); // 다시 시작해 저장분을 불러온 목록에서
        await vm.LoadCommand.ExecuteAsync(null);

        // 쇼핑검색 탭의 가져오기 창에서 아무 그룹도 고르지 않았다
        await ImportAsync(sp, vm, AdProductType.Shopping, choose: false);
        var store = sp.GetRequiredService<IKeywordDataStore>();
        // The Shopping rows leave both the list and the store, and their settings go to an archive
        // keyed by target id.
        Assert.DoesNotContain(Rows(vm), r => r.Product == AdProductType.Shopping);
        Assert.DoesNotContain((await store.LoadAsync()).Rows, r => r.Product == AdProductType.Shopping);
        Assert.Equal(880, (await store.LoadArchivedSettingsAsync())["nad-sh-chair1"].MaxBid);

        // Importing Shopping again rebuilds the row, and its TargetRank, MaxBid and ManualKeyword
        // come back from the archive.
        await ImportAsync(sp, vm, AdProductType.Shopping);

        var back = Rows(vm).Single(r => r.TargetId == "nad-sh-chair1");
        Assert.Equal((2, 880L, "캠핑의자"), (back.TargetRank, back.MaxBid, back.ManualKeyword));
        Assert.Equal(ImportedIds, Rows(vm).Select(r => r.TargetId).Order()); // 다른 상품·계정의 행은 그대로
    }
}
