using BeltaVex.Models;

namespace BeltaVex.ViewModels;

/// <summary>선택일괄변경 창에서 확정한 설정값 — MainViewModel.ApplyBatchChangeAsync 가 선택 행에 적용한다.</summary>
public sealed class BatchChangeSettings
{
    /// <summary>false 면 나머지 값은 쓰지 않고 자동입찰만 끈다.</summary>
    public bool AutoBid { get; init; }
    public long MaxBid { get; init; }
    public long AddAmount { get; init; }
    public BidStandard BidStandard { get; init; }
    public int TargetRank { get; init; }
    public StartBidMode StartBidMode { get; init; }
    public long StartBid { get; init; }
}
