namespace BeltaVex.Models;

/// <summary>입찰가 변경 요청 (Java statBidModel 대응)</summary>
public class BidUpdateRequest
{
    /// <summary>
    /// Account the bid change applies to, with the target ad group.
    /// </summary>
    public string CustomerId { get; set; } = string.Empty;
    public string AdGroupId { get; set; } = string.Empty;
    public long BidAmount { get; set; }
}

/// <summary>입찰가 변경 결과</summary>
public class BidResult
{
    /// <summary>
    /// Message may hold a reason for the result and may be null.
    /// </summary>
    public bool Success { get; set; }
    public string? Message { get; set; }
}
