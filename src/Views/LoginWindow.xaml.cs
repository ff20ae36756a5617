/*
 * Login window bound to LoginViewModel. Once its source is initialized it applies rounded corners
 * and disables maximize, and it copies the password box text into the view model on every change,
 * so the view model always holds the current password.
 */
using System.Windows;
using BeltaVex.Infrastructure.Interop;
using BeltaVex.ViewModels;

namespace BeltaVex.Views;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        SourceInitialized += (_, _) =>
        {
            WindowCornerHelper.ApplyRoundedCorners(this);
            WindowCornerHelper.DisableMaximize(this);
        };
    }

    public LoginViewModel ViewModel => _viewModel;

    // PasswordBox.Password 는 바인딩할 수 없어 입력될 때마다 뷰모델에 옮긴다.
    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        => _viewModel.Password = PasswordInput.Password;
}
