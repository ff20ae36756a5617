using System.IO;
using BeltaVex.Infrastructure;
using BeltaVex.Infrastructure.DI;
using BeltaVex.Infrastructure.Interop;
using BeltaVex.Infrastructure.Storage;
using BeltaVex.Models;
using BeltaVex.Services;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.AutoBid;
using BeltaVex.Services.ClientPresence;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.Session;
using BeltaVex.Services.Storage;
using BeltaVex.Services.Update;
using BeltaVex.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Velopack;

namespace BeltaVex;

/// <summary>
/// 애플리케이션 진입점. DI 호스트 구성 및 로그인 → 메인 순서로 창을 띄웁니다.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Velopack 은 WPF 가 뜨기 전에 설치·업데이트 훅을 처리해야 하므로 직접 Main 을 둡니다.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        if (UpdateRestartArgs.IsAfterUpdate(args)) UpdateSplash.Show();
        app.Run();
    }

    private IHost? _host;

    /// <summary>로그아웃 진행 중 중복 트리거 방지 (강제 종료·만료가 겹칠 수 있음).</summary>
    private bool _loggingOut;

    /// <summary>세션 감시기 종료 알림 핸들러 — 로그아웃 시 구독을 해제합니다.</summary>
    private Action<SessionEndReason>? _sessionEndedHandler;

    /// <summary>
    /// 시작 시 업데이트 확인을 기다리는 최대 시간 — 넘기면 확인을 건너뛰고 현재 버전으로 시작합니다.
    /// </summary>
    private static readonly TimeSpan StartupCheckBudget = TimeSpan.FromSeconds(10);

    /// <summary>단일 실행 보장 — 종료 시 해제합니다.</summary>
    private SingleInstanceGuard? _singleInstance;
    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // BindingTraceFilter is installed before any window or binding is created.
        BindingTraceFilter.Install();

        // ── 단일 실행 보장 ─────────────────
        // 두 개가 뜨면 로그인·자동입찰·presence·저장 파일이 꼬입니다.
        // 업데이트 재시작 직후에는 기존 인스턴스가 뮤텍스를 풀 때까지 잠깐 기다렸다가 이어받습니다.
        bool afterUpdate = UpdateRestartArgs.IsAfterUpdate(e.Args);
        // Normally the wait is zero, so a second launch fails at once. After an update restart the
        // old process may still hold the mutex, so the wait is up to RestartWait.
        if (!SingleInstanceGuard.TryAcquire(
                wait: afterUpdate ? SingleInstanceGuard.RestartWait : TimeSpan.Zero,
                out _singleInstance))
        {
            if (afterUpdate)
            {
                UpdateSplash.Close();
            }
            // The running instance receives ActivationRequested and brings its window to the
            // front; this process then exits without a login.
            SingleInstanceGuard.SignalExistingInstance();
            Shutdown();
            return;
        }

        if (_singleInstance is not null)
        {
            // The event may be raised off the UI thread, so window work is queued on the
            // Dispatcher.
            _singleInstance.ActivationRequested += () => Dispatcher.BeginInvoke(ActivateCurrentWindow);
        }

        // 로그: 콘솔 + 일자별 파일
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Information)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                Path.Combine(AppDataPaths.LogDir, "zentelin-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 64 * 1024 * 1024,   // 한 파일 64 MB 상한
                rollOnFileSizeLimit: true,              // 상한 도달 시 .001.log 로 분할
                retainedFileCountLimit: 200,            // 최대 200개 유지(+날짜 지나면 정리)
                retainedFileTimeLimit: TimeSpan.FromDays(30),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .Enrich.FromLogContext()
            .CreateLogger();

        try
        {
            // 설정(appsettings.json + 환경별 설정 + 환경변수) 로드 → 호스트 DI 구성
            _host = Host.CreateDefaultBuilder()
                .UseContentRoot(AppContext.BaseDirectory)
                .UseSerilog()   // 호스트 내부 로그(IHostLifetime 등)도 Serilog 파일·콘솔로 수렴
                .ConfigureServices((context, services) => services.RegisterAppServices(context.Configuration))
                .Build();

            IConfiguration config = _host.Services.GetRequiredService<IConfiguration>();
            // AppUrls must be set before any window or service that reads the API or home URL is
            // created.
            AppUrls.Configure(config);   // API·홈 URL 을 설정에서 읽어 둡니다
            IHostEnvironment hostEnv = _host.Services.GetRequiredService<IHostEnvironment>();
            Log.Information("[환경] {Env} | 배포대상 {Target} | API {Api} | 홈 {Home} | 업데이트 피드 {Feed}",
                hostEnv.EnvironmentName,
                config["App:BuildTarget"] ?? "(로컬)",
                AppUrls.ApiBaseUrl,
                AppUrls.HomeBaseUrl,
                config["App:UpdateFeedUrl"] ?? "(없음)");
            // 진단: 두 출처가 어긋나면 예전(잘못) build 다운로드임이 로그로 드러납니다.
            Log.Information("[버전] 표기 {Shown} | 설치(sq.version) {Installed} | 어셈블리 {Assembly} | 실행 폴더 {Dir}",
                ClientEnvironment.AppVersion,
                ClientEnvironment.InstalledVersionText ?? "(설치본 아님)",
                ClientEnvironment.AssemblyVersionText,
                ClientEnvironment.BaseDirectory);

            // Hosted services start before the update check and login, both of which resolve
            // services from this host.
            await _host.StartAsync();

            // ── 업데이트 런처 ─
            // 새 버전이 있으면 전용 런처 창(대기 → 내려받기 → 재시작)을 띄우고 여기서 기다립니다.
            // 교체가 진행되면 true — 로그인 없이 끝내고(재시작은 Velopack 이 수행),
            // 실패·없음이면 현재 버전으로 계속합니다.
            // 런처 창이 닫혀도 앱이 끝나지 않도록 확인 동안은 명시 종료 모드로 둡니다.
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            try
            {
                // True means Velopack has taken over and will restart the app, so no login is
                // shown; the host and mutex are released in OnExit.
                if (await RunUpdateLauncherAsync())
                {
                    return;
                }
            }
            finally
            {
                ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;
            }

            // ShowLoginWindow is async void and returns at its first await, so OnStartup finishes
            // while auto-login is still running.
            ShowLoginWindow();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "애플리케이션 시작 실패");
            UpdateSplash.Close();
            System.Windows.MessageBox.Show(
                $"시작 중 오류가 발생했습니다:\n{ex.Message}",
                "오류",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            // Exit code 1 marks a failed start; OnExit still runs and disposes the host if it was
            // built.
            Shutdown(1);
        }
    }

    /// <summary>
    /// 시작 시 업데이트를 확인하고, 있으면 전용 런처에서 대기 → 내려받기 → 준비 → 재시작을 처리합니다.
    /// 교체가 진행되면 true (진행률은 LauncherWindow 가 그립니다).
    /// 업데이트가 없거나 실패하면 false — 현재 버전으로 로그인 화면을 띄웁니다.
    /// 투명 스플래시는 런처 Show 뒤에 닫습니다.
    /// </summary>
    private async Task<bool> RunUpdateLauncherAsync()
    {
        LauncherWindow? launcher = null;
        try
        {
            // ★ 확인은 정해진 예산 안에서만 기다립니다.
            IUpdateService updates = _host!.Services.GetRequiredService<IUpdateService>();
            Task<PendingUpdate?> check = updates.CheckAsync();
            // If the check is still running when the budget ends, it is left running and its
            // result is ignored; startup goes on with the current version.
            Task first = await Task.WhenAny(check, Task.Delay(StartupCheckBudget)).ConfigureAwait(true);
            // WhenAny returns the task that finished first; anything other than the check itself
            // means the budget ran out.
            if (!ReferenceEquals(first, check))
            {
                Log.Warning("[업데이트] 시작 시 확인이 {Seconds}초 안에 끝나지 않아 건너뜁니다.",
                    StartupCheckBudget.TotalSeconds);
                return false;
            }
            PendingUpdate? pending = await check.ConfigureAwait(true);
            if (pending is null) return false;

            Log.Information("[업데이트] 시작 시 새 버전 {Version} 확인 — 런처를 표시합니다.", pending.Version);
            Microsoft.Extensions.Logging.ILogger<LauncherWindow> logger =
                _host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LauncherWindow>>();
            launcher = new LauncherWindow(updates, pending, logger);
            MainWindow = launcher;
            launcher.Show();
            UpdateSplash.Close();
            return await launcher.RunAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // 예외가 시작 파이프라인 전체를 멈추면 안 됩니다 — 현재 버전으로 진행합니다.
            Log.Warning(ex, "[업데이트] 런처 처리 실패 — 현재 버전으로 실행합니다.");
            return false;
        }
        finally
        {
            try
            {
                // Without AllowClose, Close could be refused by the launcher, and on the success
                // path the replacement could then be held up.
                launcher?.AllowClose();
                launcher?.Close();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[업데이트] 런처 닫기 실패(무시)");
            }
        }
    }

    /// <summary>
    /// 이미 실행 중인 단일 인스턴스의 창을 깨웁니다(트레이 상주+숨김 상태여도 띄워 옴).
    /// </summary>
    private void ActivateCurrentWindow()
    {
        try
        {
            Log.Information("[중복실행] 이미 실행 중이므로 기존 창을 활성화합니다.");
            System.Windows.Window? window = MainWindow;
            if (window is null) return;

            // 메인 창은 자체 복원 경로로 되살립니다(트레이 숨김 포함).
            if (window is MainWindow main)
            {
                main.RestoreWindow();
                return;
            }

            // 로그인 전에는 MainWindow 가 로그인 창을 가리킵니다.
            if (!window.IsVisible)
                window.Show();
            if (window.WindowState == System.Windows.WindowState.Minimized)
                window.WindowState = System.Windows.WindowState.Normal;
            window.Activate();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "중복 실행 감지 후 창 활성화 실패");
        }
    }

    /// <summary>
    /// 저장된 다계정과 자동입찰 순서 설정을 복원합니다.
    /// </summary>
    private async Task RestoreAccountsAsync()
    {
        try
        {
            // 계좌 목록·활성은 복원을 끝내고, 그다음 자동입찰 설정을 불러옵니다.
            await _host!.Services.GetRequiredService<AccountManager>().InitializeAsync();

            try
            {
                ISettingsStore settings = _host.Services.GetRequiredService<ISettingsStore>();
                AutoBidSettings autoBid = _host.Services.GetRequiredService<AutoBidSettings>();
                IReadOnlyList<AdProductType> bidOrder = await settings.LoadBidOrderAsync();
                // An empty or missing saved order keeps the default order in AutoBidSettings
                // instead of replacing it with nothing.
                if (bidOrder is not null && bidOrder.Count > 0)
                    autoBid.BidOrder = bidOrder;
                IReadOnlyList<string> accountOrder = await settings.LoadAccountOrderAsync();
                if (accountOrder is not null && accountOrder.Count > 0)
                    autoBid.AccountOrder = accountOrder;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "자동입찰 순서 설정 로드 실패(기본 순서 사용)");
            }

            // 등록된 첫 상품을 활성으로 복원 — 재시작 뒤 다시 고르라고 강요하지 않도록
            MutableCredentialProvider provider = _host.Services.GetRequiredService<MutableCredentialProvider>();
            // The first registered product in this fixed order becomes active; if none is
            // registered, the active product stays as it was.
            foreach (AdProductType product in new[] { AdProductType.PowerLink, AdProductType.Shopping, AdProductType.Place })
            {
                if (provider.IsRegistered(product))
                {
                    provider.SetActiveProduct(product);
                    break;
                }
            }

            Log.Information("저장된 다계정 복원 완료");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "저장된 다계정 복원 실패");
        }
    }

    /// <summary>
    /// 로그인(또는 자동 로그인) 직후, 이 계정의 폴더를 잡고 그 계정의 저장 데이터를 불러옵니다.
    /// </summary>
    private async Task PrepareUserDataAsync(UserInfo user)
    {
        try
        {
            AppDataPaths paths = _host!.Services.GetRequiredService<AppDataPaths>();
            // 계정 ID 로 사용자 폴더를 잡습니다.
            paths.SetUser(user.UserId);
            Log.Information("[데이터] 사용자 폴더: {Dir}", paths.UserDir);
            // 저장된 다계정을 다시 등록 — 재시작해도 "계정 한도" 경고가 헛나지 않도록
            await RestoreAccountsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[데이터] 사용자 데이터 준비 실패");
            System.Windows.MessageBox.Show(
                $"사용자 데이터 폴더를 준비하지 못했습니다.\n{ex.Message}",
                "오류", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// 로그인 창을 띄웁니다. 저장된 토큰으로 자동 로그인되면 창을 보이지 않고 바로 메인으로 넘어갑니다.
    /// </summary>
    private async void ShowLoginWindow()
    {
        LoginWindow loginWindow = _host!.Services.GetRequiredService<LoginWindow>();
        // The handler is attached before the auto-login attempt, so a successful auto-login also
        // goes through it.
        loginWindow.ViewModel.LoginSucceeded += async user =>
        {
            try
            {
                await PrepareUserDataAsync(user).ConfigureAwait(true);

                // 접속현황 보고와 세션 감시를 시작합니다.
                _ = _host.Services.GetRequiredService<IClientPresenceService>().StartAsync(default);
                _host.Services.GetRequiredService<ISessionWatchService>().Start();

                // The main window is shown before the login window closes, so the window count
                // never drops to zero. The login window is closed even when auto-login never
                // showed it, since WPF counts it as open either way.
                ShowMainWindow(user);
                loginWindow.Close();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "로그인 후 화면 전환 실패");
                System.Windows.MessageBox.Show(
                    $"로그인 후 초기화에 실패했습니다.\n{ex.Message}",
                    "오류", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        };

        // Until login, MainWindow points at the login window; ActivateCurrentWindow uses this to
        // raise the login window during a duplicate launch.
        MainWindow = loginWindow;

        bool autoLoggedIn = false;
        try
        {
            autoLoggedIn = await loginWindow.ViewModel.TryAutoLoginAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "자동 로그인 시도 실패");
        }
        if (!autoLoggedIn)
        {
            loginWindow.Show();
        }
        // The splash is closed on both paths, after the login window is shown or after auto-login
        // succeeded without showing it.
        UpdateSplash.Close();
    }

    /// <summary>
    /// 로그아웃·강제로그아웃 뒤의 부수 정리 — 안 해도 되지만 하던 일은 매듭짓습니다.
    /// presence 삭제는 팀 가시성에 중요합니다(안 지워지면 "접속 중"이 남음).
    /// 각 단계는 타임아웃을 둬 창 닫기가 걸리지 않게 합니다. 절대 예외를 밖으로 내지 않습니다.
    /// </summary>
    private async Task LogoutCleanupAsync()
    {
        try
        {
            _host!.Services.GetRequiredService<ISessionWatchService>().Stop();
            // 저장된 자동 로그인 토큰을 먼저 지웁니다 — 아래 네트워크 단계가 실패해도 다음 시작에 자동 로그인되지 않게.
            await _host.Services.GetRequiredService<ILoginStore>().SaveRefreshTokenAsync(null, default);
            // One 5-second token covers both presence stop and server logout, so together they
            // take at most about 5 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _host.Services.GetRequiredService<IClientPresenceService>().StopAsync(cts.Token);
            await _host.Services.GetRequiredService<IZentelinApiService>().LogoutAsync(cts.Token).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "로그아웃 정리 실패");
        }
    }

    /// <summary>
    /// 로그인 화면으로 복귀 — 로그아웃 버튼과 강제 로그아웃이 같은 함수를 씁니다.
    /// </summary>
    /// <param name="mainWindow">현재 떠 있는 목록 창 — 로그인 창을 띄운 뒤 닫습니다.</param>
    /// <param name="notice">로그인 창 아래에 보일 안내 — null 이면 안내 문구 없이 로그인 창만 엽니다.</param>
    private async Task ReturnToLoginAsync(MainWindow mainWindow, string? notice)
    {
        // Force logout and session expiry can both fire while a logout is already awaiting; this
        // flag makes the second call a no-op until the old window is closed and the user state is
        // cleared.
        if (_loggingOut) return;
        _loggingOut = true;
        // Disabling the window stops further clicks, including a second logout, while the awaits
        // below run.
        mainWindow.IsEnabled = false;

        // 세션·폴링 정지는 저장·창을 건드리기 전에 멈춥니다.
        DetachSessionWatch();
        mainWindow.ViewModel.StopServicePeriodPolling();
        _host!.Services.GetRequiredService<IAutoBidEngine>().Stop();

        await LogoutCleanupAsync().ConfigureAwait(true);   // presence 지우기·토큰 폐기

        // 대기 중인 저장을 비웁니다 — 실패해도 로그아웃은 진행합니다.
        try
        {
            await mainWindow.ViewModel.FlushPendingPersistAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[데이터] 로그아웃 전 저장 실패");
        }

        // 새 로그인 창을 먼저 만든 뒤 메인 창을 닫습니다 — 창 개수가 0 이 되어 앱이 종료되지 않도록.
        ShowLoginWindow();
        // The login window was already created and assigned as MainWindow before this close, so
        // closing the main window never leaves zero windows under OnLastWindowClose and the app
        // keeps running.
        mainWindow.Close();

        try
        {
            _host!.Services.GetRequiredService<AppDataPaths>().ClearUser();
            _host.Services.GetRequiredService<IAutoBidEngine>().ClearHistory();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[데이터] 로그아웃 정리 실패");
        }
        // The flag is cleared only after ClearUser and ClearHistory, so a late session event
        // cannot start a second return while the old user's folder is still set.
        _loggingOut = false;

        if (!string.IsNullOrEmpty(notice))
        {
            System.Windows.MessageBox.Show(
                notice,
                "알림",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// 세션 감시기 종료 알림에 꽂은 핸들러를 제거합니다.
    /// 로그아웃·종료 때 호출되어, 로그인 창으로 돌아간 뒤 닫힌 창에 알림이 가지 않게 합니다.
    /// </summary>
    private void DetachSessionWatch()
    {
        if (_sessionEndedHandler is null) return;
        try
        {
            _host!.Services.GetRequiredService<ISessionWatchService>().SessionEnded -= _sessionEndedHandler;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[세션] 감시 구독 해제 실패(무시)");
        }
        _sessionEndedHandler = null;
    }

    /// <summary>
    /// 로그인 성공 후 메인 창을 띄우고, 메인 화면의 요청(설정·일괄 변경·광고 가져오기 등)에 각 창을 연결합니다.
    /// </summary>
    private void ShowMainWindow(UserInfo user)
    {
        MainWindow mainWindow = _host!.Services.GetRequiredService<MainWindow>();
        AutoBidWindow? autoBidWindow = null;
        mainWindow.InitializeUser(user);
        mainWindow.LogoutRequested += async (_, _) => await ReturnToLoginAsync(mainWindow, null);
        // The handler is stored so DetachSessionWatch can remove this exact delegate; each login
        // replaces it.
        _sessionEndedHandler = reason =>
        {
            // SessionEnded can be raised off the UI thread, and ReturnToLoginAsync changes
            // windows, so it is marshalled to the Dispatcher.
            Dispatcher.Invoke(() =>
            {
                // 이유별 안내 문구만 로그인 창으로 돌아가 보여 줍니다.
                string notice = reason switch
                {
                    SessionEndReason.TakenOver => "다른 PC 에서 로그인되어 접속이 종료되었습니다.",
                    _ => "로그인 세션이 만료되었습니다. 다시 로그인해 주세요.",
                };
                _ = ReturnToLoginAsync(mainWindow, notice);
            });
        };
        _host.Services.GetRequiredService<ISessionWatchService>().SessionEnded += _sessionEndedHandler;

        // '관리자' 버튼 → 설정 창(모달). 메인 창을 부모로 둬 같은 창 위에 뜹니다.
        mainWindow.ViewModel.OpenSettingsRequested += () =>
        {
            SettingsWindow win = _host.Services.GetRequiredService<SettingsWindow>();
            win.Owner = mainWindow;
            win.ShowDialog();
        };

        // 변경 팝업 → 계정 일괄 변경 창(모달). OK 때만 메인 목록에 반영합니다.
        mainWindow.ViewModel.BatchChangeRequested += rows =>
        {
            BatchChangeWindow win = _host.Services.GetRequiredService<BatchChangeWindow>();
            win.Owner = mainWindow;
            win.ViewModel.Initialize(rows);
            // The batch result is applied only when the dialog returns true and Result is not
            // null; Cancel leaves the list unchanged.
            if (win.ShowDialog() == true && win.ViewModel.Result is { } s)
            {
                _ = mainWindow.ViewModel.ApplyBatchChangeAsync(rows, s);
            }
        };

        // 광고 가져오기 → 전체 광고그룹 트리에서 고르는 창(모달, OK 시 메인 대상 목록 갱신)
        mainWindow.ViewModel.AdImportRequested += () =>
        {
            AdImportWindow win = _host.Services.GetRequiredService<AdImportWindow>();
            win.ViewModel.SetPreselectedAdGroupIds(mainWindow.ViewModel.ImportedAdGroupIds);
            win.ViewModel.SetProductFilter(mainWindow.ViewModel.CurrentProductFilter);
            win.Owner = mainWindow;
            if (win.ShowDialog() == true)
            {
                _ = mainWindow.ViewModel.ImportAdGroupsAsync(win.ViewModel.SelectedItems, true, win.ViewModel.ScopeProducts);
            }
        };

        // 입찰조절 상세 보기 → 입찰 조절 로그 창(모달, 대상 행의 광고그룹·키워드를 넘김)
        mainWindow.ViewModel.BidLogRequested += row =>
        {
            BidLogWindow win = _host.Services.GetRequiredService<BidLogWindow>();
            win.Owner = mainWindow;
            win.ViewModel.Initialize(row);
            win.ShowDialog();
        };

        // 성과 차트 → 대상 행의 일자별 성과 차트 창(모달)
        mainWindow.ViewModel.StatChartRequested += row =>
        {
            StatChartWindow win = _host.Services.GetRequiredService<StatChartWindow>();
            win.Owner = mainWindow;
            win.ViewModel.Initialize(row);
            win.ShowDialog();
        };

        // 타겟 설정 → 시간 조절 대상(타겟팅) 창 — 메인에서 고른 광고그룹을 넘기고, 저장은 창 안에서.
        mainWindow.ViewModel.ScheduleTargetRequested += groups =>
        {
            ScheduleTargetWindow win = _host.Services.GetRequiredService<ScheduleTargetWindow>();
            win.Owner = mainWindow;
            win.ViewModel.Initialize(groups);
            win.ViewModel.Saved += summary => mainWindow.ViewModel.NotifyScheduleSaved(summary);
            win.ShowDialog();
        };

        // 키워드 → 키워드 성과 창(모달). 고른 키워드를 돌려받아 메인 대상 행에 반영합니다.
        mainWindow.ViewModel.KeywordReportRequested += row =>
        {
            KeywordReportWindow win = _host.Services.GetRequiredService<KeywordReportWindow>();
            win.Owner = mainWindow;
            win.ViewModel.Initialize(row);
            win.ViewModel.KeywordChosen += keyword =>
                mainWindow.ViewModel.ApplyKeywordFromReport(row, keyword);
            win.ShowDialog();
        };

        // 우측 '광고주 추가' 버튼 → 본 프로그램 앞에 뜨는 자동입찰 입력창(비모달·한 창 재사용).
        // 기존 창이 열려 있으면 새로 만들지 않고 맨 앞으로만 가져옵니다.
        mainWindow.ViewModel.AutoBidWindowRequested += () =>
        {
            // IsVisible is checked as well as null, so a window that is hidden but not closed is
            // replaced with a new one.
            if (autoBidWindow is not null && autoBidWindow.IsVisible)
            {
                if (autoBidWindow.WindowState == System.Windows.WindowState.Minimized)
                    autoBidWindow.WindowState = System.Windows.WindowState.Normal;
                autoBidWindow.Activate();
                return;
            }
            autoBidWindow = _host.Services.GetRequiredService<AutoBidWindow>();
            autoBidWindow.Owner = mainWindow;
            // Clearing the field on close means the next request creates a new window instead of
            // using a closed one.
            autoBidWindow.Closed += (_, _) => autoBidWindow = null;
            autoBidWindow.Show();
        };

        MainWindow = mainWindow;

        mainWindow.Show();
        UpdateSplash.Close();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        if (_host != null)
        {
            try
            {
                DetachSessionWatch();   // 종료 경로가 어떻든 세션 감시 알림에 남지 않도록
                _host.Services.GetRequiredService<ISessionWatchService>().Stop();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[세션] 감시 중지 실패(무시)");
            }
            // 접속현황(presence)을 최대 3초 안에 지우고 종료합니다.
            try
            {
                // WPF may end the process once OnExit returns, so presence is cleared with a
                // blocking call limited to 3 seconds, and the host below is stopped the same way.
                _host.Services.GetRequiredService<IClientPresenceService>().StopBlocking(TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[접속현황] 종료 보고 실패(무시)");
            }
            _host.StopAsync().GetAwaiter().GetResult();
            _host.Dispose();
        }
        // The logger is flushed after the host stops, so messages logged during shutdown are still
        // written to file.
        Log.CloseAndFlush();
        // The single-instance mutex is released last, so a restarting instance cannot start while
        // this one is still cleaning up.
        _singleInstance?.Dispose(); _singleInstance = null;
        base.OnExit(e);
    }
}
