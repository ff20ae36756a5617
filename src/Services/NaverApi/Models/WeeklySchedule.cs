using System.Collections.Generic;

namespace BeltaVex.Services.NaverApi.Models;

/// <summary>
/// 요일·시간 노출 설정(TIME_WEEKLY_TARGET) — 요일 키별 24비트 시간 마스크(비트 h = h시 노출).
/// </summary>
public static class WeeklySchedule
{
    public static readonly string[] DayKeys = ["MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN"];
    public static readonly string[] DayNames = ["월", "화", "수", "목", "금", "토", "일"];

    /// <summary>시간 목록 → 마스크. 예: 0시·9시 → 0b10_0000_0001.</summary>
    public static int ToMask(IEnumerable<int> hours)
    {
        var mask = 0;
        foreach (var h in hours) mask |= 1 << h;
        return mask;
    }

    public static bool HasHour(int mask, int hour) => (mask & (1 << hour)) != 0;
}
