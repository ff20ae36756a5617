/*
 * Window for KeywordReportViewModel that closes when the view model asks and turns a double-click
 * on the keyword grid into the view model's pick command.
 */
using System.Windows;
using System.Windows.Input;
using BeltaVex.ViewModels;

namespace BeltaVex.Views;

public partial class KeywordReportWindow : Window
{
    private readonly KeywordReportViewModel _viewModel;

    public KeywordReportWindow(KeywordReportViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.CloseRequested += Close;
    }

    public KeywordReportViewModel ViewModel => _viewModel;

    // 행을 더블클릭하면 그 키워드를 바로 적용한다.
    private void KeywordGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // SelectedItem is null when nothing is selected, and then nothing is picked.
        if (KeywordGrid.SelectedItem is { } row)
            _viewModel.PickCommand.Execute(row);
    }
}
