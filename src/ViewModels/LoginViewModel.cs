using System.Diagnostics;
using System.Windows;
using BeltaVex.Infrastructure;
using BeltaVex.Models;
using BeltaVex.Services;
using BeltaVex.Services.Storage;
using BeltaVex.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace BeltaVex.ViewModels;

/// <summary>
/// 로그인 화면 뷰모델. 로그인 성공 시 LoginSucceeded 이벤트로 MainWindow 전환을 알린다.
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    private readonly IZentelinApiService _zentelinApi;
    private readonly ILoginStore _loginStore;
    private readonly ILogger<LoginViewModel> _logger;
    /// <summary>
    /// While true, property-change handlers skip writing to the login store, so restoring saved
    /// prefs does not write them back.
    /// </summary>
    private bool _suppressPersist;

    public string AppVersion => "v" + BeltaVex.Services.ClientPresence.ClientEnvironment.AppVersion;

    private static string SignupUrl => AppUrls.Signup;
    private static string FindIdPwUrl => AppUrls.FindIdPw;

    public LoginViewModel(
        IZentelinApiService zentelinApi,
        ILoginStore loginStore,
        ILogger<LoginViewModel> logger)
    {
        _zentelinApi = zentelinApi;
        _loginStore = loginStore;
        _logger = logger;
    }

    /// <summary>
    /// [자동로그인]이 켜져 있으면 저장된 리프레시 토큰으로 자동 로그인을 시도한다.
    /// 성공 시 LoginSucceeded를 발사하고 true, 그렇지 않으면 false.
    /// 토큰이 없거나 만료되면 수동 로그인으로 폴백(토큰 정리).
    /// </summary>
    public async Task<bool> TryAutoLoginAsync()
    {
        LoginPrefs prefs;
        try { prefs = await _loginStore.LoadAsync(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Login] 설정 로드 실패");
            // If loading fails, defaults are used: SaveId on, AutoLogin off, no saved ID, so no
            // auto-login is attempted.
            prefs = new LoginPrefs(true, false, string.Empty);
        }

        // 저장된 아이디/체크박스 상태 복원 (이벤트에서 또 저장되지 않도록 억제)
        _suppressPersist = true;
        SaveId = prefs.SaveId;
        AutoLogin = prefs.AutoLogin;
        if (prefs.SaveId && !string.IsNullOrWhiteSpace(prefs.SavedId)) UserId = prefs.SavedId;
        // Must be reset before any user edit, or later checkbox changes would never be saved.
        _suppressPersist = false;

        // 자동로그인이 꺼져 있으면 토큰이 남아 있어도 시도하지 않는다
        if (!prefs.AutoLogin) return false;

        // Auto-login only needs the stored refresh token; an empty or missing token falls back to
        // manual login.
        var refreshToken = await _loginStore.LoadRefreshTokenAsync();
        if (string.IsNullOrEmpty(refreshToken)) return false;
        try
        {
            IsBusy = true;
            StatusMessage = "자동 로그인 중...";

            var result = await _zentelinApi.RefreshAsync(refreshToken);
            if (result is null)
            {
                // 만료·세션 종료 → 토큰 정리 후 수동 로그인으로
                await _loginStore.SaveRefreshTokenAsync(null);
                return false;
            }

            // The refresh token returned by the refresh call replaces the stored one before the
            // screen switch.
            await _loginStore.SaveRefreshTokenAsync(result.RefreshToken);
            _logger.LogInformation("[Login] 자동 로그인 성공: {UserId}", result.User.UserId);
            LoginSucceeded?.Invoke(result.User);
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions keep the stored token, so a later start can retry after, e.g., a network
            // failure.
            _logger.LogWarning(ex, "[Login] 자동 로그인 실패 — 수동 로그인으로 전환");
            return false;
        }
        finally
        {
            IsBusy = false;
            // The status is cleared in every path, including early returns and exceptions.
            StatusMessage = string.Empty;
        }
    }

    /// <summary>로그인 성공 시 발화 — App/MainWindow 쪽에서 구독해 화면 전환.</summary>
    public event Action<UserInfo>? LoginSucceeded;

    // --- 입력값 ---
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _userId = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _password = string.Empty;

    [ObservableProperty] private bool _autoLogin;
    [ObservableProperty] private bool _saveId = true;
    [ObservableProperty] private string _errorMessage = string.Empty;

    private bool CanLogin() =>
        !IsBusy && !string.IsNullOrWhiteSpace(UserId) && !string.IsNullOrWhiteSpace(Password);

    /// <summary>AutoLogin 변경을 설정에 저장(초기화 중엔 억제). 끄면 저장된 토큰도 정리.</summary>
    partial void OnAutoLoginChanged(bool value)
    {
        if (_suppressPersist) return;
        _ = _loginStore.SaveAutoLoginAsync(value);
        // Turning auto-login off also deletes the stored token. Both saves are fire-and-forget, so
        // their failures are not observed here.
        if (!value) _ = _loginStore.SaveRefreshTokenAsync(null);
    }

    /// <summary>SaveId 변경을 설정에 저장(초기화 중엔 억제).</summary>
    partial void OnSaveIdChanged(bool value)
    {
        if (_suppressPersist) return;
        // Turning SaveId off saves an empty ID, so the stored ID is cleared.
        _ = _loginStore.SaveIdPrefAsync(value, value ? UserId.Trim() : string.Empty);
    }

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        ErrorMessage = string.Empty;
        await ExecuteAsync(async () =>
        {
            try
            {
                var attempt = await _zentelinApi.LoginAsync(UserId.Trim(), Password, force: false);

                // 다른 PC 에서 이미 접속 중 → 사용자 확인 후 강제 로그인
                if (attempt.Outcome == LoginOutcome.AlreadyLoggedIn)
                {
                    if (!ConfirmTakeover(attempt))
                    {
                        ErrorMessage = "다른 PC 에서 접속 중이어서 로그인하지 않았습니다.";
                        return;
                    }
                    // The second attempt passes force: true; its outcome is checked below like a
                    // normal login.
                    attempt = await _zentelinApi.LoginAsync(UserId.Trim(), Password, force: true);
                }

                var result = attempt.Result;
                // Any outcome other than Success, including a second AlreadyLoggedIn, is reported
                // as wrong credentials.
                if (attempt.Outcome != LoginOutcome.Success || result is null)
                {
                    ErrorMessage = "아이디 또는 비밀번호가 올바르지 않습니다.";
                    return;
                }

                // 로그인 설정 저장 (SaveId 기준 ID 저장)
                await _loginStore.SaveIdPrefAsync(
                    SaveId,
                    SaveId ? UserId.Trim() : string.Empty);

                // 자동로그인: 리프레시 토큰을 저장해 다음 실행 시 시도
                await _loginStore.SaveAutoLoginAsync(AutoLogin);
                // The token is stored only when auto-login is on; otherwise any old token is
                // cleared.
                await _loginStore.SaveRefreshTokenAsync(AutoLogin ? result.RefreshToken : null);

                _logger.LogInformation("로그인 성공: {UserId}", UserId);
                LoginSucceeded?.Invoke(result.User);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "로그인 처리 중 오류 (API {Api})", AppUrls.ApiBaseUrl);
                ErrorMessage = $"서버 연결에 실패했습니다. 잠시 후 다시 시도해주세요.\n({AppUrls.ApiHostText})";
            }
        }, busyMessage: "로그인 중...");

        // CanLogin depends on IsBusy, which has no change notification for this command, so
        // re-evaluate it after the busy period ends.
        LoginCommand.NotifyCanExecuteChanged();
    }

    /// <summary>이미 다른 PC 에서 접속 중일 때 강제 로그인 확인창을 띄운다. 예(Yes)면 true.</summary>
    private static bool ConfirmTakeover(LoginAttempt attempt)
    {
        var device = string.IsNullOrWhiteSpace(attempt.OtherDeviceName) ? "다른 PC" : attempt.OtherDeviceName;
        // The login time line appears only when the server supplied a timestamp.
        var since = attempt.OtherLoginAt is { } at
            ? $"\n접속 시각: {at:yyyy-MM-dd HH:mm}"
            : string.Empty;
        var msg =
            "이미 다른 PC 에서 접속 중입니다.\n\n" +
            $"접속 PC: {device}{since}\n\n" +
            "기존 접속을 종료하고 이 PC 에서 로그인할까요?\n" +
            "기존 PC 의 앱은 로그인 화면으로 돌아갑니다.";
        var result = MessageBox.Show(msg, "중복 로그인", MessageBoxButton.YesNo, MessageBoxImage.Question);
        return result == MessageBoxResult.Yes;
    }

    [RelayCommand]
    private void OpenSignup() => OpenUrl(SignupUrl);

    [RelayCommand]
    private void OpenFindIdPw() => OpenUrl(FindIdPwUrl);

    private void OpenUrl(string url)
    {
        // UseShellExecute is required for the shell to open a URL in the default browser. Failures
        // are only logged.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception ex) { _logger.LogWarning(ex, "외부 링크 열기 실패: {Url}", url); }
    }
}
