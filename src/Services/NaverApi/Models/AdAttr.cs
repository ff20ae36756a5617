using System.Text.Json.Serialization;

namespace BeltaVex.Services.NaverApi.Models;

/// <summary>
/// 소재 속성(adAttr):
/// BidAmt = 입찰가(원), UseGroupBidAmt = 그룹 소재 입찰가 적용 여부.
/// </summary>
public sealed class AdAttr
{
    /// <summary>
    /// A value in won; null means the field was absent, not zero.
    /// </summary>
    [JsonPropertyName("bidAmt")]
    public long? BidAmt { get; set; }

    [JsonPropertyName("useGroupBidAmt")]
    public bool? UseGroupBidAmt { get; set; }
}
