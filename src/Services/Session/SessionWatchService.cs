using System;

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
