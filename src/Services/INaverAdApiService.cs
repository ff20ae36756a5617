/*
 * Contract for search-ad calls scoped by customer ID: list campaigns, list one campaign's ad
 * groups, and submit a bid update that returns a BidResult.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Models;

namespace BeltaVex.Services;

/// <summary>검색광고 캠페인/광고그룹 조회와 입찰가 갱신 계약.</summary>
public interface INaverAdApiService
{
    Task<IReadOnlyList<Campaign>> GetCampaignsAsync(string customerId, CancellationToken ct = default);

    Task<IReadOnlyList<AdGroup>> GetAdGroupsAsync(string customerId, string campaignId, CancellationToken ct = default);

    Task<BidResult> UpdateBidAsync(BidUpdateRequest request, CancellationToken ct = default);
}
