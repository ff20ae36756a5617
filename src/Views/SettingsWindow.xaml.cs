/*
 * Shows the settings view model as a dialog: the view model is bound at construction, initialized
 * asynchronously each time the window loads, and closes the window through DialogResult.
 */
using System.Windows;
using BeltaVex.ViewModels;

namespace BeltaVex.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _viewModel;

    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // 저장이면 true, 취소면 false 로 대화상자를 닫는다.
        _viewModel.CloseRequested += applied => DialogResult = applied;
        Loaded += async (_, _) => await _viewModel.InitializeAsync();
    }

    public SettingsViewModel ViewModel => _viewModel;
}
