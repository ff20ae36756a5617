using System;
using System.Threading;

namespace BeltaVex.Infrastructure.Interop;

/// <summary>
/// 단일 실행 보장 — 이미 아이비드 창이 열려 있으면 새로 만들지 않고 그 창을 앞으로 끌어올린다.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>
    /// 새 프로세스가 이전 프로세스의 뮤텍스 해제를 기다리는 최대 시간
    /// (자동 업데이트 직후 재시작 경쟁 방지).
    /// </summary>
    public static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(15);

    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(200);

    private const string MutexName = @"Local\beltavex-single-instance";
    private const string ActivateEventName = @"Local\beltavex-activate";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activateEvent;
    private readonly Thread _listener;
    private bool _disposed;

    /// <summary>다른 인스턴스가 활성화를 요청했을 때(백그라운드 스레드에서 호출됨).</summary>
    public event Action? ActivationRequested;

    private readonly CancellationTokenSource _cts = new();

    private SingleInstanceGuard(Mutex mutex, EventWaitHandle activateEvent)
    {
        _mutex = mutex;
        _activateEvent = activateEvent;
        _listener = new Thread(WaitForActivation)
        {
            IsBackground = true,
            Name = "zentelin-single-instance"
        };
        _listener.Start();
    }

    /// <summary>
    /// 단일 인스턴스 소유권을 확보한다. 이미 실행 중이면 false (이때 <see cref="SignalExistingInstance"/>로
    /// 먼저 실행된 창을 활성화하는 게 일반적인 사용법이다).
    ///
    /// 뮤텍스 생성 중 예외가 나면 <paramref name="guard"/> 없이 true를 돌려 실행을 막지 않는다.
    /// </summary>
    public static bool TryAcquire(out SingleInstanceGuard? guard)
        => TryAcquire(TimeSpan.Zero, out guard);

    /// <param name="wait">이전 프로세스가 이 시간 안에 뮤텍스를 놓으면 false 대신 정상 확보한다
    /// (자동 업데이트 재시작 경쟁 방지, <see cref="RestartWait"/> 참고)</param>
    /// <param name="guard">확보한 가드, 없으면 null</param>
    public static bool TryAcquire(TimeSpan wait, out SingleInstanceGuard? guard)
    {
        guard = null;
        Mutex? mutex = null;
        EventWaitHandle? activateEvent = null;
        try
        {
            // A zero wait gives one attempt: the deadline is already reached after the first
            // failure.
            var deadline = wait > TimeSpan.Zero ? DateTime.UtcNow + wait : DateTime.UtcNow;

            while (true)
            {
                // 새로 만들어졌으면 소유권 확보, 아니면 놓고 기한까지 재시도
                mutex = new Mutex(true, MutexName, out var createdNew);
                if (createdNew)
                    break;

                mutex.Dispose();
                mutex = null;

                if (DateTime.UtcNow >= deadline)
                    return false;               // 진짜로 다른 인스턴스가 떠 있음

                Thread.Sleep(RetryDelay);       // 잠시 기다린 뒤 다시 시도
            }

            // Auto-reset lets each Set wake the listener exactly once.
            activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            guard = new SingleInstanceGuard(mutex, activateEvent);
            return true;
        }
        catch (Exception)
        {
            // 다른 사용자 세션·권한 문제 등으로 뮤텍스를 못 만드는 경우. 실행을 막지 않는다.
            activateEvent?.Dispose();
            mutex?.Dispose();
            guard = null;
            // Returning true without a guard lets the app start unguarded rather than refuse to
            // run.
            return true;
        }
    }

    /// <summary>이미 실행 중인 인스턴스에 "앞으로 나와 달라"고 알린다.</summary>
    public static bool SignalExistingInstance()
    {
        try
        {
            // Returns false when no instance has created the event yet.
            if (EventWaitHandle.TryOpenExisting(ActivateEventName, out var activateEvent))
            {
                using (activateEvent) return activateEvent.Set();
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    private void WaitForActivation()
    {
        var handles = new WaitHandle[] { _activateEvent, _cts.Token.WaitHandle };
        while (!_cts.IsCancellationRequested)
        {
            int index;
            try
            {
                index = WaitHandle.WaitAny(handles);
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            // Index 1 is the cancellation handle, signalled from Dispose.
            if (index != 0) return;             // 취소 신호 — 종료

            try
            {
                // Runs on the listener thread, so handlers must marshal to the UI thread
                // themselves.
                ActivationRequested?.Invoke();
            }
            catch (Exception)
            {
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try { _cts.Cancel(); } catch { }
        // The join is bounded, so a handler that is still running cannot hold up shutdown for more
        // than half a second.
        try { _listener.Join(TimeSpan.FromMilliseconds(500)); } catch { }

        // Release must come from the thread that acquired the mutex; otherwise it throws, the
        // exception is swallowed, and Dispose still closes the handle.
        try { _mutex.ReleaseMutex(); } catch { }
        try { _mutex.Dispose(); } catch { }
        try { _activateEvent.Dispose(); } catch { }
        try { _cts.Dispose(); } catch { }
    }
}
