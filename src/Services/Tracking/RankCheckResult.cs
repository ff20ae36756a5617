using System.Collections.Generic;

namespace BeltaVex.Services.Tracking;

/// <summary>검색 결과에 노출된 광고 1건(노출 순서와 페이지가 보여 준 ID).</summary>
public sealed record ExposedAd(int Position, string Id);

/// <summary>순위 조회 결과. Code가 <see cref="RankCode.Success"/>일 때만 Rank가 유효하다(0 = 미노출).</summary>
public sealed class RankCheckResult
{
    public bool IsSuccess => Code == RankCode.Success;

    /// <summary>내 광고의 노출 순위(1부터). 미노출 또는 실패는 0.</summary>
    public int Rank { get; init; }

    public int Code { get; init; }

    public string? Message { get; init; }

    /// <summary>검색 결과에 노출된 광고 전체(노출 순서대로).</summary>
    public IReadOnlyList<ExposedAd> Exposed { get; init; } = [];
}
