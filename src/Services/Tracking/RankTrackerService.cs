using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaVex.Services.Tracking;

/// <summary>
/// 키워드 현재 광고 순위 체크.
/// </summary>
public interface IRankTrackerService
{
    /// <summary>단일 결과.</summary>
    Task<RankCheckResult> CheckAsync(RankCheckRequest request, CancellationToken ct = default);

    /// <summary>
    /// 배치: 진행률은 완료 즉시 1건씩 콜백.
    /// </summary>
    Task<IReadOnlyList<RankCheckResult>> CheckBatchAsync(
        IEnumerable<RankCheckRequest> requests,
        IProgress<RankCheckResult>? progress = null,
        CancellationToken ct = default);
}

/// <summary>순위 기준 PC/Mobile.</summary>
public enum RankStandard
{
    /// <summary>
    /// Mirrors BidStandard but is a separate type, so the two must be converted explicitly.
    /// </summary>
    Pc,
    Mobile,
}
