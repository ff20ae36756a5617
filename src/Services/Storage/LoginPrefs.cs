namespace BeltaVex.Services.Storage;

/// <summary>
/// 로그인 관련 사용자 설정 — 아이디 저장/자동 로그인 여부 및 마지막 성공 ID.
/// </summary>
public sealed record LoginPrefs(
    bool SaveId,
    bool AutoLogin,
    string SavedId);
