namespace BeltaVex.Services.Tracking;

/// <summary>광고 타입.</summary>
public enum AdRankType
{
    PowerLink,
    Shopping,
    Place,
}

/// <summary>순위 체크 결과 코드(0 성공, 음수 실패).</summary>
public static class RankCode
{
    /// <summary>
    /// Only zero means success; any negative value is a failure.
    /// </summary>
    public const int Success = 0;
    public const int ErrHttp = -1;      // HTTP 오류
    public const int ErrParse = -2;     // 파싱 오류
    public const int ErrMaxRetry = -3;  // 최대 재시도 초과
    public const int ErrCanceled = -4;  // 사용자 취소
    public const int ErrRateLimit = -5; // 429
    /// <summary>
    /// Returned for ad types that are not handled yet.
    /// </summary>
    public const int NotImplemented = -6; // 광고타입 미구현
}
