namespace BeltaVex.Services.NaverApi.Auth;

/// <summary>
/// Naver API 자격증명 조회 계약.
/// </summary>
public interface INaverApiCredentialProvider
{
    /// <summary>
    /// Synchronous, so callers get credentials without awaiting.
    /// </summary>
    NaverApiCredentials Get();
}
