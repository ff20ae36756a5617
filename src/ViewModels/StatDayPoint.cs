namespace BeltaVex.ViewModels;

/// <summary>
/// One day of statistics: impressions, clicks, cost, conversions and revenue.
/// </summary>
public sealed record StatDayPoint(DateOnly Date, long Imp, long Clk, long Cost, double Conv, long Rev);
