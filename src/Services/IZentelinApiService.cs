/*
 * Contract for the account server. It covers login, periodic session checks, token refresh, member
 * and service-period lookups, logout and client presence reports.
 */
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Models;
using BeltaVex.Services.ClientPresence;

namespace BeltaVex.Services;

public enum LoginOutcome
{
    Success,               // 로그인 성공
    InvalidCredentials,    // 아이디/비밀번호 불일치
    AlreadyLoggedIn,       // 이미 로그인한 계정
}

/// <summary>
/// Unknown is kept apart from Revoked and Expired so that a failed check can be told apart from an
/// ended session.
/// </summary>
public enum SessionCheckResult
{
    Valid,     // 세션 유효
    Revoked,   // 다른 PC에서 같은 id 로그인
    Expired,   // 결제 만료일 경과
    Unknown,   // 서버/네트워크 오류
}

public interface IZentelinApiService
{
    /// <summary>
    /// With force true, the account client sends force in the login body so login proceeds for an
    /// account in use elsewhere. Without it, that case returns AlreadyLoggedIn.
    /// </summary>
    Task<LoginAttempt> LoginAsync(string mberId, string password, bool force = false, CancellationToken ct = default);
    Task<SessionCheckResult> CheckSessionAsync(CancellationToken ct = default);
    Task<LoginResult> RefreshAsync(string refreshToken, CancellationToken ct = default);
    Task<UserInfo> GetMeAsync(CancellationToken ct = default);
    Task<ServicePeriod> GetServiceStatusAsync(CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
    Task<bool> ReportClientPresenceAsync(ClientPresenceReport report, bool bidding = false, CancellationToken ct = default);
}
