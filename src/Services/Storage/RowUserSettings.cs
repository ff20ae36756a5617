namespace BeltaVex.Services.Storage;

/// <summary>
/// 광고 행별 사용자 입찰 설정 행.
/// </summary>
public sealed record RowUserSettings(
    bool IsAutoBid,
    int BidStandard,
    int TargetRank,
    long MaxBid,
    long AddAmount,
    long StartBid,
    string ManualKeyword);
