/*
 * Holds one campaign's IDs, name, type, status and daily budget as settable properties with no
 * behavior.
 */
namespace BeltaVex.Models;

/// <summary>캠페인</summary>
public class Campaign
{
    public string CampaignId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public long DailyBudget { get; set; }
}
