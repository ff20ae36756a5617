using BeltaVex.Models;
using BeltaVex.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace BeltaVex.ViewModels;

/// <summary>선택일괄변경 창 뷰모델 — 선택 행들에 적용할 설정값을 입력받아 Result 로 돌려준다.</summary>
public partial class BatchChangeViewModel : ViewModelBase
{
    private readonly ILogger<BatchChangeViewModel> _logger;

    public BatchChangeViewModel(ILogger<BatchChangeViewModel> logger)
    {
        _logger = logger;
    }

    /// <summary>적용 시 true, 취소 시 false — 창이 DialogResult 로 닫는다.</summary>
    public event Action<bool>? CloseRequested;

    /// <summary>적용으로 확정한 설정값. 취소하면 null.</summary>
    public BatchChangeSettings? Result { get; private set; }

    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private bool _autoBid = true;
    [ObservableProperty] private long _maxBid;
    [ObservableProperty] private long _addAmount = 10L;
    [ObservableProperty] private bool _isMobile;
    [ObservableProperty] private int _targetRank = 1;
    [ObservableProperty] private bool _isManualStartBid;
    [ObservableProperty] private long _startBid;

    /// <summary>목표 순위 선택지 — 선택 행이 모두 파워링크면 1~15위, 그 외가 섞이면 1~3위.</summary>
    public IReadOnlyList<int> TargetRankOptions { get; private set; } = BidTargetRow.PowerLinkTargetRanks;

    /// <summary>선택된 행으로 창을 채운다. 첫 행의 현재 설정을 초기값으로 보여 준다.</summary>
    public void Initialize(IReadOnlyList<BidTargetRow> rows)
    {
        Result = null;
        SelectedCount = rows.Count;
        // 선택 행 모두에 맞는 선택지 — 각 행의 BidTargetRow.TargetRankOptions 중 가장 짧은 것.
        TargetRankOptions = rows.Select(r => r.TargetRankOptions).MinBy(o => o.Count) ?? BidTargetRow.PowerLinkTargetRanks;
        OnPropertyChanged(nameof(TargetRankOptions));

        var first = rows.FirstOrDefault();
        AutoBid = true;
        IsManualStartBid = false;
        StartBid = 0;
        MaxBid = first?.MaxBid ?? 0;
        AddAmount = first?.AddAmount ?? 10L;
        IsMobile = first?.BidStandard == BidStandard.Mobile;
        var rank = first?.TargetRank ?? 0;
        TargetRank = TargetRankOptions.Contains(rank) ? rank : TargetRankOptions[0];
    }

    [RelayCommand]
    private void Apply()
    {
        Result = new BatchChangeSettings
        {
            AutoBid = AutoBid,
            MaxBid = MaxBid,
            AddAmount = AddAmount,
            BidStandard = IsMobile ? BidStandard.Mobile : BidStandard.Pc,
            TargetRank = TargetRank,
            StartBidMode = IsManualStartBid ? StartBidMode.Manual : StartBidMode.CurrentBid,
            StartBid = StartBid,
        };
        _logger.LogInformation("선택일괄변경 확정: {Count}건 / autoBid={AutoBid}", SelectedCount, AutoBid);
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        CloseRequested?.Invoke(false);
    }
}
