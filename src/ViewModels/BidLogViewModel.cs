/*
 * Builds the bid adjustment history for one row by merging entries from the daily log files with
 * the engine's in-memory history. Memory entries whose timestamp already appears among the file
 * entries are dropped. Entries are sorted oldest first and then added to Logs newest first, and
 * each entry's rank after is taken from the next later entry's current rank. A failed file read
 * leaves only the memory history, and an empty result fills EmptyMessage.
 */
using System.Collections.ObjectModel;
using BeltaVex.Models;
using BeltaVex.Services.AutoBid;
using BeltaVex.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace BeltaVex.ViewModels;

/// <summary>입찰 조절 로그 창 뷰모델 — 한 행(키워드·소재)의 입찰 조정 이력을 최신순으로 보여 준다.</summary>
public partial class BidLogViewModel : ViewModelBase
{
    /// <summary>저장된 일자 파일을 거슬러 읽는 일수(오늘 포함).</summary>
    private const int LookbackDays = 30;

    /// <summary>일자 파일에서 읽는 행 상한(전 대상 합계, 최신 일자 우선).</summary>
    private const int MaxFileEntries = 200_000;

    private readonly IAutoBidEngine _engine;
    private readonly IBidLogFileStore _logStore;
    private readonly ILogger<BidLogViewModel> _logger;

    public BidLogViewModel(IAutoBidEngine engine, IBidLogFileStore logStore, ILogger<BidLogViewModel> logger)
    {
        _engine = engine;
        _logStore = logStore;
        _logger = logger;
    }

    public event Action? CloseRequested;

    public ObservableCollection<BidLogEntry> Logs { get; } = new();

    [ObservableProperty] private string _targetName = string.Empty;
    [ObservableProperty] private string _groupName = string.Empty;
    [ObservableProperty] private string _emptyMessage = string.Empty;

    /// <summary>대상 행의 이력을 엔진 메모리 로그와 저장된 일자 로그에서 모아 최신순으로 채운다.</summary>
    public void Initialize(BidTargetRow row)
    {
        TargetName = row.TargetName;
        GroupName = $"{row.CampaignName} · {row.GroupName}";
        Logs.Clear();

        var today = DateTime.Today;
        IReadOnlyList<AutoBidLogEntry> fileEntries;
        try
        {
            // With LookbackDays at 30, the range runs from today minus 29 days through today,
            // which is 30 days counting today.
            fileEntries = _logStore.LoadRange(today.AddDays(-(LookbackDays - 1)), today, MaxFileEntries);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[입찰로그] 저장된 로그 파일 조회 실패 — 메모리 기록만 표시");
            fileEntries = Array.Empty<AutoBidLogEntry>();
        }

        var own = fileEntries.Where(e => e.TargetId == row.TargetId).ToList();
        // 파일에 이미 기록된 행(시각+대상 일치)은 메모리에서 다시 넣지 않는다.
        var inFile = new HashSet<long>(own.Select(e => e.Time.Ticks));
        // Matching uses Ticks only, within this target's entries. A memory entry with exactly the
        // same time as a file entry is skipped in favour of the file copy.
        own.AddRange(_engine.GetHistory().Where(e => e.TargetId == row.TargetId && !inFile.Contains(e.Time.Ticks)));

        // 오래된 순으로 훑어 다음 조회 순위를 '조정 후 순위'로 잇고, 표시는 최신순.
        var ordered = own.OrderBy(e => e.Time).ToList();
        // Iterating from the last index adds the newest entry first. For example, with entries at
        // 9:00, 9:10 and 9:20, the 9:20 entry gets RankAfter 0 and the 9:10 entry gets the 9:20
        // entry's CurrentRank.
        for (int i = ordered.Count - 1; i >= 0; i--)
        {
            var e = ordered[i];
            Logs.Add(new BidLogEntry
            {
                LoggedAt = e.Time,
                BidStandard = row.BidStandard,
                KeywordId = e.TargetId,
                Keyword = e.Keyword,
                RankBefore = e.CurrentRank,
                RankAfter = i + 1 < ordered.Count ? ordered[i + 1].CurrentRank : 0,
                TargetRank = e.TargetRank,
                BidBefore = e.OldBid,
                BidAfter = e.NewBid,
                Message = string.IsNullOrEmpty(e.Message) ? e.Action : $"{e.Action} · {e.Message}",
                Result = ResultOf(e),
            });
        }

        EmptyMessage = Logs.Count == 0 ? $"최근 {LookbackDays}일 동안 기록된 입찰 조정 이력이 없습니다." : string.Empty;
        _logger.LogInformation("[입찰로그] {Target}: {Count}건", row.TargetName, Logs.Count);
    }

    private static BidLogResult ResultOf(AutoBidLogEntry e)
    {
        // Order matters here: a failed status wins over the max-bid action, and only after both
        // checks does an unchanged bid count as kept rather than successful. The max-bid case
        // depends on the action text matching exactly.
        if (e.Status == AutoBidEngine.StatusFail) return BidLogResult.Failed;
        if (e.Action == "유지(최대입찰가)") return BidLogResult.MaxBidReached;
        return e.OldBid == e.NewBid ? BidLogResult.Kept : BidLogResult.Success;
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();
}
