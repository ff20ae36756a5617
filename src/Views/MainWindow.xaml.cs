using System.Windows;
using System.Windows.Controls;
using BeltaVex.Infrastructure.Interop;
using BeltaVex.Models;
using BeltaVex.ViewModels;

namespace BeltaVex.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.SortCleared += () => OnUi(ClearSortGlyphs);
        _viewModel.ScrollToTopRequested += () => OnUi(ScrollToTop);
        SourceInitialized += (_, _) => WindowCornerHelper.ApplyRoundedCorners(this);
        // 저장된 목록 복원은 창이 뜬 뒤 한 번 실행한다.
        Loaded += async (_, _) => await _viewModel.LoadCommand.ExecuteAsync(null);
    }

    public MainViewModel ViewModel => _viewModel;

    /// <summary>로그아웃 버튼 — App 이 받아 로그인 창으로 돌아간다.</summary>
    public event EventHandler? LogoutRequested;

    /// <summary>로그인한 사용자로 화면을 채우고 서비스 기간 확인을 시작한다.</summary>
    public void InitializeUser(UserInfo user) => _viewModel.Initialize(user);

    /// <summary>숨김·최소화 상태에서도 창을 앞으로 되살린다(중복 실행 시).</summary>
    public void RestoreWindow()
    {
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void Logout_Click(object sender, RoutedEventArgs e) => LogoutRequested?.Invoke(this, EventArgs.Empty);

    // 정렬은 뷰모델이 전체 목록에서 다시 만든다 — 그리드의 기본 정렬은 막고 머리글 화살표만 맞춘다.
    private void RowsGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        var direction = _viewModel.ToggleSort(e.Column.SortMemberPath);
        foreach (var column in RowsGrid.Columns)
        {
            if (column != e.Column) column.SortDirection = null;
        }
        e.Column.SortDirection = direction;
    }

    // 맨 아래까지 스크롤하면 다음 구간을 이어 붙인다.
    private async void RowsGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.VerticalChange <= 0 || e.ExtentHeight <= 0) return;
        if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 1)
            await _viewModel.LoadMoreDownAsync();
    }

    private void ClearSortGlyphs()
    {
        foreach (var column in RowsGrid.Columns)
            column.SortDirection = null;
    }

    private void ScrollToTop()
    {
        if (RowsGrid.Items.Count > 0)
            RowsGrid.ScrollIntoView(RowsGrid.Items[0]);
    }

    private void OnUi(Action action)
    {
        if (Dispatcher.CheckAccess())
            action();
        else
            Dispatcher.BeginInvoke(action);
    }
}
