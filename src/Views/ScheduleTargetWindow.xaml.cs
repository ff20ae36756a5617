/*
 * Binds the schedule-target view model as the window's data source and closes the window whenever
 * that view model raises CloseRequested.
 */
using System.Windows;
using BeltaVex.ViewModels;

namespace BeltaVex.Views;

public partial class ScheduleTargetWindow : Window
{
    private readonly ScheduleTargetViewModel _viewModel;

    public ScheduleTargetWindow(ScheduleTargetViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.CloseRequested += Close;
    }

    public ScheduleTargetViewModel ViewModel => _viewModel;
}
