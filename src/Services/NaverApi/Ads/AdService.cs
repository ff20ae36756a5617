/*
 * Calls the /ncc/ads endpoints through INaverApiClient to list ads by ad group, fetch one ad, and
 * set one ad's own bid. The bid update is a partial PUT restricted to adAttr.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Ads;

/// <summary>소재 조회·입찰가 갱신 서비스. 입찰가는 adAttr 부분 갱신으로 보낸다.</summary>
public sealed class AdService : IAdService
{
    private const string BasePath = "/ncc/ads";
    private readonly INaverApiClient _client;

    public AdService(INaverApiClient client) => _client = client;

    public async Task<IReadOnlyList<Ad>> GetListByAdgroupAsync(string adgroupId, CancellationToken ct = default)
    {
        var query = new Dictionary<string, string> { ["nccAdgroupId"] = adgroupId };
        var list = await _client.GetAsync<List<Ad>>(BasePath, query, ct).ConfigureAwait(false);
        // A null result, from a 404 or an empty body, becomes an empty list.
        return list ?? new List<Ad>();
    }

    /// <summary>
    /// Returns null when the API answers 404 for the id.
    /// </summary>
    public Task<Ad?> GetAsync(string adId, CancellationToken ct = default)
        => _client.GetAsync<Ad>($"{BasePath}/{adId}", ct: ct);

    public Task<Ad?> UpdateBidAmtAsync(string adId, string adType, long bidAmt, CancellationToken ct = default)
    {
        // 소재별 입찰가를 쓰도록 useGroupBidAmt=false 를 함께 보냅니다.
        var body = new AdUpdate
        {
            NccAdId = adId,
            Type = adType,
            AdAttr = new AdAttr { BidAmt = bidAmt, UseGroupBidAmt = false },
        };
        // `fields=adAttr` limits the PUT to the ad attributes that carry the bid.
        var query = new Dictionary<string, string> { ["fields"] = "adAttr" };
        return _client.PutAsync<Ad>($"{BasePath}/{adId}", body, query, ct);
    }
}
