using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services.Update;

/// <summary>
/// 실행 중 주기적으로 새 버전을 확인해 미리 내려받습니다. 준비되면 업데이트 서비스가
/// <see cref="IUpdateService.UpdateReady"/> 를 알립니다(적용은 재시작 시).
/// </summary>
public sealed class UpdateBackgroundService(IUpdateService updates, ILogger<UpdateBackgroundService> logger)
    : BackgroundService
{
    /// <summary>첫 확인 전 대기 — 시작 시 확인(런처)과 겹치지 않게.</summary>
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(FirstDelay, stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                // 이미 내려받았으면 더 확인하지 않는다.
                if (await updates.CheckAndDownloadUpdateAsync(stoppingToken).ConfigureAwait(false))
                    return;
                await Task.Delay(Interval, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // 종료
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[업데이트] 백그라운드 확인 중단");
        }
    }
}
