/*
 * Window for AutoBidViewModel. It receives the view model, binds it as the data context, exposes
 * it through ViewModel, and ties cleanup to Closed.
 */
using System.Windows;
using BeltaVex.ViewModels;

namespace BeltaVex.Views;

public partial class AutoBidWindow : Window
{
    private readonly AutoBidViewModel _viewModel;

    public AutoBidWindow(AutoBidViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // 창을 닫으면 엔진 이벤트 구독과 카운트다운 타이머를 정리한다.
        Closed += (_, _) => _viewModel.Detach();
    }

    public AutoBidViewModel ViewModel => _viewModel;
}
