using System.Text.Json.Serialization;

namespace BeltaVex.Services.NaverApi.Models;

/// <summary>소재 부분 갱신 요청(PUT /ncc/ads) — 식별자(nccAdId) + type/adAttr(bidAmt, useGroupBidAmt)/userLock 만 담습니다.
/// </summary>
public sealed class AdUpdate
{
    [JsonPropertyName("nccAdId")]
    public string? NccAdId { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    // 소재 속성(입찰가/그룹 소재 입찰가 적용).
    [JsonPropertyName("adAttr")]
    public AdAttr? AdAttr { get; set; }

    // 소재 ON/OFF(true = OFF).
    [JsonPropertyName("userLock")]
    public bool? UserLock { get; set; }
}
