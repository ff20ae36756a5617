/*
 * String codes used in search-ad API calls, grouped by what they describe: ad group and campaign
 * types, devices, estimate targets, status values, stat fields and stat report types. Match them
 * exactly, because they are sent and compared as plain strings.
 */
namespace BeltaVex.Services.NaverApi.Models;

/// <summary>광고그룹 유형.</summary>
public static class AdgroupType
{
    public const string Web = "WEB_SITE";
    public const string Shopping = "SHOPPING";
    public const string PowerContents = "POWER_CONTENTS";
    public const string BrandSearch = "BRAND_SEARCH";
    public const string Place = "PLACE";
}

/// <summary>캠페인 유형.</summary>
public static class CampaignType
{
    /// <summary>
    /// The PowerLink campaign type uses the same code as the Web ad group type, WEB_SITE.
    /// </summary>
    public const string PowerLink = "WEB_SITE";
    public const string Shopping = "SHOPPING";
    public const string PowerContents = "POWER_CONTENTS";
    public const string BrandSearch = "BRAND_SEARCH";
    public const string Place = "PLACE";
}

/// <summary>기기 구분.</summary>
public static class Device
{
    public const string Pc = "PC";
    public const string Mobile = "MOBILE";
}

/// <summary>추정 대상 구분.</summary>
public static class EstimateTargetType
{
    /// <summary>
    /// These are lowercase, unlike the uppercase type and status codes. The estimate calls take a
    /// string targetType such as these.
    /// </summary>
    public const string Keyword = "keyword";
    public const string Id = "id";
}

/// <summary>상태 값.</summary>
public static class NccStatus
{
    public const string Eligible = "ELIGIBLE";
    public const string Paused = "PAUSED";
    public const string Deleted = "DELETED";
    public const string Pending = "PENDING";
}

/// <summary>통계 필드.</summary>
public static class StatField
{
    /// <summary>
    /// Stat field names are camelCase, unlike the uppercase type codes above.
    /// </summary>
    public const string ImpCnt = "impCnt";
    public const string ClkCnt = "clkCnt";
    public const string SalesAmt = "salesAmt";
    public const string Ctr = "ctr";
    public const string Cpc = "cpc";
    public const string AvgRnk = "avgRnk";
    public const string Ccnt = "ccnt";
    public const string Crto = "crto";
    public const string Ror = "ror";
    public const string RevAmt = "revAmt";
}

/// <summary>통계보고서 종류.</summary>
public static class StatReportType
{
    /// <summary>
    /// Report type codes for StatReportService.CreateAsync's reportTp argument.
    /// </summary>
    public const string ShoppingKeywordDetail = "SHOPPINGKEYWORD_DETAIL";
    public const string ExpKeyword = "EXPKEYWORD";
}
