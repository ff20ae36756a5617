using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using BeltaVex.Services.AutoBid;
using BeltaVex.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BeltaVex.ViewModels;

/// <summary>자동입찰 탭 — 가동 현황 + 입찰 로그(기간/검색 조회, CSV 저장).</summary>
public partial class AutoBidViewModel : ViewModelBase
{
    private const int MaxLogRows = 20000;

    /// <summary>엑셀(CSV) 다운로드 행 상한. 화면 표시 한도(<see cref="MaxLogRows"/>)와 별개로
    /// 선택 기간의 파일 기록에서 최근 건을 이 수까지 내보낸다.</summary>
    private const int ExportMaxRows = 500000;

    /// <summary>검색 필드: "전체" = 계정/캠페인/광고그룹/키워드 중 하나라도 포함.</summary>
    private const string FieldAll = "전체";

    private readonly IAutoBidEngine _engine;
    private readonly IBidLogFileStore _logStore;
    private readonly ILogger<AutoBidViewModel> _logger;

    /// <summary>기간 프리셋. 일/주/월 단위는 현재 주·월 기준.</summary>
    public const string PeriodToday = "오늘";
    public const string PeriodWeek = "7일";
    public const string PeriodMonth = "30일";
    public const string PeriodLastWeek = "지난주";
    public const string PeriodLastMonth = "지난달";
    public const string PeriodAll = "전체";

    /// <summary>프리셋 "전체"와 직접선택(비우기)에서 적용하는 조회 하한 일수.
    /// 기간이 지정되지 않은 조회는 이 범위에서 파일을 읽는다.</summary>
    private const int MaxLookbackDays = 365;

    public ICollectionView LogsView { get; }

    [RelayCommand]
    private void SetPeriod(string? preset)
    {
        if (string.IsNullOrWhiteSpace(preset)) return;
        var today = DateTime.Today;
        DateTime? start;
        DateTime? end;
        switch (preset)
        {
            case PeriodWeek:
                start = today.AddDays(-6); end = today; break;
            case PeriodMonth:
                start = today.AddDays(-29); end = today; break;
            case PeriodLastWeek:
                // 직전 주(월~일) 전체 — '7일'(최근 7일 롤링)과 다른 프리셋
                var thisMonday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                start = thisMonday.AddDays(-7); end = thisMonday.AddDays(-1); break;
            case PeriodLastMonth:
                var firstOfThisMonth = new DateTime(today.Year, today.Month, 1);
                // AddDays(-1) from the first of this month yields the true last day of the
                // previous month, whether it has 28, 29, 30 or 31 days.
                start = firstOfThisMonth.AddMonths(-1); end = firstOfThisMonth.AddDays(-1); break;
            case PeriodAll:
                // 전체 = 날짜를 비워 보관 상한(최근 1년)까지 조회한다.
                start = null; end = null; break;
            default:
                // Unknown preset strings fall back to today and are stored as the today preset.
                start = today; end = today; preset = PeriodToday; break;
        }
        // The flag keeps the two date setters from each starting their own reload and clearing
        // SelectedPeriod. The finally block resets it even if a setter throws, and a single reload
        // then runs for the final range.
        _applyingPeriodPreset = true;
        try
        {
            FilterStartDate = start;
            FilterEndDate = end;
        }
        finally
        {
            _applyingPeriodPreset = false;
        }
        // This is set after the dates are written because the date change handlers would blank it.
        SelectedPeriod = preset;
        ReloadLogsForPeriod();
    }

    /// <summary>검색 실행(돋보기). 화면표시 행만 거르는 가벼운 필터이므로 파일 재읽기는 생략한다.</summary>
    [RelayCommand]
    private void Search()
    {
        // Only this command and ResetSearch change the applied term. Typing into SearchText alone
        // never re-filters the list.
        _appliedSearchText = SearchText?.Trim() ?? string.Empty;
        LogsView.Refresh();
        RefreshResultStats();
    }

    /// <summary>초기화: 필터를 비우고 오늘 로그 표시.</summary>
    [RelayCommand]
    private void ResetSearch()
    {
        SearchText = string.Empty;
        _appliedSearchText = string.Empty;
        SelectedSearchField = FieldAll;
        SetPeriod(PeriodToday);
    }

    /// <summary>결과 건수와 상단 기간 표시줄 갱신. 필터(검색/필드/기간)가 바뀔 때마다 호출한다.</summary>
    private void RefreshResultStats()
    {
        // ListCollectionView.Count is the count after filtering. Other view types fall back to
        // enumerating the filtered view.
        var count = LogsView is ListCollectionView lcv ? lcv.Count : LogsView.Cast<object>().Count();
        ResultCountText = $"{count:N0}건";
        // While loading, the empty card stays hidden. OnIsLoadingChanged calls this again once
        // loading ends.
        IsEmpty = count == 0 && !IsLoading;

        var (from, to) = (_rangeFrom, _rangeTo);
        var allPeriod = FilterStartDate == null && FilterEndDate == null;
        RangeSummaryText = allPeriod
            ? $"최근 1년 ({from:yyyy-MM-dd} ~ {to:yyyy-MM-dd})"
            : (from.Date == to.Date ? $"{from:yyyy-MM-dd}" : $"{from:yyyy-MM-dd} ~ {to:yyyy-MM-dd}");

        // The longer message about missing daily files applies only when the range starts before
        // today.
        var isPastRange = from < DateTime.Today;
        EmptyMessage = string.IsNullOrEmpty(_appliedSearchText)
            ? (isPastRange
                ? $"{RangeSummaryText}\n해당 기간에 기록된 입찰 로그가 없습니다.\n(지난 일자는 저장된 로그 파일에서 조회합니다 — 자동입찰을 실행하지 않은 날은 파일이 없습니다)"
                : $"{RangeSummaryText}\n해당 기간에 기록된 입찰 로그가 없습니다.")
            : $"{RangeSummaryText}\n\"{_appliedSearchText}\" 검색 결과가 없습니다.";
    }

    /// <summary>기간 선택에 따라 로그를 다시 불러와 리스트를 초기화한다.
    /// 날짜 직접 변경·프리셋(SetPeriod) 경로에서 호출한다.</summary>
    private void ReloadLogsForPeriod() => _ = ReloadLogsForPeriodAsync();

    /// <summary>기간 표시 범위. 시작이 비어 있으면 최근 1년, 종료가 비어 있으면 오늘까지.
    /// 종료가 시작보다 앞서면 두 날짜를 맞바꾼다.</summary>
    private (DateTime From, DateTime To) ResolveRange()
    {
        var today = DateTime.Today;
        // Dates are cut to midnight so that the later day comparisons and file reads work on whole
        // days.
        var from = (FilterStartDate ?? today.AddDays(-MaxLookbackDays)).Date;
        var to = (FilterEndDate ?? today).Date;
        if (to < from) // 역순 선택 — 시작과 종료를 맞바꾼다
            (from, to) = (to, from);
        return (from, to);
    }

    /// <summary>기간 표시 범위를 _rangeFrom/_rangeTo에 저장한다.
    /// 기간 변경으로 로그를 새로 읽기 전에 호출 — ResolveRange와 같은 해석을 쓰고,
    /// 필터·통계·실시간 로그 삽입은 이 저장된 범위를 기준으로 한다.</summary>
    private void UpdateResolvedRange()
    {
        var (from, to) = ResolveRange();
        _rangeFrom = from;
        _rangeTo = to;
    }

    /// <summary>선택된 기간의 로그를 표시한다. 지난 일자는 로그 파일에서, 오늘은 메모리에서 읽는다.
    /// 범위가 오늘을 포함하면 오늘 몫은 최대 10,000건(시작이 오늘이면 <see cref="MaxLogRows"/>건)이고,
    /// 남은 용량을 파일 읽기에 배분한다. 표시는 병합 후 최신 건부터 MaxLogRows건까지다.
    /// 파일 IO는 백그라운드에서 수행하고, 표시 뷰 갱신은 UI 스레드에서만 한다.</summary>
    private async Task ReloadLogsForPeriodAsync()
    {
        // Each call takes a new generation number; only the call whose number is still current
        // when its file read finishes may fill Logs or clear IsLoading, so a slow earlier read
        // cannot overwrite a later period.
        var generation = ++_reloadGeneration;
        try
        {
            var today = DateTime.Today;
            UpdateResolvedRange();
            var (from, to) = (_rangeFrom, _rangeTo);
            _logger.LogInformation("[로그조회] 시작 #{Gen}: {From:yyyy-MM-dd}~{To:yyyy-MM-dd} (프리셋 '{Preset}')",
                generation, from, to, string.IsNullOrEmpty(SelectedPeriod) ? "(직접선택)" : SelectedPeriod);
            var includesToday = from <= today && today <= to;
            var todayInMemory = includesToday
                ? _engine.GetHistory().Count(x => x.Time.Date == today)
                : 0;
            // 오늘 몫을 먼저 정하고, 남은 용량을 지난 일자 파일에 배분한다.
            var todayBudget = includesToday
                ? (from == today ? MaxLogRows : Math.Min(todayInMemory, 10_000))
                : 0;
            // The file budget never goes below zero, even when today takes the whole MaxLogRows.
            var fileBudget = Math.Max(0, MaxLogRows - todayBudget);
            // Files cover only days before today. If the range ends before today, files are read
            // up to its end, otherwise up to yesterday. If from is after that day, as with a
            // today-only range, no file is read.
            var lastFileDay = to < today ? to : today.AddDays(-1);
            IReadOnlyList<AutoBidLogEntry> fileEntries = Array.Empty<AutoBidLogEntry>();
            if (from <= lastFileDay && fileBudget > 0)
            {
                var (loadFrom, loadTo, budget) = (from, lastFileDay, fileBudget);
                IsLoading = true;
                fileEntries = await Task.Run(() =>
                {
                    // A failing file read leaves only today's memory rows on screen. The exception
                    // is swallowed, so the user sees an empty or partial list rather than an
                    // error.
                    try { return _logStore.LoadRange(loadFrom, loadTo, budget); }
                    catch { return Array.Empty<AutoBidLogEntry>(); }
                }).ConfigureAwait(true);
            }
            // await 중 더 최신 조회가 시작됐으면 이 결과는 버린다(이전 결과가 새 결과를 덮어쓰지 않도록).
            if (generation != _reloadGeneration)
            {
                _logger.LogInformation("[로그조회] 폐기 #{Gen}: 더 최신 요청(#{Latest})이 있어 결과를 버림 (파일 {File}건)",
                    generation, _reloadGeneration, fileEntries.Count);
                return;
            }
            var mergedList = new List<AutoBidLogEntry>(fileEntries);
            var todayShown = 0;
            if (includesToday)
            {
                var todayEntries = _engine.GetHistory()
                    .Where(x => x.Time.Date == today)
                    .OrderByDescending(x => x.Time).Take(todayBudget).ToList();
                todayShown = todayEntries.Count;
                mergedList.AddRange(todayEntries);
            }

            Logs.Clear();
            // _shownEntries must always hold exactly the rows in Logs, because OnLogEmitted uses
            // it to reject rows that are already shown.
            _shownEntries.Clear();
            // File rows and today's rows are merged and ordered newest first before cutting to
            // MaxLogRows, so the cut keeps the latest rows whichever source they came from.
            foreach (var e in mergedList.OrderByDescending(x => x.Time).Take(MaxLogRows))
            {
                Logs.Add(e);
                _shownEntries.Add(e);
            }
            LogsView.Refresh();
            _logger.LogInformation(
                "[로그조회] 완료 #{Gen}: 파일 {File}건(예산 {FileBudget}) + 당일메모리 {Memory}건(예산 {TodayBudget}) = 병합 {Merged}건 → Logs {Shown}행, 화면표시(필터후) {Filtered}행 (검색어 '{Search}', 필드 '{Field}')",
                generation, fileEntries.Count, fileBudget, todayShown, todayBudget, mergedList.Count,
                Logs.Count, LogsView is ListCollectionView lcv ? lcv.Count : Logs.Count, _appliedSearchText, SelectedSearchField);
        }
        finally
        {
            // 가장 최신 요청만 IsLoading을 끈다 — 예외가 나도 스피너가 영구히 남지 않는다.
            if (generation == _reloadGeneration)
            {
                IsLoading = false;
                RefreshResultStats();
            }
        }
    }

    /// <summary>표시 기간에 '오늘'이 포함되는지. 실행 중 들어오는 새 로그는 오늘 것이므로,
    /// 과거 기간을 보는 동안에는 화면에 끼워넣지 않는다.</summary>
    private bool PeriodIncludesToday => _rangeFrom <= DateTime.Today && DateTime.Today <= _rangeTo;

    /// <summary>시작/종료 버튼 표시: 가동 중이면 '해제', 아니면 '시작'.</summary>
    public string ToggleText => IsRunning ? "자동입찰 해제" : "자동입찰 시작";

    /// <summary>검색 대상 필드(콤보박스). "전체" = 주요 필드 중 하나라도 포함.</summary>
    public IReadOnlyList<string> SearchFields { get; } = new[] { FieldAll, "계정", "캠페인", "광고그룹", "키워드" };

    public ObservableCollection<AutoBidLogEntry> Logs { get; } = new();

    [ObservableProperty] private bool _isRunning;

    /// <summary>검색 입력값(입력 중). Search/초기화 시 _appliedSearchText로 확정되어 필터가 적용된다.</summary>
    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>실제 적용 중인 검색어(Search 명령 실행 시 SearchText에서 갱신). 짧은 키 입력에 리스트 전체 필터가
    /// 재계산되지 않도록, 콤보 변경 등으로 Refresh만 할 때도 이 값만 사용한다.</summary>
    private string _appliedSearchText = string.Empty;

    /// <summary>검색 대상 필드.</summary>
    [ObservableProperty] private string _selectedSearchField = FieldAll;

    /// <summary>검색 시작일·종료일. null = 제한 없음(시작은 최근 1년, 종료는 오늘까지).
    /// 변경 시 조회만(ReloadLogsForPeriod) 다시 하고 로그 수집은 멈추지 않는다.</summary>
    [ObservableProperty] private DateTime? _filterStartDate = DateTime.Today;
    [ObservableProperty] private DateTime? _filterEndDate = DateTime.Today;

    /// <summary>선택된 기간 프리셋(오늘/7,30일/지난주/지난달/전체). 빈 값 = 직접선택.</summary>
    [ObservableProperty] private string _selectedPeriod = PeriodToday;

    partial void OnSelectedSearchFieldChanged(string value)
    {
        LogsView.Refresh();
        RefreshResultStats();
    }

    /// <summary>로그 기간 시작일이 바뀌면(직접 선택) 새 기간으로 조회만 다시 한다(수집·메모리 로그는 유지).
    /// 기간이 바뀌면 이전 기간 선택값(SelectedPeriod)은 의미가 없으므로 비운다.
    /// SetPeriod는 쓰기 직전 _applyingPeriodPreset으로 재조회를 막고, 끝난 뒤 SelectedPeriod를 다시 설정한다.</summary>
    partial void OnFilterStartDateChanged(DateTime? value)
    {
        if (_applyingPeriodPreset) return;
        SelectedPeriod = string.Empty;
        ReloadLogsForPeriod();
    }

    private bool _applyingPeriodPreset;

    private int _reloadGeneration;

    partial void OnFilterEndDateChanged(DateTime? value)
    {
        if (_applyingPeriodPreset) return;
        SelectedPeriod = string.Empty;
        ReloadLogsForPeriod();
    }

    /// <summary>로딩 중 표시(스피너).</summary>
    [ObservableProperty] private bool _isLoading;

    /// <summary>로딩 상태 변경 시 빈 상태 카드를 다시 판정한다.</summary>
    partial void OnIsLoadingChanged(bool value) => RefreshResultStats();

    [ObservableProperty] private int _lastTargetCount;

    // ── 가동 현황(조정 사이클 진행) ──
    [ObservableProperty] private string _phaseText = "대기";
    [ObservableProperty] private string _nextRunText = string.Empty;
    /// <summary>현재 사이클 입찰 진행 — "진행 (처리수 / 대상수)" 또는 대기.</summary>
    [ObservableProperty] private string _progressText = string.Empty;

    /// <summary>대기 중 — '다음 입찰까지 n초' 카운트다운 표시.</summary>
    [ObservableProperty] private bool _isWaiting;
    [ObservableProperty] private string _waitCountdownText = string.Empty;

    /// <summary>사이클 대상 수(전체/파워링크/쇼핑/플레이스).</summary>
    [ObservableProperty] private int _countAll;
    [ObservableProperty] private int _countPowerLink;
    [ObservableProperty] private int _countShopping;
    [ObservableProperty] private int _countPlace;

    /// <summary>결과가 없고 로딩 중이 아닐 때 빈 상태 카드를 표시한다.</summary>
    [ObservableProperty] private bool _isEmpty;

    /// <summary>검색 결과(현재 필터 적용) 건수 표시(N건).</summary>
    [ObservableProperty] private string _resultCountText = string.Empty;

    /// <summary>현재 기간 표시(예: '2026-06-01 ~ 2026-07-15'), 상단 기간 표시줄.</summary>
    [ObservableProperty] private string _rangeSummaryText = string.Empty;

    /// <summary>기간/검색 결과가 없을 때 빈 상태 카드에 표시할 사유 문구.</summary>
    [ObservableProperty] private string _emptyMessage = string.Empty;

    /// <summary>로그 보기 기간 범위(UpdateResolvedRange에서 갱신).
    /// 통계 표시와 실시간 로그 삽입 판단(PeriodIncludesToday)은 이 저장된 범위를 쓴다.</summary>
    private DateTime _rangeFrom = DateTime.Today;
    private DateTime _rangeTo = DateTime.Today;

    /// <summary>중복 합산 방지용: 현재 사이클에서 이미 처리한 항목.</summary>
    private readonly HashSet<AutoBidLogEntry> _seenInCycle = new();

    /// <summary>현재 표시 리스트(Logs)에 들어 있는 엔트리 — 중복 삽입 방지와 잘라낸 행 추적용.</summary>
    private readonly HashSet<AutoBidLogEntry> _shownEntries = new();

    public AutoBidViewModel(IAutoBidEngine engine, IBidLogFileStore logStore, ILogger<AutoBidViewModel> logger)
    {
        _engine = engine;
        _logStore = logStore;
        _logger = logger;
        IsRunning = engine.IsRunning;

        // The range is resolved before the first RefreshResultStats and before any live entry,
        // which both read _rangeFrom and _rangeTo.
        UpdateResolvedRange();
        LogsView = CollectionViewSource.GetDefaultView(Logs);
        // 시간순 그대로(최신 위). 검색은 화면표시 행 Logs에 필터로 건다.
        LogsView.Filter = FilterLog;

        // 앱 재시작 후에도 오늘 입찰 기록을 바로 보이도록 히스토리로 리스트 채우기
        // (최대 MaxLogRows 건, 이후는 LogEmitted로만 추가).
        foreach (var e in engine.GetHistory().AsEnumerable().Reverse()) // 뒤집어 최신 우선
        {
            // Only today's history is loaded at startup. Earlier days come from files once a
            // period is reloaded.
            if (e.Time.Date != DateTime.Today) continue; // 당일만
            Logs.Add(e);
            _shownEntries.Add(e);
            // History is walked newest first, so reaching the cap drops the oldest rows of today.
            if (Logs.Count >= MaxLogRows) break;
        }

        _engine.LogEmitted += OnLogEmitted;
        _engine.RunningChanged += OnRunningChanged;
        _engine.CycleChanged += OnCycleChanged;

        // 현재 사이클 상태를 반영한다.
        var cycle = _engine.CurrentCycle;
        if (cycle != null) ApplyCycle(cycle);
        RefreshResultStats();
    }

    private bool FilterLog(object obj)
    {
        // Items that are not log entries are never hidden.
        if (obj is not AutoBidLogEntry e) return true;
        return MatchesSearch(e);
    }

    /// <summary>주요 필드(계정/캠페인/광고그룹/키워드) 대소문자 무시, 확정된 검색어(_appliedSearchText)만 사용.</summary>
    private bool MatchesSearch(AutoBidLogEntry e)
    {
        // _appliedSearchText만 읽는다 — 입력 중 문자열(SearchText)이 아니라
        // Search 명령 실행 시점에 확정된 값을 쓴다.
        var q = _appliedSearchText;
        if (string.IsNullOrEmpty(q)) return true;
        return SelectedSearchField switch
        {
            "계정" => Match(e.Account, q),
            "캠페인" => Match(e.Campaign, q),
            "광고그룹" => Match(e.Group, q),
            "키워드" => Match(e.Keyword, q),
            _ => Match(e.Account, q) || Match(e.Campaign, q) || Match(e.Group, q) || Match(e.Keyword, q),
        };
    }

    private static bool Match(string? s, string q) => !string.IsNullOrEmpty(s) && s.Contains(q, StringComparison.OrdinalIgnoreCase);

    // ── 로그/가동/사이클 이벤트 (엔진 스레드 → UI 스레드) ──
    private void OnLogEmitted(AutoBidLogEntry entry)
    {
        OnUi(() =>
        {
            // 중복 로그 합산 방지: 같은 사이클에서 같은 항목은 한 번만 집계/표시한다.
            if (!_seenInCycle.Add(entry)) return;

            // New entries are dated today, so they are inserted only while the viewed range covers
            // today. _shownEntries.Add also rejects entries already loaded from history.
            if (PeriodIncludesToday && _shownEntries.Add(entry))
            {
                // 최신 건을 맨 위에 넣고, 상한을 넘는 가장 오래된 행은 잘라낸다.
                Logs.Insert(0, entry);
                while (Logs.Count > MaxLogRows)
                {
                    // The trimmed row leaves _shownEntries too, which keeps the set equal to Logs.
                    _shownEntries.Remove(Logs[^1]);
                    Logs.RemoveAt(Logs.Count - 1);
                }
                RefreshResultStats();
            }

            _processedInCycle++;
            // The processed count never goes past the cycle total, even if more entries arrive
            // than the number of targets.
            if (_cycleTotal > 0) _processedInCycle = Math.Min(_processedInCycle, _cycleTotal);
            UpdateProgressText();
        });
    }

    private void UpdateProgressText() =>
        ProgressText = IsWaiting ? "입찰 대기 중" : IsRunning && _cycleTotal > 0 ? $"진행 ({_processedInCycle} / {_cycleTotal})" : string.Empty;

    private int _processedInCycle;
    private int _cycleTotal;
    private DateTime? _nextRunAt;
    private DispatcherTimer? _countdownTimer;

    private void OnRunningChanged(bool running)
    {
        OnUi(() =>
        {
            IsRunning = running;
            OnPropertyChanged(nameof(ToggleText));
            if (!running)
            {
                PhaseText = "중지됨";
                NextRunText = string.Empty;
                IsWaiting = false;
                StopCountdown();
                UpdateProgressText();
            }
        });
    }

    private void OnCycleChanged(AutoBidCycleInfo info)
    {
        OnUi(() => ApplyCycle(info));
    }

    private void ApplyCycle(AutoBidCycleInfo info)
    {
        PhaseText = info.Phase;
        LastTargetCount = info.TargetCount;
        _nextRunAt = info.NextRunAt;
        NextRunText = info.NextRunAt is { } t ? $"다음 실행 {t:HH:mm:ss}" : string.Empty;
        CountAll = info.TargetCount;
        CountPowerLink = info.PowerLinkCount;
        CountShopping = info.ShoppingCount;
        CountPlace = info.PlaceCount;

        // 조정 사이클이 "입찰 중"으로 바뀌면 진행 카운터를 새로 시작한다.
        if (info.Phase == "입찰 중")
        {
            _processedInCycle = 0;
            _cycleTotal = info.TargetCount;
            _seenInCycle.Clear();
        }

        // 대기 중이면 카운트다운 시작(매초 '다음 입찰까지 n초' 갱신), 아니면 종료.
        IsWaiting = info.Phase == "대기 중";
        if (IsWaiting) StartCountdown(); else StopCountdown();
        UpdateProgressText();
    }

    private void StartCountdown()
    {
        UpdateCountdownText();
        // One timer is created and reused across waits. Detach stops it and drops it.
        _countdownTimer ??= CreateCountdownTimer();
        _countdownTimer.Start();
    }

    private DispatcherTimer CreateCountdownTimer()
    {
        // Outside a running application the timer is bound to the current thread's dispatcher.
        var dispatcher = Application.Current?.Dispatcher
                         ?? Dispatcher.CurrentDispatcher;
        var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        timer.Tick += (_, _) => UpdateCountdownText();
        return timer;
    }

    private void StopCountdown()
    {
        _countdownTimer?.Stop();
        WaitCountdownText = string.Empty;
    }

    private void UpdateCountdownText()
    {
        if (!IsWaiting || _nextRunAt is not { } nextRun)
        {
            WaitCountdownText = string.Empty;
            return;
        }

        var remain = nextRun - DateTime.Now;
        // Ceiling keeps a remainder of 0.4 seconds at "1초". The text switches only once the next
        // run time has passed.
        var sec = (int)Math.Ceiling(remain.TotalSeconds);
        WaitCountdownText = sec <= 0 ? "곧 입찰 시작" : $"다음 입찰까지 {sec}초";
    }

    /// <summary>화면을 떠날 때 이벤트 구독 해제</summary>
    public void Detach()
    {
        _engine.LogEmitted -= OnLogEmitted;
        _engine.RunningChanged -= OnRunningChanged;
        _engine.CycleChanged -= OnCycleChanged;
        _countdownTimer?.Stop();
        _countdownTimer = null;
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without an application dispatcher, or already on the UI thread, the action runs inline.
        // Otherwise it is queued asynchronously, so engine threads never block on the UI.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    /// <summary>표시(검색·기간 필터 적용)된 자동입찰 로그를 CSV로 저장한다.</summary>
    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        var (from, to) = ResolveRange();
        var today = DateTime.Today;
        IsLoading = true;
        // 표시 리스트(Logs)가 상한으로 잘리지 않도록 엔진 메모리 + 로그 파일에서
        // 선택 기간 전체를 모아 대상 목록을 만든다(파일 IO는 백그라운드).
        IReadOnlyList<AutoBidLogEntry> fileEntries;
        List<AutoBidLogEntry> rows;
        try
        {
            var (loadFrom, loadTo) = (from, to);
            fileEntries = await Task.Run(() =>
            {
                // The export reads the full selected range, today included, up to ExportMaxRows.
                // It does not use the screen rows, which are cut at MaxLogRows. A failure reaches
                // the catch below and is shown instead of saving an incomplete file.
                return _logStore.LoadRange(loadFrom, loadTo, ExportMaxRows);
            }).ConfigureAwait(true);
            var pending = new List<AutoBidLogEntry>(fileEntries);
            // 파일 기록은 지연될 수 있어 직전에 메모리에 들어온 행은 아직 파일에 없을 수 있다.
            // 당일 범위일 때 파일에 없는 메모리 행을 합쳐 방금 전 수집분도 저장에 포함한다.
            if (from <= today && today <= to)
            {
                // Today's file rows are keyed by exact tick time plus target id, treating a null
                // id as empty. Memory rows with a matching key are skipped, so a row found in both
                // file and memory is exported once.
                var inFile = new HashSet<(long Ticks, string TargetId)>(
                    fileEntries.Where(x => x.Time.Date == today).Select(x => (x.Time.Ticks, x.TargetId ?? string.Empty)));
                pending.AddRange(_engine.GetHistory().Where(x =>
                    x.Time.Date == today && !inFile.Contains((x.Time.Ticks, x.TargetId ?? string.Empty))));
            }
            // The current search term and field apply to the export as well. Only the row cap
            // differs from the screen.
            rows = pending.Where(MatchesSearch).OrderByDescending(x => x.Time).Take(ExportMaxRows).ToList();
            _logger.LogInformation("[로그저장] {From:yyyy-MM-dd}~{To:yyyy-MM-dd}: 파일 {File}건 + 미기록 {Pending}건 → 저장 대상 {Count}건 (표시 {Shown}행)",
                from, to, fileEntries.Count, pending.Count - fileEntries.Count, rows.Count, Logs.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[로그저장] 저장 대상 수집 실패");
            MessageBox.Show("로그를 불러오지 못했습니다.\n" + ex.Message, "엑셀 다운로드",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        finally
        {
            // The spinner is cleared before the result message or the save dialog is shown, on
            // every path out of the collecting step.
            IsLoading = false;
        }

        if (rows.Count == 0)
        {
            MessageBox.Show("저장할 로그가 없습니다.", "엑셀 다운로드",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "자동입찰 로그 저장",
            Filter = "CSV (엑셀) 파일 (*.csv)|*.csv",
            FileName = $"자동입찰로그_{from:yyyyMMdd}-{to:yyyyMMdd}_{DateTime.Now:HHmmss}.csv",
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var path = dlg.FileName;
            IsLoading = true;
            try
            {
                await Task.Run(() =>
                {
                    // The byte order mark is written so that spreadsheet programs read the Korean
                    // text as UTF-8.
                    using var sw = new StreamWriter(path, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                    sw.WriteLine(string.Join(",", new[] { "입찰시간", "계정", "상품", "캠페인", "광고그룹", "대상", "키워드",
                        "현재순위", "목표순위", "이전입찰가", "변경입찰가", "상태", "메시지" }.Select(Csv)));
                    foreach (var entry in rows)
                        sw.WriteLine(string.Join(",", new[] { Csv(entry.TimeText), Csv(entry.Account), Csv(entry.Product), Csv(entry.Campaign),
                            Csv(entry.Group), Csv(entry.Target), Csv(entry.Keyword), Csv(entry.CurrentRankText), Csv(entry.TargetRankText),
                            Csv(entry.OldBid.ToString()), Csv(entry.NewBid.ToString()), Csv(entry.Status), Csv(entry.Message ?? string.Empty) }));
                }).ConfigureAwait(true);
            }
            finally
            {
                IsLoading = false;
            }
            MessageBox.Show($"저장되었습니다. ({rows.Count:N0}건)\n{path}", "엑셀 다운로드",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("저장에 실패했습니다.\n" + ex.Message, "엑셀 다운로드",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string Csv(string value)
    {
        // Null or empty values become an empty cell.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Quoting is needed only for commas, quotes and line breaks. Quotes are doubled in every
        // case, but without the other characters the value is left unwrapped.
        var needQuote = value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r');
        var v = value.Replace("\"", "\"\"");
        return needQuote ? $"\"{v}\"" : v;
    }
}
