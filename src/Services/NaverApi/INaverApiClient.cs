using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaVex.Services.NaverApi;

/// <summary>
/// Naver 검색광고 API 저수준 클라이언트 계약.
/// </summary>
public interface INaverApiClient
{
    /// <summary>GET(JSON) → T.</summary>
    Task<T?> GetAsync<T>(string path, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default);

    /// <summary>POST(JSON) → TResponse.</summary>
    Task<TResp?> PostAsync<TResp>(string path, object body, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default);

    /// <summary>PUT(JSON) → TResponse.</summary>
    Task<TResp?> PutAsync<TResp>(string path, object body, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default);

    /// <summary>DELETE — 본문 없는 요청.</summary>
    Task DeleteAsync(string path, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default);

    /// <summary>GET 원문 문자열(TSV 등 비-JSON 응답).</summary>
    Task<string?> GetRawAsync(string path, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default);

    /// <summary>전체 URL 다운로드(보고서 다운로드 URL 등).</summary>
    Task<string?> DownloadAsync(string absoluteUrl, CancellationToken ct = default);
}
