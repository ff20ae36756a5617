namespace BeltaVex.Services.NaverApi;

/// <summary>검색광고 API 설정(appsettings "NaverApi" 섹션).</summary>
public sealed class NaverApiOptions
{
    /// <summary>API 기본 주소(절대 URI).</summary>
    public string BaseUrl { get; set; } = "https://api.searchad.naver.com";

    /// <summary>요청 제한 시간(초).</summary>
    public int RequestTimeoutSec { get; set; } = 30;
}
