/*
 * Sends JSON requests to the search ad API through an HttpClient whose handler adds the signature.
 * Each call builds a relative URI with an escaped query string and checks the response in
 * ReadCheckedAsync, which returns the body on success and otherwise logs the status and throws
 * HttpRequestException. Typed results are deserialized with shared options, and an empty or
 * whitespace body gives default. Only GetAsync treats 404 as "not found" and returns default;
 * every other method passes 404 to the failure path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BeltaVex.Services.NaverApi;

/// <summary>
/// <see cref="INaverApiClient"/> 구현 — 서명 핸들러가 붙은 HttpClient 로 JSON 요청을 보낸다.
/// 실패 상태 코드는 상태와 본문 앞부분을 담은 <see cref="HttpRequestException"/> 으로 던진다.
/// 단, JSON GET 의 404 는 "없음"(null)으로 돌려준다.
/// </summary>
public sealed class NaverApiClient : INaverApiClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching when reading.
    /// WhenWritingNull leaves out null properties, which is what lets partial PUT bodies send only
    /// the fields that are set.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private readonly ILogger<NaverApiClient> _logger;

    public NaverApiClient(HttpClient http, IOptions<NaverApiOptions> options, ILogger<NaverApiClient> logger)
    {
        _http = http;
        _logger = logger;
        // 이름 있는 클라이언트는 등록 시 기본 주소가 잡혀 있고, 그 밖의 HttpClient 는 설정값을 씁니다.
        _http.BaseAddress ??= new Uri(options.Value.BaseUrl);
    }

    public async Task<T?> GetAsync<T>(string path, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, BuildUri(path, query));
        // The response is disposed at the end of the method, after its body has been read.
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // 단건 조회의 404 는 대상 없음 — 호출자는 null 로 받습니다.
        if (resp.StatusCode == HttpStatusCode.NotFound) return default;
        // Throws for any other failing status, so Deserialize sees only success bodies.
        var body = await ReadCheckedAsync(req, resp, ct).ConfigureAwait(false);
        return Deserialize<T>(body);
    }

    public Task<TResp?> PostAsync<TResp>(string path, object body, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default)
        => SendJsonAsync<TResp>(HttpMethod.Post, path, body, query, ct);

    public Task<TResp?> PutAsync<TResp>(string path, object body, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default)
        => SendJsonAsync<TResp>(HttpMethod.Put, path, body, query, ct);

    public async Task DeleteAsync(string path, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, BuildUri(path, query));
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Called only for its status check; the body is discarded.
        await ReadCheckedAsync(req, resp, ct).ConfigureAwait(false);
    }

    public async Task<string?> GetRawAsync(string path, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, BuildUri(path, query));
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Returns the success body as text without deserializing it.
        return await ReadCheckedAsync(req, resp, ct).ConfigureAwait(false);
    }

    public async Task<string?> DownloadAsync(string absoluteUrl, CancellationToken ct = default)
    {
        // 절대 URL 그대로 요청 — 서명은 핸들러가 그 URL 의 경로로 만듭니다.
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(absoluteUrl, UriKind.Absolute));
        // An absolute URI is not combined with BaseAddress, so the request goes to the given host.
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return await ReadCheckedAsync(req, resp, ct).ConfigureAwait(false);
    }

    private async Task<TResp?> SendJsonAsync<TResp>(HttpMethod method, string path, object body,
        IReadOnlyDictionary<string, string>? query, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, BuildUri(path, query))
        {
            Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json"),
        };
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var text = await ReadCheckedAsync(req, resp, ct).ConfigureAwait(false);
        return Deserialize<TResp>(text);
    }

    /// <summary>본문을 읽고, 실패 상태면 상태·본문 앞부분으로 예외를 던진다.</summary>
    private async Task<string> ReadCheckedAsync(HttpRequestMessage req, HttpResponseMessage resp, CancellationToken ct)
    {
        // The body is read before the status check so a failure can include it in the log and the
        // exception.
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode) return body;

        // Keeps at most 300 characters; a 1,200-character error body is cut to its first 300.
        var head = body.Length <= 300 ? body : body[..300];
        _logger.LogWarning("[NaverApi] {Method} {Path} 실패 {Status}: {Body}",
            req.Method.Method, req.RequestUri?.AbsolutePath, (int)resp.StatusCode, head);
        // The status code is attached to the exception, so callers can branch on StatusCode.
        throw new HttpRequestException(
            $"검색광고 API 오류 {(int)resp.StatusCode} ({req.Method.Method} {req.RequestUri?.AbsolutePath}): {head}",
            null, resp.StatusCode);
    }

    /// <summary>
    /// An empty or whitespace body gives default instead of a JsonException.
    /// </summary>
    private static T? Deserialize<T>(string body)
        => string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, Json);

    private static Uri BuildUri(string path, IReadOnlyDictionary<string, string>? query)
    {
        // Path segments are not escaped here; only query keys and values are.
        if (query is null || query.Count == 0) return new Uri(path, UriKind.Relative);
        // For example, ids "a,b" becomes `ids=a%2Cb`.
        var qs = string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        return new Uri(path + "?" + qs, UriKind.Relative);
    }
}
