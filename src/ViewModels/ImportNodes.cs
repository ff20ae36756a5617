/*
 * Node types for a three-level import tree: product, then campaign, then ad group. Only group
 * nodes carry selection; each wraps an AdImportItem, mirrors its IsSelected, and calls the owner's
 * callback on every change. Every level has IsExpanded and IsVisible flags. All nodes start
 * visible; products and campaigns start expanded, and groups start collapsed.
 */
using System.Collections.ObjectModel;
using BeltaVex.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BeltaVex.ViewModels;

public partial class ImportGroupNode : ObservableObject
{
    public AdImportItem Item { get; }
    public string GroupName { get; }
    public string AdGroupId { get; }
    private readonly Action _onSelectionChanged;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isVisible = true;

    public ImportGroupNode(AdImportItem item, Action onSelectionChanged)
    {
        Item = item;
        GroupName = item.GroupName;
        AdGroupId = item.AdGroupId;
        _onSelectionChanged = onSelectionChanged;
        // Sets the backing field directly, so the selection callback does not fire while the tree
        // is being built.
        _isSelected = item.IsSelected;
    }

    partial void OnIsSelectedChanged(bool value)
    {
        // Writes the choice back to the wrapped item before notifying the owner, so the callback
        // already sees the updated model.
        Item.IsSelected = value;
        _onSelectionChanged();
    }
}

public partial class ImportCampaignNode : ObservableObject
{
    public string CampaignName { get; }
    public ObservableCollection<ImportGroupNode> Groups { get; } = new();

    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private bool _isVisible = true;

    public ImportCampaignNode(string name)
    {
        CampaignName = name;
    }
}

public partial class ImportProductNode : ObservableObject
{
    public AdProductType Product { get; }
    public string ProductName { get; }
    public ObservableCollection<ImportCampaignNode> Campaigns { get; } = new();

    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private bool _isVisible = true;

    public ImportProductNode(AdProductType product, string name)
    {
        Product = product;
        ProductName = name;
    }
}
