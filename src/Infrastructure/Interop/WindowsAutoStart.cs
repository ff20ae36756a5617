using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace BeltaVex.Infrastructure.Interop;

/// <summary>
/// Windows 로그인 시 자동 실행 — <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c> 레지스트리.
/// HKCU 사용으로 관리자 권한 불필요, 현재 사용자 세션에만 적용.
/// <para>값 이름: <c>zentelin</c>, 값: 따옴표로 감싼 실행 파일 경로 (인수 없음)</para>
/// </summary>
public static class WindowsAutoStart
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "zentelin";

    private static string? ExecutablePath
    {
        get
        {
            // 현재 프로세스 경로를 우선 사용하고, 없으면 MainModule 경로로 대신한다.
            var processPath = Environment.ProcessPath;
            // File.Exists guards against a process path that is not a real file on disk.
            if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
                return processPath;

            var fallback = Process.GetCurrentProcess().MainModule?.FileName;
            return string.IsNullOrWhiteSpace(fallback) ? null : fallback;
        }
    }

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            var value = key?.GetValue(ValueName) as string;
            if (string.IsNullOrWhiteSpace(value)) return false;

            // 등록된 경로가 현재 실행 파일과 다르면 활성화로 보지 않는다
            var exe = ExecutablePath;
            // When the current path cannot be found, any registered value counts as enabled.
            return string.IsNullOrWhiteSpace(exe)
                || string.Equals(
                    value.Trim().Trim('"'),
                    exe,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static bool Set(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key == null) return false;

            if (!enabled)
            {
                // A missing value is not an error, so disabling twice still reports success.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                return true;
            }

            var executable = ExecutablePath;
            if (string.IsNullOrWhiteSpace(executable)) return false;

            // 경로에 공백 포함 대비 따옴표로 감쌈
            key.SetValue(ValueName, $"\"{executable}\"", RegistryValueKind.String);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
