/*
 * Holds the web site and API base addresses as process-wide static state that starts at built-in
 * defaults. Configure replaces both from configuration, and the page properties build on whichever
 * home address is current, so they should be read after Configure runs.
 */
using Microsoft.Extensions.Configuration;

namespace BeltaVex.Infrastructure;

public static class AppUrls
{
    public const string DefaultHomeBaseUrl = "https://www.keywordservice.example/";
    public const string DefaultApiBaseUrl  = "https://api.keywordservice.example/";

    public static string HomeBaseUrl { get; private set; } = DefaultHomeBaseUrl;
    public static string ApiBaseUrl  { get; private set; } = DefaultApiBaseUrl;

    public static string Signup      => HomeBaseUrl + "member/join";
    public static string FindIdPw    => HomeBaseUrl + "member/findIdpw";
    public static string ServiceSite => HomeBaseUrl;

    /// <summary>API 호스트(화면 표기용).</summary>
    public static string ApiHostText =>
        Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var u) ? u.Host : ApiBaseUrl;

    /// <summary>설정의 URL 을 채택(없으면 기본값).</summary>
    public static void Configure(IConfiguration configuration)
    {
        // Missing or blank settings fall back to the defaults, so each call resets both values
        // rather than keeping earlier ones.
        ApiBaseUrl  = Normalize(configuration["Api:BaseUrl"])      ?? DefaultApiBaseUrl;
        HomeBaseUrl = Normalize(configuration["Web:HomeBaseUrl"])  ?? DefaultHomeBaseUrl;
    }

    public static string? Normalize(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        url = url.Trim();
        // Trims, then appends one slash only when absent, so "  x/y " yields "x/y/" and appending
        // "member/join" keeps a single separator.
        return url.EndsWith('/') ? url : url + "/";
    }
}
