using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BeltaVex.Models;

/// <summary>
/// 입찰 대상 행 = 키워드 1건 (목록 UI 모델).
/// Java RankKeywordModel 대응.
/// </summary>
public partial class BidTargetRow : ObservableObject
{
    /// <summary>
    /// Order number shown in the list; set by whoever fills the list, not by this class.
    /// </summary>
    public int RowNo { get; set; }

    /// <summary>AdProductType 매핑용 문자열 (네이버가 내려준 값)</summary>
    public string AdProduct { get; set; } = "파워링크";
    /// <summary>행을 만든 광고그룹의 캠페인 유형(campaignTp: WEB_SITE, SHOPPING, PLACE) — 저장분에서 불러온 행은 광고구분에서 얻는다</summary>
    public string AdCampaignType { get => _adCampaignType ?? Product.ToCode(); set => _adCampaignType = value; }
    private string? _adCampaignType;
    /// <summary>
    /// Only these two display strings map to other products; any other text, including an empty
    /// string, counts as PowerLink.
    /// </summary>
    public AdProductType Product => AdProduct switch
    {
        "쇼핑검색" => AdProductType.Shopping,
        "플레이스" => AdProductType.Place,
        _          => AdProductType.PowerLink
    };

    /// <summary>표시용 키워드 — 키워드 추가형(파워링크)은 TargetName이 곧 키워드다</summary>
    public string KeywordText => Product == AdProductType.PowerLink
        ? (string.IsNullOrWhiteSpace(TargetName) ? "-" : TargetName)
        : "-";

    /// <summary>순위 체크에 쓸 키워드 — 키워드 추가형(파워링크)은 TargetName이 곧 키워드다.</summary>
    public string RankKeyword => Product == AdProductType.PowerLink
        ? TargetName          // 파워링크(키워드 추가)는 TargetName이 곧 키워드
        : ManualKeyword;      // 플레이스/쇼핑은 수동 입력한 키워드

    /// <summary>
    /// Identifier of the bid target the row stands for; empty until the row is filled from the
    /// platform data.
    /// </summary>
    public string TargetId { get; set; } = string.Empty;

    /// <summary>사람이 읽는 대상 이름 — 파워링크(키워드추가)는 키워드 자체, 그 외엔 소재명/업소명</summary>
    public string TargetName { get; set; } = string.Empty;
    public string AdType { get; set; } = string.Empty;            // 광고유형(소재/확장)
    public string AdCreativeName { get; set; } = string.Empty;    // 소재명(설명/확장소재)
    public string AdId { get; set; } = string.Empty;              // 소재 _id
    /// <summary>
    /// Step added to the bid each time the rank falls short of the target; defaults to 10.
    /// </summary>
    [ObservableProperty] private long _addAmount = 10L;            // 순위 미달 시 올릴 금액(+)

    [ObservableProperty] private string _manualKeyword = string.Empty;

    /// <summary>
    /// RankKeyword reads ManualKeyword for non-PowerLink rows, so bound views must refresh it when
    /// the manual keyword changes.
    /// </summary>
    partial void OnManualKeywordChanged(string value) => OnPropertyChanged(nameof(RankKeyword));

    public string CampaignName { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;

    public string AdGroupId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ChannelKey { get; set; } = string.Empty;

    [ObservableProperty] private string _status = "운영중";
    [ObservableProperty] private int _currentRank;
    [ObservableProperty] private DateTime? _rankCheckedAt;   // null = 아직 체크 전(미노출과 구분)
    [ObservableProperty] private bool _isAutoBid;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isBidding;

    /// <summary>
    /// CurrentRankText and RankSortKey both read CurrentRank and have no change events of their
    /// own, so they are raised here.
    /// </summary>
    partial void OnCurrentRankChanged(int value)
    {
        OnPropertyChanged(nameof(CurrentRankText));
        OnPropertyChanged(nameof(RankSortKey));
    }

    /// <summary>
    /// A null check time means "not checked yet", so the text, tooltip and sort key all depend on
    /// it and must refresh together.
    /// </summary>
    partial void OnRankCheckedAtChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(CurrentRankText));
        OnPropertyChanged(nameof(CurrentRankTooltip));
        OnPropertyChanged(nameof(RankSortKey));
    }

    /// <summary>쇼핑검색 인기도 — null=미체크</summary>
    public int? QualityIndex { get; set; }

    /// <summary>
    /// Rank 0 after a check means not shown; rank 0 before any check shows "-" so the two cases
    /// stay apart.
    /// </summary>
    public string CurrentRankText
    {
        get
        {
            if (RankCheckedAt == null) return "-";
            return CurrentRank > 0 ? $"{CurrentRank}위" : "미노출";
        }
    }

    /// <summary>순위 셀 툴팁 — 최근 체크 시각</summary>
    public string CurrentRankTooltip => RankCheckedAt.HasValue
        ? $"{RankCheckedAt.Value:yyyy-MM-dd HH:mm:ss} 기준"
        : "아직 순위를 확인하지 않았습니다";

    /// <summary>순위 오름차순 정렬 키 — 체크 전은 맨 아래(int.MaxValue), 미노출은 그 바로 앞(2147483646)</summary>
    public int RankSortKey =>
        RankCheckedAt == null ? int.MaxValue : (CurrentRank > 0 ? CurrentRank : int.MaxValue - 1);

    /// <summary>네이버가 제시하는 평균(첫페이지) 입찰가</summary>
    [ObservableProperty] private long? _avgBid;
    /// <summary>
    /// True while an average-bid fetch for this row is in progress; drives a loading indicator.
    /// </summary>
    [ObservableProperty] private bool _isAvgBidLoading;

    partial void OnAvgBidChanged(long? value) => OnPropertyChanged(nameof(AvgBidText));

    public string AvgBidText => AvgBid is long v ? $"{v:N0}원" : "-";

    /// <summary>규격 — 기본 PC, 또는 모바일</summary>
    [ObservableProperty] private BidStandard _bidStandard;
    public string StandardText => BidStandard == BidStandard.Mobile ? "모바일" : "PC";

    /// <summary>
    /// IsMobile and StandardText derive from BidStandard, so both are raised whenever it changes.
    /// </summary>
    partial void OnBidStandardChanged(BidStandard value)
    {
        OnPropertyChanged(nameof(StandardText));
        OnPropertyChanged(nameof(IsMobile));
    }

    /// <summary>ComboBox 바인딩용 bool ↔ BidStandard 변환 (true=모바일)</summary>
    public bool IsMobile
    {
        // Maps the bool to BidStandard; false sets Pc, so any other enum value would be lost after
        // a round trip.
        get => BidStandard == BidStandard.Mobile;
        set => BidStandard = value ? BidStandard.Mobile : BidStandard.Pc;
    }

    [ObservableProperty] private int _targetRank;
    public string TargetRankText => TargetRank > 0 ? $"{TargetRank}위" : "-";

    /// <summary>
    /// Out-of-range targets are clamped into the option list, for example 20 becomes 15 for
    /// PowerLink and 3 for other products. The reassignment calls this handler again, but the
    /// clamped value is in range, so it stops there.
    /// </summary>
    partial void OnTargetRankChanged(int value)
    {
        OnPropertyChanged(nameof(TargetRankText));
        var options = TargetRankOptions;
        // Contains on a contiguous range works as a range check, because the option lists have no
        // gaps.
        if (options.Count > 0 && !options.Contains(value))
            TargetRank = Math.Clamp(value, options[0], options[options.Count - 1]);
    }

    /// <summary>목표 순위 선택지 — 파워링크는 1~15위, 그 외는 1~3위</summary>
    internal static readonly int[] PowerLinkTargetRanks = Enumerable.Range(1, 15).ToArray();
    private static readonly int[] ShortTargetRanks = Enumerable.Range(1, 3).ToArray();
    /// <summary>
    /// This compares the raw AdProduct string, not Product, so an unknown product string falls back
    /// to the 1-3 list even though Product treats it as PowerLink.
    /// </summary>
    public IReadOnlyList<int> TargetRankOptions =>
        AdProduct == "파워링크" ? PowerLinkTargetRanks : ShortTargetRanks;

    public string? ReferenceKey { get; set; }                      // Naver adExtraId/siteId
    public string? MallName { get; set; }                          // 쇼핑몰 이름(네이버가 내려준 값)
    public string? MallProductId { get; set; }                     // 쇼핑 상품ID
    public string? ThumbnailUrl { get; set; }
    public string? Region { get; set; }
    public string? Description { get; set; }
    public string? Address { get; set; }
    public string? LocalCategory { get; set; }
    public long? ImpCnt { get; set; }        // 노출수
    public long? ClkCnt { get; set; }        // 클릭수
    public double? Ctr { get; set; }         // 클릭률(%)
    public long? AvgCpc { get; set; }        // 평균클릭비용
    public long? Cost { get; set; }          // 총비용

    /// <summary>네이버가 내려준 현재 입찰가</summary>
    [ObservableProperty]
    private long _currentBid;

    [ObservableProperty]
    private long _startBid;

    [ObservableProperty]
    private long _maxBid;
}
