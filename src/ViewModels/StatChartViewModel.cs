/*
 * Loads and charts per-day performance statistics for one ad target, and exports them to CSV.
 * Initialize copies the target, account and product from a row and resets the date window and
 * conversion toggles, so it must run before LoadAsync; until then the empty target id makes
 * loading show no data. LoadAsync clamps the requested dates, queries the stat service under a
 * per-call credential scope, and hands the records to BuildPoints. BuildPoints fills one point per
 * calendar day plus the totals, and then ChartInvalidated tells the view to redraw. ExportExcel
 * writes those same Points and totals, and every Show* toggle also raises ChartInvalidated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BeltaVex.Models;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Models;
using BeltaVex.Services.NaverApi.Stats;
using BeltaVex.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BeltaVex.ViewModels;

/// <summary>
/// 일자별 성과 통계 화면. 계정별 API Key로 StatReport 를 조회하고,
/// 체크한 지표를 차트로 보여 준다.
/// </summary>
public partial class StatChartViewModel : ViewModelBase
{
    private readonly IStatService _statService;
    private readonly MutableCredentialProvider _credentials;
    private readonly AccountManager _accounts;
    private readonly ILogger<StatChartViewModel> _logger;
    /// <summary>
    /// When the account has no valid registered credentials, this product picks the fallback
    /// credential used for the query.
    /// </summary>
    private AdProductType _product;

    /// <summary>
    /// Stays empty until Initialize runs; LoadAsync treats an empty id as nothing to load.
    /// </summary>
    private string _targetId = string.Empty;
    private string _accountId = string.Empty;

    /// <summary>화면 상단에 표시할 키워드명.</summary>
    [ObservableProperty]
    private string _targetName = string.Empty;

    /// <summary>그룹 검색유형(네이버 성과리포트 상단 표시).</summary>
    [ObservableProperty]
    private string _productName = string.Empty;

    /// <summary>실제 조회된 기간(YYYY-MM-DD ~ YYYY-MM-DD).</summary>
    [ObservableProperty]
    private string _rangeText = string.Empty;

    /// <summary>조회 시작일(네이버 제한: 최근 약 3개월).</summary>
    [ObservableProperty]
    private DateTime _startDate = DateTime.Today.AddDays(-13);

    /// <summary>조회 종료일(보통 오늘).</summary>
    [ObservableProperty]
    private DateTime _endDate = DateTime.Today;

    /// <summary>달력 선택 가능 최대(오늘).</summary>
    [ObservableProperty]
    private DateTime _maxDate = DateTime.Today;

    /// <summary>합계 구간 ROAS(%).</summary>
    [ObservableProperty]
    private string _roasText = "-";

    /// <summary>차트에 표시된 일자별 지표.</summary>
    public IReadOnlyList<StatDayPoint> Points { get; private set; } = [];

    /// <summary>표시할 데이터가 있는지.</summary>
    [ObservableProperty]
    private bool _hasData;

    /// <summary>전환 지표 포함 여부(그룹 유형 기준; 지표선택 전환컬럼 및 매출·ROAS 열).</summary>
    [ObservableProperty]
    private bool _showConversionMetrics;

    /// <summary>차트 재그리기 요청(뷰가 구독).</summary>
    public event Action? ChartInvalidated;

    /// <summary>창을 닫아 달라는 요청(뷰가 구독해 닫는다).</summary>
    public event Action? CloseRequested;

    /// <summary>합계 카드 표시값.</summary>
    [ObservableProperty]
    private long _totalImp;

    [ObservableProperty]
    private long _totalClk;

    [ObservableProperty]
    private long _totalCost;

    [ObservableProperty]
    private double _totalConv;

    /// <summary>합계 구간의 전환매출(원).</summary>
    [ObservableProperty]
    private long _totalRev;

    /// <summary>지표 표시 여부(체크박스 토글; 지표선택창 기본값).</summary>
    [ObservableProperty]
    private bool _showImp = true;

    [ObservableProperty]
    private bool _showClk = true;

    [ObservableProperty]
    private bool _showCost = true;

    [ObservableProperty]
    private bool _showConv = true;

    [ObservableProperty]
    private bool _showRev = true;

    public StatChartViewModel(
        IStatService statService,
        MutableCredentialProvider credentials,
        AccountManager accounts,
        ILogger<StatChartViewModel> logger)
    {
        _statService = statService;
        _credentials = credentials;
        _accounts = accounts;
        _logger = logger;
    }

    /// <summary>대상 키워드 행을 받아 초기화한다.</summary>
    public void Initialize(BidTargetRow row)
    {
        _targetId = row.TargetId;
        _accountId = row.AccountId;
        _product = row.Product;
        ProductName = row.AdProduct;
        // A blank target name falls back to the id, so the header always shows something.
        TargetName = string.IsNullOrWhiteSpace(row.TargetName)
            ? row.TargetId
            : row.TargetName;

        // Each Initialize turns conversion columns and their chart lines off, whatever the
        // previous target had selected.
        ShowConversionMetrics = false;
        ShowConv = false;
        ShowRev = false;

        // The default window is 14 inclusive days: today minus 13 through today.
        MaxDate = DateTime.Today;
        EndDate = DateTime.Today;
        StartDate = DateTime.Today.AddDays(-13);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (string.IsNullOrEmpty(_targetId))
        {
            HasData = false;
            return;
        }

        // The query, clamping and point building all run inside the base class's ExecuteAsync,
        // with the busy message passed as its second argument.
        await ExecuteAsync(async () =>
        {
            // Dates are clamped in order: an end date in the future becomes today, then a start
            // after the end collapses the window to a single day.
            var today = DateOnly.FromDateTime(DateTime.Today);
            var until = DateOnly.FromDateTime(EndDate);
            var since = DateOnly.FromDateTime(StartDate);

            if (until > today)
            {
                until = today;
            }

            if (since > until)
            {
                since = until;
            }

            // 네이버 StatReport 기간 제한: since~until 이 최대 약 92일(기간초과 방지).
            if (until.DayNumber - since.DayNumber > 91)
            {
                // For example, a start 120 days before the end gives a difference of 120, which
                // exceeds 91, so the start moves to end minus 91, giving 92 inclusive days.
                since = until.AddDays(-91);
            }

            // Shows the clamped range actually queried, which can differ from what the date
            // pickers hold.
            RangeText = $"{since:yyyy-MM-dd} ~ {until:yyyy-MM-dd}";

            // The five field names line up with the ImpCnt, ClkCnt, SalesAmt, Ccnt and RevAmt
            // values summed in BuildPoints; salesAmt is treated as cost.
            var query = new StatQuery
            {
                Ids = [_targetId],
                Fields = ["impCnt", "clkCnt", "salesAmt", "ccnt", "revAmt"],
                Since = since,
                Until = until,
                TimeIncrement = "1"
            };

            IReadOnlyList<StatRecord> records;
            try
            {
                // 계정별 API Key로 조회(등록된 계정이 아니면 앱 공통 키로 폴백).
                var creds = _accounts.GetCredentialsByCustomerId(_accountId);
                // Whatever UseCredential or UseProduct returns is disposed as soon as the awaited
                // call finishes, so the chosen key applies only to this query.
                using (creds.IsValid
                    ? _credentials.UseCredential(creds)
                    : _credentials.UseProduct(_product))
                {
                    // ConfigureAwait(true) resumes on the captured context, which is needed
                    // because BuildPoints then sets bound properties.
                    records = await _statService.GetStatsAsync(query).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[통계] 조회 실패: {Target}", _targetId);
                // A failed query becomes an empty list, so BuildPoints still produces a
                // zero-filled day axis and HasData ends up false.
                records = [];
            }

            BuildPoints(records, since, until);

            _logger.LogInformation(
                "[통계] {Target} {Range} → {Days}일, 노출 {Imp} 클릭 {Clk}",
                _targetId, RangeText, Points.Count, TotalImp, TotalClk);

            // Raised only after Points and the totals are replaced, so the view redraws from the
            // new values.
            ChartInvalidated?.Invoke();
        }, "통계를 불러오는 중입니다...");
    }

    /// <summary>일별 레코드를 기간 전체 일자 축에 합산한다(데이터 없는 날은 0, 빈 날 제외 안 함).</summary>
    private void BuildPoints(IReadOnlyList<StatRecord> records, DateOnly since, DateOnly until)
    {
        // Several records for the same date are summed into one entry per day.
        var byDay = new Dictionary<DateOnly, (long Imp, long Clk, long Cost, double Conv, long Rev)>();

        foreach (var r in records)
        {
            // A record whose StatDt does not parse is skipped silently.
            if (!DateOnly.TryParse(r.StatDt, out var day))
            {
                continue;
            }

            // 네이버 공식 양식 컬럼: C=노출수, D=클릭수, F=비용.
            // C/D/F는 정수 원자료(API/엑셀 동일) — 소수 합계는 네이버와 자릿수가 어긋나 버린다.
            byDay.TryGetValue(day, out var acc);
            byDay[day] = (
                acc.Imp + (r.ImpCnt ?? 0),
                acc.Clk + (r.ClkCnt ?? 0),
                acc.Cost + (r.SalesAmt ?? 0),
                acc.Conv + (r.Ccnt ?? 0),
                acc.Rev + (r.RevAmt ?? 0));
        }

        var points = new List<StatDayPoint>();
        long impSum = 0, clkSum = 0, costSum = 0, revSum = 0;
        double convSum = 0;

        // Every day in the inclusive range gets a point. For example, a 14-day range with records
        // on only 3 days still yields 14 points, 11 of them zero.
        for (var d = since; d <= until; d = d.AddDays(1))
        {
            byDay.TryGetValue(d, out var v);
            points.Add(new StatDayPoint(d, v.Imp, v.Clk, v.Cost, v.Conv, v.Rev));
            impSum += v.Imp;
            clkSum += v.Clk;
            costSum += v.Cost;
            convSum += v.Conv;
            revSum += v.Rev;
        }

        Points = points;
        TotalImp = impSum;
        TotalClk = clkSum;
        TotalCost = costSum;
        TotalConv = convSum;
        TotalRev = revSum;
        // ROAS is revenue divided by cost, times 100. Revenue 150000 against cost 100000 gives
        // "150.0%"; zero cost shows "-".
        RoasText = costSum > 0 ? $"{(double)revSum / costSum * 100:N1}%" : "-";
        // HasData is false when every day is zero in every metric, even though Points still holds
        // the zero-filled days.
        HasData = points.Any(p => p.Imp > 0 || p.Clk > 0 || p.Cost > 0 || p.Rev > 0 || p.Conv > 0);
    }

    /// <summary>기간 범위(최근 N일) 버튼.</summary>
    [RelayCommand]
    private async Task SetRange(string? days)
    {
        // The command parameter is a day count; non-numeric or non-positive values do nothing.
        if (!int.TryParse(days, out var d) || d <= 0)
        {
            return;
        }

        EndDate = DateTime.Today;
        // The count is inclusive of today: "7" sets today minus 6 through today before reloading.
        StartDate = DateTime.Today.AddDays(-(d - 1));
        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private Task Reload() => LoadAsync();

    /// <summary>현재 조회 구간을 CSV(엑셀) 파일로 저장한다.</summary>
    [RelayCommand]
    private void ExportExcel()
    {
        // With nothing loaded, an information box is shown and no file dialog opens.
        if (Points == null || Points.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "저장할 통계 데이터가 없습니다.",
                "엑셀 다운로드",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "통계 저장",
            Filter = "CSV (엑셀) 파일 (*.csv)|*.csv",
            FileName = $"통계_{SanitizeFileName(TargetName)}_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var sb = new StringBuilder();

            // 날짜 열(좌측) + 지표 열 — 전환 지표는 그룹 유형에 따라 추가하고, 마지막 행은 합계.
            var header = new List<string> { "날짜", "노출수", "클릭수", "비용(원)" };
            // The same flag gates the header, each day row and the totals row, so every row has
            // the same column count.
            if (ShowConversionMetrics)
            {
                header.Add("전환수");
                header.Add("전환매출(원)");
            }

            sb.AppendLine(string.Join(",", header.Select(Csv)));

            foreach (var p in Points)
            {
                var cells = new List<string>
                {
                    Csv(p.Date.ToString("yyyy-MM-dd")),
                    Csv(p.Imp.ToString()),
                    Csv(p.Clk.ToString()),
                    Csv(p.Cost.ToString())
                };
                if (ShowConversionMetrics)
                {
                    // Conversions are fractional; "0.##" keeps up to two decimals, so 3.456
                    // becomes "3.46" and 2.0 becomes "2".
                    cells.Add(Csv(p.Conv.ToString("0.##")));
                    cells.Add(Csv(p.Rev.ToString()));
                }

                sb.AppendLine(string.Join(",", cells));
            }

            var totals = new List<string>
            {
                "합계",
                Csv(TotalImp.ToString()),
                Csv(TotalClk.ToString()),
                Csv(TotalCost.ToString())
            };
            if (ShowConversionMetrics)
            {
                totals.Add(Csv(TotalConv.ToString("0.##")));
                totals.Add(Csv(TotalRev.ToString()));
            }

            sb.AppendLine(string.Join(",", totals));

            // UTF8Encoding(true) writes a byte-order mark, which lets Excel read the Korean
            // headers as UTF-8.
            File.WriteAllText(
                dialog.FileName,
                sb.ToString(),
                new UTF8Encoding(true));

            _logger.LogInformation("[통계] 엑셀 저장: {File} ({Days}일)", dialog.FileName, Points.Count);

            System.Windows.MessageBox.Show(
                $"저장되었습니다.\n{dialog.FileName}",
                "엑셀 다운로드",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[통계] 엑셀 저장 실패");
            System.Windows.MessageBox.Show(
                $"저장에 실패했습니다.\n{ex.Message}",
                "엑셀 다운로드",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Quotes a value when it holds a comma, quote or line break, and doubles any inner quotes. For
    /// example, a"b becomes "a""b"; null or empty becomes an empty cell.
    /// </summary>
    private static string Csv(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var needsQuote = value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r');
        var escaped = value.Replace("\"", "\"\"", StringComparison.Ordinal);
        return needsQuote ? "\"" + escaped + "\"" : escaped;
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and cuts the result to 40 characters; a
    /// blank name becomes a fixed default.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "통계";
        }

        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        return name.Length > 40 ? name[..40] : name;
    }

    [RelayCommand]
    private void Close()
    {
        // The view model does not close anything itself; the subscribing view does.
        CloseRequested?.Invoke();
    }

    /// <summary>지표 체크박스 변경 시 차트를 다시 그린다.</summary>
    partial void OnShowImpChanged(bool value) => ChartInvalidated?.Invoke();

    /// <summary>
    /// As with impressions, toggling any other metric only triggers a redraw and does not requery
    /// data.
    /// </summary>
    partial void OnShowClkChanged(bool value) => ChartInvalidated?.Invoke();

    partial void OnShowCostChanged(bool value) => ChartInvalidated?.Invoke();

    partial void OnShowConvChanged(bool value) => ChartInvalidated?.Invoke();

    partial void OnShowRevChanged(bool value) => ChartInvalidated?.Invoke();
}
