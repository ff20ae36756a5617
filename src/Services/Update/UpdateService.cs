/*
 * Wraps a Velopack UpdateManager built from the App:UpdateFeedUrl setting. With no feed, or if
 * construction fails, the manager stays null and checks return null or false. CheckAsync asks the
 * feed and wraps a found release in PendingUpdate. DownloadAsync fetches that release, records it
 * in _downloaded and raises UpdateReady. ApplyAndRestart hands it back to Velopack with the
 * after-update argument. CheckAndDownloadUpdateAsync chains the check and the download and reports
 * true once a download exists, which is what ends the background service's loop.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Velopack;

namespace BeltaVex.Services.Update;

/// <summary>
/// Velopack 업데이트 — 피드(App:UpdateFeedUrl)가 없거나 Velopack 으로 설치되지 않은 실행이면
/// 업데이트는 언제나 "없음"이고 예외를 내지 않습니다.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly ILogger<UpdateService> _logger;
    private readonly UpdateManager? _manager;
    /// <summary>
    /// Set only after a download completes and never cleared afterwards. It backs IsUpdatePending
    /// and PendingVersion.
    /// </summary>
    private PendingUpdate? _downloaded;

    public UpdateService(IConfiguration configuration, ILogger<UpdateService> logger)
    {
        _logger = logger;
        var feed = configuration["App:UpdateFeedUrl"];
        if (string.IsNullOrWhiteSpace(feed)) return;
        try
        {
            _manager = new UpdateManager(feed.Trim());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[업데이트] 업데이트 관리자 준비 실패 — 업데이트를 쓰지 않습니다.");
        }
    }

    public bool IsUpdatePending => _downloaded is not null;

    public string? PendingVersion => _downloaded?.Version;

    public event Action<string>? UpdateReady;

    public async Task<PendingUpdate?> CheckAsync(CancellationToken ct = default)
    {
        // The pattern rejects both a null manager and a run that Velopack did not install.
        if (_manager is not { IsInstalled: true }) return null;
        try
        {
            // CheckForUpdatesAsync takes no token, so cancellation is checked once up front. The
            // rethrow below keeps it from being logged as a failure.
            ct.ThrowIfCancellationRequested();
            var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info is null) return null;
            _logger.LogInformation("[업데이트] 새 버전 {Version} 확인 (현재 {Current})",
                info.TargetFullRelease.Version, _manager.CurrentVersion);
            return new PendingUpdate(info);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[업데이트] 새 버전 확인 실패");
            return null;
        }
    }

    public async Task<bool> IsUpdateAvailableAsync(CancellationToken ct = default)
        => await CheckAsync(ct).ConfigureAwait(false) is not null;

    public async Task DownloadAsync(PendingUpdate update, IProgress<int>? progress, CancellationToken ct = default)
    {
        if (_manager is null) throw new InvalidOperationException("업데이트 피드가 설정되지 않았습니다.");
        // Velopack's progress percentages are forwarded only when a reporter is given. If this
        // throws, _downloaded stays unchanged and UpdateReady is not raised.
        await _manager.DownloadUpdatesAsync(update.Info, p => progress?.Report(p), ct).ConfigureAwait(false);
        _downloaded = update;
        _logger.LogInformation("[업데이트] {Version} 내려받기 완료 — 재시작 시 적용", update.Version);
        UpdateReady?.Invoke(update.Version);
    }

    public async Task<bool> CheckAndDownloadUpdateAsync(CancellationToken ct = default)
    {
        // Once something is downloaded, this returns true without contacting the feed again.
        if (_downloaded is not null) return true;
        var update = await CheckAsync(ct).ConfigureAwait(false);
        if (update is null) return false;
        try
        {
            await DownloadAsync(update, null, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[업데이트] {Version} 내려받기 실패", update.Version);
            return false;
        }
    }

    public void ApplyAndRestart(PendingUpdate update)
    {
        if (_manager is null) throw new InvalidOperationException("업데이트 피드가 설정되지 않았습니다.");
        _logger.LogInformation("[업데이트] {Version} 적용 후 재시작", update.Version);
        _manager.ApplyUpdatesAndRestart(update.Info, [UpdateRestartArgs.AfterUpdate]);
    }
}
