/*
 * Window code-behind that plots daily stats from StatChartViewModel as up to five line series on a
 * Canvas. The view model drives it: Loaded runs LoadCommand, ChartInvalidated triggers Redraw, and
 * CloseRequested closes the window; resizing the canvas also redraws. Each Redraw clears the
 * canvas and rebuilds gridlines, date labels, a legend note and each enabled series. Every series
 * is scaled to its own maximum, so trends can be compared but magnitudes cannot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BeltaVex.ViewModels;

namespace BeltaVex.Views;

public partial class StatChartWindow : Window
{
    private readonly StatChartViewModel _viewModel;

    // 계열별 정규화 색상 — 각 계열의 자체 최대값 기준으로 기입해 추세 비교용
    private static readonly Brush ImpBrush   = Freeze("#4C5D6B");
    private static readonly Brush ClkBrush   = Freeze("#3B82F6");
    private static readonly Brush CostBrush  = Freeze("#EF4036");
    private static readonly Brush ConvBrush  = Freeze("#10B981");
    private static readonly Brush RevBrush   = Freeze("#F59E0B");
    private static readonly Brush GridBrush  = Freeze("#22808080");
    private static readonly Brush AxisTextBrush = Freeze("#8895A0");

    public StatChartWindow(StatChartViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.ChartInvalidated += OnChartInvalidated;
        _viewModel.CloseRequested += Close;
        // Loading waits until the window has loaded, so the canvas has been laid out before the
        // first invalidation reads ActualWidth and ActualHeight.
        Loaded += async (_, _) => await _viewModel.LoadCommand.ExecuteAsync(null);
    }

    public StatChartViewModel ViewModel => _viewModel;

    /// <summary>
    /// UI elements may only be touched on the dispatcher thread, so an invalidation raised from
    /// another thread is queued there instead of drawn directly.
    /// </summary>
    private void OnChartInvalidated()
    {
        if (Dispatcher.CheckAccess())
            Redraw();
        else
            Dispatcher.BeginInvoke(new Action(Redraw));
    }

    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the state check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Redraw()
    {
        var canvas = ChartCanvas;
        canvas.Children.Clear();

        var pts = _viewModel.Points;
        double w = canvas.ActualWidth;
        double h = canvas.ActualHeight;
        // Draws nothing for missing data or a canvas under 40 px either way; because the canvas
        // was already cleared, stale lines still disappear.
        if (pts == null || pts.Count == 0 || w < 40 || h < 40) return;

        // Margins keep 44 px at the top for the legend note and 30 px at the bottom for date
        // labels; a 400×300 canvas leaves a 368×226 plot.
        const double padR = 16, padL = 16, padT = 44, padB = 30;
        double plotW = w - padL - padR;
        double plotH = h - padT - padB;
        if (plotW <= 10 || plotH <= 10) return;

        // 그리드
        for (int i = 0; i <= 4; i++)
        {
            // Five gridlines at 0, 25, 50, 75 and 100% of the plot height.
            double y = padT + plotH * i / 4.0;
            canvas.Children.Add(new Line
            {
                X1 = padL, X2 = padL + plotW, Y1 = y, Y2 = y,
                Stroke = GridBrush, StrokeThickness = 1
            });
        }

        // Spreads points evenly across the width. A single point would divide by zero, so it is
        // centred instead. With plotW 368 and 3 points, X(1) = 16 + 368·1/2 = 200.
        double X(int i) => pts.Count == 1 ? padL + plotW / 2 : padL + plotW * i / (pts.Count - 1.0);

        // x축 레이블
        double labelY = padT + plotH + 6;
        AddDateLabel(canvas, X(0), labelY, pts[0].Date, HorizontalAlignment.Left);
        // Skipped for two points, because Count/2 would then be the last index and duplicate the
        // right-hand label.
        if (pts.Count > 2)
            AddDateLabel(canvas, X(pts.Count / 2), labelY, pts[pts.Count / 2].Date, HorizontalAlignment.Center);
        // With one point, the first and last labels share one X, one extending right of it and one
        // left.
        AddDateLabel(canvas, X(pts.Count - 1), labelY, pts[pts.Count - 1].Date, HorizontalAlignment.Right);

        // 범례(우상단)
        var note = new TextBlock
        {
            Text = "각 지표는 자체 최대값 기준으로 정규화되어 추세를 비교합니다 (절대값은 상단 요약 참고)",
            FontSize = 11, Foreground = AxisTextBrush
        };
        // Measured before layout so it can be right-aligned; the clamp keeps a wide note starting
        // at the left margin instead of off-canvas.
        note.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(note, Math.Max(padL, w - padR - note.DesiredSize.Width));
        Canvas.SetTop(note, 12);
        canvas.Children.Add(note);

        DrawSeries(canvas, pts.Select(p => (double)p.Imp).ToArray(), _viewModel.ShowImp, ImpBrush, X, padT, plotH);
        DrawSeries(canvas, pts.Select(p => (double)p.Clk).ToArray(), _viewModel.ShowClk, ClkBrush, X, padT, plotH);
        DrawSeries(canvas, pts.Select(p => (double)p.Cost).ToArray(), _viewModel.ShowCost, CostBrush, X, padT, plotH);
        // Conv is passed unconverted; the other metrics are cast to double for the shared scaler.
        DrawSeries(canvas, pts.Select(p => p.Conv).ToArray(), _viewModel.ShowConv, ConvBrush, X, padT, plotH);
        DrawSeries(canvas, pts.Select(p => (double)p.Rev).ToArray(), _viewModel.ShowRev, RevBrush, X, padT, plotH);
    }

    /// <summary>
    /// Draws one series as a polyline plus optional dots, placing each value against the series'
    /// own maximum. A hidden series, empty input or a non-positive maximum draws nothing.
    /// </summary>
    private static void DrawSeries(Canvas canvas, IEnumerable<double> valuesEnum, bool show, Brush color, Func<int, double> x, double padT, double plotH)
    {
        if (!show) return;
        var values = valuesEnum.ToArray();
        if (values.Length == 0) return;

        // 자체 최대값 정규화
        double max = values.Max();
        // The maximum maps to the top edge and zero to the bottom; for example, plotH 226, max 200
        // and v 50 give padT + 169.5.
        double Y(double v) => padT + plotH * (1.0 - v / max);

        // Y is a local function, so nothing is divided until this guard has rejected a zero
        // maximum; all-zero or all-negative series are left out.
        if (max <= 0) return;

        var line = new Polyline
        {
            Stroke = color,
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round
        };
        for (int i = 0; i < values.Length; i++)
            line.Points.Add(new Point(x(i), Y(values[i])));
        canvas.Children.Add(line);

        // 일자 포인트는 별도 점으로(작음, 너무 많으면 생략)
        if (values.Length <= 31)
        {
            // Each 5 px dot is offset by half its size so its centre sits on a line vertex.
            for (int i = 0; i < values.Length; i++)
            {
                var dot = new Ellipse { Width = 5, Height = 5, Fill = color };
                Canvas.SetLeft(dot, x(i) - 2.5);
                Canvas.SetTop(dot, Y(values[i]) - 2.5);
                canvas.Children.Add(dot);
            }
        }
    }

    private static void AddDateLabel(Canvas canvas, double centerX, double top, DateOnly date, HorizontalAlignment align)
    {
        var tb = new TextBlock { Text = date.ToString("MM/dd"), FontSize = 11, Foreground = AxisTextBrush };
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The measured width lets the label end at its anchor (Right) or centre on it; with Left,
        // the text starts at the anchor.
        double left = align switch
        {
            HorizontalAlignment.Left => centerX,
            HorizontalAlignment.Right => centerX - tb.DesiredSize.Width,
            _ => centerX - tb.DesiredSize.Width / 2
        };
        Canvas.SetLeft(tb, left);
        Canvas.SetTop(tb, top);
        canvas.Children.Add(tb);
    }

    /// <summary>
    /// Frozen brushes are immutable, so these static instances can be shared by every window and
    /// used from any thread.
    /// </summary>
    private static Brush Freeze(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        b.Freeze();
        return b;
    }
}
