/*
 * Opens a scope with the registered account's credentials for a CUSTOMER_ID, calls the campaign or
 * ad group service inside that scope, and maps the results to app models. Missing strings become
 * empty and a missing bid becomes 0. UpdateBidAsync returns failures as a `BidResult` rather than
 * throwing them, except cancellation, which it rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Models;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.NaverApi.Adgroups;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Campaigns;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services;

/// <summary>
/// <see cref="INaverAdApiService"/> 구현 — CUSTOMER_ID 로 등록 계정의 자격을 골라
/// 그 범위에서 캠페인/광고그룹 서비스를 호출하고 앱 모델로 옮긴다.
/// </summary>
public sealed class NaverAdApiService : INaverAdApiService
{
    private readonly ICampaignService _campaigns;
    private readonly IAdgroupService _adgroups;
    /// <summary>
    /// Looks up the credentials registered for a CUSTOMER_ID.
    /// </summary>
    private readonly AccountManager _accounts;
    /// <summary>
    /// Holds the scoped credential that applies to requests sent while a UseAccount scope is open.
    /// </summary>
    private readonly MutableCredentialProvider _credentials;
    private readonly ILogger<NaverAdApiService> _logger;

    public NaverAdApiService(ICampaignService campaigns, IAdgroupService adgroups, AccountManager accounts,
        MutableCredentialProvider credentials, ILogger<NaverAdApiService> logger)
    {
        _campaigns = campaigns;
        _adgroups = adgroups;
        _accounts = accounts;
        _credentials = credentials;
        _logger = logger;
    }

    public async Task<IReadOnlyList<Campaign>> GetCampaignsAsync(string customerId, CancellationToken ct = default)
    {
        // The scope stays open across the await, because the signing handler reads credentials
        // when the request is actually sent.
        using (UseAccount(customerId))
        {
            var list = await _campaigns.GetListAsync(ct: ct).ConfigureAwait(false);
            // ToList runs inside the scope, so mapping is finished before the credential is
            // released.
            return list.Select(c => new Campaign
            {
                CampaignId = c.NccCampaignId ?? string.Empty,
                Name = c.Name ?? string.Empty,
                Type = c.CampaignTp ?? string.Empty,
            }).ToList();
        }
    }

    public async Task<IReadOnlyList<AdGroup>> GetAdGroupsAsync(string customerId, string campaignId, CancellationToken ct = default)
    {
        using (UseAccount(customerId))
        {
            var list = await _adgroups.GetListByCampaignAsync(campaignId, ct).ConfigureAwait(false);
            return list.Select(g => new AdGroup
            {
                AdGroupId = g.NccAdgroupId ?? string.Empty,
                CampaignId = campaignId,
                Name = g.Name ?? string.Empty,
                Status = g.Status ?? string.Empty,
                BidAmt = g.BidAmt ?? 0,
            }).ToList();
        }
    }

    public async Task<BidResult> UpdateBidAsync(BidUpdateRequest request, CancellationToken ct = default)
    {
        try
        {
            // UseAccount is inside the try, so an unusable account comes back as a failed
            // `BidResult` instead of an exception.
            using (UseAccount(request.CustomerId))
            {
                var g = await _adgroups.UpdateBidAmtAsync(request.AdGroupId, request.BidAmount, ct).ConfigureAwait(false);
                // Shows the bid the API returned, falling back to the requested one; N0 adds group
                // separators, so 1500 becomes "1,500" under a comma-grouping culture.
                return new BidResult { Success = true, Message = $"입찰가 {g?.BidAmt ?? request.BidAmount:N0}원" };
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[입찰] 그룹 입찰가 변경 실패: {Group} → {Bid}", request.AdGroupId, request.BidAmount);
            return new BidResult { Success = false, Message = ex.Message };
        }
    }

    /// <summary>CUSTOMER_ID 계정 자격으로 범위를 연다. 사용 가능한 계정이 아니면 예외.</summary>
    private IDisposable UseAccount(string customerId)
    {
        // Throws InvalidOperationException when the credentials are not valid, before any request
        // is made.
        var creds = _accounts.GetCredentialsByCustomerId(customerId);
        if (!creds.IsValid)
            throw new InvalidOperationException($"사용 가능한 API 계정이 아닙니다: {customerId}");
        return _credentials.UseCredential(creds);
    }
}
