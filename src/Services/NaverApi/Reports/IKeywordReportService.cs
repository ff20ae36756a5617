using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Models;
using BeltaVex.Services.NaverApi.Models;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services.NaverApi.Reports;

/// <summary>
/// 노출 키워드 분석.
/// </summary>
public interface IKeywordReportService
{
    /// <summary>
    /// 소재(adId)별 노출 상위 키워드.
    /// </summary>
    Task<IReadOnlyList<KeywordReportRow>> GetTopExposedKeywordsAsync(
        string adGroupId, string adId, int maxCount = 10, CancellationToken ct = default);

    /// <summary>
    /// 노출 키워드 데이터를 미리 준비한다.
    /// </summary>
    Task PrewarmAsync(CancellationToken ct = default);
}
