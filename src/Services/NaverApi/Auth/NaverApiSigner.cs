using System;
using System.Security.Cryptography;
using System.Text;

namespace BeltaVex.Services.NaverApi.Auth;

/// <summary>
/// 광고API(갱신형) HMAC-SHA256 요청 서명기.
/// <para>
/// <c>서명 = Base64(HmacSHA256(비밀키, "{timestamp}.{METHOD}.{uri}"))</c>.
/// 서명 대상 문자열은 timestamp와 HTTP METHOD 사이, METHOD와 URI 사이에
/// 마침표(dot, 0x2E)를 구분자로 넣는다. timestamp는 13자리 Unix epoch(밀리초).
/// </para>
/// </summary>
public static class NaverApiSigner
{
    /// <summary>13자리 Unix epoch(밀리초) 타임스탬프 (현재 시각)</summary>
    public static string Timestamp() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();

    /// <summary>
    /// 서명 생성 — <c>Base64(HmacSHA256("{timestamp}.{method}.{path}", secret))</c>.
    /// 시그니처는 <paramref name="timestamp"/>/<paramref name="method"/>/
    /// <paramref name="path"/>로부터 순수 계산에 의존(UTC 현재시각 등에 의존하지 않음).
    /// </summary>
    public static string Sign(string timestamp, string method, string path, string secretKey)
    {
        // For example, "1700000000000.GET./billing/bizmoney". The path must contain no query
        // string, because callers sign only the path.
        var data = $"{timestamp}.{method}.{path}";
        // The secret is used as its UTF-8 bytes, not Base64-decoded.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
    }
}
