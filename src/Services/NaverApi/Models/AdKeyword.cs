using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BeltaVex.Services.NaverApi.Models;

/// <summary>키워드(/ncc/keywords) 응답 모델. 입찰가·잠금 갱신(PUT) 본문으로도 쓴다.</summary>
public sealed class AdKeyword
{
    [JsonPropertyName("nccKeywordId")]
    public string? NccKeywordId { get; set; }

    [JsonPropertyName("nccAdgroupId")]
    public string? NccAdgroupId { get; set; }

    [JsonPropertyName("keyword")]
    public string? Keyword { get; set; }

    // 키워드 입찰가(원).
    [JsonPropertyName("bidAmt")]
    public long? BidAmt { get; set; }

    // false = 키워드 입찰가 사용(그룹 기본 입찰가 대신) — 입찰가 갱신 시 함께 보낸다.
    [JsonPropertyName("useGroupBidAmt")]
    public bool? UseGroupBidAmt { get; set; }

    // true = 키워드 OFF
    [JsonPropertyName("userLock")]
    public bool? UserLock { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    // 연결 URL(pc / mobile).
    [JsonPropertyName("links")]
    public Dictionary<string, string>? Links { get; set; }
}
