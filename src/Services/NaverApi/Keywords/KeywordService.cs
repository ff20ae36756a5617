/*
 * Calls the /ncc/keywords endpoints through INaverApiClient: list by ad group, fetch one keyword,
 * set a bid, lock or unlock, and update bids in bulk. Every bid change is built by BidBody, so
 * `useGroupBidAmt=false` goes with it. Each PUT passes a `fields` value that limits the update to
 * the properties sent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Keywords;

/// <summary>키워드 조회·입찰가/잠금 갱신 서비스.</summary>
public sealed class KeywordService : IKeywordService
{
    private const string BasePath = "/ncc/keywords";
    private readonly INaverApiClient _client;

    public KeywordService(INaverApiClient client) => _client = client;

    public async Task<IReadOnlyList<AdKeyword>> GetListByAdgroupAsync(string adgroupId, CancellationToken ct = default)
    {
        var query = new Dictionary<string, string> { ["nccAdgroupId"] = adgroupId };
        var list = await _client.GetAsync<List<AdKeyword>>(BasePath, query, ct).ConfigureAwait(false);
        // A null result, from a 404 or an empty body, becomes an empty list.
        return list ?? new List<AdKeyword>();
    }

    public Task<AdKeyword?> GetAsync(string keywordId, CancellationToken ct = default)
        => _client.GetAsync<AdKeyword>($"{BasePath}/{keywordId}", ct: ct);

    /// <summary>
    /// Single-keyword bid update; the ad group id is sent in the body with the keyword id.
    /// </summary>
    public Task<AdKeyword?> UpdateBidAmtAsync(string keywordId, string adgroupId, long bidAmt, CancellationToken ct = default)
        => _client.PutAsync<AdKeyword>($"{BasePath}/{keywordId}", BidBody(keywordId, adgroupId, bidAmt), Fields("bidAmt"), ct);

    /// <summary>
    /// Sends only the id and the lock flag; null properties are left out of the JSON, and
    /// `fields=userLock` limits the update.
    /// </summary>
    public Task<AdKeyword?> SetUserLockAsync(string keywordId, bool userLock, CancellationToken ct = default)
        => _client.PutAsync<AdKeyword>($"{BasePath}/{keywordId}",
            new AdKeyword { NccKeywordId = keywordId, UserLock = userLock }, Fields("userLock"), ct);

    public async Task<IReadOnlyList<AdKeyword>> UpdateBidAmtBulkAsync(
        IEnumerable<(string KeywordId, string AdgroupId, long BidAmt)> updates, CancellationToken ct = default)
    {
        // Built once with ToList, so the input is enumerated a single time and can be counted.
        var body = updates.Select(u => BidBody(u.KeywordId, u.AdgroupId, u.BidAmt)).ToList();
        // Empty input sends no request and returns an empty list.
        if (body.Count == 0) return new List<AdKeyword>();
        // 응답에는 실제로 바뀐 키워드만 담깁니다.
        var list = await _client.PutAsync<List<AdKeyword>>(BasePath, body, Fields("bidAmt"), ct).ConfigureAwait(false);
        // The returned list can be shorter than the input, so callers cannot match its items to
        // the input by position.
        return list ?? new List<AdKeyword>();
    }

    // 키워드 입찰가를 쓰도록 useGroupBidAmt=false 를 함께 보냅니다.
    private static AdKeyword BidBody(string keywordId, string adgroupId, long bidAmt) => new()
    {
        NccKeywordId = keywordId,
        NccAdgroupId = adgroupId,
        BidAmt = bidAmt,
        UseGroupBidAmt = false,
    };

    /// <summary>
    /// A new dictionary each call, for example `fields=bidAmt`.
    /// </summary>
    private static Dictionary<string, string> Fields(string fields) => new() { ["fields"] = fields };
}
