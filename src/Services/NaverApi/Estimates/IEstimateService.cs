using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Estimates;

/// <summary>
/// 입찰가·성능 추정.
/// </summary>
public interface IEstimateService
{
    /// <summary>평균 순위 입찰가 추정.</summary>
    Task<IReadOnlyList<BidEstimateResult>> GetAveragePositionBidAsync(string targetType, BidEstimateRequest request, CancellationToken ct = default);

    /// <summary>중간값 입찰가 추정.</summary>
    Task<IReadOnlyList<BidEstimateResult>> GetMedianBidAsync(string targetType, BidEstimateRequest request, CancellationToken ct = default);

    /// <summary>성능 추정.</summary>
    Task<IReadOnlyList<PerformanceEstimateResult>> GetPerformanceAsync(string targetType, PerformanceEstimateRequest request, CancellationToken ct = default);
}
