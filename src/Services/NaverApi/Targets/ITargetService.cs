using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaVex.Services.NaverApi.Targets;

/// <summary>
/// 광고그룹별 요일·시간 노출 설정 조회/변경.
/// </summary>
public interface ITargetService
{
    /// <summary>
    /// 광고그룹의 요일·시간 설정 조회. 노출 제한이 없으면 null.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>?> GetWeeklyScheduleAsync(string adgroupId, CancellationToken ct = default);

    /// <summary>
    /// 광고그룹의 요일·시간 설정 덮어쓰기.
    /// </summary>
    Task SetWeeklyScheduleAsync(string adgroupId, IReadOnlyDictionary<string, int> schedule, CancellationToken ct = default);

    /// <summary>요일·시간 설정 해제.</summary>
    Task ClearWeeklyScheduleAsync(string adgroupId, CancellationToken ct = default);
}
