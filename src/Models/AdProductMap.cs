namespace BeltaVex.Models;

/// <summary>
/// 입찰 대상 행의 광고구분을 네이버가 내려준 캠페인 유형에서 파생한다.
/// </summary>
public static class AdProductMap
{
    public const string PowerLink = "파워링크";
    public const string Shopping = "쇼핑검색";
    public const string Place = "플레이스";

    /// <summary>
    /// 네이버 campaignTp(캠페인 유형)를 광고구분(AdProduct)으로 옮긴다.
    /// 알 수 없는 유형이면 false를 돌려준다.
    /// </summary>
    public static bool TryMap(string campaignTp, out string product)
    {
        // An unknown type maps to an empty string, and the return value uses that to signal
        // failure.
        product = campaignTp switch
        {
            "WEB_SITE" => PowerLink,
            "SHOPPING" => Shopping,
            "PLACE"    => Place,
            _          => string.Empty,
        };
        // True only for the three known campaign types.
        return product.Length > 0;
    }

    /// <summary>
    /// campaignTp가 codes(캠페인 유형 코드) 중 하나일 때만 광고구분과 상품유형으로 옮긴다.
    /// </summary>
    public static bool TryMap(string campaignTp, string[] codes, out string product, out AdProductType type)
    {
        type = AdProductType.None;
        if (!codes.Contains(campaignTp) || !TryMap(campaignTp, out product)) { product = string.Empty; return false; }
        type = product switch { Shopping => AdProductType.Shopping, Place => AdProductType.Place, _ => AdProductType.PowerLink };
        return true;
    }

    /// <summary>상품유형 → 네이버 캠페인 유형 코드(campaignTp).</summary>
    public static string ToCode(this AdProductType type) => type switch
    {
        AdProductType.PowerLink => "WEB_SITE",
        AdProductType.Shopping => "SHOPPING",
        AdProductType.Place => "PLACE",
        _ => string.Empty,
    };
}
