using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi;

namespace BeltaVex.Services.NaverApi.Auth;

/// <summary>
/// 검색광고 API 자격증명 검증기 계약.
/// </summary>
public interface INaverApiAuthValidator
{
    /// <summary>
    /// Validation needs no stored state; the credentials are passed in explicitly.
    /// </summary>
    Task<AuthValidationResult> ValidateAsync(NaverApiCredentials credentials, CancellationToken ct = default);
}
