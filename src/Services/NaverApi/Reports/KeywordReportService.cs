using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using BeltaVex.Infrastructure.Storage;
using BeltaVex.Models;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Reports;

/// <summary>
/// <see cref="IKeywordReportService"/>(검색어 리포트) 구현 — 네이버 <c>SHOPPINGKEYWORD_DETAIL</c>
/// 통계 리포트(전일자)를 생성/폴링/다운로드해 소재 또는 광고그룹 ID로 필터한 뒤 노출수 상위 N개를 집계합니다.
/// </summary>
/// <remarks>
/// 파이프라인: 보고서 생성(statDt = 어제·KST) → READY 폴링 → TSV 다운로드 → 줄 단위 파싱.
///
/// <para>
/// <b>로컬 캐시(일자별)</b>: TSV 는 <see cref="AppDataPaths.ReportDir"/> 아래에
/// <c>{계정ID}_SHOPPINGKEYWORD_DETAIL_{yyyyMMdd}.tsv</c> 로 저장합니다. 파일이 쌓이지 않도록
/// <b>스냅샷 일자당 파일 1개만</b> 유지합니다 — 새 일자 저장 시 해당 계정의 다른 일자 TSV 는 정리합니다.
/// 동일 전일자를 여러 번 조회해도 생성/다운로드는 1회 또는 0회로 줄어듭니다.
/// </para>
///
/// <para>
/// <b>앱 기동 프리페치</b>: <see cref="PrewarmAsync"/> 가 전일자 TSV 를 미리 확보합니다. 캐시 적중이면 네트워크 없이 끝나고,
/// 캐시가 없으면 <see cref="GetTopExposedKeywordsAsync"/> 와 <see cref="ReportGate"/> 를 공유해 중복 생성 없이 직렬화됩니다.
/// </para>
///
/// <para>
/// <b>생성 잡 회수</b>: 본 서비스가 만든 잡 ID 는 로컬에 따로 기록해 두고, 조회 후 백그라운드로
/// 로컬 기록에 있는 잡 중 보존 일자에 생성된 것이 아닌 잡을 삭제합니다. 서버 목록에서 사라진 기록도 정리합니다.
/// </para>
///
/// <para>
/// TSV 컬럼(0-기반 인덱스): 3=광고그룹 ID, 4=키워드(검색어), 5=소재 ID, 11=노출수, 12=클릭수.
/// 분할·대조는 char <c>Span</c> + stackalloc 으로 할당을 최소화하고, 필터가 일치한 행에서만 검색어 문자열을 만듭니다.
/// 집계: 필터 일치 행의 검색어별 노출/클릭 합산 후 노출수(동률이면 클릭수) 내림차순 상위 N개.
/// </para>
/// </remarks>
public sealed class KeywordReportService : IKeywordReportService
{
    /// <summary>
    /// Column indexes are 0-based positions after splitting on tabs; changing one also requires
    /// MinCols to stay above the largest index used, or rows are skipped entirely.
    /// </summary>
    private const int ColAdgroupId = 3;
    private const int ColQuery = 4;
    private const int ColAdId = 5;
    private const int ColImp = 11;   // #12 노출수
    private const int ColClick = 12; // #13 클릭수

    // TSV 인덱스가 접근하는 최대 컬럼(클릭수 #13 → 0-기반 12) + 1 개 이상이어야 행을 파싱합니다.
    private const int MinCols = 13;

    /// <summary>
    /// This string is both the report type sent to the API and part of every cache and job-record
    /// file name, so renaming it orphans existing local files.
    /// </summary>
    private const string ReportTp = "SHOPPINGKEYWORD_DETAIL";

    // 보고서 생성 대기에 상한(120초)을 둡니다(초과 시 빈 결과).
    private static readonly TimeSpan BuildTimeout = TimeSpan.FromSeconds(120);

    // 여러 곳이 쿼리·기동예열을 동시에 호출해도 동일 전일자 보고서는 1회만 생성되도록 캐시 확인·생성·다운로드 구간을 직렬화합니다.
    private static readonly SemaphoreSlim ReportGate = new(1, 1);

    private readonly IStatReportService _statReport;
    private readonly INaverApiCredentialProvider _credentials;
    private readonly AppDataPaths _paths;
    private readonly ILogger<KeywordReportService> _logger;
    public KeywordReportService(IStatReportService statReport, INaverApiCredentialProvider credentials,
        AppDataPaths paths, ILogger<KeywordReportService> logger)
    {
        _statReport = statReport;
        _credentials = credentials;
        _paths = paths;
        _logger = logger;
    }

    public async Task<IReadOnlyList<KeywordReportRow>> GetTopExposedKeywordsAsync(
        string adGroupId, string adId, int maxCount = 10, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(adGroupId) && string.IsNullOrEmpty(adId))
        {
            throw new ArgumentException("소재/광고그룹 ID 가 모두 비어 있습니다.", nameof(adId));
        }

        // 항상 전일자(어제·KST) 보고서를 조회합니다.
        var kstToday = DateTime.UtcNow.AddHours(9);
        // KST is UTC+9 with no daylight saving, so the fixed offset is exact; e.g. 2025-03-02
        // 16:00 UTC is 2025-03-03 01:00 KST, giving statDt 2025-03-02.
        var statDt = DateOnly.FromDateTime(kstToday.AddDays(-1));
        // 캐시는 스냅샷 일자당 1파일만 두므로(EnsureTsvAsync → 새 일자 저장 시 다른 일자 파일 정리) 별도 정리는 불필요합니다.

        var tsv = await EnsureTsvAsync(statDt, ct).ConfigureAwait(false);
        // 생성 잡 정리는 응답 경로와 분리(fire-and-forget) — CancellationToken.None 으로 조회 취소와 무관하게 끝마칩니다.
        // 오늘(KST) 만든 잡은 남기고, 그 전에 만든 우리 잡을 지웁니다.
        _ = Task.Run(() => CleanupOwnJobsAsync(DateOnly.FromDateTime(kstToday), CancellationToken.None));

        // Null here covers every failure path (job not created, timeout, empty report, empty
        // download), and each one is reported as an empty list rather than an error.
        if (string.IsNullOrEmpty(tsv))
        {
            return Array.Empty<KeywordReportRow>();
        }

        return ParseTopKeywords(tsv, adGroupId, adId, maxCount, statDt);
    }

    // 앱 기동 프리페치: 전일자(어제·KST) TSV 를 미리 확보합니다 — 캐시가 있으면 네트워크 없이 끝나고,
    // 없으면 GetTopExposedKeywordsAsync 와 같은 경로(EnsureTsvAsync)로 보고서를 생성·다운로드해 캐시에 남기고
    // 생성 잡을 정리합니다. 파싱은 하지 않습니다.
    public async Task PrewarmAsync(CancellationToken ct = default)
    {
        var kstToday = DateTime.UtcNow.AddHours(9);
        var statDt = DateOnly.FromDateTime(kstToday.AddDays(-1));   // 전일자(어제·KST)
        // This check runs outside ReportGate as a cheap shortcut only; EnsureTsvAsync checks the
        // cache again under the gate, so a race here costs at most one redundant wait.
        if (File.Exists(CachePath(statDt)))
        {
            return;                                                 // 이미 확보됨
        }
        _logger.LogInformation("[KeywordReport] 보고서 예열 시작: {StatDt}", statDt);
        await EnsureTsvAsync(statDt, ct).ConfigureAwait(false);
        // 조회 경로와 같이, 예열로 보고서를 받은 뒤 우리가 만든 지난 생성 잡을 정리합니다.
        await CleanupOwnJobsAsync(DateOnly.FromDateTime(kstToday), ct).ConfigureAwait(false);
    }

    // 로컬 캐시 → (미스 시) 보고서 생성·다운로드 → 캐시 저장 순으로 TSV 본문을 확보합니다.
    // 전부 보고서 Gate 로 직렬화합니다 — 캐시 확인 후 생성·다운로드까지 1건씩.
    private async Task<string?> EnsureTsvAsync(DateOnly statDt, CancellationToken ct)
    {
        // The gate is static, so it serializes across all instances and accounts; a slow
        // 120-second build blocks every other caller until it finishes.
        await ReportGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var tsv = await TryReadCacheAsync(statDt, ct).ConfigureAwait(false);
            if (tsv is not null)
            {
                _logger.LogInformation("[KeywordReport] 로컬 캐시 사용: {StatDt} ({Chars}자)", statDt, tsv.Length);
                return tsv;
            }
            // Only a non-empty TSV is cached, so days with no data or with failures are retried on
            // every call instead of being remembered.
            tsv = await FetchReportTsvAsync(statDt, ct).ConfigureAwait(false);
            if (tsv is not null)
            {
                await SaveCacheAsync(statDt, tsv, ct).ConfigureAwait(false);
            }
            return tsv;
        }
        finally
        {
            ReportGate.Release();
        }
    }

    // 우리가 만든 생성 잡 정리.
    // 로컬 기록(LoadOwnedJobIdsAsync)의 잡 중 keepRegDate(KST)에 생성된 것이 아닌 잡 삭제 + 서버 목록 대조.
    private async Task CleanupOwnJobsAsync(DateOnly keepRegDate, CancellationToken ct)
    {
        try
        {
            var owned = await LoadOwnedJobIdsAsync(ct).ConfigureAwait(false);
            if (owned.Count == 0)
            {
                return;
            }
            // Only jobs that appear in the server list are deleted, so a job whose registration
            // time is null is kept both on the server and in the local record.
            var jobs = await _statReport.GetListAsync(ct).ConfigureAwait(false);
            var serverIds = jobs.Select(j => j.ReportJobId).ToHashSet();
            var dirty = false;
            foreach (var job in jobs)
            {
                ct.ThrowIfCancellationRequested();
                // 로컬 기록에 있는 잡 중 생성일(KST)이 keepRegDate 가 아닌 것만 삭제합니다.
                if (job.ReportJobId == 0 || !owned.Contains(job.ReportJobId) || job.RegisteredAt is not { } reg || DateOnly.FromDateTime(reg.UtcDateTime.AddHours(9)) == keepRegDate)
                {
                    continue;
                }
                await _statReport.DeleteAsync(job.ReportJobId, ct).ConfigureAwait(false);   // 우리 잡만 건드림
                owned.Remove(job.ReportJobId);
                dirty = true;
            }
            // 서버 목록에서 이미 사라진(만료·삭제) 기록도 정리합니다.
            if (owned.RemoveWhere(id => !serverIds.Contains(id)) > 0)
            {
                dirty = true;
            }
            if (dirty)
            {
                await SaveOwnedJobIdsAsync(owned, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // 취소되면 다음 조회 때 다시 시도합니다.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[KeywordReport] 보고서 잡 정리 실패(무시)");
        }
    }

    // 보고서 생성 → READY 폴링 → TSV 본문을 확보합니다. 비어 있으면 null.
    private async Task<string?> FetchReportTsvAsync(DateOnly statDt, CancellationToken ct)
    {
        // 타이밍 계측(생성 대기 / TSV 다운로드).
        var started = DateTime.UtcNow;

        var job = await _statReport.CreateAsync(ReportTp, statDt, ct).ConfigureAwait(false);
        if (job is null || job.ReportJobId == 0)
        {
            _logger.LogWarning("[KeywordReport] 보고서 잡 생성 실패: {StatDt}", statDt);
            return null;
        }
        // 나중에 회수할 수 있도록 생성한 잡 ID 를 로컬에 기록합니다.
        await RecordOwnedJobIdAsync(job.ReportJobId, ct).ConfigureAwait(false);
        _logger.LogInformation("[KeywordReport] 잡 생성 {StatDt} → job={JobId} status={Status}",
            statDt, job.ReportJobId, job.Status ?? "(null)");

        var ready = await _statReport.WaitUntilReadyAsync(job.ReportJobId, BuildTimeout, ct).ConfigureAwait(false);
        if (ready is null || ready.IsFailed)
        {
            _logger.LogWarning("[KeywordReport] 보고서 생성 실패/미완료: job={JobId} status={Status}",
                job.ReportJobId, ready?.Status);
            return null;
        }
        if (ready.IsEmpty || string.IsNullOrEmpty(ready.DownloadUrl))
        {
            _logger.LogInformation("[KeywordReport] 해당 일자 검색어 데이터 없음: {StatDt}", statDt);
            return null;
        }

        // This marks the end of polling, so the build and download times logged below add up to
        // the total time since started.
        var built = DateTime.UtcNow;   // 생성 완료(폴링 종료) 경계
        var tsv = await _statReport.DownloadAsync(ready.DownloadUrl, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(tsv))
        {
            _logger.LogWarning("[KeywordReport] TSV 본문이 비어 있음: job={JobId}", job.ReportJobId);
            return null;
        }

        _logger.LogInformation(
            "[KeywordReport] TSV 수신 job={JobId} {Chars}자 · 생성대기 {BuildSec:0.0}s / 다운로드 {DownSec:0.0}s",
            job.ReportJobId, tsv.Length, (built - started).TotalSeconds, (DateTime.UtcNow - built).TotalSeconds);

        return tsv;
    }

    // ========================================================================
    // 검색어 리포트 로컬 캐시(일자별 TSV) — AppDataPaths.ReportDir
    // 파일명: "{계정ID}_{리포트종류}_{yyyyMMdd}.tsv" — 계정별로 나눠 다른 계정으로 전환해도 엉키지 않습니다.
    // ========================================================================

    private string CacheDir => _paths.ReportDir;

    // 계정별로 캐시 파일을 나누고 경로에 쓸 수 없는 문자를 풉니다.
    private string CacheAccountKey
    {
        get
        {
            // The account is read on every access, so switching accounts redirects the cache and
            // job-record paths immediately; an empty id becomes "unknown".
            var raw = _credentials.Get().CustomerId;
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                raw = raw.Replace(invalid, '_');
            }
            return string.IsNullOrEmpty(raw) ? "unknown" : raw;
        }
    }
    // 계정 범주 × 리포트 종류 접두사(계정 간 충돌 방지).
    private string CacheFilePrefix => $"{CacheAccountKey}_{ReportTp}";
    private string CachePath(DateOnly statDt) => Path.Combine(CacheDir, $"{CacheFilePrefix}_{statDt:yyyyMMdd}.tsv");

    // 생성 잡 기록 파일(로컬만) — 잡 ID 를 계정별로 남겨 두고 다음 조회 후 정리에서 회수합니다.
    private string OwnedJobsPath => Path.Combine(CacheDir, $"{CacheAccountKey}_{ReportTp}_created-jobs.txt");

    private async Task<HashSet<long>> LoadOwnedJobIdsAsync(CancellationToken ct)
    {
        var set = new HashSet<long>();
        try
        {
            var p = OwnedJobsPath;
            if (!File.Exists(p))
            {
                return set;
            }
            foreach (var line in await File.ReadAllLinesAsync(p, ct).ConfigureAwait(false))
            {
                // Blank, garbled and zero lines are dropped, which also tolerates a partial
                // trailing line left by an interrupted append.
                if (long.TryParse(line.Trim(), out var id) && id != 0)
                {
                    set.Add(id);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[KeywordReport] 생성 잡 기록 읽기 실패(무시)");
        }
        return set;
    }

    private async Task SaveOwnedJobIdsAsync(HashSet<long> ids, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            // This rewrite replaces the whole file; a RecordOwnedJobIdAsync append made while
            // cleanup is running is lost if the rewrite finishes after it.
            await File.WriteAllLinesAsync(OwnedJobsPath, ids.Select(i => i.ToString(CultureInfo.InvariantCulture)), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[KeywordReport] 생성 잡 기록 저장 실패(무시)");
        }
    }

    // 방금 생성한 잡 ID 를 로컬 기록에 추가합니다.
    private async Task RecordOwnedJobIdAsync(long jobId, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            await File.AppendAllTextAsync(OwnedJobsPath, jobId.ToString(CultureInfo.InvariantCulture) + Environment.NewLine, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[KeywordReport] 생성 잡 기록 실패(무시): {JobId}", jobId);
        }
    }
    private async Task<string?> TryReadCacheAsync(DateOnly statDt, CancellationToken ct)
    {
        try
        {
            var path = CachePath(statDt);
            if (!File.Exists(path))
            {
                return null;
            }
            var tsv = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            // A whitespace-only file counts as a cache miss and causes a fresh download that
            // overwrites it.
            return string.IsNullOrWhiteSpace(tsv) ? null : tsv;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[KeywordReport] 로컬 캐시 읽기 실패(무시)");
            return null;
        }
    }

    // 일자별 스냅샷: 스냅샷 일자당 1파일만 유지합니다(새로 저장하면 해당 계정의 다른 일자 파일 삭제).
    private async Task SaveCacheAsync(DateOnly statDt, string tsv, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            var path = CachePath(statDt);
            await File.WriteAllTextAsync(path, tsv, ct).ConfigureAwait(false);
            // 같은 계정·리포트 종류의 다른 일자 파일은 정리(현재 저장본과 다른 것만).
            foreach (var other in Directory.EnumerateFiles(CacheDir, $"{CacheFilePrefix}_*.tsv"))
            {
                if (!string.Equals(other, path, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(other);
                }
            }
            _logger.LogInformation("[KeywordReport] 로컬 캐시 저장: {Path}", path);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // 캐시 실패가 보고서 자체를 막지 않도록 무시합니다.
            _logger.LogWarning(ex, "[KeywordReport] 로컬 캐시 저장 실패(무시)");
        }
    }

    // TSV 본문에서 노출수 상위 N개 검색어를 집계해 돌려줍니다.
    // 동작(TSV 줄 단위를 Span으로 분할하며 ID 컬럼을 필터링해 키워드별 합산, 이중 필터)
    private IReadOnlyList<KeywordReportRow> ParseTopKeywords(
        string tsv, string adGroupId, string adId, int maxCount, DateOnly statDt)
    {
        var adAgg = new Dictionary<string, (long Imp, long Clk)>(StringComparer.Ordinal);
        var grpAgg = new Dictionary<string, (long Imp, long Clk)>(StringComparer.Ordinal);

        // An empty or null id gives an empty span, which disables that filter; at least one of the
        // two is non-empty because the public method checks this.
        var adSpan = adId.AsSpan();
        var grpSpan = adGroupId.AsSpan();

        var firstRowLogged = false;
        var rows = 0;
        // The split stops at MinCols fields, so the last range (ColClick) ends at the next tab
        // rather than the end of the line; columns beyond index 12 are never split out.
        Span<Range> ranges = stackalloc Range[MinCols];
        int start = 0;
        while (start < tsv.Length)
        {
            int nl = tsv.IndexOf('\n', start);
            ReadOnlySpan<char> line = nl < 0 ? tsv.AsSpan(start) : tsv.AsSpan(start, nl - start);
            start = nl < 0 ? tsv.Length : nl + 1;

            if (line.Length > 0 && line[^1] == '\r')
            {
                line = line[..^1];
            }
            if (line.IsEmpty)
            {
                continue;
            }
            rows++;

            // Lines with fewer than 13 fields are skipped, and this also drops a short or
            // malformed header line without any special handling.
            if (SplitTabs(line, ranges) < MinCols)
            {
                continue;
            }

            if (!firstRowLogged)
            {
                _logger.LogDebug("[KeywordReport] 원문 샘플: {Line}", line.ToString());
                firstRowLogged = true;
            }

            // 필터 비교: 일치하지 않는 행은 문자열을 만들지 않습니다.
            var adMatch = !adSpan.IsEmpty && line[ranges[ColAdId]].Trim().SequenceEqual(adSpan);
            var grpMatch = !grpSpan.IsEmpty && line[ranges[ColAdgroupId]].Trim().SequenceEqual(grpSpan);
            if (!adMatch && !grpMatch)
            {
                continue;
            }

            var query = line[ranges[ColQuery]].Trim();
            if (query.IsEmpty)
            {
                continue;
            }

            var imp = ParseLong(line[ranges[ColImp]]);
            var clk = ParseLong(line[ranges[ColClick]]);
            var key = query.ToString();

            if (adMatch)
            {
                Accumulate(adAgg, key, imp, clk);
            }
            if (grpMatch)
            {
                Accumulate(grpAgg, key, imp, clk);
            }
        }

        // 소재 일치가 하나라도 있으면 소재 집계, 없으면 그룹 집계를 사용합니다(우선 계층 — 광고그룹 ID는 소재보다 많은 광고까지 잡을 수 있음).
        var agg = adAgg.Count > 0 ? adAgg : grpAgg;
        var scope = adAgg.Count > 0 ? "소재" : grpAgg.Count > 0 ? "그룹" : "매칭없음";
        if (adAgg.Count == 0 && grpAgg.Count == 0)
        {
            _logger.LogWarning(
                "[KeywordReport] TSV {Lines}줄을 읽었으나 소재/그룹 매칭 0건 — 소재={Ad} 그룹={Group} (기준일 {StatDt})",
                rows, adId, adGroupId, statDt);
        }

        // Ties on both impressions and clicks keep dictionary order, which is not a defined order,
        // so equal rows at the cutoff can vary between runs.
        var top = agg.Select(kv => new KeywordReportRow { Keyword = kv.Key, ImpCnt = kv.Value.Imp, ClkCnt = kv.Value.Clk })
            .OrderByDescending(r => r.ImpCnt)
            .ThenByDescending(r => r.ClkCnt)
            .Take(maxCount)
            .ToList();

        _logger.LogInformation(
            "[KeywordReport] {Scope} 기준 검색어 {Count}건(상위 {Max}) · {Lines}줄 파싱 · 기준일 {StatDt} · 소재 {Ad} / 그룹 {Group}",
            scope, top.Count, maxCount, rows, statDt, adId, adGroupId);
        return top;
    }

    private static int SplitTabs(ReadOnlySpan<char> line, Span<Range> ranges)
    {
        int n = 0;
        int prev = 0;
        for (int i = 0; i < line.Length && n < ranges.Length; i++)
        {
            if (line[i] == '\t')
            {
                // Each range excludes the tab itself; a trailing tab produces a final empty field.
                ranges[n++] = prev..i;
                prev = i + 1;
            }
        }
        if (n < ranges.Length)
        {
            ranges[n++] = prev..line.Length;
        }
        return n;
    }

    private static void Accumulate(Dictionary<string, (long Imp, long Clk)> agg, string query, long imp, long clk)
    {
        if (agg.TryGetValue(query, out var cur))
        {
            // Sums are not overflow-checked; a long only wraps around if totals exceed about
            // 9.2e18.
            agg[query] = (cur.Imp + imp, cur.Clk + clk);
        }
        else
        {
            agg[query] = (imp, clk);
        }
    }

    // 정수 파싱 — 1차 정수; 소수 포함 숫자는 반올림(Math.Round: 최근접/짝수)으로 폴백합니다.
    private static long ParseLong(ReadOnlySpan<char> s)
    {
        s = s.Trim();
        if (s.IsEmpty)
        {
            return 0L;
        }
        const NumberStyles IntStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                                     | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands;
        if (long.TryParse(s, IntStyles, CultureInfo.InvariantCulture, out var i))
        {
            return i;
        }
        const NumberStyles FloatStyles = IntStyles | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent;
        if (double.TryParse(s, FloatStyles, CultureInfo.InvariantCulture, out var d))
        {
            // Math.Round uses banker's rounding, so "2.5" becomes 2 and "3.5" becomes 4; a value
            // outside the long range produces an undefined cast result rather than an exception.
            return (long)Math.Round(d);
        }
        return 0L;
    }
}
