/*
 * Uses Win32 calls to round a WPF window's corners through DWM and to remove the maximize box from
 * its style. Both methods need the native handle and return without effect while it is still zero,
 * for example before the window's source is initialized. A missing native library is ignored by
 * both methods. Only ApplyRoundedCorners also ignores a missing entry point.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BeltaVex.Infrastructure.Interop;

/// <summary>
/// Win32/DWM 라운드 코너 — DwmSetWindowAttribute 호출.
/// Windows 11에서 창 모서리를 둥글게 처리.
/// </summary>
public static class WindowCornerHelper
{
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int GWL_STYLE = -16;
    private const int WS_MAXIMIZEBOX = 0x00010000;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    private static extern int SetWindowLong(nint hwnd, int index, int newStyle);

    public static void ApplyRoundedCorners(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;

            // Windows 11 DWM 라운드 코너 (dwmapi.h)
            var preference = (int)DwmWindowCornerPreference.Round;
            // The returned HRESULT is not checked. If the call fails, the window keeps its
            // existing corners.
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>
    /// 창 스타일에서 최대화 버튼(<c>WS_MAXIMIZEBOX</c>)을 제거합니다.
    /// </summary>
    public static void DisableMaximize(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;

            var style = GetWindowLong(hwnd, GWL_STYLE);
            // GetWindowLong returns 0 on failure, so 0 means leave the window alone rather than
            // write back a blank style.
            if (style == 0) return;

            // For example, a style of 0x16CF0000 with the 0x00010000 bit cleared becomes
            // 0x16CE0000.
            style &= ~WS_MAXIMIZEBOX;
            SetWindowLong(hwnd, GWL_STYLE, style);
        }
        catch (DllNotFoundException) { }
    }

    /// <summary>
    /// Only Round is used. The values must match the DWM corner-preference numbering that the
    /// attribute call expects.
    /// </summary>
    private enum DwmWindowCornerPreference
    {
        Default = 0,
        DoNotRound = 1,
        Round = 2,
        RoundSmall = 3,
    }
}
