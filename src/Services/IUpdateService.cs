using System;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.Update;

namespace BeltaVex.Services;

/// <summary>
/// Velopack 기반 자동 업데이트.
/// </summary>
public interface IUpdateService
{
    /// <summary>새 버전이 있는지.</summary>
    Task<bool> IsUpdateAvailableAsync(CancellationToken ct = default);

    /// <summary>
    /// 새 버전이 있으면 패키지를 다운로드하고 "재시작 시 적용" 상태로 둔다.
    /// </summary>
    Task<bool> CheckAndDownloadUpdateAsync(CancellationToken ct = default);

    /// <summary>다운로드돼 다음 재시작 시 적용할 업데이트가 있으면 <c>true</c>.</summary>
    bool IsUpdatePending { get; }

    /// <summary>적용 대기 중인 업데이트 버전.</summary>
    string? PendingVersion { get; }

    /// <summary>업데이트가 준비될 때 발생 (파라미터: 버전).</summary>
    event Action<string>? UpdateReady;

    /// <summary>새 버전 확인.</summary>
    Task<PendingUpdate?> CheckAsync(CancellationToken ct = default);

    /// <summary>확인된 업데이트 다운로드(진행률 %).</summary>
    Task DownloadAsync(PendingUpdate update, IProgress<int>? progress, CancellationToken ct = default);

    /// <summary>업데이트 적용 후 재시작.</summary>
    void ApplyAndRestart(PendingUpdate update);
}
