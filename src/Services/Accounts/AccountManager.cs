using BeltaVex.Models;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.Storage;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services.Accounts;

/// <summary>
/// ★ 다중 네이버 계정 관리 + 상품별 선택 + 자격불량 판정.
///
/// 역할:
/// - 계정 목록 CRUD (라벨/CUSTOMER_ID/액세스라이선스/비밀키 + 등록일).
/// - **상품(파워링크/쇼핑/플레이스)별 선택 계정 1개** 관리 — 상품마다 다른 계정 가능.
/// - 각 상품의 선택 계정을 <see cref="MutableCredentialProvider"/>에 상품별로 주입한다.
///
/// ★ **자격불량(Unusable) 판정**:
///   계정이 비활성(IsEnabled=false), 미인증(IsCertified=false) 또는 필수 입력 누락이면 사용불가로 판정한다.
///   • 선택된 계정이 자격불량이 되면 해당 상품 선택을 해제하고,
///     사용 가능한 계정이 있으면 첫 계정으로 자동 갱신한다.
/// </summary>
public sealed class AccountManager
{
    /// <summary>
    /// Fixed set of products that reconcile, select-all and the provider map walk; a product
    /// missing here is never selected or supplied with keys.
    /// </summary>
    private static readonly AdProductType[] AllProducts =
        { AdProductType.PowerLink, AdProductType.Shopping, AdProductType.Place };

    private readonly ISettingsStore _store;
    private readonly MutableCredentialProvider _credentials;
    private readonly ILogger<AccountManager> _logger;

    /// <summary>
    /// Guards both the account list and the selection; properties return copies so callers never
    /// iterate the live list.
    /// </summary>
    private readonly object _lock = new();
    // 전체 계정(자격 있음/없음 모두)
    private readonly List<NaverAccount> _accounts = [];
    // 상품 → 선택 계정 Id (없으면 미선택)
    private readonly Dictionary<AdProductType, string> _selection = new();

    /// <summary>계정 목록/선택이 바뀌었음(UI가 구독).</summary>
    public event Action? Changed;

    public AccountManager(ISettingsStore store, MutableCredentialProvider credentials, ILogger<AccountManager> logger)
    {
        _store = store;
        _credentials = credentials;
        _logger = logger;
    }

    // -------- 초기화/저장 --------

    /// <summary>저장소에서 계정/상품별 선택을 불러오고 선택을 재조정한다.</summary>
    public async Task InitializeAsync()
    {
        try
        {
            var stored = await _store.LoadAccountsAsync().ConfigureAwait(false);
            var map = await _store.LoadProductAccountMapAsync().ConfigureAwait(false);
            // Loaded data replaces the current state as a whole, and the stored selection is
            // reconciled before anyone reads it, so stale Ids from storage never reach the
            // provider.
            lock (_lock)
            {
                _accounts.Clear();
                foreach (var s in stored) _accounts.Add(FromStored(s));
                _selection.Clear();
                foreach (var kv in map) _selection[kv.Key] = kv.Value;
                // Reconcile may change the selection here, but it is not written back; storage
                // keeps the old map until the next save.
                ReconcileSelectionLocked();
            }
            ApplyToProvider();
            _logger.LogInformation("[계정] 초기화 완료: 계정 {Count}건", stored.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[계정] 초기화 실패");
        }
    }

    // -------- 조회 --------

    /// <summary>전체 계정(자격 없음 포함).</summary>
    public IReadOnlyList<NaverAccount> Accounts { get { lock (_lock) { return [.. _accounts]; } } }

    /// <summary>사용 가능(활성+인증+필수 갖춤) 계정만.</summary>
    public IReadOnlyList<NaverAccount> UsableAccounts
    {
        get { lock (_lock) { return [.. _accounts.Where(IsUsable)]; } }
    }

    /// <summary>사용 가능 계정이 있는지.</summary>
    public bool HasUsable { get { lock (_lock) { return _accounts.Any(IsUsable); } } }

    /// <summary>상품의 선택 계정(자격 없거나 미선택이면 null).</summary>
    public NaverAccount? GetSelected(AdProductType product)
    {
        lock (_lock)
        {
            if (_selection.TryGetValue(product, out var id))
            {
                var a = _accounts.FirstOrDefault(a => a.Id == id);
                if (a is not null && IsUsable(a)) return a;
            }
            return null;
        }
    }

    // -------- 변경 --------

    /// <summary>상품의 선택 계정을 바꾼다(null/빈 값=미선택). provider 갱신·저장 후 Changed 발행.</summary>
    public void SetSelected(AdProductType product, string? accountId)
    {
        lock (_lock)
        {
            // No reconcile runs here, so an Id that matches no account or an unusable one is
            // stored as given; GetSelected then returns null and the provider gets Empty for that
            // product until the next reconcile.
            if (string.IsNullOrEmpty(accountId)) _selection.Remove(product);
            else _selection[product] = accountId!;
        }
        ApplyToProvider();
        // Saving is fire-and-forget; failures are only logged inside PersistSelectionAsync, and
        // two quick calls may finish saving in either order.
        _ = PersistSelectionAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// 상품 파워/쇼핑/플레이스를 모두 동일 계정으로 선택한다 (빈 값이면 선택 해제).
    /// </summary>
    public void SetSelectedForAll(string? accountId)
    {
        lock (_lock)
        {
            foreach (var product in AllProducts)
            {
                if (string.IsNullOrEmpty(accountId)) _selection.Remove(product);
                else _selection[product] = accountId!;
            }
        }
        ApplyToProvider();
        _ = PersistSelectionAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// CUSTOMER_ID로 계정 자격을 조회한다(상품 선택은 바꾸지 않음).
    /// 일치하는 사용 가능 계정이 없으면 Empty.
    /// </summary>
    public NaverApiCredentials GetCredentialsByCustomerId(string customerId)
    {
        if (string.IsNullOrWhiteSpace(customerId)) return NaverApiCredentials.Empty;
        var key = customerId.Trim();
        lock (_lock)
        {
            // Matching is exact after trimming both sides, so case differences do not match; if
            // several usable accounts share an ID, the first in list order wins.
            var a = _accounts.FirstOrDefault(a => IsUsable(a)
                && string.Equals(a.CustomerId?.Trim(), key, StringComparison.Ordinal));
            return a?.ToCredentials() ?? NaverApiCredentials.Empty;
        }
    }

    /// <summary>사용 가능 계정들의 고유 CUSTOMER_ID 목록.</summary>
    public IReadOnlyList<string> UsableCustomerIds
    {
        get
        {
            lock (_lock)
            {
                // Blank IDs are dropped after trimming, and duplicates across accounts are listed
                // once.
                return _accounts.Where(IsUsable)
                    .Select(a => a.CustomerId?.Trim() ?? string.Empty)
                    .Where(c => c.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
            }
        }
    }

    /// <summary>계정 목록 전체를 교체(그리드 저장)하고 선택을 재조정한다.</summary>
    public async Task ReplaceAccountsAsync(IEnumerable<NaverAccount> accounts)
    {
        lock (_lock)
        {
            _accounts.Clear();
            foreach (var a in accounts)
            {
                // Accounts without an Id get a new one here, and the caller's objects are changed
                // in place, so the grid sees the assigned Id too.
                if (string.IsNullOrEmpty(a.Id)) a.Id = Guid.NewGuid().ToString("N");
                _accounts.Add(a);
            }
            ReconcileSelectionLocked();
        }
        // The provider and Changed are updated before anything is written, so listeners see the
        // new list even if both saves then fail.
        ApplyToProvider();
        Changed?.Invoke();
        await PersistAccountsAsync().ConfigureAwait(false);
        await PersistSelectionAsync().ConfigureAwait(false);
    }

    // -------- 내부 --------

    /// <summary>사용 가능 판정(활성 + 인증 + 필수 입력).</summary>
    private static bool IsUsable(NaverAccount a)
        => a.IsEnabled && a.IsCertified && a.HasAllInputs;

    /// <summary>선택 중인 계정이 자격불량이면 해제하고, 사용 가능한 계정이 있으면 첫 계정으로 자동 재선택.</summary>
    private void ReconcileSelectionLocked()
    {
        var usable = _accounts.Where(IsUsable).ToList();
        foreach (var product in AllProducts)
        {
            // A selection is kept only if its Id is still among usable accounts, so a disabled,
            // uncertified or incomplete account, or a deleted one, loses the product.
            var keep = _selection.TryGetValue(product, out var id)
                && usable.Any(a => a.Id == id);
            if (!keep)
            {
                // Falls back to the first usable account in list order, so reordering the list on
                // replace changes which account a product gets after its selection goes bad. With
                // no usable account the entry is removed, not set to an empty Id.
                if (usable.Count > 0) _selection[product] = usable[0].Id;   // 자동 선택
                else _selection.Remove(product);                            // 미선택(자격불량)
            }
        }
    }

    /// <summary>현재 선택을 provider에 반영(선택 계정 자격, 없으면 Empty).</summary>
    private void ApplyToProvider()
    {
        // The map is built under the lock but handed over after release, so the provider call
        // never runs while this lock is held.
        Dictionary<AdProductType, NaverApiCredentials> map;
        lock (_lock)
        {
            map = [];
            foreach (var product in AllProducts)
            {
                // Every product gets an entry, Empty when unselected or unusable, so a product
                // whose account went away loses its old keys.
                NaverApiCredentials creds = NaverApiCredentials.Empty;
                if (_selection.TryGetValue(product, out var id))
                {
                    var a = _accounts.FirstOrDefault(a => a.Id == id);
                    if (a is not null && IsUsable(a)) creds = a.ToCredentials();
                }
                map[product] = creds;
            }
        }
        _credentials.SetProductCredentials(map);
    }

    private async Task PersistAccountsAsync()
    {
        try
        {
            List<StoredAccount> stored;
            // Snapshot under the lock, then save outside it, because awaiting inside a lock
            // statement is not allowed.
            lock (_lock) stored = [.. _accounts.Select(ToStored)];
            await _store.SaveAccountsAsync(stored).ConfigureAwait(false);
        }
        catch (Exception ex) { _logger.LogError(ex, "[계정] 계정 저장 실패"); }
    }

    private async Task PersistSelectionAsync()
    {
        try
        {
            Dictionary<AdProductType, string> map;
            lock (_lock) map = new(_selection);
            await _store.SaveProductAccountMapAsync(map).ConfigureAwait(false);
        }
        catch (Exception ex) { _logger.LogError(ex, "[계정] 상품별 선택 저장 실패"); }
    }

    // -------- 변환 --------

    private static NaverAccount FromStored(StoredAccount s) => new()
    {
        Id = string.IsNullOrEmpty(s.Id) ? Guid.NewGuid().ToString("N") : s.Id,
        Label = s.Label,
        CustomerId = s.CustomerId,
        AccessLicense = s.ApiKey,
        SecretKey = s.SecretKey,
        IsEnabled = s.IsEnabled,
        CreatedAt = s.CreatedAt,
        IsCertified = s.IsCertified,
        CertifiedAt = s.CertifiedAt,
    };

    /// <summary>문자열은 앞뒤 공백을 제거하고 null은 빈 값으로, 등록일이 없으면 현재 시각으로 채운다.</summary>
    private static StoredAccount ToStored(NaverAccount a) => new(
        a.Id,
        a.Label?.Trim() ?? string.Empty,
        a.CustomerId?.Trim() ?? string.Empty,
        a.AccessLicense?.Trim() ?? string.Empty,
        a.SecretKey?.Trim() ?? string.Empty,
        a.IsEnabled,
        a.IsCertified,
        a.CertifiedAt,
        a.CreatedAt ?? DateTime.Now);
}
