/*
 * Contract for login-related local storage: the saved ID preference, the auto-login flag, and the
 * refresh token used for auto-login. It also holds the device ID that the account client sends
 * with each login.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BeltaVex.Services.Storage;

/// <summary>
/// 로그인 정책 저장소 계약.
/// </summary>
public interface ILoginStore
{
    Task<LoginPrefs> LoadAsync(CancellationToken ct = default);

    Task SaveIdPrefAsync(bool saveId, string? savedId, CancellationToken ct = default);

    Task SaveAutoLoginAsync(bool autoLogin, CancellationToken ct = default);

    Task<string?> LoadRefreshTokenAsync(CancellationToken ct = default);

    Task SaveRefreshTokenAsync(string? refreshToken, CancellationToken ct = default);

    Task<string> GetOrCreateDeviceIdAsync(CancellationToken ct = default);
}
