using System;

namespace BeltaVex.Models;

/// <summary>로그인 사용자 정보</summary>
public class UserInfo
{
    /// <summary>
    /// Signed-in user's identity and plan.
    /// </summary>
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// 이용기간 + 서비스 상태.
/// </summary>
public sealed class ServicePeriod
{
    /// <summary>
    /// When false, IsExpired is always true, whatever the dates say.
    /// </summary>
    public bool HasService { get; set; }          // 서버가 이런 정보를 보냈는지
    public DateTime? ExpiresAt { get; set; }
    public int DaysLeft { get; set; }
    public string? Status { get; set; }           // 서버가 내린 상태값(예: EXPIRED)

    // 서버가 상태를 직접 내릴 수 있으니 서버 말을 듣는다. 날짜는 참고값일 뿐이다.
    public bool ServerSaysExpired => Matches(Status, ExpiredTokens);

    // 서버가 '정상'이라고 내린 상태값(예: USE)
    public bool ServerSaysActive => Matches(Status, ActiveTokens);

    /// <summary>
    /// Status matching ignores surrounding spaces and letter case, and must equal a whole token;
    /// for example " expired " matches, but "EXPIRED_SOON" does not.
    /// </summary>
    private static readonly string[] ExpiredTokens =
        { "EXPIRE", "EXPIRED", "END", "ENDED", "TERMINATE", "TERMINATED",
          "CANCEL", "CANCELED", "CANCELLED", "STOP", "STOPPED", "INACTIVE", "NONE" };

    /// <summary>
    /// These values are parsed, but IsExpired never reads ServerSaysActive, so an active status
    /// does not override the date checks.
    /// </summary>
    private static readonly string[] ActiveTokens =
        { "ACTIVE", "ING", "PROGRESS", "NORMAL", "PAID", "USE", "USING", "VALID", "OK" };

    private static bool Matches(string? status, string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(status)) return false;
        var s = status.Trim();
        foreach (var t in tokens)
            if (string.Equals(s, t, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// The checks run in order, and any one of them marks the period expired: no service info, an
    /// expired server status, a negative day count, a past expiry time, or a zero day count
    /// alongside an expiry more than a day away.
    /// </summary>
    public bool IsExpired
    {
        get
        {
            if (!HasService) return true;
            if (ServerSaysExpired) return true;
            if (DaysLeft < 0) return true;
            if (ExpiresAt is DateTime exp)
            {
                // Local clock time; ExpiresAt is compared as given, with no time-zone conversion.
                if (exp <= DateTime.Now) return true;
                // 남은 일수가 0 이하인데 만료 시각이 하루 넘게 남아 있으면 값이 엇갈린 것이므로 만료로 둔다.
                if (DaysLeft <= 0 && (exp - DateTime.Now).TotalDays > 1)
                    return true;
            }
            // A null ExpiresAt with DaysLeft of 0 or more passes as not expired.
            return false;
        }
    }
}
