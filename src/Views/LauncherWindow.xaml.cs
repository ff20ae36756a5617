using System.ComponentModel;
using System.Windows;
using BeltaVex.Services;
using BeltaVex.Services.Update;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Views;

/// <summary>
/// 시작 시 새 버전이 있을 때의 전용 런처 — 대기 → 내려받기(진행률) → 적용·재시작.
/// </summary>
public partial class LauncherWindow : Window
{
    /// <summary>내려받기 전 잠깐 새 버전을 보여 주는 대기 시간.</summary>
    private static readonly TimeSpan WaitBeforeDownload = TimeSpan.FromSeconds(1);

    private readonly IUpdateService _updates;
    private readonly PendingUpdate _update;
    private readonly ILogger<LauncherWindow> _logger;
    private bool _allowClose;

    public LauncherWindow(IUpdateService updates, PendingUpdate update, ILogger<LauncherWindow> logger)
    {
        InitializeComponent();
        _updates = updates;
        _update = update;
        _logger = logger;
    }

    /// <summary>교체가 진행되면 true, 실패하면 false(현재 버전으로 계속).</summary>
    public async Task<bool> RunAsync()
    {
        try
        {
            StatusText.Text = $"새 버전 v{_update.Version} 이(가) 있습니다. 잠시 후 내려받습니다.";
            await Task.Delay(WaitBeforeDownload);

            StatusText.Text = $"v{_update.Version} 내려받는 중...";
            var progress = new Progress<int>(p =>
            {
                DownloadBar.Value = p;
                PercentText.Text = $"{p}%";
            });
            await _updates.DownloadAsync(_update, progress);

            StatusText.Text = "업데이트를 적용하고 다시 시작합니다...";
            _updates.ApplyAndRestart(_update);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[업데이트] 런처에서 {Version} 적용 실패 — 현재 버전으로 실행합니다.", _update.Version);
            return false;
        }
    }

    /// <summary>진행 중에는 사용자가 닫지 못하게 막아 두고, 끝난 뒤 이것으로 풉니다.</summary>
    public void AllowClose() => _allowClose = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose) e.Cancel = true;
        base.OnClosing(e);
    }
}
