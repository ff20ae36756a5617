using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BeltaVex.Services.NaverApi.Models;

/// <summary>평균 순위 입찰가 추정 항목 — 키워드(또는 ID)와 목표 순위.</summary>
public sealed class AveragePositionBidItem
{
    [JsonPropertyName("key")]
    public string? Key { get; set; }

    [JsonPropertyName("position")]
    public int Position { get; set; }
}

/// <summary>입찰가 추정 요청(POST /estimate/average-position-bid/{type}).</summary>
public sealed class BidEstimateRequest
{
    // PC / MOBILE
    [JsonPropertyName("device")]
    public string? Device { get; set; }

    [JsonPropertyName("items")]
    public List<AveragePositionBidItem>? Items { get; set; }
}

/// <summary>입찰가 추정 결과 한 건.</summary>
public sealed class BidEstimateResult
{
    // 키워드 기준 추정이면 keyword, ID 기준이면 key 로 돌아온다.
    [JsonPropertyName("keyword")]
    public string? Keyword { get; set; }

    [JsonPropertyName("key")]
    public string? Key { get; set; }

    [JsonPropertyName("bid")]
    public long? Bid { get; set; }

    /// <summary>요청 항목과 맞출 키.</summary>
    [JsonIgnore]
    public string? MatchKey => Keyword ?? Key;
}

/// <summary>입찰가 추정 응답.</summary>
public sealed class BidEstimateResponse
{
    [JsonPropertyName("estimate")]
    public List<BidEstimateResult>? Estimate { get; set; }
}

/// <summary>실적 추정 요청(POST /estimate/performance/{type}) — 키워드 하나에 여러 입찰가.</summary>
public sealed class PerformanceEstimateRequest
{
    [JsonPropertyName("device")]
    public string? Device { get; set; }

    [JsonPropertyName("keywordplus")]
    public bool KeywordPlus { get; set; }

    [JsonPropertyName("key")]
    public string? Key { get; set; }

    [JsonPropertyName("bids")]
    public List<long>? Bids { get; set; }
}

/// <summary>입찰가별 예상 실적.</summary>
public sealed class PerformanceEstimateResult
{
    [JsonPropertyName("bid")]
    public long Bid { get; set; }

    [JsonPropertyName("impressions")]
    public long? Impressions { get; set; }

    [JsonPropertyName("clicks")]
    public long? Clicks { get; set; }

    [JsonPropertyName("cost")]
    public long? Cost { get; set; }
}

/// <summary>실적 추정 응답.</summary>
public sealed class PerformanceEstimateResponse
{
    [JsonPropertyName("estimate")]
    public List<PerformanceEstimateResult>? Estimate { get; set; }
}
