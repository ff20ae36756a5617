/*
 * Trace listener that discards WPF data-binding and Freezable diagnostic messages containing known
 * noisy phrases. Install replaces every listener on those two trace sources with one instance of
 * it and sets them to Warning. Each entry point checks the message text against NoisePatterns
 * before handing it to the base listener.
 */
using System.Diagnostics;

namespace BeltaVex.Infrastructure;

/// <summary>
/// WPF PresentationTraceSources 의 반복 경고 억제.
/// DataGrid 등에서 "CellsPanelHorizontalOffset" Property path / "CanFreeze" 경고가
/// 반복 출력되는 것을 막음.
/// 해당 문구 포함 메시지는 즉시 폐기.
/// </summary>
public sealed class BindingTraceFilter : TraceListener
{
    private static readonly string[] NoisePatterns =
    {
        "CellsPanelHorizontalOffset",
        "CanFreeze is returning false",
    };

    private static bool IsNoise(string? message)
    {
        if (string.IsNullOrEmpty(message)) return false;
        foreach (var p in NoisePatterns)
            if (message.Contains(p, StringComparison.Ordinal)) return true;
        return false;
    }

    public override void TraceEvent(TraceEventCache? eventCache, string source,
        TraceEventType eventType, int id, string? format, params object?[]? args)
    {
        // Formatted text is checked when arguments exist, because the noisy phrase may come from
        // an argument rather than from the format string itself.
        if (IsNoise(format is not null && args is not null && args.Length > 0
                ? string.Format(format, args) : format))
            return;
        base.TraceEvent(eventCache, source, eventType, id, format, args);
    }

    public override void TraceEvent(TraceEventCache? eventCache, string source,
        TraceEventType eventType, int id, string? message)
    {
        if (IsNoise(message)) return;
        base.TraceEvent(eventCache, source, eventType, id, message);
    }

    public override void Write(string? message) { if (IsNoise(message)) return; }
    public override void WriteLine(string? message) { if (IsNoise(message)) return; }

    /// <summary>WPF 추적 소스(바인딩/Freezable)에 필터 부착, 레벨은 Warning.</summary>
    public static void Install()
    {
        PresentationTraceSources.Refresh();
        foreach (var src in new[]
        {
            PresentationTraceSources.DataBindingSource,
            PresentationTraceSources.FreezableSource,
        })
        {
            // Clearing first removes the default listeners, so only this filter receives these
            // sources' messages. The Warning level lets warnings, errors and critical events
            // through.
            src.Listeners.Clear();
            src.Listeners.Add(new BindingTraceFilter());
            src.Switch.Level = SourceLevels.Warning;
        }
    }
}
