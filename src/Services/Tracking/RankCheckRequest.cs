namespace BeltaVex.Services.Tracking;

/// <summary>순위 조회 요청 1건 — 검색어·광고 타입·매체와, 노출 광고 중 내 광고를 찾을 식별자들.</summary>
public sealed class RankCheckRequest
{
    /// <summary>검색어(순위를 볼 키워드).</summary>
    public string Keyword { get; init; } = string.Empty;

    /// <summary>
    /// 키워드(또는 소재) ID. 접두사('nkw-' 등)를 뗀 형태로 노출 광고 ID와 비교한다.
    /// </summary>
    public string? KeywordId { get; init; }

    /// <summary>채널 키(랜딩 URL 등). 비어 있으면 비교하지 않는다.</summary>
    public string? ChannelKey { get; init; }

    /// <summary>광고(소재) ID. 비어 있으면 비교하지 않는다.</summary>
    public string? AdId { get; init; }

    public AdRankType Type { get; init; }

    public RankStandard Standard { get; init; }
}
