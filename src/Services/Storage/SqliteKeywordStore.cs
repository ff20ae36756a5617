/*
 * Stores imported ad groups and bid-target rows in SQLite files, one file per account plus a
 * shared file for rows with no account id, and merges them back on load. SaveAsync splits a
 * snapshot by trimmed account id and passes each bucket to SaveBucketAsync, which rewrites that
 * file's groups and rows in one transaction. LoadAsync reads every scanned account file and then
 * the shared file, and it resets _sessionBuckets to the buckets that held data. SaveAsync revisits
 * those buckets, so an account whose rows have left the snapshot gets its file emptied. Every
 * connection first runs EnsureSchemaAsync. A RowSettings table keeps per-target settings that
 * survive clears, and LoadArchivedSettingsAsync reads it back.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BeltaVex.Infrastructure.Storage;
using BeltaVex.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services.Storage;

/// <summary>
/// 가져온 광고그룹·미리보기 행을 계정별 SQLite 파일에 저장한다(인스턴스 초기화 후에도 복원).
///
/// 계정 하나에 파일(버킷) 하나(v3): 로그인 중에는 계정 다수의 행이 한 화면에 섞여 들어오므로,
/// 행의 AccountId로 나눠 각자의 버킷에 넣는다.
///   <데이터 폴더>\users\{루트명}\accounts\{AccountId}.db
/// AccountId 없이 들어온 행은 공유 버킷(shared-data.db)에 모은다.
/// </summary>
public sealed class SqliteKeywordStore : IKeywordDataStore
{
    /// <summary>AccountId 없는 행을 모으는 버킷 파일명(데이터 폴더 안).</summary>
    private const string SharedBucketFile = "shared-data.db";

    /// <summary>
    /// Logger for save, load and schema messages; every failure path in this class logs here
    /// instead of throwing.
    /// </summary>
    private readonly ILogger<SqliteKeywordStore> _logger;
    /// <summary>
    /// Supplies the user folder, account database paths, account folder checks and the account id
    /// scan; each public method first checks its HasUser flag.
    /// </summary>
    private readonly AppDataPaths _paths;
    /// <summary>이 세션에서 건드린 버킷(계정 ID 또는 빈 문자열=공유). 저장 때 다시 저장 대상에 넣는다.</summary>
    private readonly HashSet<string> _sessionBuckets = new(StringComparer.Ordinal);

    /// <summary>
    /// Both dependencies are stored as given; no file is touched until a public method runs.
    /// </summary>
    public SqliteKeywordStore(ILogger<SqliteKeywordStore> logger, AppDataPaths paths)
    {
        _logger = logger;
        _paths = paths;
    }

    /// <summary>계정 버킷의 연결 문자열(AccountId 빈 문자열 → 공유 버킷, 데이터 폴더 루트에 만든다).</summary>
    private string BucketConnectionString(string accountKey)
    {
        // An empty key selects the shared file directly under UserDir. Any other key is passed to
        // AccountDbPath, so a key such as "123" maps to that account's own .db file.
        var path = string.IsNullOrEmpty(accountKey)
            ? Path.Combine(_paths.UserDir, SharedBucketFile)
            : _paths.AccountDbPath(accountKey);
        // The builder formats the path as a proper Data Source value, so paths with spaces or
        // separators need no manual quoting.
        return new SqliteConnectionStringBuilder { DataSource = path }.ToString();
    }

    // ───────────────────────── 저장 ─────────────────────────

    /// <summary>
    /// 가져온 광고그룹·미리보기 행을 DB에 저장한다. 예외는 로깅하고 삼킨다.
    /// 로그인 전이면 저장하지 않는다.
    /// allowEmpty=false(기본) + 빈 스냅샷이면 기존 저장분을 지우지 않는다(사고로 비운 스냅샷이
    /// 예전 작업분까지 날리는 것을 막음, v2.3.12~). 스냅샷이 비지 않았는데 버킷 행이 0건이면
    /// 그 버킷은 비운다(v3) — 계정이 정리돼 행에서 빠진 경우.
    /// 진짜로 비우려면 allowEmpty=true(목록 비우기 명령의 즉시 저장).
    /// </summary>
    public async Task SaveAsync(
        IReadOnlyList<AdImportItem> groups,
        IReadOnlyList<BidTargetRow> rows,
        bool allowEmpty = false,
        CancellationToken ct = default)
    {
        // Without a signed-in user there is no folder to write to, so the call returns after a
        // warning and leaves _sessionBuckets unchanged.
        if (!_paths.HasUser)
        {
            _logger.LogWarning("[KeywordStore] 로그인 전에는 저장하지 않습니다.");
            return;
        }
        // Each bucket write catches its own errors. Only failures in the grouping below or in the
        // folder check reach this catch, and such a failure ends the loop, so the remaining
        // buckets are not written.
        try
        {
            // 계정 ID → 버킷 키(빈 문자열이면 공유 버킷)로 바꿔 묶는다.
            // 광고그룹은 행(AccountId)별로 안 묶이므로 행이 가리키는 계정으로 따라간다.
            var groupOwner = new Dictionary<string, string>(StringComparer.Ordinal);
            // If several rows share an AdGroupId, the last one decides the owner. For example,
            // rows (G1, "A") then (G1, "B") map G1 to "B". Rows with an empty AdGroupId cannot own
            // a group.
            foreach (var r in rows)
            {
                if (!string.IsNullOrEmpty(r.AdGroupId))
                    groupOwner[r.AdGroupId] = r.AccountId?.Trim() ?? string.Empty;
            }

            // A null or whitespace-only AccountId trims to the empty key, so such rows go to the
            // shared bucket.
            var rowsByBucket = rows
                .GroupBy(r => r.AccountId?.Trim() ?? string.Empty, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<BidTargetRow>)g.ToList(), StringComparer.Ordinal);

            // A group's own AccountId wins. Otherwise it follows the row owner found above, and
            // with no matching row it lands in the shared bucket.
            var groupsByBucket = groups
                .GroupBy(g =>
                {
                    if (!string.IsNullOrWhiteSpace(g.AccountId)) return g.AccountId.Trim();
                    // A null AdGroupId is looked up as the empty key, which never matches because
                    // empty ids were never added to groupOwner.
                    return groupOwner.TryGetValue(g.AdGroupId ?? string.Empty, out var acc) ? acc : string.Empty;
                }, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<AdImportItem>)g.ToList(), StringComparer.Ordinal);

            // 이번에 저장할 버킷과, 이전에 저장했지만 지금은 비었으니 비워야 할 버킷.
            // 이전에 저장한 버킷 = 이번 세션에서 읽어 들인 버킷 + 직전 저장 때 쌓인 버킷.
            var targets = new HashSet<string>(rowsByBucket.Keys, StringComparer.Ordinal);
            // A bucket that has groups but no rows is still a target, so its file is rewritten
            // with its groups and an empty row table.
            targets.UnionWith(groupsByBucket.Keys);
            // Adding buckets from earlier loads and saves is what lets a bucket that is absent
            // from this snapshot be visited and emptied.
            foreach (string b in _sessionBuckets) targets.Add(b);

            int savedRows = 0;
            // Buckets are written one after another, each on its own connection, so one failing
            // file does not stop the others.
            foreach (string bucket in targets)
            {
                // TryGetValue leaves null on a miss, and the empty arrays replace it. A bucket
                // that is only in _sessionBuckets therefore reaches SaveBucketAsync with no groups
                // and no rows.
                rowsByBucket.TryGetValue(bucket, out var bucketRows);
                groupsByBucket.TryGetValue(bucket, out var bucketGroups);
                bucketRows ??= Array.Empty<BidTargetRow>();
                bucketGroups ??= Array.Empty<AdImportItem>();

                // 폴더가 없는 계정(이동·삭제됨)은 저장하지 않는다.
                if (!string.IsNullOrEmpty(bucket) && !_paths.AccountDirExists(bucket))
                {
                    // The folder check applies only to account keys; the shared bucket under
                    // UserDir is always attempted.
                    _logger.LogInformation("[KeywordStore] {Account} 폴더가 없어 저장을 건너뜁니다(이동/삭제됨).", bucket);
                    continue;
                }

                // The empty-snapshot flag looks at the whole snapshot, not at this bucket. With 5
                // rows all in account A, bucket B sees true and is emptied. With 0 rows overall
                // and allowEmpty false, every bucket sees false and keeps its stored rows.
                if (!await SaveBucketAsync(BucketConnectionString(bucket), bucketGroups, bucketRows,
                        allowEmpty || rows.Count > 0, ct)
                    .ConfigureAwait(false))
                    continue;
                // Adds the bucket's full input count, including rows that SaveBucketAsync skips
                // for having an empty TargetId, and 0 for a bucket kept by the empty-snapshot
                // guard.
                savedRows += bucketRows.Count;
                // Recorded only after a write succeeded, so a skipped (missing folder) or failed
                // bucket is neither counted as saved nor marked for later visits by this path.
                _sessionBuckets.Add(bucket);
            }
            // The bucket figure is the size of the target set, so skipped and failed buckets are
            // counted in it as well.
            _logger.LogInformation("[KeywordStore] 저장 완료: 계정 {Buckets}개 / 행 {Rows}건", targets.Count, savedRows);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[KeywordStore] 저장 실패");
        }
    }

    /// <summary>한 버킷(=파일 하나)을 저장한다. snapshotHasRows=false면 빈 스냅샷(하한 가드). 쓰기에 실패하면 false.</summary>
    private async Task<bool> SaveBucketAsync(
        string connectionString,
        IReadOnlyList<AdImportItem> groups,
        IReadOnlyList<BidTargetRow> rows,
        bool snapshotHasRows,
        CancellationToken ct)
    {
        // Any exception, including cancellation, is turned into a false result, so SaveAsync moves
        // on to the next bucket.
        try
        {
            await using var conn = new SqliteConnection(connectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            // The schema must exist before the count below. Opening a file that does not exist yet
            // creates it with no tables.
            await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);

            // 하한 가드(데이터 안전, v2.3.12~): 빈 스냅샷으로 저장 요청이 온 버킷에 이미 저장분이 있으면 지우지 않는다.
            // 비우려면 ClearAsync(명령 “목록 비우기”) 또는 allowEmpty=true로 저장한다.
            if (!snapshotHasRows)
            {
                // The guard counts only BidRows. A file that holds ad groups but no rows is still
                // rewritten, and its groups are replaced.
                long existing = await CountRowsAsync(conn, ct).ConfigureAwait(false);
                if (existing > 0)
                {
                    _logger.LogWarning("[데이터] 빈 스냅샷으로 전체 대체 저장이 요청돼 무시했습니다(기존 {Count}행 보존).", existing);
                    // Returning true makes the caller treat the bucket as handled: it joins
                    // _sessionBuckets and adds 0 rows to the total, with the file left as it was.
                    return true;
                }
            }
            else if (rows.Count == 0)
            {
                // 스냅샷은 비지 않았는데 이 버킷의 행이 0건 — 이 계정 행들이 화면에서 빠진 경우(계정 정리). 버킷을 비운다.
                long existing = await CountRowsAsync(conn, ct).ConfigureAwait(false);
                // This branch only logs. The actual emptying is done by the DELETE statements
                // below, which run on every path that gets this far.
                if (existing > 0)
                    _logger.LogWarning("[데이터] 계정 버킷을 비웁니다(기존 {Count}행 → 0행).", existing);
            }

            // The deletes and all inserts share one transaction. If any step throws, the
            // transaction is disposed without a commit and rolls back, so the file keeps its
            // previous contents.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            // Each save fully replaces both tables rather than merging. A row missing from the
            // snapshot disappears from BidRows, while its RowSettings entry stays.
            await ExecAsync(conn, tx, "DELETE FROM ImportedGroups;", ct).ConfigureAwait(false);
            await ExecAsync(conn, tx, "DELETE FROM BidRows;", ct).ConfigureAwait(false);

            // 보관소(v2.3.7~): 느슨한 항목은 RowSettings에 설정값을 남긴다(지우지 않음).
            foreach (var g in groups)
            {
                // Because of INSERT OR REPLACE on the AdGroupId key, two groups with the same id
                // in one bucket leave only the later one.
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT OR REPLACE INTO ImportedGroups
                        (AdGroupId, CampaignId, CampaignName, CampaignType, GroupName, BidAmt, AccountId)
                    VALUES ($adGroupId, $campaignId, $campaignName, $campaignType, $groupName, $bidAmt, $accountId);
                    """;
                cmd.Parameters.AddWithValue("$adGroupId", g.AdGroupId);
                cmd.Parameters.AddWithValue("$campaignId", g.CampaignId);
                cmd.Parameters.AddWithValue("$campaignName", g.CampaignName);
                cmd.Parameters.AddWithValue("$campaignType", g.CampaignType);
                cmd.Parameters.AddWithValue("$groupName", g.GroupName);
                cmd.Parameters.AddWithValue("$bidAmt", g.BidAmt);
                // A group placed in a bucket through its row owner keeps its own empty AccountId
                // here; the bucket file itself records the account.
                cmd.Parameters.AddWithValue("$accountId", g.AccountId ?? string.Empty);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            foreach (var r in rows)
            {
                // TargetId is the primary key, so rows without one are skipped rather than stored.
                if (string.IsNullOrEmpty(r.TargetId)) continue;

                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // A duplicate TargetId within the bucket replaces the earlier row, so the file can
                // hold fewer rows than were passed in.
                cmd.CommandText = """
                    INSERT OR REPLACE INTO BidRows
                        (TargetId, AdProduct, AdType, CampaignName, GroupName, TargetName, Status,
                         QualityIndex, MallName, ThumbnailUrl, Region, CurrentRank, RankCheckedAt,
                         IsAutoBid, BidStandard, TargetRank, CurrentBid, MaxBid, AddAmount, ChannelKey, AdGroupId, AccountId, ManualKeyword,
                         ReferenceKey, MallProductId, Description, Address, LocalCategory, AdCreativeName, AdId, StartBid)
                    VALUES
                        ($targetId, $adProduct, $adType, $campaignName, $groupName, $targetName, $status,
                         $qualityIndex, $mallName, $thumbnailUrl, $region, $currentRank, $rankCheckedAt,
                         $isAutoBid, $bidStandard, $targetRank, $currentBid, $maxBid, $addAmount, $channelKey, $adGroupId, $accountId, $manualKeyword,
                         $referenceKey, $mallProductId, $description, $address, $localCategory, $adCreativeName, $adId, $startBid);
                    """;
                cmd.Parameters.AddWithValue("$targetId", r.TargetId);
                cmd.Parameters.AddWithValue("$adProduct", r.AdProduct);
                cmd.Parameters.AddWithValue("$adType", r.AdType);
                cmd.Parameters.AddWithValue("$campaignName", r.CampaignName);
                cmd.Parameters.AddWithValue("$groupName", r.GroupName);
                cmd.Parameters.AddWithValue("$targetName", r.TargetName);
                cmd.Parameters.AddWithValue("$status", r.Status);
                cmd.Parameters.AddWithValue("$channelKey", r.ChannelKey);
                cmd.Parameters.AddWithValue("$adGroupId", r.AdGroupId);
                // A null AccountId or ManualKeyword is stored as empty, since both columns are NOT
                // NULL and a missing value would fail the whole bucket's transaction.
                cmd.Parameters.AddWithValue("$accountId", r.AccountId ?? string.Empty);
                cmd.Parameters.AddWithValue("$manualKeyword", r.ManualKeyword ?? string.Empty);
                // These optional text columns are NOT NULL with an empty default, so null is
                // written as an empty string. On load they come back as empty strings, not null.
                cmd.Parameters.AddWithValue("$referenceKey", r.ReferenceKey ?? string.Empty);
                cmd.Parameters.AddWithValue("$mallProductId", r.MallProductId ?? string.Empty);
                cmd.Parameters.AddWithValue("$description", r.Description ?? string.Empty);
                cmd.Parameters.AddWithValue("$address", r.Address ?? string.Empty);
                cmd.Parameters.AddWithValue("$localCategory", r.LocalCategory ?? string.Empty);
                cmd.Parameters.AddWithValue("$adCreativeName", r.AdCreativeName ?? string.Empty);
                cmd.Parameters.AddWithValue("$adId", r.AdId ?? string.Empty);

                // These four columns are nullable, so a missing value is stored as SQL NULL and
                // read back as null.
                cmd.Parameters.AddWithValue("$qualityIndex", (object?)r.QualityIndex ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$mallName", (object?)r.MallName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$thumbnailUrl", (object?)r.ThumbnailUrl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$region", (object?)r.Region ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$currentRank", r.CurrentRank);
                // The time is converted to UTC and stored as whole Unix seconds. A time of
                // 12:34:56.789 is read back as 12:34:56 in local time. A DateTime of unspecified
                // kind is treated as local by ToUniversalTime.
                cmd.Parameters.AddWithValue("$rankCheckedAt",
                    r.RankCheckedAt != null
                        ? new DateTimeOffset(r.RankCheckedAt.Value.ToUniversalTime(), TimeSpan.Zero).ToUnixTimeSeconds()
                        : (object)DBNull.Value);

                // Booleans are stored as 0 or 1, and the loader treats any nonzero value as true.
                cmd.Parameters.AddWithValue("$isAutoBid", r.IsAutoBid ? 1 : 0);
                // The enum is stored by its numeric value, so renumbering BidStandard members
                // would change how stored rows are read.
                cmd.Parameters.AddWithValue("$bidStandard", (int)r.BidStandard);
                cmd.Parameters.AddWithValue("$targetRank", r.TargetRank);
                cmd.Parameters.AddWithValue("$currentBid", r.CurrentBid);
                cmd.Parameters.AddWithValue("$startBid", r.StartBid);
                cmd.Parameters.AddWithValue("$maxBid", r.MaxBid);
                cmd.Parameters.AddWithValue("$addAmount", r.AddAmount);

                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // 보관소(v2.3.7~): 행별 사용자 설정을 항상 갱신(날짜 = 마지막 수정).
            foreach (var r in rows)
            {
                // This runs in the same transaction as the row inserts, so a rollback also
                // discards these settings updates.
                if (string.IsNullOrEmpty(r.TargetId)) continue;
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // The upsert keeps one settings row per TargetId and overwrites every column on
                // conflict. Entries for targets that are absent from this save are left untouched.
                cmd.CommandText = """
                    INSERT INTO RowSettings
                        (TargetId, IsAutoBid, BidStandard, TargetRank, MaxBid, AddAmount, StartBid, ManualKeyword, UpdatedAt)
                    VALUES ($targetId, $isAutoBid, $bidStandard, $targetRank, $maxBid, $addAmount, $startBid, $manualKeyword, $updatedAt)
                    ON CONFLICT(TargetId) DO UPDATE SET
                        IsAutoBid = excluded.IsAutoBid,
                        BidStandard = excluded.BidStandard,
                        TargetRank = excluded.TargetRank,
                        MaxBid = excluded.MaxBid,
                        AddAmount = excluded.AddAmount,
                        StartBid = excluded.StartBid,
                        ManualKeyword = excluded.ManualKeyword,
                        UpdatedAt = excluded.UpdatedAt;
                    """;
                cmd.Parameters.AddWithValue("$targetId", r.TargetId);
                cmd.Parameters.AddWithValue("$isAutoBid", r.IsAutoBid ? 1 : 0);
                cmd.Parameters.AddWithValue("$bidStandard", (int)r.BidStandard);
                cmd.Parameters.AddWithValue("$targetRank", r.TargetRank);
                cmd.Parameters.AddWithValue("$maxBid", r.MaxBid);
                cmd.Parameters.AddWithValue("$addAmount", r.AddAmount);
                cmd.Parameters.AddWithValue("$startBid", r.StartBid);
                cmd.Parameters.AddWithValue("$manualKeyword", r.ManualKeyword ?? string.Empty);
                // The timestamp is taken per row at save time, so every row in the snapshot gets a
                // fresh UpdatedAt even when its settings have not changed.
                cmd.Parameters.AddWithValue("$updatedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Until this commit succeeds, no change in this bucket is visible to other
            // connections.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("[KeywordStore] 버킷 저장: 광고그룹 {Groups}개 / 행 {Rows}건", groups.Count, rows.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[KeywordStore] 버킷 저장 실패");
            // False keeps the bucket out of _sessionBuckets on this path and out of the saved-row
            // total.
            return false;
        }
    }

    // ───────────────────────── 복원 ─────────────────────────
    /// <summary>계정 버킷마다를 읽어 합친다. 광고그룹은 광고그룹ID로 중복을 거르고, 행은 그대로 잇는다.</summary>
    public async Task<KeywordDataSnapshot> LoadAsync(CancellationToken ct = default)
    {
        // Returns the empty snapshot and leaves _sessionBuckets as it was.
        if (!_paths.HasUser)
        {
            _logger.LogWarning("[KeywordStore] 로그인 전에는 복원하지 않습니다.");
            return KeywordDataSnapshot.Empty;
        }

        // Keyed by AdGroupId, so the same group found in several files appears only once.
        var allGroups = new Dictionary<string, AdImportItem>(StringComparer.Ordinal);
        var allRows = new List<BidTargetRow>();

        // The shared bucket is read last, so for a duplicate AdGroupId its copy overwrites any
        // copy from an account file.
        var buckets = new List<string>(_paths.ScanAccountIds()) { string.Empty }; // 마지막이 공유 버킷
        // Clearing first makes the session set reflect only this load. A bucket that was saved
        // earlier but is now empty or unreadable will not be revisited by SaveAsync.
        _sessionBuckets.Clear();
        foreach (string bucket in buckets)
        {
            // A failed bucket read comes back as the empty snapshot and is handled exactly like an
            // empty file.
            var snapshot = await LoadBucketAsync(BucketConnectionString(bucket), ct).ConfigureAwait(false);
            // Empty buckets are left out of the session set, so a later save does not write to
            // them unless the snapshot brings data for them.
            if (snapshot.Rows.Count == 0 && snapshot.Groups.Count == 0) continue;

            _sessionBuckets.Add(bucket);
            // Rows are appended without deduplication, so a TargetId stored in two files appears
            // twice in the result.
            allRows.AddRange(snapshot.Rows);
            foreach (var g in snapshot.Groups)
            {
                // Groups with an empty AdGroupId are dropped at this step.
                if (!string.IsNullOrEmpty(g.AdGroupId))
                    allGroups[g.AdGroupId] = g;
            }
        }

        _logger.LogInformation("[KeywordStore] 복원: 계정 {Buckets}개 / 광고그룹 {Groups}개 / 행 {Rows}건",
            _sessionBuckets.Count, allGroups.Count, allRows.Count);
        // Group order follows dictionary enumeration, while row order follows bucket order:
        // accounts first, shared last.
        return new KeywordDataSnapshot(allGroups.Values.ToList(), allRows);
    }

    /// <summary>보관소(RowSettings)의 행별 사용자 설정. 같은 TargetId는 가장 최근에 수정된 것을 따른다.</summary>
    public async Task<IReadOnlyDictionary<string, RowUserSettings>> LoadArchivedSettingsAsync(
        CancellationToken ct = default)
    {
        // With no user signed in, the empty dictionary is returned.
        var result = new Dictionary<string, RowUserSettings>(StringComparer.Ordinal);
        if (!_paths.HasUser) return result;

        // Tracks the UpdatedAt value of each entry kept so far, so that entries from later buckets
        // can be compared against it.
        var updatedAt = new Dictionary<string, long>(StringComparer.Ordinal);
        // Uses the same bucket order as LoadAsync, with the shared file read last.
        var buckets = new List<string>(_paths.ScanAccountIds()) { string.Empty };
        foreach (string bucket in buckets)
        {
            try
            {
                await using var conn = new SqliteConnection(BucketConnectionString(bucket));
                await conn.OpenAsync(ct).ConfigureAwait(false);
                // Ensuring the schema means a file without a RowSettings table gets one, so the
                // SELECT below does not fail on older files.
                await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    SELECT TargetId, IsAutoBid, BidStandard, TargetRank, MaxBid, AddAmount, StartBid, ManualKeyword, UpdatedAt
                    FROM RowSettings;
                    """;
                await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    string targetId = reader.GetString(0);
                    long updated = reader.GetInt64(8);
                    // Ties keep the first bucket read. If account file A and the shared file both
                    // hold T1 at 100, A wins; if the shared file has 150, the shared entry
                    // replaces it.
                    if (updatedAt.TryGetValue(targetId, out long prev) && prev >= updated)
                        continue; // 같은 TargetId가 여러 버킷에 있으면 더 최근 것을 따른다.

                    updatedAt[targetId] = updated;
                    // BidStandard is returned as a raw int rather than the enum, and a NULL
                    // ManualKeyword becomes an empty string.
                    result[targetId] = new RowUserSettings(
                        IsAutoBid: reader.GetInt32(1) != 0,
                        BidStandard: reader.GetInt32(2),
                        TargetRank: reader.GetInt32(3),
                        MaxBid: reader.GetInt64(4),
                        AddAmount: reader.GetInt64(5),
                        StartBid: reader.GetInt64(6),
                        ManualKeyword: reader.IsDBNull(7) ? string.Empty : reader.GetString(7));
                }
            }
            catch (Exception ex)
            {
                // A failing bucket is only logged. Entries already read from it, and from earlier
                // buckets, stay in the result.
                _logger.LogWarning(ex, "[KeywordStore] 설정 보관분 읽기 실패: {Bucket}", bucket);
            }
        }
        return result;
    }

    /// <summary>계정 버킷 파일 하나를 읽는다.</summary>
    private async Task<KeywordDataSnapshot> LoadBucketAsync(string connectionString, CancellationToken ct)
    {
        // Any failure in opening, migrating or reading the file returns the empty snapshot, so one
        // bad file does not stop LoadAsync.
        try
        {
            await using var conn = new SqliteConnection(connectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            // Migration runs before the SELECTs, so the listed columns exist even in files written
            // before they were added.
            await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);

            var groups = new List<AdImportItem>();
            await using (var cmd = conn.CreateCommand())
            {
                // Column ordinals in the reader below follow this SELECT list.
                cmd.CommandText = "SELECT AdGroupId, CampaignId, CampaignName, CampaignType, GroupName, BidAmt, AccountId FROM ImportedGroups;";
                await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    groups.Add(new AdImportItem
                    {
                        AdGroupId    = reader.GetString(0),
                        CampaignId   = reader.GetString(1),
                        CampaignName = reader.GetString(2),
                        CampaignType = reader.GetString(3),
                        GroupName    = reader.GetString(4),
                        BidAmt       = reader.GetInt64(5),
                        AccountId    = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                    });
                }
            }

            var rows = new List<BidTargetRow>();
            await using (var cmd = conn.CreateCommand())
            {
                    // This column order differs from the INSERT statement; for example, AdType is
                    // ordinal 26 here. The GetX indices below are tied to this list and must
                    // change together with it.
                    cmd.CommandText = """
                        SELECT TargetId, AdProduct, CampaignName, GroupName, TargetName, Status,
                               QualityIndex, MallName, ThumbnailUrl, Region, CurrentRank,
                               IsAutoBid, BidStandard, TargetRank, CurrentBid, MaxBid, AddAmount, ChannelKey, AdGroupId, AccountId, ManualKeyword,
                               ReferenceKey, MallProductId, Description, Address, LocalCategory, AdType, AdCreativeName, AdId, StartBid,
                               RankCheckedAt
                        FROM BidRows;
                        """;
                await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    // Text columns that carry an empty default are read as empty strings when they
                    // hold NULL. StartBid falls back to 0, and RankCheckedAt is turned from Unix
                    // seconds back into a local DateTime.
                    rows.Add(new BidTargetRow
                    {
                        TargetId     = reader.GetString(0),
                        AdProduct    = reader.GetString(1),
                        CampaignName = reader.GetString(2),
                        GroupName    = reader.GetString(3),
                        TargetName   = reader.GetString(4),
                        Status       = reader.GetString(5),
                        QualityIndex = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                        MallName     = reader.IsDBNull(7)  ? null : reader.GetString(7),
                        ThumbnailUrl = reader.IsDBNull(8)  ? null : reader.GetString(8),
                        Region       = reader.IsDBNull(9)  ? null : reader.GetString(9),
                        CurrentRank  = reader.GetInt32(10),

                        IsAutoBid    = reader.GetInt32(11) != 0,
                        BidStandard  = (BidStandard)reader.GetInt32(12),
                        TargetRank   = reader.GetInt32(13),
                        CurrentBid   = reader.GetInt64(14),
                        MaxBid       = reader.GetInt64(15),
                        AddAmount    = reader.GetInt64(16),
                        ChannelKey   = reader.IsDBNull(17) ? string.Empty : reader.GetString(17),
                        AdGroupId    = reader.IsDBNull(18) ? string.Empty : reader.GetString(18),
                        AccountId    = reader.IsDBNull(19) ? string.Empty : reader.GetString(19),
                        ManualKeyword = reader.IsDBNull(20) ? string.Empty : reader.GetString(20),
                        ReferenceKey = reader.IsDBNull(21) ? null : reader.GetString(21),
                        MallProductId = reader.IsDBNull(22) ? null : reader.GetString(22),
                        Description  = reader.IsDBNull(23) ? null : reader.GetString(23),
                        Address      = reader.IsDBNull(24) ? null : reader.GetString(24),
                        LocalCategory = reader.IsDBNull(25) ? null : reader.GetString(25),
                        AdType       = reader.IsDBNull(26) ? string.Empty : reader.GetString(26),
                        AdCreativeName = reader.IsDBNull(27) ? string.Empty : reader.GetString(27),
                        AdId          = reader.IsDBNull(28) ? string.Empty : reader.GetString(28),
                        StartBid      = reader.IsDBNull(29) ? 0L : reader.GetInt64(29),
                        RankCheckedAt = reader.IsDBNull(30) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(30)).ToLocalTime().DateTime,
                    });
                }
            }

            // Logged per file at debug level; LoadAsync logs the merged totals.
            _logger.LogDebug("[KeywordStore] 버킷 복원: 광고그룹 {Groups}개 / 행 {Rows}건", groups.Count, rows.Count);
            return new KeywordDataSnapshot(groups, rows);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[KeywordStore] 버킷 복원 실패");
            // Errors are logged here and not rethrown, which is why LoadAsync checks only for
            // empty results.
            return KeywordDataSnapshot.Empty;
        }
    }

    // ───────────────────────── 삭제 ─────────────────────────

    /// <summary>“목록 비우기”: 모든 버킷의 광고그룹·행을 비운다(RowSettings 보관분은 남긴다).</summary>
    public async Task ClearAsync(CancellationToken ct = default)
    {
        // Without a user, nothing is cleared and nothing is logged.
        if (!_paths.HasUser) return;
        // Clears every scanned account file plus the shared file, whether or not they were loaded
        // in this session.
        var buckets = new List<string>(_paths.ScanAccountIds()) { string.Empty };
        foreach (string bucket in buckets)
        {
            try
            {
                await using var conn = new SqliteConnection(BucketConnectionString(bucket));
                await conn.OpenAsync(ct).ConfigureAwait(false);
                await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);
                // Both deletes run in one command without a transaction, and RowSettings is not
                // touched. This keeps archived settings available after a clear, while
                // _sessionBuckets is left unchanged.
                await ExecAsync(conn, null, "DELETE FROM ImportedGroups; DELETE FROM BidRows;", ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failure in one file is logged, and the loop continues with the next file.
                _logger.LogError(ex, "[KeywordStore] 삭제 실패: {Bucket}", bucket);
            }
        }
        // Reports the number of files attempted, including any that failed.
        _logger.LogInformation("[KeywordStore] 저장분 삭제 완료(계정 {Count}개)", buckets.Count);
    }

    /// <summary>
    /// Counts stored bid rows in the open connection; SaveBucketAsync uses it to decide whether an
    /// empty snapshot would erase data.
    /// </summary>
    private static async Task<long> CountRowsAsync(SqliteConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM BidRows;";
        object? result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // COUNT(*) always yields a value; the null check only guards the object conversion, and
        // Convert handles whichever integer type the provider returns.
        return result is null ? 0 : Convert.ToInt64(result, CultureInfo.InvariantCulture);
    }

    // ───────────────────────── 스키마 이행 ─────────────────────────

    /// <summary>
    /// 테이블을 만들고, 버킷 파일에 필요한 컬럼이 없으면 추가한다(값 보존).
    /// 추가 컬럼: ImportedGroups.AccountId, BidRows의 텍스트 컬럼(AdType·ChannelKey·AdGroupId·AccountId·ManualKeyword 등),
    /// BidRows.StartBid, BidRows.RankCheckedAt.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection conn, CancellationToken ct)
    {
        // Runs on every open, so any file, whether new or older, is brought to the current layout
        // before it is read or written.
        await using var cmd = conn.CreateCommand();
        // busy_timeout=5000 makes this connection wait up to 5 seconds for a lock held by another
        // connection instead of failing at once. CREATE TABLE IF NOT EXISTS never alters an
        // existing table, which is why the column checks below are needed.
        cmd.CommandText = """
            PRAGMA busy_timeout=5000;
            CREATE TABLE IF NOT EXISTS ImportedGroups (
                AdGroupId    TEXT PRIMARY KEY,
                CampaignId   TEXT NOT NULL,
                CampaignName TEXT NOT NULL,
                CampaignType TEXT NOT NULL,
                GroupName    TEXT NOT NULL,
                BidAmt       INTEGER NOT NULL,
                AccountId    TEXT NOT NULL DEFAULT ''
            );
            -- 사용자 설정 보관소: 행이 테이블에서 빠져도 남는다.
            -- 광고 가져오기에서 체크를 해제했다가 다시 체크했을 때 예전 설정을 되살리는 용도.
            CREATE TABLE IF NOT EXISTS RowSettings (
                TargetId      TEXT PRIMARY KEY,
                IsAutoBid     INTEGER NOT NULL,
                BidStandard   INTEGER NOT NULL,
                TargetRank    INTEGER NOT NULL,
                MaxBid        INTEGER NOT NULL,
                AddAmount     INTEGER NOT NULL,
                StartBid      INTEGER NOT NULL,
                ManualKeyword TEXT NOT NULL DEFAULT '',
                UpdatedAt     INTEGER NOT NULL
            );
            CREATE TABLE IF NOT EXISTS BidRows (
                TargetId     TEXT PRIMARY KEY,
                AdProduct    TEXT NOT NULL,
                AdType       TEXT NOT NULL DEFAULT '',
                CampaignName TEXT NOT NULL,
                GroupName    TEXT NOT NULL,
                TargetName   TEXT NOT NULL,
                Status       TEXT NOT NULL,
                QualityIndex INTEGER NULL,
                MallName     TEXT NULL,
                ThumbnailUrl TEXT NULL,
                Region       TEXT NULL,
                CurrentRank  INTEGER NOT NULL,
                RankCheckedAt INTEGER NULL,
                IsAutoBid    INTEGER NOT NULL,
                BidStandard  INTEGER NOT NULL,
                TargetRank   INTEGER NOT NULL,
                CurrentBid   INTEGER NOT NULL,
                MaxBid       INTEGER NOT NULL,
                AddAmount    INTEGER NOT NULL,
                ChannelKey   TEXT NOT NULL DEFAULT '',
                AdGroupId    TEXT NOT NULL DEFAULT '',
                AccountId    TEXT NOT NULL DEFAULT '',
                ManualKeyword TEXT NOT NULL DEFAULT '',
                ReferenceKey  TEXT NOT NULL DEFAULT '',
                MallProductId TEXT NOT NULL DEFAULT '',
                Description   TEXT NOT NULL DEFAULT '',
                Address       TEXT NOT NULL DEFAULT '',
                LocalCategory TEXT NOT NULL DEFAULT '',
                AdCreativeName TEXT NOT NULL DEFAULT '',
                AdId          TEXT NOT NULL DEFAULT '',
                StartBid      INTEGER NOT NULL DEFAULT 0
            );
            """;
        // All statements in the text run in this single call.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // 이행: ImportedGroups.AccountId 추가(기존 행은 빈 문자열)
        HashSet<string> groupCols = await GetTableColumnsAsync(conn, "ImportedGroups", ct).ConfigureAwait(false);
        // Files created before the AccountId column existed get it here; their existing groups
        // receive the empty default.
        if (!groupCols.Contains("AccountId"))
        {
            await using var alterCmd = conn.CreateCommand();
            alterCmd.CommandText = "ALTER TABLE ImportedGroups ADD COLUMN AccountId TEXT NOT NULL DEFAULT '';";
            await alterCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // 이행: BidRows에 AccountId·ManualKeyword·확장 필드 추가
        HashSet<string> cols = await GetTableColumnsAsync(conn, "BidRows", ct).ConfigureAwait(false);
        // SQLite only allows adding a NOT NULL column that has a non-null default, so every column
        // in this list is added with an empty-string default.
        string[] addNotNull =
        [
            "AdType", "ChannelKey", "AdGroupId", "AccountId", "ManualKeyword",
            "ReferenceKey", "MallProductId", "Description", "Address", "LocalCategory",
            "AdCreativeName", "AdId",
        ];
        foreach (string col in addNotNull)
        {
            if (cols.Contains(col)) continue;
            await using var addCmd = conn.CreateCommand();
            // The column name comes from the fixed list above, and the existing rows receive an
            // empty string.
            addCmd.CommandText = $"ALTER TABLE BidRows ADD COLUMN {col} TEXT NOT NULL DEFAULT '';";
            await addCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Existing rows get StartBid 0, which matches the loader's fallback for NULL.
        if (!cols.Contains("StartBid"))
        {
            await using var addCmd = conn.CreateCommand();
            addCmd.CommandText = "ALTER TABLE BidRows ADD COLUMN StartBid INTEGER NOT NULL DEFAULT 0;";
            await addCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Added as nullable with no default, so existing rows read back with no rank check time.
        if (!cols.Contains("RankCheckedAt"))
        {
            await using var addCmd = conn.CreateCommand();
            addCmd.CommandText = "ALTER TABLE BidRows ADD COLUMN RankCheckedAt INTEGER NULL;";
            await addCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>테이블의 컬럼 이름 집합을 읽는다(대소문자 무시).</summary>
    private static async Task<HashSet<string>> GetTableColumnsAsync(
        SqliteConnection conn,
        string table,
        CancellationToken ct)
    {
        // SQLite identifiers are case-insensitive, so matching ignores case; "accountid" counts as
        // AccountId.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = conn.CreateCommand();
        // table_info returns one row per column, with the name at ordinal 1. The table name is
        // inserted as text and comes only from the constants passed in this class.
        cmd.CommandText = $"PRAGMA table_info({table});";
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            columns.Add(reader.GetString(1)); // 1 = name
        // Returns an empty set for a table that does not exist, because table_info then yields no
        // rows.
        return columns;
    }

    /// <summary>
    /// Runs a statement with no result and optionally attaches it to a transaction, as
    /// SaveBucketAsync does. ClearAsync passes null to run without one.
    /// </summary>
    private static async Task ExecAsync(SqliteConnection conn, SqliteTransaction? tx, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // Commands on a connection with an open transaction must be enlisted in it, so the
        // transaction is attached whenever one is given.
        if (tx is not null) cmd.Transaction = tx;
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
