namespace BeltaVex.Services.Storage;

/// <summary>
/// DB에서 읽어온 계정1(약관 동의 계정) 행.
/// </summary>
public sealed record StoredAccount(
    string Id,
    string Label,
    string CustomerId,
    string? ApiKey,
    string? SecretKey,
    bool IsEnabled,
    bool IsCertified,
    DateTime? CertifiedAt,
    DateTime? CreatedAt);
