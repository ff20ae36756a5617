/*
 * Dialog for AdImportViewModel: it binds to the view model, uses the view model's close result as
 * DialogResult, and starts the load command once the window has loaded.
 */
using System.Windows;
using BeltaVex.ViewModels;

namespace BeltaVex.Views;

public partial class AdImportWindow : Window
{
    private readonly AdImportViewModel _viewModel;

    public AdImportWindow(AdImportViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // 가져오기면 true(호출자가 SelectedItems 를 읽음), 취소면 false 로 닫는다.
        _viewModel.CloseRequested += imported => DialogResult = imported;
        Loaded += async (_, _) => await _viewModel.LoadCommand.ExecuteAsync(null);
    }

    public AdImportViewModel ViewModel => _viewModel;
}
