using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Adgroups;

/// <summary>
/// 광고그룹(adgroups) — 조회/기본입찰가 갱신.
/// </summary>
public interface IAdgroupService
{
    /// <summary>캠페인별 목록.</summary>
    Task<IReadOnlyList<Adgroup>> GetListByCampaignAsync(string campaignId, CancellationToken ct = default);

    /// <summary>단건 조회.</summary>
    Task<Adgroup?> GetAsync(string adgroupId, CancellationToken ct = default);

    /// <summary>다중 ID 조회.</summary>
    Task<IReadOnlyList<Adgroup>> GetByIdsAsync(IEnumerable<string> ids, CancellationToken ct = default);

    /// <summary>기본 입찰가 갱신.</summary>
    Task<Adgroup?> UpdateBidAmtAsync(string adgroupId, long bidAmt, CancellationToken ct = default);
}
