/*
 * Fetches performance rows from GET /stats. It turns a StatQuery into the query parameters the API
 * expects, with `fields` and `timeRange` as JSON text, and returns the response's `data` rows.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Stats;

/// <summary>성과 조회(GET /stats) — ids·fields·timeRange 를 API 형식으로 보내고 data 행을 돌려준다.</summary>
public sealed class StatService : IStatService
{
    private readonly INaverApiClient _client;

    public StatService(INaverApiClient client) => _client = client;

    public async Task<IReadOnlyList<StatRecord>> GetStatsAsync(StatQuery query, CancellationToken ct = default)
    {
        // The client escapes these values, so the JSON text arrives URL-encoded.
        var q = new Dictionary<string, string>
        {
            ["ids"] = string.Join(",", query.Ids),
            // fields 와 timeRange 는 JSON 문자열로 보냅니다.
            ["fields"] = JsonSerializer.Serialize(query.Fields),
            ["timeRange"] = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["since"] = query.Since.ToString("yyyy-MM-dd"),
                ["until"] = query.Until.ToString("yyyy-MM-dd"),
            }),
            ["timeIncrement"] = query.TimeIncrement,
        };
        // A 404 or an empty body gives null, which becomes an empty list below.
        var res = await _client.GetAsync<StatResponse>("/stats", q, ct).ConfigureAwait(false);
        return res?.Data ?? new List<StatRecord>();
    }

    /// <summary>
    /// Only `data` is read; any other properties in the response are ignored.
    /// </summary>
    private sealed class StatResponse
    {
        [JsonPropertyName("data")]
        public List<StatRecord>? Data { get; set; }
    }
}
