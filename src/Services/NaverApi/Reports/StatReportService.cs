/*
 * Wraps the stat-report endpoint: it creates a report job for a report type and day, reads one job
 * or the job list, deletes a job, and downloads a finished report body, all through the shared API
 * client under one base path. WaitUntilReadyAsync chains repeated GetAsync calls until the job
 * reaches a final state or the timeout passes. Deletion swallows every failure except
 * cancellation, so job cleanup does not break the caller.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Reports;

/// <summary>
/// <see cref="IStatReportService"/> 구현 — 통계 리포트 생성·조회·삭제·다운로드 래퍼.
/// </summary>
/// <remarks>
/// CreateAsync 는 생성 응답(StatReportJob)을 받고, GetListAsync 는 목록, GetAsync 는 단건 조회입니다.
/// DownloadAsync 는 다운로드 URL 에서 TSV 본문을 읽습니다.
/// </remarks>
public sealed class StatReportService : IStatReportService
{
    private const string BasePath = "/stat-reports";

    // 폴링 간격(보고서 생성 대기).
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly INaverApiClient _client;
    private readonly ILogger<StatReportService> _logger;

    public StatReportService(INaverApiClient client, ILogger<StatReportService> logger)
    {
        _client = client;
        _logger = logger;
    }

    public Task<StatReportJob?> CreateAsync(string reportTp, DateOnly statDt, CancellationToken ct = default)
    {
        // The day is sent as its yyyy-MM-dd form plus a fixed midnight-UTC time suffix.
        var req = new StatReportRequest
        {
            ReportTp = reportTp,
            // statDt = ISO 문자열 "yyyy-MM-ddT00:00:00Z"
            StatDt = statDt.ToString("yyyy-MM-dd") + "T00:00:00Z",
        };
        return _client.PostAsync<StatReportJob>(BasePath, req, ct: ct);
    }

    public Task<StatReportJob?> GetAsync(long reportJobId, CancellationToken ct = default)
    {
        return _client.GetAsync<StatReportJob>($"{BasePath}/{reportJobId}", ct: ct);
    }

    public async Task<IReadOnlyList<StatReportJob>> GetListAsync(CancellationToken ct = default)
    {
        var list = await _client.GetAsync<List<StatReportJob>>(BasePath, ct: ct).ConfigureAwait(false);
        // A null response becomes an empty list, so callers can enumerate the result without a
        // null check.
        return list ?? new List<StatReportJob>();
    }

    // 잡을 서버에서 회수합니다(DELETE /stat-reports/{jobId}).
    public async Task DeleteAsync(long reportJobId, CancellationToken ct = default)
    {
        try
        {
            await _client.DeleteAsync($"{BasePath}/{reportJobId}", ct: ct).ConfigureAwait(false);
            _logger.LogInformation("[StatReport] 잡 삭제: {JobId}", reportJobId);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a caller's cancel still stops its cleanup loop.
            // Only other failures are logged and ignored.
            throw;
        }
        catch (Exception ex)
        {
            // 회수에 실패해도 조회는 계속합니다.
            _logger.LogWarning(ex, "[StatReport] 잡 삭제 실패(무시): {JobId}", reportJobId);
        }
    }

    public async Task<StatReportJob?> WaitUntilReadyAsync(long reportJobId, TimeSpan timeout, CancellationToken ct = default)
    {
        // The deadline is fixed once, before the first poll. With a 120-second timeout and the
        // 2-second interval, that allows about 60 polls at most, fewer when requests are slow.
        var deadline = DateTime.UtcNow + timeout;
        StatReportJob? job = null;
        string? lastStatus = null;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            job = await GetAsync(reportJobId, ct).ConfigureAwait(false);
            // A null job ends polling at once and returns null.
            if (job is null)
            {
                return null;
            }
            // The status is logged only when it changes, not on every poll.
            if (!string.Equals(job.Status, lastStatus, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("[StatReport] job={JobId} status={Status} downloadUrl={HasUrl}",
                    reportJobId, job.Status ?? "(null)",
                    string.IsNullOrEmpty(job.DownloadUrl) ? "none" : "yes");
                lastStatus = job.Status;
            }
            // Failed and empty are final states too. The job is returned so the caller can tell
            // them apart through the same flags.
            if (job.IsReady || job.IsFailed || job.IsEmpty)
            {
                return job;
            }
            // The delay observes ct, so a cancel during the wait throws instead of returning.
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
        _logger.LogWarning("[StatReport] 보고서 생성 대기 시간 초과: {JobId} (마지막 상태 {Status})",
            reportJobId, job?.Status);
        // On timeout this returns the last polled job, which is still not ready, so callers must
        // check its flags. It is null only if no poll ran because the timeout was zero or
        // negative.
        return job;
    }

    public Task<string?> DownloadAsync(string downloadUrl, CancellationToken ct = default)
    {
        return _client.DownloadAsync(downloadUrl, ct);
    }
}
