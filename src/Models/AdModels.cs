using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Models;

/// <summary>검색 광고 상품 종류.</summary>
public enum AdProductType
{
    PowerLink,
    Shopping,
    Place,
    None,
}

/// <summary>
/// 입찰 조정 로깅 결과.
/// </summary>
public enum BidLogResult
{
    /// <summary>
    /// Success and Kept are separate results, so a cycle that leaves the bid unchanged is logged
    /// distinctly from an applied change.
    /// </summary>
    Success,
    Kept,
    MaxBidReached,
    Failed,
}

/// <summary>입찰 기준 PC/Mobile.</summary>
public enum BidStandard
{
    Pc,
    Mobile,
}
