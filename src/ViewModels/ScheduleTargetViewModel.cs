/*
 * Edits one ad group's weekly exposure schedule as a grid of days by 24 hours, reading and writing
 * it through the target service under that group's product credentials. Initialize fills the group
 * list and selects the first group. Each selection change resets the grid and starts a load, which
 * either shows an unrestricted group as disabled or applies the fetched per-day masks. A sequence
 * counter lets only the newest load update the grid and busy state. Saving either clears the
 * restriction or sends masks for every day, then raises Saved and CloseRequested.
 */
using System.Collections.ObjectModel;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Models;
using BeltaVex.Services.NaverApi.Targets;
using BeltaVex.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace BeltaVex.ViewModels;

/// <summary>
/// 광고그룹별 요일·시간대 노출 제한.
/// </summary>
public partial class ScheduleTargetViewModel : ViewModelBase
{
    private readonly ITargetService _targetService;
    private readonly MutableCredentialProvider _credentials;
    private readonly ILogger<ScheduleTargetViewModel> _logger;

    /// <summary>현재 그룹에 노출 제한이 이미 있었는지 — 저장 시 해제/유지 판단용.</summary>
    private bool _hasExistingRestriction;

    [ObservableProperty]
    private ScheduleGroupOption? _selectedGroup;

    [ObservableProperty]
    private bool _isEnabled;

    public ObservableCollection<ScheduleGroupOption> Groups { get; } = [];
    public ObservableCollection<ScheduleDayVm> Days { get; } = [];

    [ObservableProperty]
    private string _message = string.Empty;

    /// <summary>그룹 전환 시 경합 방지.</summary>
    private int _loadSeq;

    public ScheduleTargetViewModel(
        ITargetService targetService, MutableCredentialProvider credentials,
        ILogger<ScheduleTargetViewModel> logger)
    {
        _targetService = targetService;
        _credentials = credentials;
        _logger = logger;

        // Days is built once here and reused for every group; loads only change selection state,
        // never the set of days or hours.
        for (int d = 0; d < WeeklySchedule.DayKeys.Length; d++)
        {
            var day = new ScheduleDayVm
            {
                DayKey = WeeklySchedule.DayKeys[d],
                DayName = WeeklySchedule.DayNames[d],
            };
            for (int h = 0; h < 24; h++)
                day.Hours.Add(new ScheduleHourVm { Hour = h, DayIndex = d });
            Days.Add(day);
        }
    }

    /// <summary>창이 열릴 때 그룹 목록을 받아 첫 그룹을 자동으로 불러옵니다.</summary>
    public void Initialize(IReadOnlyList<ScheduleGroupOption> groups)
    {
        Groups.Clear();
        foreach (var g in groups) Groups.Add(g);
        SelectedGroup = Groups.FirstOrDefault();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        var group = SelectedGroup;
        if (group is null) return;

        // Each load takes a new number; if the user switches groups during the request, the older
        // call sees a larger _loadSeq and discards its result.
        int seq = ++_loadSeq;
        IsBusy = true;
        StatusMessage = "노출 설정을 불러오는 중입니다...";
        try
        {
            IReadOnlyDictionary<string, int>? mask;
            // The disposable returned by UseProduct scopes the credentials to this group's product
            // only around the request.
            using (_credentials.UseProduct(group.Product))
            {
                mask = await _targetService.GetWeeklyScheduleAsync(group.AdGroupId).ConfigureAwait(true);
            }
            if (seq != _loadSeq) return;    // 그 사이 다른 그룹으로 바뀜

            if (mask is null)
            {
                // 노출 제한이 없는 정상 상태 — 비활성 모드로 보여 줍니다.
                _hasExistingRestriction = false;
                IsEnabled = false;
                foreach (var d in Days) d.SetAll(true);
                return;
            }

            _hasExistingRestriction = true;
            IsEnabled = true;
            foreach (var d in Days)
                d.ApplyMask(mask.TryGetValue(d.DayKey, out int m) ? m : 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[노출설정] 조회 실패: {Group}", group.AdGroupId);
            if (seq == _loadSeq) Message = "노출 설정을 불러오지 못했습니다.";
        }
        finally
        {
            // Only the newest load clears the busy state, so a stale load that finishes late
            // cannot hide the indicator of the load still running.
            if (seq == _loadSeq)
            {
                IsBusy = false;
                StatusMessage = string.Empty;
            }
        }
    }

    [RelayCommand]
    private void ToggleDay(ScheduleDayVm? day)
    {
        if (day is null || !IsEnabled) return;
        // A fully selected day is cleared and any other day is fully selected; for example, a day
        // with 23 of 24 hours selected becomes all 24.
        bool allSelected = day.Hours.All(h => h.IsSelected);
        day.SetAll(!allSelected);
    }

    [RelayCommand]
    private void SelectAll()
    {
        if (!IsEnabled) return;
        foreach (var d in Days) d.SetAll(true);
    }

    [RelayCommand]
    private void ClearAll()
    {
        if (!IsEnabled) return;
        foreach (var d in Days) d.SetAll(false);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var group = SelectedGroup;
        if (group is null)
        {
            Message = "광고그룹을 선택하세요.";
            return;
        }

        // An enabled schedule in which every day's mask is 0 is rejected before any request is
        // sent.
        if (IsEnabled && Days.All(d => d.Mask == 0))
        {
            Message = "노출할 요일·시간을 하나 이상 선택하세요.";
            return;
        }

        await ExecuteAsync(async () =>
        {
            try
            {
                using (_credentials.UseProduct(group.Product))
                {
                    if (!IsEnabled)
                    {
                        // The clear call is skipped when the group had no restriction, but the
                        // result is still reported and the window still closes.
                        if (_hasExistingRestriction)
                            await _targetService.ClearWeeklyScheduleAsync(group.AdGroupId).ConfigureAwait(true);
                        _hasExistingRestriction = false;
                    }
                    else
                    {
                        var mask = Days.ToDictionary(d => d.DayKey, d => d.Mask);
                        await _targetService.SetWeeklyScheduleAsync(group.AdGroupId, mask).ConfigureAwait(true);
                        _hasExistingRestriction = true;
                    }
                }
                // Saved is raised before CloseRequested so the result text survives the window
                // closing; on failure neither fires and the window stays open showing the error.
                Saved?.Invoke(IsEnabled ? "노출 요일·시간을 저장했습니다" : "노출 요일·시간 설정을 해제했습니다");
                CloseRequested?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[노출설정] 저장 실패: {Group}", group.AdGroupId);
                Message = "저장에 실패했습니다: " + ex.Message;
            }
        }, "노출 설정을 저장하는 중입니다...");
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    public event Action? CloseRequested;

    /// <summary>저장이 끝나면 한 줄 결과를 넘겨 화면 밖 표시 영역에 보여 주도록 합니다(창 닫은 뒤엔 창 안 문구가 사라짐).</summary>
    public event Action<string>? Saved;

    partial void OnSelectedGroupChanged(ScheduleGroupOption? value)
    {
        _hasExistingRestriction = false;
        Message = string.Empty;
        IsEnabled = false;
        foreach (var d in Days) d.SetAll(false);
        // The load is started without awaiting; the grid is cleared first so the previous group's
        // hours never show while it runs.
        if (value is not null) _ = LoadCommand.ExecuteAsync(null);
    }
}
