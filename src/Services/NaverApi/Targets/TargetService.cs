/*
 * Reads and replaces an ad group's weekly time schedule through the API client. Every call first
 * looks up the group's TIME_WEEKLY_TARGET entry by querying the targets path with ownerId and
 * types, then either returns that entry's Target map or overwrites the map and PUTs the whole
 * entry back under its own id. Setting a schedule sends a copy of the caller's map, and clearing
 * sends null, which the serializer is told to write out. A group with no such entry makes every
 * call throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaVex.Services.NaverApi.Targets;

/// <summary>
/// 광고그룹 요일·시간 노출 설정(TIME_WEEKLY_TARGET) 조회·변경.
/// 설정값은 요일 키(MON…SUN)별 시간 마스크이며, target 이 null 이면 노출 제한이 없다.
/// </summary>
public sealed class TargetService : ITargetService
{
    private const string BasePath = "/ncc/targets";
    private const string WeeklyType = "TIME_WEEKLY_TARGET";
    private readonly INaverApiClient _client;

    public TargetService(INaverApiClient client) => _client = client;

    public async Task<IReadOnlyDictionary<string, int>?> GetWeeklyScheduleAsync(string adgroupId, CancellationToken ct = default)
        => (await FindAsync(adgroupId, ct).ConfigureAwait(false)).Target;

    public Task SetWeeklyScheduleAsync(string adgroupId, IReadOnlyDictionary<string, int> schedule, CancellationToken ct = default)
        => PutAsync(adgroupId, schedule.ToDictionary(kv => kv.Key, kv => kv.Value), ct);

    public Task ClearWeeklyScheduleAsync(string adgroupId, CancellationToken ct = default)
        => PutAsync(adgroupId, null, ct);

    private async Task PutAsync(string adgroupId, Dictionary<string, int>? schedule, CancellationToken ct)
    {
        // The current entry is fetched first because it supplies NccTargetId for the URL and keeps
        // OwnerId and TargetTp, so the PUT body is the full entry with only Target replaced.
        var target = await FindAsync(adgroupId, ct).ConfigureAwait(false);
        target.Target = schedule;
        await _client.PutAsync<WeeklyTarget>($"{BasePath}/{target.NccTargetId}", target, ct: ct).ConfigureAwait(false);
    }

    /// <summary>그룹의 요일·시간 타게팅 항목(그룹마다 하나 있음).</summary>
    private async Task<WeeklyTarget> FindAsync(string adgroupId, CancellationToken ct)
    {
        var query = new Dictionary<string, string> { ["ownerId"] = adgroupId, ["types"] = WeeklyType };
        var list = await _client.GetAsync<List<WeeklyTarget>>(BasePath, query, ct).ConfigureAwait(false);
        // The filter repeats the query's type on purpose. A null list, an empty list, or a list
        // with no matching entry all end in the exception.
        return list?.FirstOrDefault(t => t.TargetTp == WeeklyType)
            ?? throw new InvalidOperationException($"광고그룹 {adgroupId} 의 요일·시간 타게팅이 없습니다.");
    }

    private sealed class WeeklyTarget
    {
        [JsonPropertyName("nccTargetId")]
        public string? NccTargetId { get; set; }

        [JsonPropertyName("ownerId")]
        public string? OwnerId { get; set; }

        [JsonPropertyName("targetTp")]
        public string? TargetTp { get; set; }

        // null 을 그대로 보내야 설정 해제가 됩니다.
        [JsonPropertyName("target")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public Dictionary<string, int>? Target { get; set; }
    }
}
