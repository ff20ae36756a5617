using System.Windows;

namespace BeltaVex.Services.Update;

/// <summary>
/// 업데이트 재시작 직후, 첫 창이 뜰 때까지 보이는 투명 스플래시.
/// 창이 뜨거나 실행을 접는 곳에서 <see cref="Close"/> 합니다(여러 번 불러도 됩니다).
/// </summary>
public static class UpdateSplash
{
    private static SplashScreen? _splash;

    public static void Show()
    {
        _splash ??= new SplashScreen(typeof(UpdateSplash).Assembly, "Resources/update-splash.png");
        _splash.Show(autoClose: false, topMost: true);
    }

    public static void Close()
    {
        var splash = _splash;
        _splash = null;
        splash?.Close(TimeSpan.Zero);
    }
}
