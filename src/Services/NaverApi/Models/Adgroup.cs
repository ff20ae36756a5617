using System.Text.Json.Serialization;

namespace BeltaVex.Services.NaverApi.Models;

/// <summary>광고그룹(/ncc/adgroups) 응답 모델. 입찰가 갱신(PUT ?fields=bidAmt) 본문으로도 쓴다.</summary>
public sealed class Adgroup
{
    [JsonPropertyName("nccAdgroupId")]
    public string? NccAdgroupId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    // 그룹 기본 입찰가(원).
    [JsonPropertyName("bidAmt")]
    public long? BidAmt { get; set; }

    // ELIGIBLE / PAUSED / DELETED …
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    // true = 사용자가 그룹을 OFF 함.
    [JsonPropertyName("userLock")]
    public bool? UserLock { get; set; }
}
