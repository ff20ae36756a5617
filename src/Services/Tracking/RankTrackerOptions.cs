namespace BeltaVex.Services.Tracking;

/// <summary>
/// 순위 조회 설정(appsettings.json "RankTracker" 섹션). 검색 결과 주소와, 검색 사이트에 부담을 주지 않기 위한
/// 요청 제한(타임아웃·재시도 횟수·재시도 간격).
/// </summary>
public sealed class RankTrackerOptions
{
    /// <summary>검색 결과 페이지 주소(끝 '/'). 요청은 <c>{BaseUrl}search.naver?where=..&amp;query=..</c>.</summary>
    public string BaseUrl { get; set; } = "https://search.naver.com/";

    /// <summary>요청 1회 타임아웃(초).</summary>
    public int TimeoutSec { get; set; } = 10;

    /// <summary>일시 오류(429·5xx·타임아웃·연결 오류) 시 추가로 시도하는 횟수.</summary>
    public int MaxRetries { get; set; } = 2;

    /// <summary>재시도 전 대기(밀리초). 시도마다 배로 늘린다.</summary>
    public int RetryDelayMs { get; set; } = 1500;
}
