using System;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services.Session;

/// <summary>
/// Each value mirrors a non-valid SessionCheckResult except Unknown, which does not end the session
/// here.
/// </summary>
public enum SessionEndReason
{
    /// <summary>다른 PC에서 같은 아이디로 로그인 → 이 세션의 토큰이 무효화됨.</summary>
    TakenOver,
    /// <summary>결제 만료일이 지남.</summary>
    Expired,
}

/// <summary>이 PC 세션이 끊겼는지 감시.</summary>
public interface ISessionWatchService
{
    void Start();
    void Stop();
    event Action<SessionEndReason>? SessionEnded;
}

/// <summary>
/// 시작해 둔 동안 주기적으로 서버 세션을 확인한다. 다른 PC가 가져갔으면 TakenOver, 만료됐으면 Expired를 한 번 알리고 감시를 끝낸다.
/// 확인 실패(Unknown)는 아무것도 바꾸지 않는다 — 일시적인 네트워크 오류로 로그아웃되지 않도록.
/// </summary>
public sealed class SessionWatchService : ISessionWatchService
{
    /// <summary>세션 확인 주기.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

    private readonly IZentelinApiService _api;
    private readonly ILogger<SessionWatchService> _logger;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;

    public SessionWatchService(IZentelinApiService api, ILogger<SessionWatchService> logger, TimeProvider? timeProvider = null)
    {
        _api = api;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    public event Action<SessionEndReason>? SessionEnded;

    public void Start()
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            if (_cts is not null) return;   // 이미 감시 중
            cts = _cts = new CancellationTokenSource();
        }
        _logger.LogInformation("[세션] 감시 시작");
        _ = WatchAsync(cts);
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_cts is null) return;
            _cts.Cancel();
            _cts = null;
        }
        _logger.LogInformation("[세션] 감시 중지");
    }

    private async Task WatchAsync(CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            using var timer = new PeriodicTimer(CheckInterval, _time);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var result = await _api.CheckSessionAsync(ct).ConfigureAwait(false);
                SessionEndReason? reason = result switch
                {
                    SessionCheckResult.Revoked => SessionEndReason.TakenOver,
                    SessionCheckResult.Expired => SessionEndReason.Expired,
                    _ => null,   // Valid·Unknown: 그대로 유지
                };
                if (reason is null) continue;

                // 끊긴 세션은 더 확인하지 않는다 — 다음 로그인에서 다시 Start
                lock (_gate)
                {
                    if (ct.IsCancellationRequested) return;   // 그 사이 중지됨
                    _cts = null;
                }
                _logger.LogWarning("[세션] 세션 종료 감지: {Reason}", reason.Value);
                SessionEnded?.Invoke(reason.Value);
                return;
            }
        }
        catch (OperationCanceledException)
        {
            // 중지
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[세션] 감시 중 오류 — 감시를 멈춥니다");
            lock (_gate)
            {
                if (ReferenceEquals(_cts, cts)) _cts = null;
            }
        }
        finally
        {
            cts.Dispose();
        }
    }
}
