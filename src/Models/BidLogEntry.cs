/*
 * Records one bid adjustment as init-only values that cannot change after creation. It derives the
 * strings the log list displays: time, PC or mobile, rank change, bid change and result reason.
 */
using System;

namespace BeltaVex.Models;

/// <summary>입찰 로그 — 상향/하향 이력 (Java BidModifyLog 대응).</summary>
public class BidLogEntry
{
    public DateTime LoggedAt { get; init; }
    public BidStandard BidStandard { get; init; }     // PC/모바일
    public string KeywordId { get; init; } = string.Empty;
    public string Keyword { get; init; } = string.Empty;
    public int RankBefore { get; init; }
    public int RankAfter { get; init; }
    public int TargetRank { get; init; }
    public long BidBefore { get; init; }
    public long BidAfter { get; init; }
    public string Message { get; init; } = string.Empty;
    public BidLogResult Result { get; init; }

    public string TimeText => LoggedAt.ToString("MM-dd HH:mm:ss");
    public string StandardText => BidStandard == BidStandard.Mobile ? "모바일" : "PC";
    /// <summary>
    /// A rank of 0 or less shows as "-", so RankBefore 3 and RankAfter 0 render as "3위 → -".
    /// </summary>
    public string RankChangeText =>
        $"{(RankBefore > 0 ? $"{RankBefore}위" : "-")} → {(RankAfter > 0 ? $"{RankAfter}위" : "-")}";
    /// <summary>
    /// Equal bids collapse to one amount marked as kept, e.g. 1500 and 1500 give "1,500원 (유지)". N0
    /// uses the current culture's group separator.
    /// </summary>
    public string BidChangeText => BidBefore == BidAfter
        ? $"{BidAfter:N0}원 (유지)"
        : $"{BidBefore:N0} → {BidAfter:N0}원";

    /// <summary>로그의 "결과"는 단순 성공/실패가 아니라 조정 사유를 담는다(Java BidReason).</summary>
    public string ResultText => Result switch
    {
        BidLogResult.Success => "성공",
        BidLogResult.Kept => "유지",          // 조치 불필요(등수 충족)
        BidLogResult.MaxBidReached => "최대가 도달",
        BidLogResult.Failed => "실패",
        _ => "-"
    };
}
