using CommunityToolkit.Mvvm.ComponentModel;

namespace BeltaVex.ViewModels.Base;

/// <summary>
/// 모든 ViewModel이 상속하는 베이스. 로딩 상태 헬퍼 제공.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    private string _statusMessage = string.Empty;

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// 비동기 작업을 로딩 상태와 함께 실행한다.
    /// </summary>
    protected async Task ExecuteAsync(Func<Task> action, string? busyMessage = null)
    {
        // A second call while one is running is dropped, not queued, so a double click runs the
        // action only once.
        if (IsBusy) return;

        IsBusy = true;
        StatusMessage = busyMessage ?? "처리 중...";
        try
        {
            await action();
        }
        finally
        {
            // Reset in finally so a throwing action still clears the busy flag and message.
            IsBusy = false;
            StatusMessage = string.Empty;
        }
    }
}
