/*
 * Holds the options and selection state for a weekly schedule picker: each day owns a collection
 * of hour items, and a day's selected hours fold into a mask through WeeklySchedule or are
 * restored from one.
 */
using System.Collections.ObjectModel;

using BeltaVex.Models;

using BeltaVex.Services.NaverApi.Models;

using CommunityToolkit.Mvvm.ComponentModel;

namespace BeltaVex.ViewModels;

public sealed record ScheduleGroupOption(string AdGroupId, AdProductType Product, string DisplayName)
{
    public override string ToString() => DisplayName;
}

/// <summary>시간 하나의 선택 상태.</summary>

public partial class ScheduleHourVm : ObservableObject
{

    /// <summary>
    /// Zero-pads the hour, so 7 becomes "07".
    /// </summary>
    public string Label => Hour.ToString("00");

    public int Hour { get; init; }
    public int DayIndex { get; init; }
    [ObservableProperty] private bool _isSelected;
}

public class ScheduleDayVm : ObservableObject
{
    /// <summary>
    /// Recomputed on every read from the currently selected hours.
    /// </summary>
    public int Mask => WeeklySchedule.ToMask(Hours.Where(h => h.IsSelected).Select(h => h.Hour));

    public void SetAll(bool selected) { foreach (var h in Hours) h.IsSelected = selected; }
    /// <summary>
    /// Overwrites every hour's selection from the mask, clearing hours the mask lacks.
    /// </summary>
    public void ApplyMask(int mask) { foreach (var h in Hours) h.IsSelected = WeeklySchedule.HasHour(mask, h.Hour); }
    public string DayKey { get; init; } = "";
    public string DayName { get; init; } = "";
    public ObservableCollection<ScheduleHourVm> Hours { get; } = new();
}
