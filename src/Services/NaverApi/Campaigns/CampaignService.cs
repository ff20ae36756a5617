/*
 * Lists campaigns, optionally filtered by type, or fetches one campaign by id through the shared
 * client.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Campaigns;

/// <summary>캠페인 조회 서비스</summary>
public sealed class CampaignService : ICampaignService
{
    private const string BasePath = "/ncc/campaigns";

    private readonly INaverApiClient _client;

    public CampaignService(INaverApiClient client) => _client = client;

    public async Task<IReadOnlyList<Campaign>> GetListAsync(
        string? campaignType = null, CancellationToken ct = default)
    {
        // With no type given the query stays null, so the client receives no filter parameters.
        Dictionary<string, string>? query = null;
        if (campaignType is not null)
        {
            query = new Dictionary<string, string> { ["campaignType"] = campaignType };
        }

        var list = await _client.GetAsync<List<Campaign>>(BasePath, query, ct).ConfigureAwait(false);
        // A null response is turned into an empty list.
        return list ?? new List<Campaign>();
    }

    /// <summary>
    /// The id becomes the final path segment; the result may be null.
    /// </summary>
    public Task<Campaign?> GetAsync(string campaignId, CancellationToken ct = default)
        => _client.GetAsync<Campaign>($"{BasePath}/{campaignId}", ct: ct);
}
