/*
 * Display model for one product's account registration. The init-only fields are set once, and the
 * text properties show "-" placeholders until the account is registered; only the cash balance and
 * its loaded flag change afterwards.
 */
using BeltaVex.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BeltaVex.ViewModels;

public partial class AccountStatusVm : ObservableObject
{
    public AdProductType Product { get; init; }
    public bool IsRegistered { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string CustomerId { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// Falls back from Label to CustomerId to "-", so a registered account with neither value set
    /// still shows "-".
    /// </summary>
    public string AliasText => IsRegistered
        ? (string.IsNullOrWhiteSpace(Label) ? (string.IsNullOrWhiteSpace(CustomerId) ? "-" : CustomerId) : Label)
        : "-";

    public bool HasAlias => IsRegistered && !string.IsNullOrWhiteSpace(Label);

    public string StatusText => IsRegistered ? "인증완료" : "미인증";

    public string ActiveText => IsRegistered ? "ON" : "OFF";

    public string CustomerIdText => IsRegistered ? CustomerId : "-";

    // 캐시 충전금 (API 조회 결과 주입, 등록 전 "-")
    [ObservableProperty]
    private long _bizMoney;

    [ObservableProperty]
    private bool _bizMoneyLoaded;

    public string BizMoneyText => !IsRegistered ? "-"
        : !BizMoneyLoaded ? "조회 중..."
        : $"{BizMoney:N0}원";

    /// <summary>
    /// BizMoneyText is computed, so each of its two inputs raises its change notification here, or
    /// bindings would keep the old text.
    /// </summary>
    partial void OnBizMoneyChanged(long value) => OnPropertyChanged(nameof(BizMoneyText));
    partial void OnBizMoneyLoadedChanged(bool value) => OnPropertyChanged(nameof(BizMoneyText));
}
