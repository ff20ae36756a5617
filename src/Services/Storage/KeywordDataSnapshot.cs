using BeltaVex.Models;

namespace BeltaVex.Services.Storage;

/// <summary>
/// 키워드 도구 파일로 대체(replace)하기 위해 사용하는 "맥락 전체"의 스냅샷.
/// 파일 로드 시 groups/rows 를 한 번에 대체한다(merge 아님).
/// </summary>
public sealed record KeywordDataSnapshot(
    IReadOnlyList<AdImportItem> Groups,
    IReadOnlyList<BidTargetRow> Rows)
{
    /// <summary>
    /// Shared instance with empty arrays, so callers never need null checks on Groups or Rows.
    /// </summary>
    public static readonly KeywordDataSnapshot Empty = new(
        Array.Empty<AdImportItem>(),
        Array.Empty<BidTargetRow>());

    /// <summary>
    /// Only Rows decide this, so a snapshot holding Groups but no Rows still reports no data.
    /// </summary>
    public bool HasData => Rows.Count > 0;
}
