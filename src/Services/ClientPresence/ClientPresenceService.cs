/*
 * Decides when presence reports are sent; the API service does the actual reporting. StartAsync
 * records a new token source and subscribes to the engine event under `_gate`, sends Connect with
 * the current running state, then starts the heartbeat loop only if that same source is still
 * current. The loop sends Heartbeat with `IsRunning` each interval until cancelled. StopAsync
 * takes the source and the loop out under the lock, unsubscribes, cancels and awaits the loop,
 * disposes the source, then sends Disconnect. Bid-status reports go out on every engine change
 * without being awaited.
 */
using BeltaVex.Services.AutoBid;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services.ClientPresence;

/// <summary>
/// 접속현황 보고 서비스. 보고 자체(토큰·재발급·실패 무시)는 <see cref="IZentelinApiService.ReportClientPresenceAsync"/>가 맡고,
/// 여기서는 언제 무엇을 보낼지만 정한다: 시작 시 connect, 주기적으로 heartbeat,
/// 자동입찰 시작·중지(<see cref="IAutoBidEngine.RunningChanged"/>)마다 bid-status, 중지 시 disconnect.
/// </summary>
public sealed class ClientPresenceService : IClientPresenceService
{
    /// <summary>생존 신호 주기.</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(1);

    private readonly IZentelinApiService _api;
    private readonly IAutoBidEngine _engine;
    private readonly ILogger<ClientPresenceService> _logger;
    /// <summary>
    /// Drives the PeriodicTimer, so a substituted TimeProvider controls when heartbeats fire.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards `_heartbeatCts`, `_heartbeatLoop` and the event subscription together, so Start and
    /// Stop see them change as one step.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Non-null means a session is active; its identity tells StartAsync whether the session it
    /// began is still the current one.
    /// </summary>
    private CancellationTokenSource? _heartbeatCts;
    private Task? _heartbeatLoop;

    public ClientPresenceService(
        IZentelinApiService api,
        IAutoBidEngine engine,
        ILogger<ClientPresenceService> logger,
        TimeProvider? timeProvider = null)
    {
        _api = api;
        _engine = engine;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            if (_heartbeatCts is not null) return;   // 이미 보고 중
            cts = _heartbeatCts = new CancellationTokenSource();
            // Subscribing inside the lock pairs it with setting `_heartbeatCts`, so StopAsync
            // unsubscribes exactly when it finds a session to stop.
            _engine.RunningChanged += OnRunningChanged;
        }

        _logger.LogInformation("[접속현황] 보고 시작");
        // Sent outside the lock so the network call does not hold `_gate`; StopAsync can run
        // meanwhile and clear the session.
        await _api.ReportClientPresenceAsync(ClientPresenceReport.Connect, _engine.IsRunning, ct).ConfigureAwait(false);

        // Compares by reference rather than checking for null, so if Stop and a new Start both
        // happen during Connect, this older call does not start a loop for the newer session.
        lock (_gate)
        {
            // 접속 보고 중에 중지됐으면 생존 신호를 시작하지 않는다
            if (ReferenceEquals(_heartbeatCts, cts))
                _heartbeatLoop = HeartbeatLoopAsync(cts.Token);
        }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        CancellationTokenSource? cts;
        Task? loop;
        lock (_gate)
        {
            // Both fields are cleared before the null check, so a second StopAsync returns at once
            // without sending another Disconnect.
            cts = _heartbeatCts;
            loop = _heartbeatLoop;
            _heartbeatCts = null;
            _heartbeatLoop = null;
            if (cts is null) return;   // 시작하지 않았음
            _engine.RunningChanged -= OnRunningChanged;
        }

        // Cancelling makes the timer wait or an in-flight heartbeat throw
        // OperationCanceledException, which ends the loop.
        cts.Cancel();
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        // Disposed only after the loop has finished, so the loop never uses a token from a
        // disposed source.
        cts.Dispose();

        // 접속이 끝나면 이 PC에서 입찰 중인 것은 없다
        await _api.ReportClientPresenceAsync(ClientPresenceReport.Disconnect, false, ct).ConfigureAwait(false);
        _logger.LogInformation("[접속현황] 보고 중지(접속 종료 알림)");
    }

    public void StopBlocking(TimeSpan timeout)
    {
        // Its token reaches the Disconnect call, so the report is cancelled once `timeout` passes.
        using var cts = new CancellationTokenSource(timeout);
        // UI 스레드에서 불려도 막히지 않도록 스레드 풀에서 돌리고 최대 timeout만 기다린다
        var stop = Task.Run(() => StopAsync(cts.Token));
        try
        {
            // On timeout Wait returns false while the stop task keeps running in the background.
            if (!stop.Wait(timeout))
                _logger.LogWarning("[접속현황] 종료 보고가 {Timeout}초 안에 끝나지 않았습니다", timeout.TotalSeconds);
        }
        catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
        {
            _logger.LogWarning("[접속현황] 종료 보고 시간 초과로 취소");
        }
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(HeartbeatInterval, _time);
        try
        {
            // The first tick comes one interval after the loop starts, so the first heartbeat
            // follows Connect by about a minute.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await _api.ReportClientPresenceAsync(ClientPresenceReport.Heartbeat, _engine.IsRunning, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // 중지
        }
    }

    /// <summary>자동입찰 시작·중지 → 입찰 상태 보고(엔진 스레드를 붙잡지 않도록 기다리지 않는다).</summary>
    private void OnRunningChanged(bool running)
    {
        _logger.LogDebug("[접속현황] 입찰 상태 보고: {State}", running ? "BIDDING" : "IDLE");
        // Not awaited; ReportBidStatusAsync catches its own failures, so nothing is left
        // unobserved.
        _ = ReportBidStatusAsync(running);
    }

    private async Task ReportBidStatusAsync(bool running)
    {
        try
        {
            // Passes no token, so StopAsync does not cancel a bid-status report already in flight.
            await _api.ReportClientPresenceAsync(ClientPresenceReport.BidStatus, running).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[접속현황] 입찰 상태 보고 실패(무시)");
        }
    }
}
