using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Auth;

namespace BeltaVex.Services.NaverApi;

/// <summary>
/// 검색광고 API 요청 서명 핸들러. 보낼 때마다 <see cref="INaverApiCredentialProvider.Get"/> 의
/// 현재 자격(범위 지정 자격 우선)으로 X-Timestamp / X-API-KEY / X-Customer / X-Signature 를 붙인다.
/// 서명 대상 경로는 쿼리를 뺀 경로다.
/// </summary>
public sealed class NaverApiSigningHandler : DelegatingHandler
{
    private readonly INaverApiCredentialProvider _credentials;

    public NaverApiSigningHandler(INaverApiCredentialProvider credentials) => _credentials = credentials;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // 자격은 전송 시점에 읽어야 UseCredential/UseProduct 범위가 적용됩니다.
        var cred = _credentials.Get();
        var ts = NaverApiSigner.Timestamp();
        var path = request.RequestUri!.AbsolutePath;
        var sig = NaverApiSigner.Sign(ts, request.Method.Method, path, cred.SecretKey);

        request.Headers.TryAddWithoutValidation("X-Timestamp", ts);
        request.Headers.TryAddWithoutValidation("X-API-KEY", cred.ApiKey);
        request.Headers.TryAddWithoutValidation("X-Customer", cred.CustomerId);
        request.Headers.TryAddWithoutValidation("X-Signature", sig);
        return base.SendAsync(request, cancellationToken);
    }
}
