/*
 * Backs the settings dialog, which edits API accounts, the product bid order, the account cycle
 * order, wait times and startup flags. The constructor seeds values from the shared
 * AutoBidSettings, and InitializeAsync then reloads accounts, orders and flags from the stores.
 * Accounts are edited as clones: register, edit, delete and recertify write the whole list through
 * AccountManager straight away. Wait times, both orders and the flags are written only by
 * SaveAsync, which then raises CloseRequested(true); Cancel raises CloseRequested(false) and
 * writes nothing.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BeltaVex.Models;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.AutoBid;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.Storage;
using BeltaVex.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace BeltaVex.ViewModels;

/// <summary>환경설정(기능 > 환경설정) 뷰모델 — 계정 관리 + 입찰 순서 + 대기시간.</summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly AccountManager _accounts;
    private readonly INaverApiAuthValidator _authValidator;
    private readonly ISettingsStore _settingsStore;
    private readonly ILoginStore _loginStore;
    /// <summary>
    /// Shared settings object; SaveAsync writes the dialog's values back into it before persisting
    /// them.
    /// </summary>
    private readonly AutoBidSettings _autoBidSettings;
    private readonly ILogger<SettingsViewModel> _logger;

    public SettingsViewModel(AccountManager accounts, INaverApiAuthValidator authValidator,
        ISettingsStore settingsStore, ILoginStore loginStore, AutoBidSettings autoBidSettings,
        ILogger<SettingsViewModel> logger)
    {
        _accounts = accounts;
        _authValidator = authValidator;
        _settingsStore = settingsStore;
        _loginStore = loginStore;
        _autoBidSettings = autoBidSettings;
        _logger = logger;

        // These assignments go through the generated setters, so the clamp hooks below already
        // apply here; for example, a stored WaitMinutes of 0 shows as 1.
        WaitMinutes = autoBidSettings.WaitMinutes;
        PerBidWaitSeconds = autoBidSettings.PerBidWaitSeconds;
        TargetHoldMinutes = autoBidSettings.TargetHoldMinutes;
        foreach (var p in _autoBidSettings.BidOrder)
            BidOrder.Add(new BidOrderItem(p, ProductName(p)));
        // 계정 목록이 바뀌면 HasNoAccounts 변경을 알린다.
        Accounts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoAccounts));
    }

    /// <summary>
    /// The argument is true after a successful save and false on cancel.
    /// </summary>
    public event Action<bool>? CloseRequested; // (applied)

    /// <summary>등록된 API 계정이 없는지.</summary>
    public bool HasNoAccounts => Accounts.Count == 0;

    [ObservableProperty] private string _selectedSection = "accounts";
    public ObservableCollection<NaverAccount> Accounts { get; } = new();

    // ---- inline 계정 등록 섹션 ----
    [ObservableProperty] private bool _isAccountRegisterView;
    [ObservableProperty] private string _registerTitle = "계정 등록";
    [ObservableProperty] private NaverAccount? _editingAccount;
    /// <summary>
    /// The list instance being edited, or null while registering a new account; EditingAccount is a
    /// clone, so cancelling leaves this instance unchanged.
    /// </summary>
    private NaverAccount? _editingOriginal;

    public ObservableCollection<BidOrderItem> BidOrder { get; } = new();
    public ObservableCollection<AccountOrderItem> AccountOrder { get; } = new();
    /// <summary>
    /// The defaults equal the minimums enforced by the change hooks below.
    /// </summary>
    [ObservableProperty] private int _waitMinutes = 1;
    [ObservableProperty] private int _perBidWaitSeconds = 3;
    [ObservableProperty] private int _targetHoldMinutes = 5;

    /// <summary>대기시간(분)은 최소 1로 보정한다(미만이어도 1).</summary>
    partial void OnWaitMinutesChanged(int value)
    {
        // Assigning inside the hook fires it again with 1, which passes the check, so the
        // recursion stops after one step.
        if (value < 1)
            WaitMinutes = 1;
    }

    /// <summary>입찰별 대기시간(초)은 3초 미만이면 3으로 보정한다.</summary>
    partial void OnPerBidWaitSecondsChanged(int value)
    {
        // A value of 1 is raised to 3, and the re-fired hook then sees 3 and stops.
        if (value < 3)
            PerBidWaitSeconds = 3;
    }

    /// <summary>타겟 유지시간(분)은 5분 미만이면 5로 보정한다.</summary>
    partial void OnTargetHoldMinutesChanged(int value)
    {
        // A value of 2 is raised to 5 in the same way.
        if (value < 5)
            TargetHoldMinutes = 5;
    }
    [ObservableProperty] private bool _autoStartBidding;
    [ObservableProperty] private bool _autoStartWindows;
    [ObservableProperty] private bool _autoLogin;

    /// <summary>계정·상품 순서·계정 순서 로드 + 자동 로그인 설정(LoginPrefs) 로드 + 윈도우 자동실행 상태.</summary>
    public async Task InitializeAsync()
    {
        // Clones keep dialog edits away from the manager's own objects until a commit replaces the
        // list.
        Accounts.Clear();
        foreach (var a in _accounts.Accounts)
            Accounts.Add(Clone(a));
        OnPropertyChanged(nameof(HasNoAccounts));

        // 저장된 상품 순서를 반영한다(저장된 순서가 없으면 현재 설정의 순서).
        var order = EnsureAllProducts(await _settingsStore.LoadBidOrderAsync() ?? _autoBidSettings.BidOrder);
        BidOrder.Clear();
        foreach (var p in order)
            BidOrder.Add(new BidOrderItem(p, ProductName(p)));

        await LoadAccountOrderAsync();

        // A failed load is only logged, so AutoLogin keeps its current value.
        try
        {
            var login = await _loginStore.LoadAsync();
            AutoLogin = login.AutoLogin;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[설정] 자동로그인 설정 로드 실패");
        }

        AutoStartWindows = BeltaVex.Infrastructure.Interop.WindowsAutoStart.IsEnabled();
        AutoStartBidding = await _settingsStore.LoadFlagAsync(AppSettingKeys.AutoStartBidding);
    }

    /// <summary>저장된 계정 순서를 CustomerId 기준으로 채우고, 새로 추가된 계정은 뒤에 붙인다.</summary>
    private async Task LoadAccountOrderAsync()
    {
        // A null result is treated as an empty saved order.
        var saved = await _settingsStore.LoadAccountOrderAsync();
        // 등록된 CustomerId별 표시 — 별칭이 비어 있으면 CustomerId로 대체한다.
        var all = Accounts.Where(a => !string.IsNullOrWhiteSpace(a.CustomerId))
            .GroupBy(a => a.CustomerId.Trim(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                g => string.IsNullOrWhiteSpace(g.First().Label) ? g.Key : g.First().Label,
                StringComparer.Ordinal);

        AccountOrder.Clear();
        // Saved ids with no matching account are dropped, and removing matched ids keeps repeats
        // out. For example, saved [B, X] with accounts A and B gives [B, A].
        foreach (var cid in saved ?? Array.Empty<string>())
        {
            if (all.TryGetValue(cid, out var label))
            {
                AccountOrder.Add(new AccountOrderItem(cid, label));
                all.Remove(cid);
            }
        }
        foreach (var kv in all)
            AccountOrder.Add(new AccountOrderItem(kv.Key, kv.Value));
    }

    // ---------- 등록계정 섹션 (inline 등록 — 필수 값을 다 적어야 등록 가능) ----------

    [RelayCommand]
    private void ShowRegister()
    {
        _editingOriginal = null;
        // New accounts start enabled and stamped with the current local time.
        EditingAccount = new NaverAccount
        {
            IsEnabled = true,
            CreatedAt = DateTime.Now
        };
        RegisterTitle = "계정 등록";
        IsAccountRegisterView = true;
    }

    [RelayCommand]
    private void EditAccount(NaverAccount? account)
    {
        if (account == null) return;
        _editingOriginal = account;
        EditingAccount = Clone(account);
        RegisterTitle = "계정 수정";
        IsAccountRegisterView = true;
    }

    [RelayCommand]
    private async Task DeleteAccountAsync(NaverAccount? account)
    {
        if (account == null) return;
        // When confirmed, the removal is committed immediately rather than waiting for Save.
        var result = MessageBox.Show(
            $"'{account.DisplayName}' API 계정을 삭제하시겠습니까?\n삭제 후에는 되돌릴 수 없습니다.",
            "API 계정 삭제", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        Accounts.Remove(account);
        await CommitAsync();
    }

    [RelayCommand]
    private async Task RecertifyAllAsync()
    {
        // Skips incomplete accounts and those already certifying, certifies the rest one at a
        // time, then commits once.
        var targets = Accounts.Where(a => a.HasAllInputs && !a.IsCertifying).ToList();
        foreach (var a in targets)
            await CertifyOneAsync(a);
        await CommitAsync();
        _logger.LogInformation("[설정] 전체 계정 재인증 {Count}건", targets.Count);
    }

    /// <summary>인라인 계정 등록 — 필수(별칭·CUSTOMER ID·라이선스·비밀키) 미입력 시 등록 불가. 인증 성공 시에만 저장한다.</summary>
    [RelayCommand]
    private async Task RegisterAccountAsync()
    {
        var acc = EditingAccount;
        // The IsCertifying guard stops a second submit while validation is still running.
        if (acc == null || acc.IsCertifying) return;
        if (string.IsNullOrWhiteSpace(acc.Label))
        {
            acc.StatusMessage = "별칭을 입력하세요.";
            return;
        }

        if (!acc.HasAllInputs)
        {
            acc.StatusMessage = "CUSTOMER ID / 액세스 라이선스 / 비밀키를 모두 입력하세요.";
            return;
        }

        // Values are trimmed before the duplicate check and before certification, so stored
        // credentials carry no surrounding spaces.
        acc.Label = acc.Label.Trim();
        acc.CustomerId = acc.CustomerId.Trim();
        acc.AccessLicense = acc.AccessLicense.Trim();
        acc.SecretKey = acc.SecretKey.Trim();

        // The account being edited is excluded so it doesn't clash with itself, and ids match
        // case-insensitively.
        if (Accounts.Any(a => a != _editingOriginal &&
                              string.Equals(a.CustomerId?.Trim(), acc.CustomerId,
                                  StringComparison.OrdinalIgnoreCase)))
        {
            acc.IsCertified = false;
            acc.StatusMessage = "이미 등록된 CUSTOMER ID 입니다.";
            return;
        }

        // Only a certified account is stored; on failure the form stays open showing the
        // validator's message.
        await CertifyOneAsync(acc);
        if (!acc.IsCertified) return;

        if (_editingOriginal == null)
            Accounts.Add(acc);
        else
        {
            // If the original instance is no longer in the list, the edited copy is appended
            // instead.
            var index = Accounts.IndexOf(_editingOriginal);
            if (index >= 0)
                Accounts[index] = acc;
            else
                Accounts.Add(acc);
        }

        _editingOriginal = null;
        EditingAccount = null;
        IsAccountRegisterView = false;
        await CommitAsync();
    }

    [RelayCommand]
    private void CancelRegister()
    {
        _editingOriginal = null;
        EditingAccount = null;
        IsAccountRegisterView = false;
    }

    /// <summary>계정 인증 + 인증 상태/시각/안내 메시지 갱신.</summary>
    private async Task CertifyOneAsync(NaverAccount acc)
    {
        // Without all three credentials, the account is marked uncertified and no validation call
        // is made.
        if (!acc.HasAllInputs)
        {
            acc.IsCertified = false;
            acc.StatusMessage = "CUSTOMER ID / 액세스 라이선스 / 비밀키를 모두 입력하세요.";
            return;
        }

        acc.IsCertifying = true;
        acc.StatusMessage = "인증 중...";
        try
        {
            // A failed result shows the validator's message, or a generic one if that message is
            // null.
            var result = await _authValidator.ValidateAsync(acc.ToCredentials());
            acc.IsCertified = result.Success;
            if (result.Success) acc.CertifiedAt = DateTime.Now;
            acc.StatusMessage = result.Success ? "인증되었습니다." : result.Message ?? "인증에 실패했습니다.";
            _logger.LogInformation("[설정] 계정 인증 {State} (CustomerId {Cid})",
                result.Success ? "성공" : "실패", acc.CustomerId);
        }
        catch (Exception ex)
        {
            // Exceptions become an uncertified state plus a log entry, so callers continue
            // normally.
            acc.IsCertified = false;
            acc.StatusMessage = "인증에 실패했습니다.";
            _logger.LogError(ex, "[설정] 계정 인증 처리 실패");
        }
        finally
        {
            // Always cleared, so an account can't stay stuck in the certifying state after an
            // error.
            acc.IsCertifying = false;
        }
    }

    /// <summary>
    /// Writes the complete current list, so additions, edits and removals are persisted together.
    /// </summary>
    private Task CommitAsync()
        => _accounts.ReplaceAccountsAsync(Accounts.ToList());

    // ---------- 입찰 순서 ----------

    [RelayCommand]
    private void MoveUp(BidOrderItem? item)
    {
        if (item == null) return;
        var i = BidOrder.IndexOf(item);
        // The top item can't move up; an item not in the list has index -1 and is ignored.
        if (i > 0) BidOrder.Move(i, i - 1);
    }

    [RelayCommand]
    private void MoveDown(BidOrderItem? item)
    {
        if (item == null) return;
        var i = BidOrder.IndexOf(item);
        // The last item can't move down, and -1 is excluded as well.
        if (i >= 0 && i < BidOrder.Count - 1) BidOrder.Move(i, i + 1);
    }

    /// <summary>현재 등록 계정과 순서 목록을 맞춘다 — 순서에서 제거된 계정은 빼고, 새로 등록된 계정은 뒤에 붙인다(저장 시 적용).
    /// 식별은 CustomerId 기준이라 별칭(표시명)이 바뀌어도 순서가 유지된다.</summary>
    private void SyncAccountOrderWithAccounts()
    {
        // Uses the same CustomerId-to-label map as LoadAccountOrderAsync. Existing entries keep
        // their position only if their account still exists, and new accounts are appended; for
        // example, order [B, A] with accounts A and C becomes [A, C].
        var current = Accounts.Where(a => !string.IsNullOrWhiteSpace(a.CustomerId))
            .GroupBy(a => a.CustomerId.Trim(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                g => string.IsNullOrWhiteSpace(g.First().Label) ? g.Key : g.First().Label,
                StringComparer.Ordinal);
        var ordered = AccountOrder.Where(o => current.ContainsKey(o.CustomerId)).ToList();
        foreach (var o in ordered)
            current.Remove(o.CustomerId);

        AccountOrder.Clear();
        foreach (var o in ordered)
            AccountOrder.Add(o);
        foreach (var kv in current)
            AccountOrder.Add(new AccountOrderItem(kv.Key, kv.Value));
    }

    // ---------- 입찰 사이클 계정 순서 ----------

    [RelayCommand]
    private void MoveAccountUp(AccountOrderItem? item)
    {
        // Same bounds rules as MoveUp, applied to the account cycle order.
        if (item == null) return;
        var i = AccountOrder.IndexOf(item);
        if (i > 0) AccountOrder.Move(i, i - 1);
    }

    [RelayCommand]
    private void MoveAccountDown(AccountOrderItem? item)
    {
        if (item == null) return;
        var i = AccountOrder.IndexOf(item);
        if (i >= 0 && i < AccountOrder.Count - 1) AccountOrder.Move(i, i + 1);
    }

    // ---------- 저장 / 취소 ----------

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Clamped again before the values are copied into the shared settings.
        if (WaitMinutes < 1)
            WaitMinutes = 1;
        if (PerBidWaitSeconds < 3)
            PerBidWaitSeconds = 3;
        if (TargetHoldMinutes < 5)
            TargetHoldMinutes = 5;

        _autoBidSettings.WaitMinutes = WaitMinutes;
        _autoBidSettings.PerBidWaitSeconds = PerBidWaitSeconds;
        _autoBidSettings.TargetHoldMinutes = TargetHoldMinutes;
        // The product order is taken from the list as the user arranged it.
        _autoBidSettings.BidOrder = BidOrder.Select(b => b.Product).ToList();
        // 계정은 탭에서 목록을 직접 관리(추가/수정/삭제)하므로 그 ViewModel 상태로 갱신하고,
        // 현재 목록과 계정 순서를 맞춰 저장한다.
        SyncAccountOrderWithAccounts();
        _autoBidSettings.AccountOrder = AccountOrder.Select(a => a.CustomerId).ToList();
        // Accounts are written again, so even unsaved edits to the list are persisted here.
        await _accounts.ReplaceAccountsAsync(Accounts.ToList());
        await _settingsStore.SaveBidOrderAsync(_autoBidSettings.BidOrder);
        await _settingsStore.SaveAccountOrderAsync(_autoBidSettings.AccountOrder);

        // 자동로그인(LoginPrefs)을 저장하고(해제 시 리프레시 토큰 삭제) 윈도우 자동실행을 설정한다.
        await _loginStore.SaveAutoLoginAsync(AutoLogin);
        // Turning off auto-login also clears the stored refresh token.
        if (!AutoLogin)
            await _loginStore.SaveRefreshTokenAsync(null);

        // A false return is logged and reported in StatusMessage, but the rest of the save still
        // runs.
        if (!BeltaVex.Infrastructure.Interop.WindowsAutoStart.Set(AutoStartWindows))
        {
            _logger.LogWarning("[설정] 윈도우 자동실행 {State} 실패(레지스트리 접근 불가)",
                AutoStartWindows ? "등록" : "해제");
            StatusMessage = "윈도우 자동실행 설정을 변경하지 못했습니다.";
        }

        await _settingsStore.SaveFlagAsync(AppSettingKeys.AutoStartBidding, AutoStartBidding);
        _logger.LogInformation("환경설정 저장: 계정 {Count}건 · 대기 {Wait}분 · 계정순서 {Accounts} · 상품순서 {Order}",
            Accounts.Count, WaitMinutes, string.Join("→", _autoBidSettings.AccountOrder),
            string.Join("→", _autoBidSettings.BidOrder));
        // Closing is signalled only after every store call has completed.
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);

    // ---------- 헬퍼 ----------

    private static NaverAccount Clone(NaverAccount a) => new()
    {
        Id = a.Id, Label = a.Label, CustomerId = a.CustomerId,
        AccessLicense = a.AccessLicense, SecretKey = a.SecretKey,
        IsEnabled = a.IsEnabled, CreatedAt = a.CreatedAt,
        IsCertified = a.IsCertified, CertifiedAt = a.CertifiedAt
    };

    /// <summary>
    /// Any enum value without a display name shows its enum name.
    /// </summary>
    private static string ProductName(AdProductType p) => p switch
    {
        AdProductType.PowerLink => "파워링크",
        AdProductType.Shopping => "쇼핑검색",
        AdProductType.Place => "플레이스",
        _ => p.ToString()
    };

    /// <summary>
    /// Keeps the first occurrence of each product, then appends the three known products if
    /// missing; for example, [Place, Place] becomes [Place, PowerLink, Shopping].
    /// </summary>
    private static IReadOnlyList<AdProductType> EnsureAllProducts(IReadOnlyList<AdProductType> order)
    {
        var list = new List<AdProductType>();
        foreach (var p in order)
            if (!list.Contains(p)) list.Add(p);
        foreach (var p in new[] { AdProductType.PowerLink, AdProductType.Shopping, AdProductType.Place })
            if (!list.Contains(p)) list.Add(p);
        return list;
    }
}
