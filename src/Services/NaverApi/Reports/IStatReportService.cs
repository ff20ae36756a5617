/*
 * Contract for the asynchronous stat report flow. Create a job for a report type and a day, then
 * poll it until it is ready or the timeout passes. Download its TSV body from the download URL,
 * and delete the job when it is no longer needed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Reports;

/// <summary>
/// 통계보고서 생성·조회.
/// </summary>
public interface IStatReportService
{
    /// <summary>보고서 생성.</summary>
    Task<StatReportJob> CreateAsync(string reportTp, DateOnly statDt, CancellationToken ct = default);

    /// <summary>
    /// Looks up one job by its numeric ID; the result is nullable.
    /// </summary>
    Task<StatReportJob?> GetAsync(long reportJobId, CancellationToken ct = default);

    /// <summary>목록.</summary>
    Task<IReadOnlyList<StatReportJob>> GetListAsync(CancellationToken ct = default);

    /// <summary>보고서 삭제.</summary>
    Task DeleteAsync(long reportJobId, CancellationToken ct = default);

    /// <summary>
    /// 보고서가 준비될 때까지 대기.
    /// </summary>
    Task<StatReportJob?> WaitUntilReadyAsync(long reportJobId, TimeSpan timeout, CancellationToken ct = default);

    /// <summary>다운로드 URL TSV 본문.</summary>
    Task<string?> DownloadAsync(string downloadUrl, CancellationToken ct = default);
}
