/*
 * Contract for the background auto-bid engine. The UI supplies a provider for target snapshots and
 * one for the wait between cycles, then starts and stops the engine. It renders log entries,
 * running state, cycle changes and refreshed balances from the events.
 */
using System;
using System.Collections.Generic;

namespace BeltaVex.Services.AutoBid;

/// <summary>
/// WPF UI는 시작/중지와 로그 렌더링만 담당하고, 실제 조회·입찰 스케줄은 이 서비스에 둔다.
/// </summary>
public interface IAutoBidEngine
{
    public bool IsRunning { get; }

    public AutoBidCycleInfo? CurrentCycle { get; }

    public event Action<AutoBidLogEntry>? LogEmitted;

    public event Action<bool>? RunningChanged;

    public event Action<AutoBidCycleInfo>? CycleChanged;

    public event Action<IReadOnlyDictionary<string, long>>? BizmoneyRefreshed;

    void Start(
        Func<IReadOnlyList<AutoBidTarget>> snapshotProvider,
        Func<TimeSpan> waitProvider
    );

    public void Configure(
        Func<IReadOnlyList<AutoBidTarget>> snapshotProvider,
        Func<TimeSpan> waitProvider
    );

    public bool Start();

    public void Stop();

    public IReadOnlyList<AutoBidLogEntry> GetHistory();

    public void ClearHistory();
}
