/*
 * Backs the main window: it holds the account, bizmoney, service-period, auto-bid and update state
 * that the XAML binds to, plus the campaign, ad group and row collections for the selected
 * ad-product tab. The constructor stores the injected services and gives the auto-bid engine a
 * snapshot callback and a wait-interval getter. It then subscribes to engine, update, credential
 * and account events and applies the current auth state. Initialize must follow with the signed-in
 * user; it seeds the expiry fields and starts a one-minute server status poll and a one-second
 * local countdown tick. Credential and account events that arrive off the UI thread are marshalled
 * onto the dispatcher before they touch bound state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using BeltaVex.Models;
using BeltaVex.Services;
using BeltaVex.Services.AutoBid;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Adgroups;
using BeltaVex.Services.NaverApi.Ads;
using BeltaVex.Services.NaverApi.Bizmoney;
using BeltaVex.Services.NaverApi.Estimates;
using BeltaVex.Services.NaverApi.Keywords;
using BeltaVex.Services.Storage;
using BeltaVex.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeltaVex.Services.ClientPresence;
using BeltaVex.Services.NaverApi.Reports;
using Microsoft.Extensions.Logging;

namespace BeltaVex.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private const int ImportConcurrency = 5;

    private const string PlaceImageBaseUrl = "https://searchad-phinf.pstatic.net/";

    private const int InitialWindow = 150;

    private const int WindowStep = 50;

    private const int MinSpinnerMs = 300;

    private const int EstimateChunkSize = 100;

    private readonly INaverAdApiService _naverApi;
    private readonly IZentelinApiService _zentelinApi;
    private readonly IUpdateService _updateService;
    private readonly MutableCredentialProvider _credentials;
    private readonly AccountManager _accounts;
    private readonly Infrastructure.Storage.AppDataPaths _paths;
    private readonly IBizmoneyService _bizmoneyService;
    private readonly IKeywordService _keywordService;
    private readonly IAdService _adService;
    private readonly IAdgroupService _adgroupService;
    private readonly IEstimateService _estimateService;
    private readonly IKeywordReportService _keywordReportService;
    private readonly IKeywordDataStore _dataStore;
    private readonly ISettingsStore _settingsStore;
    private readonly IAutoBidEngine _autoBidEngine;
    private readonly AutoBidSettings _autoBidSettings;
    private readonly ILogger<MainViewModel> _logger;

    private string? _sortPath;
    private ListSortDirection? _sortDir;

    [ObservableProperty] private UserInfo? _userInfo;
    [ObservableProperty] private string _appVersion = "v" + ClientEnvironment.AppVersion;
    [ObservableProperty] private string _naverCustomerId = string.Empty;
    [ObservableProperty] private long _bizMoney;
    [ObservableProperty] private bool _isApiRegistered;
    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private NaverAccount? _selectedAccount;
    private bool _suppressAccountSelection;

    public ObservableCollection<AccountStatusVm> AccountStatuses { get; } = new();

    public ObservableCollection<NaverAccount> AvailableAccounts { get; } = new();

    public ObservableCollection<ToastMessage> Toasts { get; } = new();

    /// <summary>
    /// Null while AccountStatuses is empty; otherwise the first status entry is treated as the
    /// current account.
    /// </summary>
    public AccountStatusVm? CurrentAccount => AccountStatuses.FirstOrDefault();

    /// <summary>
    /// Both flags are read from AccountManager.HasUsable on each get, so the UI sees a change only
    /// when a change notification for these names is raised.
    /// </summary>
    public bool ShowAccountSelector => _accounts.HasUsable;
    public bool HasAccountInfo => _accounts.HasUsable;

    [ObservableProperty] private bool _hasVisibleRows;
    [ObservableProperty] private bool _isServiceExpired;
    [ObservableProperty] private DateTime? _serviceExpiresAt;
    [ObservableProperty] private bool _isLoadingMore;
    [ObservableProperty] private bool _isAutoBidRunning;
    [ObservableProperty] private bool _isAutoBidWaiting;
    private DateTime? _autoBidNextRunAt;
    [ObservableProperty] private string _autoBidStatusText = "자동입찰 동작 중";
    [ObservableProperty] private string _autoBidWaitCountdownText = string.Empty;
    private DispatcherTimer? _autoBidCountdownTimer;

    public const string AllTab = "전체";

    public IReadOnlyList<string> AdProducts { get; } = ["파워링크", "쇼핑검색", "플레이스"];

    [ObservableProperty] private string _selectedAdProduct = "파워링크";
    [ObservableProperty] private Campaign? _selectedCampaign;
    [ObservableProperty] private AdGroup? _selectedAdGroup;
    [ObservableProperty] private bool _isAllSelected;
    [ObservableProperty] private bool _isUpdateAvailable;
    [ObservableProperty] private string _updateStatus = string.Empty;
    [ObservableProperty] private string _updateReadyMessage = string.Empty;
    [ObservableProperty] private ObservableCollection<Campaign> _campaigns = new();
    [ObservableProperty] private ObservableCollection<AdGroup> _adGroups = new();
    [ObservableProperty] private ObservableCollection<BidTargetRow> _keywords = new();

    public IReadOnlyList<string> SearchFields { get; } = ["전체", "키워드", "캠페인", "광고그룹"];
    [ObservableProperty] private string _selectedSearchField = "전체";
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _bottomMessage = string.Empty;

    public IReadOnlyCollection<string> ImportedAdGroupIds =>
        _importedGroups.Select(g => g.AdGroupId).ToList();

    public event Action? OpenSettingsRequested;
    public event Action<IReadOnlyList<BidTargetRow>>? BatchChangeRequested;
    public event Action? AdImportRequested;
    public event Action<BidTargetRow>? BidLogRequested;
    public event Action<BidTargetRow>? StatChartRequested;
    public event Action<BidTargetRow>? KeywordReportRequested;
    public event Action<IReadOnlyList<ScheduleGroupOption>>? ScheduleTargetRequested;
    public event Action? SortCleared;
    public event Action? AutoBidWindowRequested;

    public event Action? ScrollToTopRequested;

    private int _windowSize = InitialWindow;

    /// <summary>
    /// On the all tab any registered product is enough. On other tabs the tab name must map through
    /// TabProductMap and that product must be registered, so a name the map lacks reads as
    /// unregistered.
    /// </summary>
    public bool IsCurrentTabRegistered =>
        IsAllTab ? _credentials.AnyRegistered : TryCurrentProduct(out var product) && _credentials.IsRegistered(product);

    public string ProductAuthPromptMessage =>
        IsAllTab ? "등록된 API가 없습니다. 환경설정에서 API를 등록해 주세요." : "API가 등록되지 않았습니다. 환경설정에서 등록해 주세요.";

    /// <summary>
    /// Null on the all tab or for any tab name that TabProductMap does not contain.
    /// </summary>
    public AdProductType? CurrentProductFilter => TryCurrentProduct(out var product) ? product : null;

    public string AuthPromptMessage => "환경설정에서 API 인증 후 이용해 주세요.";
    public string ImportPromptMessage => "광고 가져오기로 광고 데이터를 불러오세요.";

    // IsServiceExpired에서 파생되는 표시 조건·문구 (XAML 전부 바인딩).
    public bool ShowAuthPrompt => !IsServiceExpired && !IsCurrentTabRegistered;
    /// <summary>
    /// While the service is active at most one of the three prompts shows: the auth prompt if the
    /// tab is unregistered, the import prompt if it is registered but has no data, and no-targets
    /// if data exists but no row is visible.
    /// </summary>
    public bool ShowImportPrompt => !IsServiceExpired && IsCurrentTabRegistered && !HasData;
    public bool ShowNoTargets => !IsServiceExpired && IsCurrentTabRegistered && HasData && !HasVisibleRows;
    public bool ShowServiceExpired => IsServiceExpired;
    public bool IsServiceActive => !IsServiceExpired;

    // 서비스 만료여도 진행 중인 자동입찰은 해제 버튼을 쓸 수 있게 둔다.
    public bool CanUseAutoBid => !IsServiceExpired || IsAutoBidRunning;

    /// <summary>
    /// The same button toggles, so its label follows IsAutoBidRunning.
    /// </summary>
    public string AutoBidButtonText => IsAutoBidRunning ? "자동입찰 해제" : "자동입찰 시작";

    // UI: 서비스 기간 표시(서비스 종료일 + 남은 시간 한글 형식). 종료일 우선 표시.
    public string ServicePeriodText =>
        ServiceExpiresAt is { } end ? $"서비스 종료일  {end:yyyy-MM-dd HH:mm:ss}" : IsServiceExpired ? "서비스 기간 없음" : "서비스 종료일  -";

    /// <summary>
    /// Uses the coarsest unit that fits. Twenty-four hours or more shows whole days only, one to
    /// twenty-four hours shows hours and minutes, and under an hour shows minutes with two-digit
    /// seconds. For example, 90 seconds left gives TotalMinutes 1.5 and "(1분 30초 남음)", while 40
    /// seconds gives "(40초 남음)".
    /// </summary>
    public string ServiceRemainText
    {
        get
        {
            if (IsServiceExpired)
            {
                return "(만료)";
            }

            if (ServiceExpiresAt is not { } end)
            {
                return string.Empty;
            }

            // Computed against local DateTime.Now on every read; the value only moves on screen
            // because TickServiceCountdown raises a change for it each second.
            var span = end - DateTime.Now;
            if (span <= TimeSpan.Zero)
            {
                return "(만료)";
            }

            if (span.TotalHours >= 24)
            {
                return $"({span.Days}일 남음)";
            }

            if (span.TotalHours >= 1)
            {
                return $"({span.Hours}시간 {span.Minutes}분 남음)";
            }

            return span.TotalMinutes >= 1
                ? $"({span.Minutes}분 {span.Seconds:00}초 남음)"
                : $"({span.Seconds}초 남음)";
        }
    }

    // 만료 임박(24시간 이내): 클라이언트 1초 틱으로 재계산 → 배지 바인딩 갱신.
    public bool IsServiceExpiringSoon =>
        ServiceExpiresAt is { } end && end > DateTime.Now && (end - DateTime.Now).TotalHours < 24;

    /// <summary>
    /// Both timers are created once in StartServicePeriodPolling and reused after
    /// StopServicePeriodPolling.
    /// </summary>
    private DispatcherTimer? _servicePollTimer;
    private DispatcherTimer? _serviceTickTimer;

    // 선택된 광고상품 컬럼 표시(광고상품별 분기).
    public bool ShowTextTargetColumn => IsAllTab || IsPowerLinkTab;
    public bool ShowMaterialColumn => !IsPowerLinkTab;
    public string TargetColumnHeader => IsAllTab ? "대상" : IsPowerLinkTab ? "키워드" : "소재";
    public bool IsAllTab => SelectedAdProduct == AllTab;
    public bool IsPowerLinkTab => SelectedAdProduct == "파워링크";
    public bool IsShoppingTab => SelectedAdProduct == "쇼핑검색";
    public bool IsPlaceTab => SelectedAdProduct == "플레이스";

    private int _suppressRowEventsDepth;
    private List<AdImportItem> _importedGroups = new();
    private CancellationTokenSource? _avgBidCts;

    private readonly List<BidTargetRow> _master = new();
    private List<BidTargetRow> _filteredSorted = new();

    private int _rebuildToken;
    private bool _autoStartBiddingTried;
    private int _cycleTotal;

    [ObservableProperty] private bool _isBatchUpdating;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatchUpdateProgressText))]
    private int _batchUpdateDone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatchUpdateProgressText))]
    private int _batchUpdateTotal;

    // ---- 계정 / 비즈머니 ---------------------------------------------------
    private readonly Dictionary<string, long> _bizmoneyByAccount = new(StringComparer.Ordinal);
    private const string BizmoneyShortStatus = "비즈머니 부족";
    private readonly Dictionary<BidTargetRow, (long MaxBid, long AddAmount, long CurrentBid, long StartBid)> _amountSnap = new();

    // ---- 자동입찰 표시 버퍼링(렉 방지) -------------------------------------
    private readonly HashSet<BidTargetRow> _pendingAvgBidRows = new();
    private readonly HashSet<AutoBidLogEntry> _cycleSeen = new();
    private CancellationTokenSource? _persistCts;

    public MainViewModel(
        INaverAdApiService naverApi,
        IZentelinApiService zentelinApi,
        IUpdateService updateService,
        MutableCredentialProvider credentials,
        AccountManager accounts,
        IBizmoneyService bizmoneyService,
        IKeywordService keywordService,
        IAdService adService,
        IAdgroupService adgroupService,
        IEstimateService estimateService,
        IKeywordReportService keywordReportService,
        IKeywordDataStore dataStore,
        ISettingsStore settingsStore,
        IAutoBidEngine autoBidEngine,
        AutoBidSettings autoBidSettings,
        Infrastructure.Storage.AppDataPaths paths,
        ILogger<MainViewModel> logger)
    {
        _naverApi = naverApi;
        _zentelinApi = zentelinApi;
        _updateService = updateService;
        _credentials = credentials;
        _accounts = accounts;
        _paths = paths;
        _bizmoneyService = bizmoneyService;
        _keywordService = keywordService;
        _adService = adService;
        _adgroupService = adgroupService;
        _estimateService = estimateService;
        _keywordReportService = keywordReportService;
        _dataStore = dataStore;
        _settingsStore = settingsStore;
        _autoBidEngine = autoBidEngine;
        _autoBidSettings = autoBidSettings;
        _logger = logger;

        // The interval is passed as a lambda that reads WaitInterval on each call, so later
        // settings changes reach the engine without calling Configure again.
        _autoBidEngine.Configure(BuildAutoBidSnapshot, () => _autoBidSettings.WaitInterval);
        // Two handlers share LogEmitted; both run for every log entry, in subscription order.
        _autoBidEngine.LogEmitted += OnAutoBidLog;
        _autoBidEngine.LogEmitted += OnAutoBidProgress;
        _autoBidEngine.RunningChanged += OnAutoBidRunningChanged;
        _autoBidEngine.CycleChanged += OnAutoBidCycleChanged;
        _autoBidEngine.BizmoneyRefreshed += OnBizmoneyRefreshed;
        _updateService.UpdateReady += OnUpdateReady;

        // 세션 중간에 적용된 업데이트가 이후 서비스 기간 재검사에 배너를 덮어쓰지 않도록,
        // 만든 시점에 이미 대기 중이면 그 즉시 배너를 띄워둔다(보류가 없으면 아무 표시 안 함).
        if (_updateService.IsUpdatePending)
        {
            ApplyUpdatePending(_updateService.PendingVersion, false);
        }

        // Auth state is applied once before the CredentialsChanged subscription, so bound flags
        // are correct even if credentials never change.
        ApplyAuthState();
        _credentials.CredentialsChanged += OnCredentialsChanged;
        // StopServicePeriodPolling detaches only the UpdateReady handler; these credential,
        // account and engine handlers stay attached for the object's lifetime.
        _accounts.Changed += OnAccountsChanged;
        RefreshAccountSelector();
    }

    /// <summary>
    /// BottomMessage relies on IsApiRegistered, which ApplyAuthState already set in the
    /// constructor. A default ExpiresAt means no known end: ServiceExpiresAt becomes null and the
    /// service counts as active. An ExpiresAt of yesterday marks it expired at once, before the
    /// first server poll.
    /// </summary>
    public void Initialize(UserInfo user)
    {
        UserInfo = user;
        BottomMessage = IsApiRegistered ? ImportPromptMessage : AuthPromptMessage;
        ServiceExpiresAt = user.ExpiresAt != default ? user.ExpiresAt : null;
        IsServiceExpired = user.ExpiresAt != default && user.ExpiresAt <= DateTime.Now;
        StartServicePeriodPolling();
    }

    /// <summary>
    /// False for any tab name TabProductMap lacks, including the all tab if it has no entry.
    /// </summary>
    private bool TryCurrentProduct(out AdProductType product) =>
        TabProductMap.TryGetValue(SelectedAdProduct, out product);

    /// <summary>
    /// Checks products in fixed order (PowerLink, Shopping, Place) and falls back to PowerLink when
    /// none is registered, so the result alone does not prove that any product is registered.
    /// </summary>
    private AdProductType FirstRegisteredProduct()
    {
        foreach (var product in new[] { AdProductType.PowerLink, AdProductType.Shopping, AdProductType.Place })
        {
            if (_credentials.IsRegistered(product))
            {
                return product;
            }
        }

        return AdProductType.PowerLink;
    }

    /// <summary>
    /// Only the two exact strings are mapped; every other campaign type, including an unrecognised
    /// one, is treated as PowerLink.
    /// </summary>
    private static AdProductType ProductTypeOf(string campaignType) => campaignType switch
    {
        "SHOPPING" => AdProductType.Shopping,
        "PLACE" => AdProductType.Place,
        _ => AdProductType.PowerLink,
    };

    /// <summary>
    /// Timers and their Tick handlers are created only when null, so repeated calls do not stack
    /// handlers. The trailing CheckServicePeriodAsync fetches status immediately instead of waiting
    /// for the first minute tick.
    /// </summary>
    private void StartServicePeriodPolling()
    {
        if (_servicePollTimer == null)
        {
            _servicePollTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            // The handler is async and raised by the dispatcher, so the try/catch keeps a failed
            // check from escaping onto the UI thread. ConfigureAwait(true) resumes there, where
            // bound properties are set.
            _servicePollTimer.Tick += async (_, _) =>
            {
                try
                {
                    await CheckServicePeriodAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[서비스] 기간 폴링 처리 실패");
                }
            };
        }

        _servicePollTimer.Start();

        if (_serviceTickTimer == null)
        {
            _serviceTickTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _serviceTickTimer.Tick += (_, _) => TickServiceCountdown();
        }

        _serviceTickTimer.Start();
        _ = CheckServicePeriodAsync();
    }

    /// <summary>
    /// Timers are only stopped, not disposed, so a later StartServicePeriodPolling resumes the same
    /// instances. The UpdateReady handler is removed here and is not re-added by a restart.
    /// </summary>
    public void StopServicePeriodPolling()
    {
        _servicePollTimer?.Stop();
        _serviceTickTimer?.Stop();
        _updateService.UpdateReady -= OnUpdateReady;
    }

    /// <summary>
    /// Only the clock changes these two computed properties, so they are re-notified every second.
    /// When the end time passes, the service is marked expired locally within a second instead of
    /// waiting up to a minute for the poll. The tick never clears the flag; only
    /// CheckServicePeriodAsync can do that.
    /// </summary>
    private void TickServiceCountdown()
    {
        try
        {
            OnPropertyChanged(nameof(ServiceRemainText));
            OnPropertyChanged(nameof(IsServiceExpiringSoon));
            if (!IsServiceExpired && ServiceExpiresAt is { } end && end <= DateTime.Now)
            {
                IsServiceExpired = true;
                _logger.LogInformation("[서비스] 이용기간 종료({End:yyyy-MM-dd HH:mm:ss}) — 기능 잠금", end);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[서비스] 카운트다운 처리 실패");
        }
    }

    /// <summary>
    /// A failed fetch or a null status leaves every field unchanged. Otherwise the server's expiry
    /// and expired flag replace the local values, so the server can move the end time or reopen a
    /// service that the local tick had marked expired.
    /// </summary>
    private async Task CheckServicePeriodAsync()
    {
        ServicePeriod? status;
        try
        {
            // Passes a default token, so the call cannot be cancelled from here.
            status = await _zentelinApi.GetServiceStatusAsync(default).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[서비스] 기간 폴링 실패(상태 유지)");
            return;
        }

        if (status == null)
        {
            return;
        }

        // Assigned even when the server sends no end time, which clears the countdown text until a
        // later poll returns one.
        ServiceExpiresAt = status.ExpiresAt;
        if (status.ExpiresAt is { } end && UserInfo != null)
        {
            UserInfo.ExpiresAt = end;
            // Changing a member of UserInfo raises no notification by itself, so bindings on
            // UserInfo are refreshed manually.
            OnPropertyChanged(nameof(UserInfo));
        }

        var expired = status.IsExpired;
        // Info-level logging only when the expired state flips; routine polls that confirm the
        // state log at debug level.
        if (expired != IsServiceExpired)
        {
            IsServiceExpired = expired;
            _logger.LogInformation(
                "[서비스] 기간 상태 갱신: 만료={Expired} 종료시각={End:yyyy-MM-dd HH:mm:ss} (서버 status='{Status}', daysLeft={DaysLeft}, hasService={HasService})",
                expired, status.ExpiresAt, status.Status, status.DaysLeft, status.HasService);
        }
        else
        {
            _logger.LogDebug(
                "[서비스] 기간 확인: 만료={Expired} status='{Status}' daysLeft={DaysLeft}",
                expired, status.Status, status.DaysLeft);
        }
    }

    [RelayCommand]
    private void OpenServiceSite()
    {
        var url = Infrastructure.AppUrls.ServiceSite;
        try
        {
            // UseShellExecute lets the OS open the URL with its default handler; a failure is only
            // logged, so the command never throws into the UI.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[서비스] 사이트 열기 실패: {Url}", url);
        }
    }

    private void OnCredentialsChanged()
    {
        // CredentialsChanged may be raised on a worker thread. Invoke runs ApplyAuthState
        // synchronously on the UI thread and blocks the raiser until it finishes. With no
        // Application present, the method runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(ApplyAuthState);
            return;
        }

        ApplyAuthState();
    }

    private void OnAccountsChanged()
    {
        // Re-invokes itself on the dispatcher, where CheckAccess then passes. The selector is
        // refreshed before Rebuild, and report prewarming starts last.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(OnAccountsChanged);
            return;
        }

        RefreshAccountSelector();
        Rebuild();
        PrewarmKeywordReport();
    }

    /// <summary>
    /// Skipped unless authenticated. The prewarm runs on the thread pool without being awaited, so
    /// an account switch does not wait for the report, and a failure is logged and ignored.
    /// </summary>
    private void PrewarmKeywordReport()
    {
        if (!_credentials.IsAuthenticated)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _keywordReportService.PrewarmAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[추천키워드] 보고서 예열 실패(무시)");
            }
        });
    }
}
