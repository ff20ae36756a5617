/*
 * Posts bid-estimate and performance-estimate requests to three estimate endpoints through the
 * shared client, with the caller's target type as the last path segment. From each response it
 * unwraps the Estimate list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Estimates;

/// <summary>입찰가/실적 예상 서비스. 응답을 Estimate 목록으로 평탄화한다.</summary>
public sealed class EstimateService : IEstimateService
{
    private readonly INaverApiClient _client;

    public EstimateService(INaverApiClient client) => _client = client;

    public async Task<IReadOnlyList<BidEstimateResult>> GetAveragePositionBidAsync(
        string targetType, BidEstimateRequest request, CancellationToken ct = default)
    {
        var res = await _client.PostAsync<BidEstimateResponse>(
            $"/estimate/average-position-bid/{targetType}", request, ct: ct).ConfigureAwait(false);
        // A null response and a null Estimate list both give an empty list, so callers can iterate
        // without null checks.
        return res?.Estimate ?? new List<BidEstimateResult>();
    }

    public async Task<IReadOnlyList<BidEstimateResult>> GetMedianBidAsync(
        string targetType, BidEstimateRequest request, CancellationToken ct = default)
    {
        var res = await _client.PostAsync<BidEstimateResponse>(
            $"/estimate/median-bid/{targetType}", request, ct: ct).ConfigureAwait(false);
        // Same unwrapping as the average-position call, but for the median-bid endpoint.
        return res?.Estimate ?? new List<BidEstimateResult>();
    }

    public async Task<IReadOnlyList<PerformanceEstimateResult>> GetPerformanceAsync(
        string targetType, PerformanceEstimateRequest request, CancellationToken ct = default)
    {
        var res = await _client.PostAsync<PerformanceEstimateResponse>(
            $"/estimate/performance/{targetType}", request, ct: ct).ConfigureAwait(false);
        // Same empty-list fallback as the bid methods, using the performance response type.
        return res?.Estimate ?? new List<PerformanceEstimateResult>();
    }
}
