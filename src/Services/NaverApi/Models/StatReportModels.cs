/*
 * Holds the body for creating a statistics report and the report job returned for it. The job's
 * three flags compare `status` with BUILT, ERROR and NONE, ignoring case.
 */
using System;
using System.Text.Json.Serialization;

namespace BeltaVex.Services.NaverApi.Models;

/// <summary>통계보고서 생성 요청(POST /stat-reports).</summary>
public sealed class StatReportRequest
{
    /// <summary>
    /// The report type sent when creating a report.
    /// </summary>
    [JsonPropertyName("reportTp")]
    public string? ReportTp { get; set; }

    // ISO 문자열 "yyyy-MM-ddT00:00:00Z"
    [JsonPropertyName("statDt")]
    public string? StatDt { get; set; }
}

/// <summary>통계보고서 잡(/stat-reports).</summary>
public sealed class StatReportJob
{
    /// <summary>
    /// Identifies the report job.
    /// </summary>
    [JsonPropertyName("reportJobId")]
    public long ReportJobId { get; set; }

    // REGIST / RUNNING / BUILT(완료) / NONE(데이터 없음) / ERROR(실패)
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// The address the finished report is fetched from.
    /// </summary>
    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("regTm")]
    public DateTimeOffset? RegisteredAt { get; set; }

    /// <summary>
    /// True only for BUILT, in any letter case; other statuses such as REGIST or RUNNING leave all
    /// three flags false.
    /// </summary>
    [JsonIgnore]
    public bool IsReady => string.Equals(Status, "BUILT", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsFailed => string.Equals(Status, "ERROR", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsEmpty => string.Equals(Status, "NONE", StringComparison.OrdinalIgnoreCase);
}
