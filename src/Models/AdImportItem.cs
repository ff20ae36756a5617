/*
 * Represents one ad group row in the ad import popup. Campaign, group and account data sit in
 * plain properties, and selection state raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BeltaVex.Models;

/// <summary>
/// 광고 가져오기 팝업의 광고그룹 행.
/// </summary>
public partial class AdImportItem : ObservableObject
{
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public string CampaignType { get; set; } = string.Empty;
    public string AdGroupId { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public long BidAmt { get; set; }
    public string AccountId { get; set; } = string.Empty;

    /// <summary>자리표시용 행인지 여부</summary>
    public bool IsPlaceholder { get; set; }

    /// <summary>
    /// The toolkit generates a notifying IsSelected property from this field, so bound checkboxes
    /// see each change.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
