using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeltaVex.Services.NaverApi.Models;

/// <summary>
/// 소재(/ncc/ads) GET 응답 모델(읽기 전용). 쓰기는 <see cref="AdUpdate"/>(PUT, type+adAttr 부분 갱신)로 별도.
/// </summary>
/// <remarks>
/// 확실한 필드만 강타입으로 노출하고 나머지는 <see cref="Extra"/>로 받습니다(미지 필드 무해).
/// 소재 입찰가는 최상위 bidAmt 또는 adAttr.bidAmt 로 올 수 있어
/// <see cref="EffectiveBidAmt"/>/<see cref="EffectiveUseGroupBidAmt"/> 가 양쪽을 모두 봅니다.
/// </remarks>
public sealed class Ad
{
    [JsonPropertyName("nccAdId")]
    public string? NccAdId { get; set; }

    // 광고그룹(상품) 단위 집계에 사용.
    [JsonPropertyName("nccAdgroupId")]
    public string? NccAdgroupId { get; set; }

    [JsonPropertyName("customerId")]
    public long CustomerId { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    // 소재 내용(유형별로 다른 키)
    [JsonPropertyName("ad")]
    public Dictionary<string, object?>? Content { get; set; }

    // 소재 입찰가(원).
    [JsonPropertyName("bidAmt")]
    public long? BidAmt { get; set; }

    // true = 그룹 소재 입찰가 적용, false = 소재별 입찰가.
    [JsonPropertyName("useGroupBidAmt")]
    public bool? UseGroupBidAmt { get; set; }

    // 입찰·소재속성이 adAttr 아래로 올 수 있습니다.
    [JsonPropertyName("adAttr")]
    public AdAttr? AdAttr { get; set; }

    /// <summary>소재 입찰가 실효값 — <c>adAttr.bidAmt</c> 우선, 없으면 최상위 <see cref="BidAmt"/>.</summary>
    [JsonIgnore]
    public long? EffectiveBidAmt => AdAttr?.BidAmt ?? BidAmt;

    /// <summary>그룹 소재 입찰가 적용 실효값 — <c>adAttr.useGroupBidAmt</c> 우선, 없으면 최상위 <see cref="UseGroupBidAmt"/>.</summary>
    [JsonIgnore]
    public bool? EffectiveUseGroupBidAmt => AdAttr?.UseGroupBidAmt ?? UseGroupBidAmt;

    [JsonPropertyName("inspectStatus")]
    public string? InspectStatus { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("statusReason")]
    public string? StatusReason { get; set; }

    // true = 소재 OFF
    [JsonPropertyName("userLock")]
    public bool? UserLock { get; set; }

    [JsonPropertyName("regTm")]
    public DateTime? RegTm { get; set; }

    // 소재 최종 수정 시각.
    [JsonPropertyName("editTm")]
    public DateTime? EditTm { get; set; }

    // 알 수 없는 나머지 필드 — 직렬화 시 보존
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}
