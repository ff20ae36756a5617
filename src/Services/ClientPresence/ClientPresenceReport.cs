namespace BeltaVex.Services.ClientPresence;

/// <summary>server 계약의 클라이언트 상태 전송 종류.</summary>
public enum ClientPresenceReport
{
    /// <summary>
    /// The names follow the server contract, so renaming them breaks reporting.
    /// </summary>
    Connect,
    Heartbeat,
    BidStatus,
    Disconnect,
}
