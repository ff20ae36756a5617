/*
 * Describes a rank-check job (keyword, ad type, and customer, campaign, group and ad IDs) and its
 * result. Both carry JobId, Keyword and AdType.
 */
using System;

namespace BeltaVex.Models;

/// <summary>순위 체크 작업 (KeywordCreativeCombination 대응)</summary>
public class RankJob
{
    public string JobId { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public string AdType { get; set; } = string.Empty;
    public string CustomerId { get; set; } = string.Empty;
    public string CampaignId { get; set; } = string.Empty;
    public string AdGroupId { get; set; } = string.Empty;
    public string AdId { get; set; } = string.Empty;
}

/// <summary>순위 체크 결과 (KeywordRank 대응)</summary>
public class RankResult
{
    public string JobId { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public string AdType { get; set; } = string.Empty;

    /// <summary>순위 (0이면 미노출/측정 실패)</summary>
    public int Rank { get; set; }

    public int TotalCount { get; set; }
    public DateTime CheckedAt { get; set; }
    /// <summary>
    /// Rank 0 covers both ads that were not shown and checks that failed. This message, when set,
    /// tells the two apart.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
