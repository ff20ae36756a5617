/*
 * Contract for app settings persistence. It stores ad accounts and their display order, which
 * account each ad product uses, and per-product credentials. It also stores the order in which
 * products are bid, and named boolean flags.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Models;

namespace BeltaVex.Services.Storage;

/// <summary>
/// 세팅 저장소 계약.
/// </summary>
public interface ISettingsStore
{
    /// <summary>계정 목록.</summary>
    Task<IReadOnlyList<StoredAccount>> LoadAccountsAsync(CancellationToken ct = default);

    Task SaveAccountsAsync(IReadOnlyList<StoredAccount> accounts, CancellationToken ct = default);

    /// <summary>
    /// Maps each ad product type to an account identifier string.
    /// </summary>
    Task<IReadOnlyDictionary<AdProductType, string>> LoadProductAccountMapAsync(CancellationToken ct = default);

    Task SaveProductAccountMapAsync(IReadOnlyDictionary<AdProductType, string> map, CancellationToken ct = default);

    Task<IReadOnlyList<StoredProductCredential>> LoadProductCredentialsAsync(CancellationToken ct = default);

    Task<IReadOnlyList<AdProductType>> LoadBidOrderAsync(CancellationToken ct = default);

    Task SaveBidOrderAsync(IReadOnlyList<AdProductType> order, CancellationToken ct = default);

    /// <summary>저장된 계정 순서.</summary>
    Task<IReadOnlyList<string>> LoadAccountOrderAsync(CancellationToken ct = default);

    Task SaveAccountOrderAsync(IReadOnlyList<string> order, CancellationToken ct = default);

    /// <summary>
    /// Flags are looked up by key, for example AppSettingKeys.AutoStartBidding.
    /// </summary>
    Task<bool> LoadFlagAsync(string key, bool defaultValue = false, CancellationToken ct = default);

    Task SaveFlagAsync(string key, bool value, CancellationToken ct = default);
}
