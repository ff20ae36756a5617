namespace BeltaVex.Services.AutoBid;

/// <summary>자동입찰 사이클의 현재 상태를 UI에 알리기 위한 DTO.</summary>
public sealed class AutoBidCycleInfo
{
    /// <summary>대상 선정 중(Enumerating) / 입찰 처리 중(Processing).</summary>
    public string Phase { get; init; } = string.Empty;

    /// <summary>순위 미달 키워드 수(입찰 대상).</summary>
    public int TargetCount { get; init; }

    /// <summary>
    /// Per-product split of TargetCount.
    /// </summary>
    public int PowerLinkCount { get; init; }
    public int ShoppingCount { get; init; }
    public int PlaceCount { get; init; }

    /// <summary>선정 중에는 다음 순환 예정 시각, 처리 중에는 null.</summary>
    public DateTime? NextRunAt { get; init; }
}
