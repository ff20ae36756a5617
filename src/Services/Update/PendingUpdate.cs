using Velopack;

namespace BeltaVex.Services.Update;

/// <summary>피드에서 확인된 새 버전 — 내려받기·적용에 쓰는 Velopack 정보를 함께 둔다.</summary>
public sealed class PendingUpdate(UpdateInfo info)
{
    internal UpdateInfo Info { get; } = info;

    /// <summary>새 버전 문자열(예: 1.4.2).</summary>
    public string Version => Info.TargetFullRelease.Version.ToString();
}
