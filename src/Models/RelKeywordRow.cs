namespace BeltaVex.Models;

/// <summary>연관키워드 그리드 한 행.</summary>
public sealed class RelKeywordRow
{
    public string Keyword { get; init; } = string.Empty;

    /// <summary>
    /// TotalQc sums PcQc and MobileQc. For example, 1200 + 3400 gives 4600.
    /// </summary>
    public long PcQc    { get; init; }
    public long MobileQc { get; init; }
    /// <summary>클릭률(숫자).</summary>
    public double PcCtr { get; init; }
    public double MobileCtr { get; init; }
    /// <summary>검색한 키워드 자체인 행인지 여부(목록의 첫 행).</summary>
    public bool IsSearched { get; set; }



    /// <summary>PC + 모바일 전체 조회수.</summary>
    public long TotalQc => PcQc + MobileQc;

    /// <summary>PC 셀 표시 텍스트.</summary>
    public string PcCell => PcQcText;

    /// <summary>모바일 셀 표시 텍스트.</summary>
    public string MobileCell => MobileQcText;

    /// <summary>
    /// The display text is set separately from PcQc, so the cell can differ from the number used by
    /// TotalQc.
    /// </summary>
    public string PcQcText { get; init; } = "0";

    public string MobileQcText { get; init; } = "0";
}
