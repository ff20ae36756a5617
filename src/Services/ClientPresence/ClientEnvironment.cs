using System.Reflection;
using System.Runtime.InteropServices;
using Velopack.Locators;

namespace BeltaVex.Services.ClientPresence;

/// <summary>
/// 실행 중인 클라이언트의 버전·OS 정보 — 화면 표기, 시작 로그, 접속현황 보고에 쓴다.
/// 값은 처음 읽을 때 한 번 구해 둔다(실행 중에는 바뀌지 않음).
/// </summary>
public static class ClientEnvironment
{
    private static readonly Lazy<string?> InstalledText = new(ReadInstalledVersion);
    private static readonly Lazy<string> AssemblyText = new(ReadAssemblyVersion);

    /// <summary>화면 표기 버전 — 설치본이면 설치된 패키지 버전, 아니면 어셈블리 버전.</summary>
    public static string AppVersion => InstalledVersionText ?? AssemblyVersionText;

    /// <summary>Velopack 설치본의 버전(sq.version). 설치본이 아니면 null.</summary>
    public static string? InstalledVersionText => InstalledText.Value;

    /// <summary>실행 어셈블리의 제품 버전(빌드 메타데이터 '+…' 제외).</summary>
    public static string AssemblyVersionText => AssemblyText.Value;

    /// <summary>실행 폴더.</summary>
    public static string BaseDirectory => AppContext.BaseDirectory;

    /// <summary>OS 설명(예: Microsoft Windows 10.0.22631).</summary>
    public static string OsVersion { get; } = RuntimeInformation.OSDescription;

    private static string? ReadInstalledVersion()
    {
        try
        {
            var locator = VelopackLocator.IsCurrentSet ? VelopackLocator.Current : VelopackLocator.CreateDefaultForPlatform();
            return locator.CurrentlyInstalledVersion?.ToNormalizedString();
        }
        catch
        {
            // 설치 정보를 읽을 수 없으면 설치본이 아닌 것으로 본다
            return null;
        }
    }

    private static string ReadAssemblyVersion()
    {
        var asm = typeof(ClientEnvironment).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+');
            return plus >= 0 ? info[..plus] : info;
        }
        return asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
