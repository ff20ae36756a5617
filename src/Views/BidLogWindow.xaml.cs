/*
 * Window for BidLogViewModel that binds the view model, exposes it through ViewModel, and closes
 * itself when CloseRequested fires.
 */
using System.Windows;
using BeltaVex.ViewModels;

namespace BeltaVex.Views;

public partial class BidLogWindow : Window
{
    private readonly BidLogViewModel _viewModel;

    public BidLogWindow(BidLogViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.CloseRequested += Close;
    }

    public BidLogViewModel ViewModel => _viewModel;
}
