/*
 * Contract for persisting imported ad groups together with their keyword bid rows. It loads them
 * back as one snapshot and reads archived per-row user settings, keyed by string.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Models;

namespace BeltaVex.Services.Storage;

/// <summary>
/// 광고그룹·키워드 행 저장소 계약.
/// </summary>
public interface IKeywordDataStore
{
    Task SaveAsync(IReadOnlyList<AdImportItem> groups, IReadOnlyList<BidTargetRow> rows, bool allowEmpty = false, CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, RowUserSettings>> LoadArchivedSettingsAsync(CancellationToken ct = default);

    Task<KeywordDataSnapshot> LoadAsync(CancellationToken ct = default);

    Task ClearAsync(CancellationToken ct = default);
}
