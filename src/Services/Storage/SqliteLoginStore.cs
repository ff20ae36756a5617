/*
 * Keeps login preferences, a per-machine device id and a protected refresh token as key/value rows
 * in one table of the global SQLite database. Every public method opens its own connection through
 * OpenAsync, which sets a busy timeout and creates the table if it is missing, so no setup call is
 * needed first. ReadAsync and WriteAsync do the single-key select and upsert. The load and save
 * methods catch and log failures and return defaults or nothing, while GetOrCreateDeviceIdAsync
 * lets failures through. Flags are stored as "1"/"0" text, and the token is stored only after
 * DPAPI protection and Base64 encoding.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BeltaVex.Infrastructure.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services.Storage;

/// <summary>
/// 로그인 정책 저장소 — 공용 DB(<c>app.db</c>)의 LoginSettings 표에 둔다(로그인 전에도 쓰므로 사용자 DB가 아님).
///   - 아이디 저장/자동 로그인 여부, 마지막 성공 ID
///   - 이 PC의 디바이스 ID (한 번 발급 후 고정)
///   - 자동 로그인용 refresh 토큰 (DPAPI 현재 사용자 범위로 보호한 Base64)
/// </summary>
public sealed class SqliteLoginStore : ILoginStore
{
    private const string SaveIdKey = "SaveId";
    private const string AutoLoginKey = "AutoLogin";
    private const string SavedIdKey = "SavedId";
    private const string DeviceIdKey = "DeviceId";
    private const string RefreshTokenKey = "RefreshToken";

    private readonly ILogger<SqliteLoginStore> _logger;
    private readonly AppDataPaths _paths;

    public SqliteLoginStore(ILogger<SqliteLoginStore> logger, AppDataPaths paths)
    {
        _logger = logger;
        _paths = paths;
    }

    /// <summary>
    /// The connection string is rebuilt from GlobalDbPath on each access, and each OpenAsync call
    /// uses it for a fresh connection.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder { DataSource = _paths.GlobalDbPath }.ToString();

    public async Task<LoginPrefs> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            var saveId = await ReadAsync(conn, SaveIdKey, ct).ConfigureAwait(false);
            var autoLogin = await ReadAsync(conn, AutoLoginKey, ct).ConfigureAwait(false);
            var savedId = await ReadAsync(conn, SavedIdKey, ct).ConfigureAwait(false);
            // 저장된 적 없으면 화면 기본값과 같게: 아이디 저장 켬, 자동 로그인 끔
            return new LoginPrefs(saveId is null || saveId == "1", autoLogin == "1", savedId ?? string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Login] 로그인 설정 로드 실패");
            // These are the same defaults an empty table yields (save id on, auto login off, no
            // saved id), so a read failure behaves like a first run.
            return new LoginPrefs(true, false, string.Empty);
        }
    }

    public async Task SaveIdPrefAsync(bool saveId, string? savedId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await WriteAsync(conn, SaveIdKey, saveId ? "1" : "0", ct).ConfigureAwait(false);
            // A null savedId is written as an empty string because Value is NOT NULL. LoadAsync
            // then returns it as an empty saved id.
            await WriteAsync(conn, SavedIdKey, savedId ?? string.Empty, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Login] 아이디 저장 설정 저장 실패");
        }
    }

    public async Task SaveAutoLoginAsync(bool autoLogin, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await WriteAsync(conn, AutoLoginKey, autoLogin ? "1" : "0", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Login] 자동 로그인 설정 저장 실패");
        }
    }

    public async Task<string?> LoadRefreshTokenAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            var sealedToken = await ReadAsync(conn, RefreshTokenKey, ct).ConfigureAwait(false);
            // An empty value is treated like a missing row, so it never reaches Unprotect.
            if (string.IsNullOrEmpty(sealedToken))
            {
                return null;
            }
            // A value that is not valid Base64, or one protected for another user, throws here.
            // The catch below turns that into null.
            return Unprotect(sealedToken);
        }
        catch (Exception ex)
        {
            // 다른 사용자·PC에서 보호된 값은 풀 수 없다 → 토큰 없음(수동 로그인)
            _logger.LogWarning(ex, "[Login] 저장된 refresh 토큰을 읽지 못했습니다");
            return null;
        }
    }

    public async Task SaveRefreshTokenAsync(string? refreshToken, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            // Null or empty deletes the row instead of storing a protected empty value, so
            // LoadRefreshTokenAsync finds no row and returns null.
            if (string.IsNullOrEmpty(refreshToken))
            {
                await using var del = conn.CreateCommand();
                del.CommandText = "DELETE FROM LoginSettings WHERE Key = $key;";
                del.Parameters.AddWithValue("$key", RefreshTokenKey);
                await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                return;
            }
            await WriteAsync(conn, RefreshTokenKey, Protect(refreshToken), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Login] refresh 토큰 저장 실패");
        }
    }

    public async Task<string> GetOrCreateDeviceIdAsync(CancellationToken ct = default)
    {
        // This method has no catch, unlike the others, so a database failure reaches the caller
        // instead of producing an id.
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        // 없을 때만 넣는다 — 동시에 불려도 먼저 들어간 값 하나만 남는다
        await using (var insert = conn.CreateCommand())
        {
            insert.CommandText = @"INSERT INTO LoginSettings (Key, Value) VALUES ($key, $value)
ON CONFLICT(Key) DO NOTHING;";
            insert.Parameters.AddWithValue("$key", DeviceIdKey);
            // A new 32-hex-digit GUID (format "N") is made on every call, but it is kept only when
            // no DeviceId row exists yet.
            insert.Parameters.AddWithValue("$value", Guid.NewGuid().ToString("N"));
            // The statement reports 1 row when it inserted and 0 when the conflict clause skipped
            // it, so this log appears only when the id is first issued.
            if (await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false) > 0)
            {
                _logger.LogInformation("[Login] 디바이스 ID 발급");
            }
        }
        // Reads back whichever value is stored, either the earlier one or the one just inserted,
        // and falls back to an empty string if nothing is read.
        return await ReadAsync(conn, DeviceIdKey, ct).ConfigureAwait(false) ?? string.Empty;
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var conn = new SqliteConnection(ConnectionString);
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // busy_timeout lets SQLite wait up to 5000 ms for a lock held by another connection
            // before it reports busy. CREATE TABLE IF NOT EXISTS lets the first use of a fresh
            // database succeed.
            cmd.CommandText = @"PRAGMA busy_timeout=5000;
CREATE TABLE IF NOT EXISTS LoginSettings (
    Key   TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);";
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return conn;
        }
        catch
        {
            // The caller never receives a connection that failed here, so it is disposed before
            // the exception is rethrown.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static async Task<string?> ReadAsync(SqliteConnection conn, string key, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM LoginSettings WHERE Key = $key;";
        cmd.Parameters.AddWithValue("$key", key);
        // ExecuteScalar yields null when no row matches, and the as-cast also maps any non-string
        // result to null.
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
    }

    private static async Task WriteAsync(SqliteConnection conn, string key, string value, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // This upsert inserts a new key or replaces the Value of an existing one, so the primary
        // key keeps exactly one row per key.
        cmd.CommandText = @"INSERT INTO LoginSettings (Key, Value) VALUES ($key, $value)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>DPAPI(현재 Windows 사용자 범위)로 보호해 Base64로 적는다. 따로 두어 DPAPI가 필요할 때만 불러온다.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    /// <summary>Protect의 역. 다른 사용자·PC의 값이면 CryptographicException.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Unprotect(string sealedValue) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sealedValue), null, DataProtectionScope.CurrentUser));
}
