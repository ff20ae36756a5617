/*
 * Contract for ad operations: list the ads of an ad group, fetch one by ID, and set its bid
 * amount. The bid update also needs the ad's type string.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Ads;

/// <summary>
/// 소재(ads) — 조회/입찰가 갱신.
/// </summary>
public interface IAdService
{
    /// <summary>광고그룹별 목록.</summary>
    Task<IReadOnlyList<Ad>> GetListByAdgroupAsync(string adgroupId, CancellationToken ct = default);

    Task<Ad?> GetAsync(string adId, CancellationToken ct = default);

    /// <summary>입찰가 갱신.</summary>
    Task<Ad?> UpdateBidAmtAsync(string adId, string adType, long bidAmt, CancellationToken ct = default);
}
