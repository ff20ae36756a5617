/*
 * Tests BatchChangeViewModel and BidLogViewModel, taken from the program's container against the
 * StubServer backend shared by the class. The batch tests drive Initialize, the property setters
 * and the Apply and Cancel commands, then read CloseRequested and Result. The bid-log test first
 * fills the log file, then runs the auto-bid engine for one cycle against the backend.
 * BidLogViewModel then merges the file's entries and the engine's history for one row.
 */
using BeltaVex.Models;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.AutoBid;
using BeltaVex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeltaVex.Tests;

/// <summary>The two view models the Windows issue adds: batch change (job 12) and a row's bid log (job 15).</summary>
public sealed class WindowViewModelTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    /// <summary>
    /// Every row has the target ID nkw-chair, which the bid-log entries use; product, max bid and
    /// target rank vary by test.
    /// </summary>
    private static BidTargetRow Row(string product, long maxBid = 500, int targetRank = 2) => new()
    {
        AdProduct = product, TargetId = "nkw-chair", TargetName = "캠핑의자", MaxBid = maxBid, AddAmount = 20,
        TargetRank = targetRank, BidStandard = BidStandard.Mobile,
    };

    [Fact]
    public void BatchChange_Apply_GivesChosenSettings()
    {
        using var sp = AppServices.Build(server.BaseUrl);
        var vm = sp.GetRequiredService<BatchChangeViewModel>();
        bool? closed = null;
        vm.CloseRequested += ok => closed = ok;

        // The rows use the Mobile standard, so IsMobile starts true.
        vm.Initialize([Row("파워링크", targetRank: 7), Row("파워링크")]);
        // The first row's settings are shown; all-PowerLink rows allow ranks 1 to 15.
        Assert.Equal((500L, 20L, true, 7, 15), (vm.MaxBid, vm.AddAmount, vm.IsMobile, vm.TargetRank, vm.TargetRankOptions.Count));

        vm.MaxBid = 900;
        vm.AddAmount = 30;
        vm.IsMobile = false;
        vm.TargetRank = 3;
        vm.IsManualStartBid = true;
        vm.StartBid = 250;
        // Apply raises CloseRequested with true and builds Result from the edited fields. IsMobile
        // false becomes BidStandard.Pc, and IsManualStartBid selects StartBidMode.Manual with
        // StartBid 250.
        vm.ApplyCommand.Execute(null);

        Assert.True(closed);
        var s = Assert.IsType<BatchChangeSettings>(vm.Result);
        Assert.Equal((true, 900L, 30L, BidStandard.Pc, 3, StartBidMode.Manual, 250L),
            (s.AutoBid, s.MaxBid, s.AddAmount, s.BidStandard, s.TargetRank, s.StartBidMode, s.StartBid));
    }

    [Fact]
    public void BatchChange_CancelAfterEarlierApply_GivesNone()
    {
        using var sp = AppServices.Build(server.BaseUrl);
        var vm = sp.GetRequiredService<BatchChangeViewModel>();
        bool? closed = null;
        vm.CloseRequested += ok => closed = ok;

        // A Place row among the selection limits the ranks to 1-3, so the first row's 7 falls back to 1.
        vm.Initialize([Row("파워링크", targetRank: 7), Row("플레이스")]);
        Assert.Equal((3, 1), (vm.TargetRankOptions.Count, vm.TargetRank));
        vm.AutoBid = false;
        vm.ApplyCommand.Execute(null);
        // AutoBid false is carried into Result.
        Assert.False(vm.Result!.AutoBid);

        // Reopened and cancelled: no settings at all.
        vm.Initialize([Row("파워링크")]);
        // The Result from the earlier Apply is gone after Initialize and Cancel, and the close
        // signal is false.
        vm.CancelCommand.Execute(null);
        Assert.False(closed);
        Assert.Null(vm.Result);
    }

    [Fact]
    public async Task BidLog_ListsOnlyItsRow_NewestFirst_FromFileAndEngine()
    {
        var now = DateTime.Now;
        // Builds entries with a fixed keyword and a target rank of 3; a status is given only where
        // it differs from the default.
        AutoBidLogEntry Entry(string id, DateTime time, int rank, long oldBid, long newBid, string action, string status = "입찰성공") =>
            new() { TargetId = id, Time = time, Keyword = "캠핑의자", TargetRank = 3, OldBid = oldBid, NewBid = newBid,
                    CurrentRank = rank, Action = action, Status = status };
        // Yesterday's entry exists only in the file, since the engine restores just today's rows,
        // so the view model must read older days itself.
        var yesterday = Entry("nkw-chair", DateTime.Today.AddDays(-1).AddHours(10), 6, 600, 600, "스킵", "입찰실패");
        var todayFiled = Entry("nkw-chair", now.AddSeconds(-2), 4, 600, 600, "유지(최대입찰가)");
        // A different target ID one second later; it is in the engine history but must be filtered
        // out of the row's log.
        var other = Entry("nkw-chair2", now.AddSeconds(-1), 1, 400, 350, "감액");

        // A fresh user ID gives this test its own log file and account store.
        using var sp = AppServices.Build(server.BaseUrl, "bidlog-" + Guid.NewGuid().ToString("N")[..8], AppServices.QuickRankRetries);
        // The account's customer ID 1001 matches the target's AccountId and gives the engine
        // credentials for the cycle.
        await sp.GetRequiredService<AccountManager>().ReplaceAccountsAsync(
            [new NaverAccount { Label = "계정1001", CustomerId = "1001", AccessLicense = "ak-1001", SecretKey = "sk-1001-secret", IsCertified = true }]);
        await sp.GetRequiredService<IBidLogFileStore>().AppendAsync([yesterday, todayFiled, other]);

        // The engine restores today's file rows, then one cycle adds (and files) one more: PC 5위, 목표 3위 → 증액 700.
        var engine = sp.GetRequiredService<IAutoBidEngine>();
        var waiting = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Reaching this phase after the first cycle is the point at which the test stops the
        // engine.
        engine.CycleChanged += c => { if (c.Phase == "대기 중") waiting.TrySetResult(); };
        engine.RunningChanged += running => { if (!running) stopped.TrySetResult(); };
        engine.Start(() => [new AutoBidTarget
        {
            TargetId = "nkw-chair", AdGroupId = "grp-pl-chair", AccountId = "1001", Product = AdProductType.PowerLink,
            AdProduct = AdProductMap.PowerLink, TargetName = "캠핑의자", RankKeyword = "캠핑의자",
            CurrentBid = 600, TargetRank = 3, AddAmount = 100, MaxBid = 2000, Standard = BidStandard.Pc,
        }], () => TimeSpan.FromMinutes(10));
        await waiting.Task.WaitAsync(TimeSpan.FromSeconds(60));
        engine.Stop();
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var history = engine.GetHistory();
        // The two entries filed today come first in the history, and the cycle's new entry is
        // taken from index 2.
        Assert.Equal([todayFiled.Time, other.Time], history.Take(2).Select(e => e.Time));
        var fresh = history[2];

        var vm = sp.GetRequiredService<BidLogViewModel>();
        vm.Initialize(Row("파워링크"));

        // Newest first and only nkw-chair: the cycle's entry, today's filed entry, then
        // yesterday's entry from the file. The sibling row's entry is left out.
        Assert.Equal([fresh.Time, todayFiled.Time, yesterday.Time], vm.Logs.Select(l => l.LoggedAt));
        Assert.All(vm.Logs, l => Assert.Equal("nkw-chair", l.KeywordId));
        // Each entry's rank after comes from the next newer entry: yesterday's 6 is followed by
        // the filed 4, and the filed 4 by the cycle's 5. The newest entry has no later check, so
        // it shows a dash.
        Assert.Equal([BidLogResult.Success, BidLogResult.MaxBidReached, BidLogResult.Failed], vm.Logs.Select(l => l.Result));
        // Each entry's rank after is the rank seen at the row's next check.
        Assert.Equal(["5위 → -", "4위 → 5위", "6위 → 4위"], vm.Logs.Select(l => l.RankChangeText));
        Assert.Empty(vm.EmptyMessage);
    }
}
