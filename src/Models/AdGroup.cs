/*
 * Holds one ad group's IDs, name, status and two bid amounts as plain settable properties with no
 * logic.
 */
namespace BeltaVex.Models;

/// <summary>광고그룹</summary>
public class AdGroup
{
    public string AdGroupId { get; set; } = string.Empty;
    public string CampaignId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public long BidAmt { get; set; }
    public long MaxBid { get; set; }
}
