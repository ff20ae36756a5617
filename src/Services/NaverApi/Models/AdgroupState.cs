namespace BeltaVex.Services.NaverApi.Models;

/// <summary>광고그룹의 입찰 가능 여부와 표시 상태.</summary>
public sealed record AdgroupState(bool Biddable, string StatusText);

/// <summary>광고그룹 응답 → <see cref="AdgroupState"/>. OFF·중지·삭제 그룹은 입찰하지 않는다.</summary>
public static class AdgroupStatusEvaluator
{
    public static AdgroupState Evaluate(Adgroup group)
    {
        // 사용자 OFF 가 API 상태보다 우선합니다.
        if (group.UserLock == true) return new AdgroupState(false, "중지");
        return (group.Status ?? string.Empty).ToUpperInvariant() switch
        {
            "ELIGIBLE" or "" => new AdgroupState(true, "운영중"),
            "PAUSED" => new AdgroupState(false, "중지"),
            "DELETED" => new AdgroupState(false, "삭제"),
            _ => new AdgroupState(false, "노출제한"),
        };
    }
}
