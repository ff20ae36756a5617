/*
 * Builds a product → campaign → ad group checklist from the advertising account and returns the
 * checked ad groups to the dialog host. LoadAsync walks each product that has registered
 * credentials, lists its campaigns under that product's credential scope, keeps only campaigns
 * whose type maps back to the product, then fetches each campaign's ad groups. Search text hides
 * or shows nodes and expands the ones that match, and select-all changes only visible groups.
 * Import copies every checked item into SelectedItems and raises CloseRequested(true), while
 * Cancel raises false. The filter and preselected IDs are read only inside LoadAsync, so set them
 * before loading.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeltaVex.Models;
using BeltaVex.Services.NaverApi.Adgroups;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Campaigns;
using BeltaVex.ViewModels.Base;
using Microsoft.Extensions.Logging;

namespace BeltaVex.ViewModels;

/// <summary>
/// 계정에서 광고를 가져오는 다이얼로그 ViewModel — 상품 → 캠페인 → 광고 그룹
/// 체크리스트(접기/펼치기·검색·전체선택·가져오기).
/// 선택 목록은 Import()가 AdImportItem 플랫 리스트로 확정.
/// </summary>
public partial class AdImportViewModel : ViewModelBase
{
    private readonly ICampaignService _campaignService;
    private readonly IAdgroupService _adgroupService;
    private readonly MutableCredentialProvider _credentials;
    private readonly ILogger<AdImportViewModel> _logger;
    /// <summary>
    /// Null means all three products: PowerLink, Shopping and Place.
    /// </summary>
    private AdProductType? _productFilter; // 진입 탭으로 고정 — Title이 이 스코프를 표시

    public event Action<bool>? CloseRequested;

    public string Title => _productFilter is { } p ? $"{ProductName(p)} 광고 가져오기" : "광고 가져오기";

    /// <summary>Import()가 확정한 선택 항목. 다이얼로그 호스트가 결과로 읽는다.</summary>
    public IReadOnlyList<AdImportItem> SelectedItems { get; private set; } = Array.Empty<AdImportItem>();
    /// <summary>
    /// Replaced as a whole by SetPreselectedAdGroupIds and read only while nodes are built, so a
    /// later call does not change nodes that are already loaded.
    /// </summary>
    private IReadOnlySet<string> _preselectedIds = new HashSet<string>();
    public ObservableCollection<ImportProductNode> Products { get; } = new();
    /// <summary>조회 범위 중 자격증명이 등록된 상품군.</summary>
    public IReadOnlyList<AdProductType> ScopeProducts { get; private set; } = Array.Empty<AdProductType>();
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isAllSelected;
    [ObservableProperty] private int _selectedCount;

    public AdImportViewModel(
        ICampaignService campaignService,
        IAdgroupService adgroupService,
        MutableCredentialProvider credentials,
        ILogger<AdImportViewModel> logger)
    {
        _campaignService = campaignService;
        _adgroupService = adgroupService;
        _credentials = credentials;
        _logger = logger;
    }

    /// <summary>이미 리스트에 있는 광고그룹 ID — 로드 시 선택된 상태로 표시한다.</summary>
    public void SetPreselectedAdGroupIds(IEnumerable<string> ids) =>
        _preselectedIds = new HashSet<string>(ids);

    /// <summary>
    /// 진입 광고 탭 상품 — 다이얼로그를 그 상품으로 고정한다.
    /// 고정 상품 계정이 미등록이면 ScopeProducts가 비어 로드 시 "가져올 캠페인/광고그룹이 없습니다" 폴백.
    /// </summary>
    public void SetProductFilter(AdProductType? product)
    {
        _productFilter = product;
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Stops a second load from running while one is in progress, because both would clear and
        // fill the same Products collection.
        if (IsBusy) return;
        IsBusy = true;
        StatusMessage = "광고 목록을 불러오는 중입니다...";
        // Products gets a product node only after that product is fully built, so a failure midway
        // keeps the products that finished before it and drops the rest.
        Products.Clear();
        try
        {
            var scope = _productFilter is { } p
                ? new[] { p }
                : new[] { AdProductType.PowerLink, AdProductType.Shopping, AdProductType.Place };
            // With no filter and only Shopping registered, ScopeProducts becomes [Shopping] and
            // the loop below skips the other two.
            ScopeProducts = scope.Where(_credentials.IsRegistered).ToList();
            foreach (var product in scope)
            {
                if (!_credentials.IsRegistered(product)) continue; // 미등록 계정 스킵
                // The campaign and ad group services take the account from the current credential,
                // so each product's calls run in that product's scope. Without it every product
                // would list the same account's campaigns. The scope ends with the iteration, so
                // the app's active product is never switched.
                using var productScope = _credentials.UseProduct(product); // 계정·광고주는 선택 상품 자격증명에 묶임
                var productNode = new ImportProductNode(product, ProductName(product));

                var campaigns = await _campaignService.GetListAsync();
                foreach (var campaign in campaigns)
                {
                    // 상품은 캠페인 유형으로만 판정한다.
                    if (string.IsNullOrEmpty(campaign.NccCampaignId) ||
                        !TryMapProduct(campaign.CampaignTp, out var cp) ||
                        cp != product)
                    {
                        continue;
                    }
                    // A campaign with a blank name falls back to its ID so that the node still has
                    // a label.
                    var campName = string.IsNullOrWhiteSpace(campaign.Name) ? campaign.NccCampaignId! : campaign.Name!;
                    var campNode = new ImportCampaignNode(campName);

                    var adgroups = await _adgroupService.GetListByCampaignAsync(campaign.NccCampaignId!);
                    foreach (var ag in adgroups)
                    {
                        // Ad groups without an ID are skipped, because the ID is the key for
                        // preselection and for the imported item.
                        if (string.IsNullOrEmpty(ag.NccAdgroupId)) continue;

                        var item = new AdImportItem
                        {
                            CampaignId = campaign.NccCampaignId!,
                            CampaignName = campName,
                            CampaignType = campaign.CampaignTp ?? string.Empty,
                            AdGroupId = ag.NccAdgroupId!,
                            GroupName = string.IsNullOrWhiteSpace(ag.Name) ? ag.NccAdgroupId! : ag.Name!,
                            BidAmt = ag.BidAmt ?? 0,
                            IsSelected = _preselectedIds.Contains(ag.NccAdgroupId!)
                        };
                        // UpdateSelectedCount is passed to each group node as its callback.
                        campNode.Groups.Add(new ImportGroupNode(item, UpdateSelectedCount));
                    }

                    // Campaigns with no usable ad groups, and below that products with no
                    // campaigns, are left out of the tree.
                    if (campNode.Groups.Count > 0) productNode.Campaigns.Add(campNode);
                }

                if (productNode.Campaigns.Count > 0) Products.Add(productNode);
            }

            // Sets the count once after loading, so preselected groups show up in the total.
            UpdateSelectedCount();
            StatusMessage = Products.Count == 0 ? "가져올 캠페인/광고그룹이 없습니다." : string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "광고 목록 로드 실패");
            StatusMessage = "광고 목록을 불러오지 못했습니다.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private IEnumerable<ImportGroupNode> AllGroups() =>
        Products.SelectMany(p => p.Campaigns).SelectMany(c => c.Groups);

    /// <summary>
    /// Counts checked groups across the whole tree, including groups hidden by the search.
    /// </summary>
    private void UpdateSelectedCount() => SelectedCount = AllGroups().Count(g => g.IsSelected);

    partial void OnSearchTextChanged(string value) => ApplyFilter();
    /// <summary>
    /// With the search showing only matching groups, checking select-all selects just those groups,
    /// and hidden groups keep their previous state.
    /// </summary>
    partial void OnIsAllSelectedChanged(bool value)
    {
        // 보이는 항목만 선택
        foreach (var g in AllGroups())
            if (g.IsVisible) g.IsSelected = value;
    }

    private void ApplyFilter()
    {
        // A whitespace-only search becomes empty and shows everything.
        var keyword = SearchText.Trim();
        foreach (var p in Products)
        {
            var productVisible = false;
            foreach (var c in p.Campaigns)
            {
                var campaignVisible = false;
                foreach (var g in c.Groups)
                {
                    // A group matches on its own name or on its campaign's name, so searching for
                    // a campaign name shows all of that campaign's groups.
                    var match = string.IsNullOrEmpty(keyword) ||
                                g.GroupName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                                c.CampaignName.Contains(keyword, StringComparison.OrdinalIgnoreCase);
                    g.IsVisible = match;
                    campaignVisible |= match;
                }

                c.IsVisible = campaignVisible;
                // Expansion only opens nodes, so clearing the search leaves them expanded.
                if (campaignVisible && !string.IsNullOrEmpty(keyword)) c.IsExpanded = true; // 검색어 입력 시 펼침
                productVisible |= campaignVisible;
            }

            p.IsVisible = productVisible;
            if (productVisible && !string.IsNullOrEmpty(keyword)) p.IsExpanded = true;
        }
    }

    [RelayCommand]
    private void Import()
    {
        // Selection is taken from every group, visible or not, so items checked before a search
        // are still imported.
        var selections = AllGroups().Where(g => g.IsSelected).Select(g => g.Item).ToList();
        SelectedItems = selections;
        _logger.LogInformation("광고 가져오기: {Count}개 광고그룹", selections.Count);
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);

    private static string ProductName(AdProductType p) => p switch
    {
        AdProductType.PowerLink => "파워링크",
        AdProductType.Shopping => "쇼핑검색",
        AdProductType.Place => "플레이스",
        _ => p.ToString()
    };

    /// <summary>
    /// An unknown or null campaign type returns false, and the PowerLink value it sets then means
    /// nothing, so callers must check the return value.
    /// </summary>
    private static bool TryMapProduct(string? campaignTp, out AdProductType product)
    {
        switch (campaignTp)
        {
            case "WEB_SITE":
                product = AdProductType.PowerLink;
                return true;
            case "SHOPPING":
                product = AdProductType.Shopping;
                return true;
            case "PLACE":
                product = AdProductType.Place;
                return true;
            default:
                product = AdProductType.PowerLink;
                return false;
        }
    }
}
