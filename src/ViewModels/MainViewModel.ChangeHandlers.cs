/*
 * Partial change handlers for the main view model react when its generated properties change. Each
 * one raises change notifications for the display properties that are derived from the changed
 * value. Several of them also call Rebuild so the filtered, sorted rows match the new state. A tab
 * change clears all row selections, syncs the active product in the credentials service and
 * refreshes account state before rebuilding. The _suppressAccountSelection flag lets internal
 * selection changes skip the one-account sync.
 */
using System.Collections.ObjectModel;
using BeltaVex.Models;
using BeltaVex.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BeltaVex.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>탭 표시명 → 상품유형.</summary>
    private static readonly IReadOnlyDictionary<string, AdProductType> TabProductMap =
        new Dictionary<string, AdProductType>
        {
            ["파워링크"] = AdProductType.PowerLink,
            ["쇼핑검색"] = AdProductType.Shopping,
            ["플레이스"] = AdProductType.Place,
        };

    /// <summary>행 단위 입찰 속성 — 변경 시 자동 저장 대상.</summary>
    private static readonly HashSet<string> PersistedRowProps = new()
    {
        nameof(BidTargetRow.IsAutoBid),
        nameof(BidTargetRow.BidStandard),
        nameof(BidTargetRow.TargetRank),
        nameof(BidTargetRow.MaxBid),
        nameof(BidTargetRow.StartBid),
        nameof(BidTargetRow.AddAmount),
        nameof(BidTargetRow.CurrentBid),
        nameof(BidTargetRow.ManualKeyword),
    };

    partial void OnIsAllSelectedChanged(bool value)
    {
        // Only rows in _filteredSorted are touched, so rows hidden by the current filter keep
        // their previous selection.
        foreach (var row in _filteredSorted)
        {
            row.IsSelected = value;
        }
    }

    partial void OnIsApiRegisteredChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowAuthPrompt));
        OnPropertyChanged(nameof(ShowImportPrompt));
        OnPropertyChanged(nameof(ShowNoTargets));
    }

    partial void OnHasDataChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowImportPrompt));
        OnPropertyChanged(nameof(ShowNoTargets));
    }

    /// <summary>계정 선택(ComboBox 포함)은 한 계정 사용 정책에 따라, 선택된 계정 하나만 "사용" 상태로 만든다.
    /// 다만 내부 선택 상태 정리(Rebuild 등) 과정의 선택은 정책 동기화를 건너뛰기 위해 플래그로 보호한다.</summary>
    partial void OnSelectedAccountChanged(NaverAccount value)
    {
        if (_suppressAccountSelection)
        {
            return;
        }

        // A null selection passes a null Id into SetSelectedForAll.
        _accounts.SetSelectedForAll(value?.Id);
    }

    partial void OnHasVisibleRowsChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowNoTargets));
    }

    partial void OnIsServiceExpiredChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowServiceExpired));
        OnPropertyChanged(nameof(IsServiceActive));
        OnPropertyChanged(nameof(ServicePeriodText));
        OnPropertyChanged(nameof(ServiceRemainText));
        OnPropertyChanged(nameof(ShowAuthPrompt));
        OnPropertyChanged(nameof(ShowImportPrompt));
        OnPropertyChanged(nameof(ShowNoTargets));
        OnPropertyChanged(nameof(CanUseAutoBid));

        // Both branches rebuild the rows, and on expiry the engine is stopped before that rebuild.
        if (value)
        {
            // 기간 만료 즉시 자동입찰 중지 및 안내
            if (_autoBidEngine.IsRunning)
            {
                // The engine is stopped and the toast shown only if it is running, so expiry while
                // idle produces no message.
                _autoBidEngine.Stop();
                ShowToast("서비스 기간이 만료되어 자동입찰을 중지했습니다.", true);
            }

            Rebuild();
        }
        else
        {
            Rebuild();
        }
    }

    partial void OnServiceExpiresAtChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(ServicePeriodText));
        OnPropertyChanged(nameof(ServiceRemainText));
        OnPropertyChanged(nameof(IsServiceExpiringSoon));
    }

    partial void OnIsAutoBidRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(AutoBidButtonText));
        OnPropertyChanged(nameof(CanUseAutoBid));
    }

    partial void OnSelectedAdProductChanged(string value)
    {
        // If IsAllSelected was true, this assignment runs OnIsAllSelectedChanged, which clears the
        // visible rows. The loop below then clears every row in _master, so no selection carries
        // over to the new tab.
        IsAllSelected = false;
        foreach (var row in _master)
        {
            row.IsSelected = false;
        }

        // 새로 보이는 탭에 맞춰 자격증명 서비스의 "활성 상품" 컨텍스트를 동기화한다.
        if (TryCurrentProduct(out var active))
        {
            _credentials.SetActiveProduct(active);
        }
        else
        {
            // When the shown tab does not resolve to a product, the first registered product
            // becomes the active context.
            _credentials.SetActiveProduct(FirstRegisteredProduct());
        }

        UpdateActiveAccountState();

        OnPropertyChanged(nameof(IsAllTab));
        OnPropertyChanged(nameof(IsPowerLinkTab));
        OnPropertyChanged(nameof(IsShoppingTab));
        OnPropertyChanged(nameof(IsPlaceTab));
        OnPropertyChanged(nameof(ShowTextTargetColumn));
        OnPropertyChanged(nameof(ShowMaterialColumn));
        OnPropertyChanged(nameof(TargetColumnHeader));
        RaiseTabPromptChanged();
        RefreshAccountSelector();
        Rebuild();
        // This runs after Rebuild so the count reflects the rows of the newly selected tab.
        BottomMessage = $"{value} · 표시 {_filteredSorted.Count}건";
    }

    partial void OnSelectedCampaignChanged(Campaign value)
    {
        // 캠페인이 바뀌면 광고그룹 선택을 해당 캠페인의 전체(null)로 초기화한 뒤 다시 표시한다.
        SelectedAdGroup = null;
        // If the ad group was not already null, the assignment above has already rebuilt once
        // through OnSelectedAdGroupChanged, so this can be a second rebuild.
        Rebuild();
    }

    partial void OnSelectedAdGroupChanged(AdGroup value)
    {
        Rebuild();
    }
}
