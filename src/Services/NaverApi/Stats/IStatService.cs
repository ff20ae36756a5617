/*
 * Contract for performance stats: a StatQuery goes in and a list of StatRecord rows comes out.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Stats;

/// <summary>
/// 광고별 성과 데이터(stats).
/// </summary>
public interface IStatService
{
    Task<IReadOnlyList<StatRecord>> GetStatsAsync(StatQuery query, CancellationToken ct = default);
}
