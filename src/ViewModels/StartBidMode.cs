namespace BeltaVex.ViewModels;

/// <summary>
/// 자동입찰 시작 옵션.
/// </summary>
public enum StartBidMode
{
    /// <summary>
    /// CurrentBid starts from the bids already set; Manual uses a value the user enters.
    /// </summary>
    CurrentBid,
    Manual,
}
