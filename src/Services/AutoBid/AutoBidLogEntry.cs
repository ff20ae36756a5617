/*
 * Holds one bid-log row: identity and original values are fixed at creation, while action, status,
 * current rank, new bid, row status and message are observable fields that raise change
 * notifications so a bound view refreshes when they are updated later. Changes to CurrentRank and
 * NewBid also notify their formatted text properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BeltaVex.Services.AutoBid;

public partial class AutoBidLogEntry : ObservableObject
{
    [ObservableProperty]
    private string _action = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    /// <summary>
    /// Defaults to the local clock at construction; BidLogFileStore sets it from the CSV when
    /// loading.
    /// </summary>
    public DateTime Time { get; init; } = DateTime.Now;
    public string TargetId { get; init; } = string.Empty;
    public string Account { get; init; } = string.Empty;
    public string Product { get; init; } = string.Empty;
    public string Campaign { get; init; } = string.Empty;
    public string Group { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    public string Keyword { get; init; } = string.Empty;
    public int TargetRank { get; init; }
    public long OldBid { get; init; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentRankText))]
    private int _currentRank;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BidText))]
    private long _newBid;

    [ObservableProperty]
    private string? _rowStatus;

    [ObservableProperty]
    private string? _message;

    public string TimeText => Time.ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// Negative shows "-", zero shows "미노출", and 3 shows "3위".
    /// </summary>
    public string CurrentRankText => CurrentRank >= 0 ? (CurrentRank == 0 ? "미노출" : $"{CurrentRank}위") : "-";
    public string TargetRankText => $"{TargetRank}위";
    /// <summary>
    /// With OldBid 1200 and NewBid 1500, comma-grouping cultures show "1,200 → 1,500".
    /// </summary>
    public string BidText => $"{OldBid:N0} → {NewBid:N0}";
}
