/*
 * Keeps the app's settings in two places. Account records are read from and written to per-account
 * folders through AccountFolderStore. Bid order, account order, the product-to-account map and
 * boolean flags are kept as text rows in a single key/value AppSettings table in the user SQLite
 * database. Each SQLite method opens its own connection from ConnectionString and runs
 * EnsureSchemaAsync before it reads or upserts one row. Every public method catches and logs its
 * exceptions, so callers never see a failure: loads fall back to an empty result, null or the
 * default, and saves simply leave the stored data unchanged.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using BeltaVex.Infrastructure.Storage;
using BeltaVex.Models;

namespace BeltaVex.Services.Storage;

/// <summary>
/// 사용자 SQLite에 저장되던 설정성 데이터를 담당하는 저장소입니다.
///   - 계정 등록 정보 (계정 폴더), 계정 입찰 순서 (AppSettings 키 "AccountOrder")
///   - 입찰 순서 정렬 (AppSettings 키 "BidOrder")
///   - 상품별 선택 계정 (AppSettings 키 "ProductAccountMap")
/// </summary>
public sealed class SqliteSettingsStore : ISettingsStore
{
    /// <summary>
    /// Row keys in AppSettings. If one is renamed, the rows already stored under the old key are no
    /// longer read.
    /// </summary>
    private const string BidOrderKey = "BidOrder";
    private const string AccountOrderKey = "AccountOrder";
    private const string ProductAccountMapKey = "ProductAccountMap";

    private readonly ILogger<SqliteSettingsStore> _logger;
    private readonly AppDataPaths _paths;
    private readonly AccountFolderStore _accountFolders;
    /// <summary>
    /// The database path that was last written to the log. The path is logged again only when
    /// UserDbPath returns a different value, not on every connection.
    /// </summary>
    private string? _loggedPath;

    public SqliteSettingsStore(
        ILogger<SqliteSettingsStore> logger,
        AppDataPaths paths,
        AccountFolderStore accountFolders)
    {
        _logger = logger;
        _paths = paths;
        _accountFolders = accountFolders;
    }

    /// <summary>
    /// Reads UserDbPath on every access, so a changed path applies to the next connection that
    /// opens. The path is logged the first time and again whenever it differs from _loggedPath.
    /// </summary>
    private string ConnectionString
    {
        get
        {
            var path = _paths.UserDbPath;
            if (_loggedPath != path)
            {
                _loggedPath = path;
                _logger.LogInformation("[Settings] 사용자 설정 DB: {Path}", path);
            }
            return new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        }
    }

    // ───────── 계정 (상품별 API 키) ─────────

    /// <summary>
    /// 상품별 자격증명 모델은 폐지되었습니다. 계정별 API 키만 사용합니다.
    /// </summary>
    public Task<IReadOnlyList<StoredProductCredential>> LoadProductCredentialsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<StoredProductCredential>>(Array.Empty<StoredProductCredential>());

    /// <summary>
    /// 계정 폴더(`accounts/{고객ID}/`)에서 불러옵니다.
    /// SQLite는 읽지 않으며, API 키 재등록이 필요한 계정은 꺼진 상태로 불러옵니다.
    /// </summary>
    public Task<IReadOnlyList<StoredAccount>> LoadAccountsAsync(CancellationToken ct = default)
    {
        // An account whose folder reports IsLocked comes back disabled whatever its stored
        // IsEnabled says: IsEnabled=true with IsLocked=true gives false.
        var result = new List<StoredAccount>();
        try
        {
            var loaded = _accountFolders.LoadAll();
            foreach (var a in loaded)
            {
                result.Add(new StoredAccount(
                    a.Id, a.Label, a.CustomerId, a.ApiKey, a.SecretKey, a.IsEnabled && !a.IsLocked,
                    a.IsCertified, a.CertifiedAt, a.CreatedAt));
            }
            var locked = loaded.Count(a => a.IsLocked);
            _logger.LogInformation("[Settings] 계정 폴더 스캔: {Count}건{Locked}",
                result.Count, locked > 0 ? $" (API 키 재등록 필요 {locked}건)" : string.Empty);
        }
        catch (Exception ex)
        {
            // On an exception the accounts already added are still returned, so the caller can get
            // a partial list instead of an empty one.
            _logger.LogError(ex, "[Settings] 계정 폴더 로드 실패");
        }

        return Task.FromResult<IReadOnlyList<StoredAccount>>(result);
    }

    /// <summary>
    /// 계정 정보를 계정 폴더(`accounts/{고객ID}/`)에 저장합니다.
    /// SQLite에는 쓰지 않습니다. 폴더에서 사라진 계정은 Trash 폴더로 이동합니다.
    /// </summary>
    public Task SaveAccountsAsync(IReadOnlyList<StoredAccount> accounts, CancellationToken ct = default)
    {
        try
        {
            // The order counter advances for every input position, including skipped entries. For
            // the input [A, blank, B], A is saved with order 0 and B with order 2.
            var order = 0;
            var savedIds = new List<string>();
            foreach (var a in accounts)
            {
                // The trimmed customer ID is the key that gets saved and later passed to
                // TrashRemoved. Entries with a null or blank ID are not saved, but they still use
                // up an order slot.
                var customerId = a.CustomerId?.Trim() ?? string.Empty;
                if (customerId.Length == 0)
                {
                    order++;
                    continue;
                }
                savedIds.Add(customerId);
                // An empty Id is replaced with a new GUID in "N" format. The last constructor
                // argument is true only when ApiKey and SecretKey are both null or empty. The
                // order value is passed both inside the record and as a separate argument.
                _accountFolders.Save(new LoadedAccount(
                    string.IsNullOrEmpty(a.Id) ? Guid.NewGuid().ToString("N") : a.Id,
                    customerId,
                    a.Label ?? string.Empty,
                    a.ApiKey ?? string.Empty,
                    a.SecretKey ?? string.Empty,
                    a.IsEnabled,
                    a.IsCertified,
                    a.CertifiedAt,
                    a.CreatedAt,
                    order,
                    string.IsNullOrEmpty(a.ApiKey) && string.IsNullOrEmpty(a.SecretKey)), order);
                order++;
            }

            // Runs only after every account has been saved, so it sees the full list of kept IDs.
            // If an exception occurs in the loop, this line is skipped and nothing is moved.
            _accountFolders.TrashRemoved(savedIds);
            _logger.LogInformation("[Settings] 계정 {Count}건을 폴더에 저장", savedIds.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Settings] 계정 폴더 저장 실패");
        }
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyDictionary<AdProductType, string>> LoadProductAccountMapAsync(CancellationToken ct = default)
    {
        var result = new Dictionary<AdProductType, string>();
        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = $key;";
            cmd.Parameters.AddWithValue("$key", ProductAccountMapKey);
            // ExecuteScalar returns null when no row matches. A missing row or a blank value gives
            // an empty map.
            if (await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not string value || string.IsNullOrWhiteSpace(value))
            {
                return result;
            }

            // The stored format is "Product=accountId" pairs separated by ';'. A pair with no '='
            // or with '=' as its first character is skipped, and so is a pair whose product name
            // fails to parse or whose account part is empty. If the same product appears twice,
            // the later pair wins.
            foreach (var pair in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var idx = pair.IndexOf('=');
                if (idx <= 0)
                {
                    continue;
                }
                var productStr = pair[..idx];
                // The account ID is everything after the first '=', so it may itself contain '='.
                var accountId = pair[(idx + 1)..];
                if (Enum.TryParse<AdProductType>(productStr, out var product) && !string.IsNullOrEmpty(accountId))
                {
                    result[product] = accountId;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Settings] 상품별 선택 계정 로드 실패");
        }
        return result;
    }

    public async Task SaveProductAccountMapAsync(IReadOnlyDictionary<AdProductType, string> map, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);
            // Products are written by their enum name and pairs with an empty account are dropped.
            // A map with only empty values writes an empty string, which the load reads back as an
            // empty map. Account IDs must not contain ';' or they will not round-trip.
            var payload = string.Join(";", map.Where(kv => !string.IsNullOrEmpty(kv.Value)).Select(kv => $"{kv.Key}={kv.Value}"));
            await using var cmd = conn.CreateCommand();
            // Upsert: a new key is inserted, and an existing key has its Value replaced, so each
            // key keeps exactly one row.
            cmd.CommandText = @"INSERT INTO AppSettings (Key, Value) VALUES ($key, $value)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
            cmd.Parameters.AddWithValue("$key", ProductAccountMapKey);
            cmd.Parameters.AddWithValue("$value", payload);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Settings] 상품별 선택 계정 저장 실패");
        }
    }

    // ───────── 입찰 순서 ─────────

    public async Task<IReadOnlyList<AdProductType>?> LoadBidOrderAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = $key;";
            cmd.Parameters.AddWithValue("$key", BidOrderKey);
            // A missing row or a blank value returns null, not an empty list.
            if (await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not string value || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            var list = new List<AdProductType>();
            // Parts that fail Enum.TryParse are skipped, and a product listed twice keeps only its
            // first position.
            foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (Enum.TryParse<AdProductType>(part, out var p) && !list.Contains(p))
                {
                    list.Add(p);
                }
            }
            // Returns null, not an empty list, when nothing parsed, so an all-invalid value looks
            // the same to callers as a missing one.
            return list.Count > 0 ? list : null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Settings] 입찰 순서 로드 실패");
            return null;
        }
    }

    public async Task SaveBidOrderAsync(IReadOnlyList<AdProductType> order, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO AppSettings (Key, Value) VALUES ($key, $value)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
            cmd.Parameters.AddWithValue("$key", BidOrderKey);
            // Products are joined by enum name with commas. An empty order stores an empty string,
            // which LoadBidOrderAsync reads back as null.
            cmd.Parameters.AddWithValue("$value", string.Join(",", order));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Settings] 입찰 순서 저장 실패");
        }
    }

    // ───────── 계정 입찰 순서 ─────────

    public async Task<IReadOnlyList<string>?> LoadAccountOrderAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = $key;";
            cmd.Parameters.AddWithValue("$key", AccountOrderKey);
            if (await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not string value || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            // Blank parts are dropped after trimming, and repeated IDs keep their first position
            // using ordinal, case-sensitive comparison. IDs containing ',' would be split apart on
            // load.
            var list = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.Ordinal).ToList();
            return list.Count > 0 ? list : null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Settings] 계정 입찰 순서 로드 실패");
            return null;
        }
    }

    public async Task SaveAccountOrderAsync(IReadOnlyList<string> order, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO AppSettings (Key, Value) VALUES ($key, $value)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
            cmd.Parameters.AddWithValue("$key", AccountOrderKey);
            cmd.Parameters.AddWithValue("$value", string.Join(",", order));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Settings] 계정 입찰 순서 저장 실패");
        }
    }

    /// <summary>
    /// Runs at the start of every connection before any read or write, so the table exists even on
    /// a brand-new database file. busy_timeout=5000 makes SQLite wait up to 5000 ms for a lock
    /// before it fails with a busy error. Value is NOT NULL, so every save must bind a string.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"PRAGMA busy_timeout=5000;
CREATE TABLE IF NOT EXISTS AppSettings (
    Key   TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);";
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<bool> LoadFlagAsync(string key, bool defaultValue = false, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = $key;";
            cmd.Parameters.AddWithValue("$key", key);
            if (await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not string value || string.IsNullOrWhiteSpace(value))
            {
                // Both a missing row and a blank value give the caller's default.
                return defaultValue;
            }
            // Only "1" or "true" in any letter case read as true. Any other non-blank value, such
            // as "0" or "yes", reads as false rather than as the default.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // A load failure is logged as a warning, not an error, and the default is returned.
            _logger.LogWarning(ex, "[Settings] 설정값 로드 실패: {Key}", key);
            return defaultValue;
        }
    }

    public async Task SaveFlagAsync(string key, bool value, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO AppSettings (Key, Value) VALUES ($key, $value)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
            cmd.Parameters.AddWithValue("$key", key);
            // Stored as "1" or "0", which LoadFlagAsync reads back as true and false.
            cmd.Parameters.AddWithValue("$value", value ? "1" : "0");
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Settings] 설정값 저장 실패: {Key}", key);
        }
    }
}
