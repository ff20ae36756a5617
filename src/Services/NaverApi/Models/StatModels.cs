/*
 * Holds the filter for a /stats call and one row of its response; StatService turns the filter
 * into query parameters.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BeltaVex.Services.NaverApi.Models;

/// <summary>성과 조회 조건(GET /stats).</summary>
public sealed class StatQuery
{
    /// <summary>
    /// Joined with commas into the `ids` parameter.
    /// </summary>
    public IReadOnlyList<string> Ids { get; set; } = [];
    /// <summary>
    /// Sent as a JSON array string in the `fields` parameter.
    /// </summary>
    public IReadOnlyList<string> Fields { get; set; } = [];
    /// <summary>
    /// Written as yyyy-MM-dd into the `since` value of timeRange; Until is written the same way
    /// into `until`.
    /// </summary>
    public DateOnly Since { get; set; }
    public DateOnly Until { get; set; }

    // "1" = 일별, "allDays" = 기간 합계
    public string TimeIncrement { get; set; } = "1";
}

/// <summary>성과 한 행(일별 조회면 하루치).</summary>
public sealed class StatRecord
{
    // 일자(yyyy-MM-dd)
    [JsonPropertyName("dateStart")]
    public string? StatDt { get; set; }

    [JsonPropertyName("impCnt")]
    public long? ImpCnt { get; set; }

    [JsonPropertyName("clkCnt")]
    public long? ClkCnt { get; set; }

    // 비용(원)
    [JsonPropertyName("salesAmt")]
    public long? SalesAmt { get; set; }

    // 전환수
    [JsonPropertyName("ccnt")]
    public double? Ccnt { get; set; }

    // 전환매출(원)
    [JsonPropertyName("revAmt")]
    public long? RevAmt { get; set; }
}
