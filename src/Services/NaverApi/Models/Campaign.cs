using System.Text.Json.Serialization;

namespace BeltaVex.Services.NaverApi.Models;

/// <summary>캠페인(/ncc/campaigns) 응답 모델.</summary>
public sealed class Campaign
{
    [JsonPropertyName("nccCampaignId")]
    public string? NccCampaignId { get; set; }

    // 캠페인 유형(WEB_SITE, SHOPPING, PLACE …) — 상품 구분에 사용.
    [JsonPropertyName("campaignTp")]
    public string? CampaignTp { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }
}
