using BeltaVex.Infrastructure.Storage;
using BeltaVex.Models;
using BeltaVex.Services.AutoBid;
using BeltaVex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BeltaVex.Tests;

/// <summary>The two view models the Windows issue adds: batch change (job 12) and a row's bid log (job 15).</summary>
public sealed class WindowViewModelTests
{
    /// <summary>Joined as RegisterAppServices joins them; the engine is the test's own history holder
    /// because AutoBidEngine itself needs the rank tracker and the Naver API.</summary>
    private static ServiceProvider Build(IReadOnlyList<AutoBidLogEntry> history) => new ServiceCollection()
        .AddLogging()
        .AddSingleton<AppDataPaths>()
        .AddSingleton<IBidLogFileStore, BidLogFileStore>()
        .AddSingleton<IAutoBidEngine>(new HistoryEngine(history))
        .AddTransient<BatchChangeViewModel>()
        .AddTransient<BidLogViewModel>()
        .BuildServiceProvider();

    private static BidTargetRow Row(string product, long maxBid = 500, int targetRank = 2) => new()
    {
        AdProduct = product, TargetId = "t1", TargetName = "꽃배달", MaxBid = maxBid, AddAmount = 20,
        TargetRank = targetRank, BidStandard = BidStandard.Mobile,
    };

    [Fact]
    public void BatchChange_Apply_GivesChosenSettings()
    {
        using var sp = Build([]);
        var vm = sp.GetRequiredService<BatchChangeViewModel>();
        bool? closed = null;
        vm.CloseRequested += ok => closed = ok;

        vm.Initialize([Row("파워링크", targetRank: 7), Row("파워링크")]);
        // The first row's settings are shown; all-PowerLink rows allow ranks 1 to 15.
        Assert.Equal((500L, 20L, true, 7, 15), (vm.MaxBid, vm.AddAmount, vm.IsMobile, vm.TargetRank, vm.TargetRankOptions.Count));

        vm.MaxBid = 900;
        vm.AddAmount = 30;
        vm.IsMobile = false;
        vm.TargetRank = 3;
        vm.IsManualStartBid = true;
        vm.StartBid = 250;
        vm.ApplyCommand.Execute(null);

        Assert.True(closed);
        var s = Assert.IsType<BatchChangeSettings>(vm.Result);
        Assert.Equal((true, 900L, 30L, BidStandard.Pc, 3, StartBidMode.Manual, 250L),
            (s.AutoBid, s.MaxBid, s.AddAmount, s.BidStandard, s.TargetRank, s.StartBidMode, s.StartBid));
    }

    [Fact]
    public void BatchChange_CancelAfterEarlierApply_GivesNone()
    {
        using var sp = Build([]);
        var vm = sp.GetRequiredService<BatchChangeViewModel>();
        bool? closed = null;
        vm.CloseRequested += ok => closed = ok;

        // A Place row among the selection limits the ranks to 1-3, so the first row's 7 falls back to 1.
        vm.Initialize([Row("파워링크", targetRank: 7), Row("플레이스")]);
        Assert.Equal((3, 1), (vm.TargetRankOptions.Count, vm.TargetRank));
        vm.AutoBid = false;
        vm.ApplyCommand.Execute(null);
        Assert.False(vm.Result!.AutoBid);

        // Reopened and cancelled: no settings at all.
        vm.Initialize([Row("파워링크")]);
        vm.CancelCommand.Execute(null);
        Assert.False(closed);
        Assert.Null(vm.Result);
    }

    [Fact]
    public async Task BidLog_ListsOnlyItsRow_NewestFirst_FromFileAndEngine()
    {
        var today = DateTime.Today;
        AutoBidLogEntry Entry(string id, DateTime time, int rank, long oldBid, long newBid, string action = "증액", string status = "입찰성공") =>
            new() { TargetId = id, Time = time, Keyword = "꽃배달", TargetRank = 2, OldBid = oldBid, NewBid = newBid,
                    CurrentRank = rank, Action = action, Status = status };

        var yesterday = Entry("t1", today.AddDays(-1).AddHours(10), 5, 300, 310);
        var todayFiled = Entry("t1", today.AddHours(1), 4, 310, 310, "유지(최대입찰가)");
        var other = Entry("t2", today.AddHours(2), 1, 100, 90, "감액");
        var fresh = Entry("t1", today.AddHours(3), 2, 310, 300, "감액", "입찰실패");

        using var sp0 = Build([]);
        var paths = sp0.GetRequiredService<AppDataPaths>();
        paths.SetUser("bidlog-" + Guid.NewGuid().ToString("N")[..8]);
        await sp0.GetRequiredService<IBidLogFileStore>().AppendAsync([yesterday, todayFiled, other]);

        // The engine holds today's file rows again (as AutoBidEngine restores them) plus one not yet written.
        using var sp = Build([Entry("t1", todayFiled.Time, 4, 310, 310, "유지(최대입찰가)"), other, fresh]);
        sp.GetRequiredService<AppDataPaths>().SetUser(paths.UserId);
        var vm = sp.GetRequiredService<BidLogViewModel>();
        vm.Initialize(Row("파워링크"));

        Assert.Equal([fresh.Time, todayFiled.Time, yesterday.Time], vm.Logs.Select(l => l.LoggedAt));
        Assert.All(vm.Logs, l => Assert.Equal("t1", l.KeywordId));
        Assert.Equal([BidLogResult.Failed, BidLogResult.MaxBidReached, BidLogResult.Success], vm.Logs.Select(l => l.Result));
        // Each entry's rank after is the rank seen at the row's next check.
        Assert.Equal(["2위 → -", "4위 → 2위", "5위 → 4위"], vm.Logs.Select(l => l.RankChangeText));
        Assert.Empty(vm.EmptyMessage);
    }

    private sealed class HistoryEngine(IReadOnlyList<AutoBidLogEntry> history) : IAutoBidEngine
    {
        public bool IsRunning => false;
        public AutoBidCycleInfo CurrentCycle => null!;
        public event Action<AutoBidLogEntry>? LogEmitted { add { } remove { } }
        public event Action<bool>? RunningChanged { add { } remove { } }
        public event Action<AutoBidCycleInfo>? CycleChanged { add { } remove { } }
        public event Action<IReadOnlyDictionary<string, long>>? BizmoneyRefreshed { add { } remove { } }
        public void Start(Func<IReadOnlyList<AutoBidTarget>> snapshotProvider, Func<TimeSpan> waitProvider) { }
        public void Configure(Func<IReadOnlyList<AutoBidTarget>> snapshotProvider, Func<TimeSpan> waitProvider) { }
        public bool Start() => false;
        public void Stop() { }
        public IReadOnlyList<AutoBidLogEntry> GetHistory() => history;
        public void ClearHistory() { }
    }
}
