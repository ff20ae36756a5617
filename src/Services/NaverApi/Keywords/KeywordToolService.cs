/*
 * Fetches related keywords for one hint keyword and turns the keywordList array into RelKeywordRow
 * entries. Counts and rates may arrive as JSON numbers or as strings, and both are handled. A
 * blank hint returns empty without a request. Parse errors never escape; the rows added before the
 * error are still returned.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Models;

namespace BeltaVex.Services.NaverApi.Keywords;

/// <summary>
/// 키워드 도구(연관 키워드) API → <see cref="RelKeywordRow"/> 목록.
/// 응답의 <c>keywordList</c>를 직접 파싱한다(숫자/문자열 혼재 값을 안전 처리).
/// </summary>
public sealed class KeywordToolService : IKeywordToolService
{
    private const string BasePath = "/keywordstool";
    private readonly INaverApiClient _client;

    public KeywordToolService(INaverApiClient client) => _client = client;

    public async Task<IReadOnlyList<RelKeywordRow>> GetRelatedAsync(
        string hintKeyword, CancellationToken ct = default)
    {
        // A null hint is treated as empty, and surrounding spaces are trimmed before the emptiness
        // check.
        var hint = (hintKeyword ?? string.Empty).Trim();
        if (hint.Length == 0)
            return Array.Empty<RelKeywordRow>();

        var query = new Dictionary<string, string>
        {
            ["hintKeywords"] = hint,
            ["showDetail"] = "1"
        };

        // The raw text is fetched and parsed here rather than deserialized by the client, because
        // the value types are mixed.
        var json = await _client.GetRawAsync(BasePath, query, ct).ConfigureAwait(false);
        return Parse(json);
    }

    /// <summary>응답 JSON → keywordList 행 목록.</summary>
    private static IReadOnlyList<RelKeywordRow> Parse(string? json)
    {
        var list = new List<RelKeywordRow>();
        if (string.IsNullOrWhiteSpace(json)) return list;

        try
        {
            using var doc = JsonDocument.Parse(json);
            // If the root is not an object, TryGetProperty throws, and the catch below returns the
            // empty list.
            if (!doc.RootElement.TryGetProperty("keywordList", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return list;

            // A non-object array element makes TryGetProperty throw, so the loop stops there and
            // keeps the rows already added.
            foreach (var el in arr.EnumerateArray())
            {
                var kw = GetString(el, "relKeyword");
                // Entries without a non-empty relKeyword string are skipped.
                if (string.IsNullOrEmpty(kw)) continue;

                var (pcQc, pcQcText) = ReadCount(el, "monthlyPcQcCnt");
                var (mobileQc, mobileQcText) = ReadCount(el, "monthlyMobileQcCnt");

                list.Add(new RelKeywordRow
                {
                    Keyword = kw,
                    PcQc = pcQc,
                    PcQcText = pcQcText,
                    MobileQc = mobileQc,
                    MobileQcText = mobileQcText,
                    PcCtr = ReadDouble(el, "monthlyAvePcCtr"),
                    MobileCtr = ReadDouble(el, "monthlyAveMobileCtr"),
                });
            }
        }
        catch
        {
            // 파싱 실패 시 빈 결과 반환(예외 전파 방지).
        }
        return list;
    }

    /// <summary>
    /// 월간 검색조회수 필드는 숫자 또는 문자열("10" / "<10")로 올 수 있다.
    /// 숫자형 값은 그대로, 문자열 숫자는 정수 파싱,
    /// 비숫자 문자열("<10" 등)은 0으로 폴백하고 원본 문자열을 보존한다.
    /// </summary>
    private static (long Number, string Text) ReadCount(JsonElement el, string name)
    {
        // A missing field reads as (0, "0").
        if (!el.TryGetProperty(name, out var p)) return (0, "0");

        switch (p.ValueKind)
        {
            case JsonValueKind.String:
            {
                var text = p.GetString() ?? "0";
                // NumberStyles.Any with the invariant culture accepts "1,200" as 1200 and keeps
                // the text "1,200". "<10" fails to parse and gives (0, "<10").
                return (long.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)
                    ? n : 0, text);
            }
            case JsonValueKind.Number:
                // Integer numbers are shown with group separators, e.g. 12345 gives (12345,
                // "12,345"); non-integer numbers and other value kinds fall through to (0, "0").
                if (p.TryGetInt64(out var i))
                    return (i, i.ToString("N0", CultureInfo.InvariantCulture));
                break;
        }
        return (0, "0");
    }

    private static double ReadDouble(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p)) return 0;
        // Numbers are taken directly and numeric strings are parsed with the invariant culture,
        // e.g. "0.35" gives 0.35; anything else gives 0.
        if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d)) return d;
        if (p.ValueKind == JsonValueKind.String
            && double.TryParse(p.GetString(), NumberStyles.Any,
                CultureInfo.InvariantCulture, out var ds)) return ds;
        return 0;
    }

    /// <summary>
    /// Missing or non-string values give an empty string, which the caller treats as "skip this
    /// entry".
    /// </summary>
    private static string GetString(JsonElement el, string name)
        => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? (p.GetString() ?? string.Empty)
            : string.Empty;
}
