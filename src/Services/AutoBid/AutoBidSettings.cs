using BeltaVex.Models;

namespace BeltaVex.Services.AutoBid;

public sealed class AutoBidSettings
{
    public int WaitMinutes { get; set; } = 1;

    // 한 순위 처리를 끝낸 뒤 다음 순위로 넘어가기 전 대기(초).
    // 일정한 간격으로 순위 통계 조회 / 입찰금액 적용 API를 호출해 서버 부하·차단을 막는다.
    public int PerBidWaitSeconds { get; set; } = 3;

    // 목표 순위에 닿은 키워드는 이 시간 동안 입찰금액·비즈머니 재확인을 생략한다.
    // 목표를 못 채운 키워드는 계속 시도하므로, 이 값은 목표 달성 키워드에 낭비되는
    // 요청량을 줄이기 위한 것이다. 순위/입찰 로그는 이 구간을 건너뛸 때도 정상 기록된다.
    public int TargetHoldMinutes { get; set; } = 5;

    /// <summary>
    /// Values below the floor are raised rather than rejected: a WaitMinutes of 0 still waits 1
    /// minute, PerBidWaitSeconds of 1 still waits 3 seconds.
    /// </summary>
    public TimeSpan WaitInterval => TimeSpan.FromMinutes(Math.Max(1, WaitMinutes));
    public TimeSpan PerBidWaitInterval => TimeSpan.FromSeconds(Math.Max(3, PerBidWaitSeconds));
    /// <summary>
    /// TargetHoldMinutes below 5 is treated as 5, so the hold can be lengthened but never
    /// shortened.
    /// </summary>
    public TimeSpan TargetHoldInterval => TimeSpan.FromMinutes(Math.Max(5, TargetHoldMinutes));

    /// <summary>입찰 처리 순서. 좌측에서 체크된 상품만 포함됩니다.</summary>
    public IReadOnlyList<AdProductType> BidOrder { get; set; } = new[]
    {
        AdProductType.PowerLink, AdProductType.Shopping, AdProductType.Place
    };

    /// <summary>
    /// An empty list imposes no account ordering.
    /// </summary>
    public IReadOnlyList<string> AccountOrder { get; set; } = Array.Empty<string>();

    // 입찰 비즈머니 학습으로 얻은 최소 비즈머니(Bid_Amt*Bid_Cnt 합계의 최댓값).
    // 0이면 미학습 상태.
    public long MinBizmoney { get; set; }

    /// <summary>잔액이 이 값 이하면 알림 후 대기 상태로 들어갑니다. 기준은 항상 1,000원 이상입니다.</summary>
    public long BizmoneySafetyThreshold(long maxCurrentBid)
    {
        // A negative bid is clamped to 0 so the product below never drops under the floor.
        var maxBid = Math.Max(0, maxCurrentBid);
        // Example: MinBizmoney 0, maxCurrentBid 700 gives max(0, max(1000, 700)) = 1000;
        // MinBizmoney 5000 gives 5000.
        return Math.Max(MinBizmoney, Math.Max(BizmoneyMinFloor, maxBid * BizmoneySafetyMultiplier));
    }

    // 입찰 가능한 잔액 임계(1,000원 미만 금지). 과거 학습값은 이 하한을 하향시키지 않는다.
    public const long BizmoneyMinFloor = 1000;
    // 다음 입찰에 필요한 금액의 N배.
    public const int BizmoneySafetyMultiplier = 1;
}
