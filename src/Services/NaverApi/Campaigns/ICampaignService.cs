using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Campaigns;

/// <summary>
/// 캠페인(campaigns) — 목록/조회만.
/// </summary>
public interface ICampaignService
{
    /// <summary>목록 조회. campaignType 생략 시 전체.</summary>
    Task<IReadOnlyList<Campaign>> GetListAsync(string? campaignType = null, CancellationToken ct = default);

    /// <summary>
    /// Nullable result, so a missing campaign comes back as null.
    /// </summary>
    Task<Campaign?> GetAsync(string campaignId, CancellationToken ct = default);
}
