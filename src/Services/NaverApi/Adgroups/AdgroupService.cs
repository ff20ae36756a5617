/*
 * Calls the /ncc/adgroups endpoints through INaverApiClient: list by campaign, single get, get by
 * several ids, and the group bid update. List methods turn a null result, from a 404 or an empty
 * body, into an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Adgroups;

/// <summary>광고그룹 조회·기본 입찰가 갱신 서비스.</summary>
public sealed class AdgroupService : IAdgroupService
{
    private const string BasePath = "/ncc/adgroups";
    private readonly INaverApiClient _client;

    public AdgroupService(INaverApiClient client) => _client = client;

    public async Task<IReadOnlyList<Adgroup>> GetListByCampaignAsync(string campaignId, CancellationToken ct = default)
    {
        var query = new Dictionary<string, string> { ["nccCampaignId"] = campaignId };
        var list = await _client.GetAsync<List<Adgroup>>(BasePath, query, ct).ConfigureAwait(false);
        // A null result becomes an empty list, so callers never receive null.
        return list ?? new List<Adgroup>();
    }

    /// <summary>
    /// Returns null when the API answers 404 for the id.
    /// </summary>
    public Task<Adgroup?> GetAsync(string adgroupId, CancellationToken ct = default)
        => _client.GetAsync<Adgroup>($"{BasePath}/{adgroupId}", ct: ct);

    public async Task<IReadOnlyList<Adgroup>> GetByIdsAsync(IEnumerable<string> ids, CancellationToken ct = default)
    {
        // For example, ids a and b become "a,b"; the client escapes the comma when it builds the
        // query string.
        var joined = string.Join(",", ids);
        // ID 가 없으면 요청하지 않습니다(ids= 빈 값은 전체 조회가 아님).
        if (joined.Length == 0) return new List<Adgroup>();
        var query = new Dictionary<string, string> { ["ids"] = joined };
        var list = await _client.GetAsync<List<Adgroup>>(BasePath, query, ct).ConfigureAwait(false);
        return list ?? new List<Adgroup>();
    }

    public Task<Adgroup?> UpdateBidAmtAsync(string adgroupId, long bidAmt, CancellationToken ct = default)
    {
        // Only the id and bid are set; null properties are left out of the JSON, so no other group
        // fields are sent.
        var body = new Adgroup { NccAdgroupId = adgroupId, BidAmt = bidAmt };
        // `fields=bidAmt` limits the PUT to the bid.
        var query = new Dictionary<string, string> { ["fields"] = "bidAmt" };
        return _client.PutAsync<Adgroup>($"{BasePath}/{adgroupId}", body, query, ct);
    }
}
