using BeltaVex.Models;

namespace BeltaVex.Services.Storage;

/// <summary>
/// DB에서 읽어온 계정2(네이버 광고 매니저)의 상품별(SA/GFA) API 자격증명 행.
/// ApiKey/SecretKey는 DPAPI로 복호화된 평문이다. 인증(certification) 결과도
/// 이 레코드 의미상 함께 포함한다.
/// </summary>
public sealed record StoredProductCredential(
    AdProductType Product,
    string CustomerId,
    string ApiKey,
    string SecretKey,
    bool IsCertified,
    DateTime? CertifiedAt);
