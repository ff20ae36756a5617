/*
 * Checks what the program writes to disk for a signed-in user. Each test builds the services twice
 * for one user ID, so a fresh provider reads back what the previous one saved. NewUser gives each
 * test a random user ID, and the data paths follow that ID, so tests do not see each other's
 * files. The checks cover three stores. Account secrets must not appear in plain text in the meta
 * file and must not open under another ID. Keyword rows and groups must survive through
 * IKeywordDataStore. The auto-bid log must read back by day and by range through IBidLogFileStore.
 */
using BeltaVex.Infrastructure.Storage;
using BeltaVex.Models;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.AutoBid;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.Storage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeltaVex.Tests;

/// <summary>Accounts, rows and the auto-bid log as the program stores them for a signed-in user.</summary>
public class StorageTests
{
    /// <summary>The program's services for one signed-in user; no server is called (the address is the discard port).</summary>
    private static ServiceProvider Services(string userId) => AppServices.Build("http://127.0.0.1:9/", userId);

    /// <summary>
    /// Eight hex characters of a fresh GUID keep user IDs, and so their data folders, apart between
    /// tests and runs.
    /// </summary>
    private static string NewUser() => "user-" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Accounts_come_back_sealed_and_unsealed_and_stay_locked_for_another_login()
    {
        var owner = NewUser();
        using (var sp = Services(owner))
        {
            var account = new NaverAccount { Label = "본계정", CustomerId = "1234567", AccessLicense = "api-key-1", SecretKey = "secret-1" };
            // Marked certified before saving, so the owner's reload can be compared with the copy
            // under another ID, which comes back uncertified.
            account.IsCertified = true;
            await sp.GetRequiredService<AccountManager>().ReplaceAccountsAsync([account]);

            // The meta file is read as raw text; neither the key nor the secret may appear in it
            // in plain form.
            var meta = File.ReadAllText(sp.GetRequiredService<AppDataPaths>().AccountMetaPath("1234567"));
            Assert.DoesNotContain("api-key-1", meta);
            Assert.DoesNotContain("secret-1", meta);
        }

        // A second provider for the same owner starts from disk only, so InitializeAsync has to
        // restore the secrets from the sealed file.
        using (var sp = Services(owner))
        {
            var manager = sp.GetRequiredService<AccountManager>();
            await manager.InitializeAsync();
            var back = Assert.Single(manager.UsableAccounts);
            Assert.Equal(("api-key-1", "secret-1", "본계정"), (back.AccessLicense, back.SecretKey, back.Label));
            // The restored key also reaches MutableCredentialProvider, so the reloaded account
            // supplies the credentials for the shopping product.
            Assert.Equal("api-key-1", sp.GetRequiredService<MutableCredentialProvider>().GetForProduct(AdProductType.Shopping).ApiKey);

            // 같은 폴더를 다른 로그인 아이디 아래로 옮기면 열리지 않는다
            var other = NewUser();
            using var sp2 = Services(other);
            var paths2 = sp2.GetRequiredService<AppDataPaths>();
            File.Copy(sp.GetRequiredService<AppDataPaths>().AccountMetaPath("1234567"), paths2.AccountMetaPath("1234567"));
            var manager2 = sp2.GetRequiredService<AccountManager>();
            await manager2.InitializeAsync();
            // The account is still listed from its meta file, but it comes back disabled,
            // uncertified and with an empty secret, so it is not usable.
            var locked = Assert.Single(manager2.Accounts);
            Assert.False(locked.IsEnabled);
            Assert.False(locked.IsCertified);
            Assert.Equal(string.Empty, locked.SecretKey);
            Assert.False(manager2.HasUsable);
        }
    }

    /// <summary>
    /// Rows share fixed group and bid values, so only the target ID and target rank vary between
    /// them.
    /// </summary>
    private static BidTargetRow Row(string targetId, int targetRank) => new()
    {
        TargetId = targetId, TargetName = "키워드 " + targetId, AdGroupId = "grp-1", GroupName = "그룹",
        CampaignName = "캠페인", TargetRank = targetRank, MaxBid = 900, AddAmount = 30, CurrentBid = 120,
    };

    [Fact]
    public async Task Rows_come_back_an_empty_save_keeps_them_and_removed_rows_keep_their_settings()
    {
        var user = NewUser();
        var group = new AdImportItem { AdGroupId = "grp-1", CampaignId = "cmp-1", CampaignName = "캠페인", CampaignType = "WEB_SITE", GroupName = "그룹", BidAmt = 70 };
        var noAccount = Row("kw-2", 5);
        // null! puts null into AccountId despite its non-nullable type, giving a row without an
        // account.
        noAccount.AccountId = null!;   // 계정 없는 행은 공유 버킷으로 간다
        using (var sp = Services(user))
            await sp.GetRequiredService<IKeywordDataStore>().SaveAsync([group], [Row("kw-1", 3), noAccount]);

        using (var sp = Services(user))
        {
            var store = sp.GetRequiredService<IKeywordDataStore>();
            var snap = await store.LoadAsync();
            // Sorted before comparing, so the test does not depend on load order.
            Assert.Equal(["kw-1", "kw-2"], snap.Rows.Select(r => r.TargetId).Order());
            Assert.Equal(5, snap.Rows.Single(r => r.TargetId == "kw-2").TargetRank);
            Assert.Equal("WEB_SITE", Assert.Single(snap.Groups).CampaignType);

            // 빈 스냅샷은 기존 저장분을 지우지 않는다
            await store.SaveAsync([], []);
            Assert.Equal(2, (await store.LoadAsync()).Rows.Count);

            // 목록에서 빠진 행도 설정은 보관소에 남는다
            await store.SaveAsync([group], [Row("kw-1", 3)]);
            Assert.Single((await store.LoadAsync()).Rows);
            // kw-2 keeps its target rank of 5 in the archive after leaving the saved list.
            Assert.Equal(5, (await store.LoadArchivedSettingsAsync())["kw-2"].TargetRank);

            // 명시적으로 비우면 지운다
            await store.SaveAsync([], [], allowEmpty: true);
            // Only with allowEmpty does an empty save clear the data; HasData is then false.
            Assert.False((await store.LoadAsync()).HasData);
        }
    }

    private static AutoBidLogEntry Entry(DateTime time, string target) => new()
    {
        Time = time, TargetId = target, Target = target, Keyword = "꽃배달", Product = "파워링크",
        TargetRank = 2, OldBid = 100, NewBid = 130, CurrentRank = 4, Action = "상향", Status = "성공",
    };

    /// <summary>
    /// Writes three entries over two days and reads them back. With a limit of 2 over the range,
    /// day2's kw-3 takes one slot and day1's newest entry, kw-2, takes the other, so kw-1 is
    /// dropped and the rest still come back in time order.
    /// </summary>
    [Fact]
    public async Task Bid_log_reads_back_by_day_and_by_range()
    {
        using var sp = Services(NewUser());
        var store = sp.GetRequiredService<IBidLogFileStore>();
        var day1 = new DateTime(2026, 3, 1, 10, 0, 0);
        var day2 = day1.AddDays(2);
        // Two entries on day1 and one two days later, in separate appends; the day between them
        // has none.
        await store.AppendAsync([Entry(day1, "kw-1"), Entry(day1.AddMinutes(1), "kw-2")]);
        await store.AppendAsync([Entry(day2, "kw-3")]);

        var first = store.LoadDay(day1, 100);
        Assert.Equal(["kw-1", "kw-2"], first.Select(e => e.TargetId));
        // Checks that numbers and text survive the file round trip, with NewBid read as a long and
        // CurrentRank as an int.
        Assert.Equal((130L, 4, "꽃배달"), (first[0].NewBid, first[0].CurrentRank, first[0].Keyword));
        Assert.Empty(store.LoadDay(day1.AddDays(1), 100));

        // With the later day passed first, the range still covers both days, and entries come back
        // in time order.
        Assert.Equal(["kw-1", "kw-2", "kw-3"], store.LoadRange(day2, day1, 100).Select(e => e.TargetId));
        // 한도는 범위 전체에 걸리며 최근 일자를 먼저 채운다
        Assert.Equal(["kw-2", "kw-3"], store.LoadRange(day1, day2, 2).Select(e => e.TargetId));
    }
}
