/*
 * Contract for keyword operations within ad groups: list by ad group, fetch one, set one bid,
 * toggle the user bid lock, and update many bids in one call. Bid updates name the keyword's ad
 * group along with its ID. The bulk form takes tuples of keyword ID, ad group ID and amount.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Keywords;

/// <summary>
/// 키워드(keywords) — 조회/갱신만.
/// </summary>
public interface IKeywordService
{
    /// <summary>광고그룹별 키워드 목록.</summary>
    Task<IReadOnlyList<AdKeyword>> GetListByAdgroupAsync(string adgroupId, CancellationToken ct = default);

    Task<AdKeyword?> GetAsync(string keywordId, CancellationToken ct = default);

    /// <summary>키워드 입찰가 갱신.</summary>
    Task<AdKeyword?> UpdateBidAmtAsync(string keywordId, string adgroupId, long bidAmt, CancellationToken ct = default);

    /// <summary>수동 입찰가 잠금(on/off).</summary>
    Task<AdKeyword?> SetUserLockAsync(string keywordId, bool userLock, CancellationToken ct = default);

    /// <summary>
    /// 일괄 입찰가 갱신.
    /// </summary>
    Task<IReadOnlyList<AdKeyword>> UpdateBidAmtBulkAsync(IEnumerable<(string KeywordId, string AdgroupId, long BidAmt)> updates, CancellationToken ct = default);
}
