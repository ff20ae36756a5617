namespace BeltaVex.Services.ClientPresence;

/// <summary>
/// 접속현황 보고 — 로그인 후 시작하면 접속을 알리고, 로그인 동안 생존 신호와 자동입찰 상태를 보내며, 멈출 때 접속 종료를 알린다.
/// </summary>
public interface IClientPresenceService
{
    /// <summary>접속 보고 후 생존 신호·입찰 상태 보고를 시작한다(이미 시작했으면 무시).</summary>
    Task StartAsync(CancellationToken ct);

    /// <summary>보고를 멈추고 접속 종료를 알린다.</summary>
    Task StopAsync(CancellationToken ct);

    /// <summary>프로그램 종료용 — StopAsync를 최대 timeout 동안 기다린다.</summary>
    void StopBlocking(TimeSpan timeout);
}
