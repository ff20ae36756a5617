using System.Windows;
using BeltaVex.ViewModels;

namespace BeltaVex.Views;

public partial class BatchChangeWindow : Window
{
    private readonly BatchChangeViewModel _viewModel;

    public BatchChangeWindow(BatchChangeViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // 적용이면 true, 취소면 false 로 대화상자를 닫는다 — 호출자는 true 일 때만 Result 를 읽는다.
        _viewModel.CloseRequested += applied => DialogResult = applied;
    }

    public BatchChangeViewModel ViewModel => _viewModel;
}
