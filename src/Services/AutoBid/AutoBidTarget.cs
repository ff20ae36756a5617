/*
 * Carries one auto-bid target's identifiers, display names, rank keyword, target rank and bid
 * amounts as init-only values with no behaviour of its own, so an instance cannot change once
 * built. Product uses the same AdProductType enum that AutoBidSettings.BidOrder lists, and
 * Standard takes a BidStandard value. Callers fill every field through an object initializer.
 */
using BeltaVex.Models;

namespace BeltaVex.Services.AutoBid;

public sealed class AutoBidTarget
{
    public string TargetId { get; init; } = string.Empty;
    public string AdGroupId { get; init; } = string.Empty;
    public string AdType { get; init; } = string.Empty;
    public string AdProduct { get; init; } = string.Empty;
    public string AccountLabel { get; init; } = string.Empty;
    public string AccountId { get; init; } = string.Empty;
    public AdProductType Product { get; init; }
    public string CampaignName { get; init; } = string.Empty;
    public string GroupName { get; init; } = string.Empty;
    public string TargetName { get; init; } = string.Empty;
    public string RankKeyword { get; init; } = string.Empty;
    public string AdCreativeName { get; init; } = string.Empty;
    public string AdId { get; init; } = string.Empty;
    public string ChannelKey { get; init; } = string.Empty;
    public int TargetRank { get; init; }
    public long CurrentBid { get; init; }
    public long StartBid { get; init; }
    public long MaxBid { get; init; }
    public long AddAmount { get; init; }
    public BidStandard Standard { get; init; }
}
