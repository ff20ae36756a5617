namespace BeltaVex.Models;

/// <summary>
/// 키워드효율 — 계정 리포트의 키워드별 행 표시 모델.
/// 노출/클릭 지표만 담고 입찰 필드는 포함하지 않는다.
/// </summary>
public sealed class KeywordReportRow
{
    /// <summary>
    /// Report row from account statistics; has no bid data.
    /// </summary>
    public string Keyword { get; init; } = string.Empty;
    public long ImpCnt { get; init; }
    public long ClkCnt { get; init; }

    /// <summary>
    /// Counts are formatted with thousands separators.
    /// </summary>
    public string ImpText => $"{ImpCnt:N0}";
    public string ClkText => $"{ClkCnt:N0}";
}
