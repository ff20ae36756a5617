/*
 * Builds, restores, sorts and redraws the bid target table kept in _master, along with the list of
 * imported ad groups in _importedGroups. LoadAsync restores the saved snapshot once at startup and
 * then tries a single automatic bidding start. ImportAdGroupsAsync builds rows for each product
 * group under that product's credentials, with a limit on concurrent builds, and restores user
 * settings from the previous rows or from archived settings. It then merges the new rows with
 * out-of-scope rows and saves the result. RemoveImportedScopeAsync drops the active accounts' rows
 * when an import scope comes back empty. Sorting keeps its state in _sortPath/_sortDir, and
 * RebuildWithOverlayAsync computes the view on a worker thread, applying only the latest request.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using BeltaVex.Services.Storage;
using BeltaVex.Services.AutoBid;
using BeltaVex.Services.NaverApi.Ads;
using BeltaVex.Services.NaverApi.Adgroups;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Keywords;
using BeltaVex.Services.NaverApi.Models;
using BeltaVex.Models;
using BeltaVex.ViewModels.Base;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace BeltaVex.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// 필터·정렬 재구성을 오버레이(표 위로 스피너가 덮임)와 함께 수행한다.
    /// 재구성은 마지막 요청만 반영한다(이전 요청 결과는 discard).
    /// </summary>
    private async Task RebuildWithOverlayAsync(string message)
    {
        // IsBusy(로드/조회 중) 중에는 상태 오버레이가 스피너를 한 번 더 건드리지 않게 재구성만
        if (IsBusy) { Rebuild(); return; }

        // Each call takes a fresh token. A later call increments _rebuildToken, so the token check
        // after the worker returns drops this run's rows.
        var token = ++_rebuildToken;
        IsBusy = true;
        StatusMessage = message;
        // The start time is used at the end to hold the spinner for at least MinSpinnerMs.
        var start = Environment.TickCount64;
        try
        {
            // 오버레이가 그려진 다음 작업을 시작
            await Dispatcher.Yield(DispatcherPriority.Background);

            // 필터·정렬을 워커 스레드에서
            var snapshot = _master.ToList();
            // Filtering and sorting run on a copy taken on the UI thread, so the worker never
            // enumerates _master itself.
            var rows = await Task.Run(() => ComputeFilteredSorted(snapshot));
            // A discarded run still passes through finally, which clears IsBusy and StatusMessage.
            if (token != _rebuildToken) return; // 더 최신 재구성이 들어옴 → 이번 결과 폐기

            // Because the awaits above keep the captured context, ApplyRender runs back on the
            // dispatcher thread.
            ApplyRender(rows);

            // 스피너가 깜빡이지 않도록 최소 시간을 보장
            var elapsed = (int)(Environment.TickCount64 - start);
            // A run that took 120 ms waits another MinSpinnerMs minus 120 ms. A run already longer
            // than MinSpinnerMs adds no delay.
            if (elapsed < MinSpinnerMs)
            {
                await Task.Delay(MinSpinnerMs - elapsed);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged, and the synchronous Rebuild below gets one more try. A
            // second failure is swallowed.
            _logger.LogError(ex, "테이블 재구성 실패");
            // 비동기 재구성 실패 시 동기 렌더로 폴백 — 화면이 구 데이터로 남지 않게
            try { Rebuild(); } catch { /* 재구성 자체 실패 — 이전 화면 유지 */ }
        }
        finally
        {
            // This runs on success, discard and failure alike, so the overlay is never left up by
            // this method.
            IsBusy = false;
            StatusMessage = string.Empty;
        }
    }

    /// <summary>
    /// 정렬 경로 순환 — 새 경로=오름차순 → 같은 경로=내림차순 → 해제(null).
    /// </summary>
    public ListSortDirection? ToggleSort(string path)
    {
        // An empty or null path changes nothing, starts no rebuild, and returns the current
        // direction.
        if (string.IsNullOrEmpty(path)) return _sortDir;

        if (_sortPath == path)
        {
            // On the same column the direction cycles Ascending, then Descending, then null. Any
            // other value, including null, becomes Ascending. Clicking "MaxBid" three times
            // therefore sorts ascending, then descending, then clears the sort.
            _sortDir = _sortDir switch
            {
                ListSortDirection.Ascending => ListSortDirection.Descending,
                ListSortDirection.Descending => null,
                _ => ListSortDirection.Ascending
            };
        }
        else
        {
            _sortPath = path;
            _sortDir = ListSortDirection.Ascending;
        }
        // Clearing the path along with the direction makes the next click on that column count as
        // a new path, so it starts again at Ascending.
        if (_sortDir is null) _sortPath = null;

        // The task is not awaited, so the caller gets the new direction at once while the rebuild
        // continues.
        RebuildWithOverlayAsync("정렬 중...");
        return _sortDir;
    }

    /// <summary>
    /// This only clears the state. Callers follow it with Rebuild or RebuildWithOverlayAsync to
    /// redraw.
    /// </summary>
    private void ResetSort() { _sortPath = null; _sortDir = null; }

    /// <summary>경로별 비교 — 알 수 없는 경로는 TargetName 기준</summary>
    private static int CompareByPath(BidTargetRow a, BidTargetRow b, string path) => path switch
    {
        "RowNo" => a.RowNo.CompareTo(b.RowNo),
        "MallName" => string.Compare(a.MallName, b.MallName, StringComparison.OrdinalIgnoreCase),
        "Status" => string.Compare(a.Status, b.Status, StringComparison.OrdinalIgnoreCase),
        "MaxBid" => a.MaxBid.CompareTo(b.MaxBid),
        "AvgBid" => Nullable.Compare(a.AvgBid, b.AvgBid),
        "Region" => string.Compare(a.Region, b.Region, StringComparison.OrdinalIgnoreCase),
        "CampaignName" => string.Compare(a.CampaignName, b.CampaignName, StringComparison.OrdinalIgnoreCase),
        "CurrentRank" => a.RankSortKey.CompareTo(b.RankSortKey),
        "GroupName" => string.Compare(a.GroupName, b.GroupName, StringComparison.OrdinalIgnoreCase),
        "QualityIndex" => Nullable.Compare(a.QualityIndex, b.QualityIndex),
        "IsAutoBid" => a.IsAutoBid.CompareTo(b.IsAutoBid),
        "AddAmount" => a.AddAmount.CompareTo(b.AddAmount),
        "TargetName" => string.Compare(a.TargetName, b.TargetName, StringComparison.OrdinalIgnoreCase),
        "TargetRank" => a.TargetRank.CompareTo(b.TargetRank),
        "CurrentBid" => a.CurrentBid.CompareTo(b.CurrentBid),
        "BidStandard" => ((int)a.BidStandard).CompareTo((int)b.BidStandard),
        "RankSortKey" => a.RankSortKey.CompareTo(b.RankSortKey),
        _ => string.Compare(a.TargetName, b.TargetName, StringComparison.OrdinalIgnoreCase),
    };

    /// <summary>
    /// 조회 — 정렬 초기화 후 재구성.
    /// </summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        // The sort is cleared before the rebuild, so search results appear in the default order.
        ResetSort();
        // The header is told to drop its sort arrow, so the header matches the now unsorted state.
        SortCleared?.Invoke(); // 열 머리글의 정렬 표시 해제
        await RebuildWithOverlayAsync("검색 중...");
    }

    /// <summary>
    /// Restores saved data, sets the bottom prompt, and tries the automatic bidding start only
    /// after the wrapped load has finished.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // Errors are caught inside the lambda and end up as a log entry and a "load failed"
        // StatusMessage.
        await ExecuteAsync(async () =>
        {
            try
            {
                // 기동 시 로컬 저장소 복원 — 정본(_master: RowNo·사본·순번 포함)까지 재시작 전 상태로
                // 되돌린다 (최초 1회: 비어 있을 때만 복원 — 조회/새로고침으로 채운 뒤에는 건너뜀)
                if (_master.Count == 0)
                {
                    // The await resumes on the UI context, because _master and the bound
                    // properties are changed right after.
                    var snap = await _dataStore.LoadAsync().ConfigureAwait(true);
                    if (snap.HasData)
                    {
                        // The groups are copied into a new list, so _importedGroups is separate
                        // from the snapshot's sequence.
                        _importedGroups = snap.Groups.ToList();
                        AddMasterRange(snap.Rows);
                        // Pruning runs after the rows are added, because it works on _master.
                        PruneOrphanAccountRows(); // 떼어낸 계정의 행이 저장분에 남아 있으면 정리

                        ResetSort();
                        Rebuild();
                    }
                }

                // The prompt follows a fixed order. Having no registered credentials wins even
                // over restored data. With 120 restored rows and no credentials, the auth prompt
                // is shown.
                HasData = _master.Count > 0;
                BottomMessage = !_credentials.AnyRegistered ? AuthPromptMessage
                    : HasData ? $"저장된 {_master.Count}건을 불러왔습니다 · 새로고침으로 최신화하세요"
                    : ImportPromptMessage;

                // 재시작 복원분에 평균 입찰가 공란이 보이지 않도록 백그라운드 채움
                if (HasData) _ = RefreshAverageBidsAsync(null);

                // This runs on every load, whether or not anything was restored.
                PrewarmKeywordReport();
            }
            catch (Exception ex)
            {
                // The failure is logged and shown. LoadAsync still continues to the auto-start
                // attempt.
                _logger.LogError(ex, "초기 데이터 로드 실패");
                StatusMessage = "데이터 로드 실패";
            }
        }, "데이터를 불러오는 중입니다...");

        // 데이터 로드(또는 첫 실행) 후 자동시작 — IsBusy 가 걸려 있던 로드(LoadAsync) 바깥에서 판정
        // 단순 화면 전환 재바인드 등으로 다시 호출되지 않도록 1회만
        await TryAutoStartBiddingAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// [자동 시작] 저장 설정이 ON이면 데이터 로드 후 자동입찰을 1회 시작한다.
    /// 조건(서비스 기간 내·자동입찰 ON 대상 존재)을 지키지 못하면 건너뛴다.
    /// </summary>
    private async Task TryAutoStartBiddingAsync()
    {
        // The flag is set before any await, so repeated calls return at once. A failed or skipped
        // attempt is never retried in this session.
        if (_autoStartBiddingTried) return;
        _autoStartBiddingTried = true;
        try
        {
            // The checks run in order: the saved setting, the service period, an engine that is
            // already running, and at least one auto-bid row. The first check that fails stops the
            // start.
            var autoStart = await _settingsStore.LoadFlagAsync(AppSettingKeys.AutoStartBidding, false).ConfigureAwait(true);
            if (!autoStart) return; // 자동 시작 꺼짐

            if (IsServiceExpired)
            {
                _logger.LogInformation("[AutoBid] 자동시작 건너뜀: 서비스 기간 만료");
                return;
            }
            if (_autoBidEngine.IsRunning) return; // 이번 세션에 이미 실행/시작 중

            // At least one row must have IsAutoBid set, otherwise there is nothing to bid on.
            if (!_master.Any(r => r.IsAutoBid))
            {
                _logger.LogInformation("[AutoBid] 자동시작 건너뜀: 자동입찰 ON 대상 없음");
                return;
            }

            _logger.LogInformation("[AutoBid] 설정에 따라 자동 시작");
            // This is reached only when the engine is not running and some row has IsAutoBid on.
            ToggleAutoBid(); // 자동입찰 시작
        }
        catch (Exception ex)
        {
            // Failures are only logged as warnings and do not reach LoadAsync.
            _logger.LogWarning(ex, "[AutoBid] 자동시작 처리 실패");
        }
    }

    /// <summary>
    /// [가져오기] 광고 리스트를 불러와 표를 채운다.
    /// </summary>
    public async Task ImportAdGroupsAsync(IReadOnlyList<AdImportItem> groups, bool preserveUserSettings = false, IReadOnlyCollection<AdProductType>? scopeProducts = null)
    {
        // A null list is handled the same as an empty import.
        if (groups == null) groups = Array.Empty<AdImportItem>();
        // An empty import removes rows only when scopeProducts has entries. Otherwise it does
        // nothing.
        if (groups.Count == 0)
        {
            // 활성 광고 범위가 비었으면 이전 범위의 행을 목록에서 내린다
            if (scopeProducts != null && scopeProducts.Count > 0)
                await RemoveImportedScopeAsync(scopeProducts);
            return;
        }

        // A non-empty import stops here when there are no accounts or when HasActiveScope is true.
        if (!HasAccounts || HasActiveScope) return;

        // 재조회: 기존 사용자 설정 행의 TargetId로 매칭
        var prevByTarget = preserveUserSettings
            ? _master
                .Where(r => !string.IsNullOrEmpty(r.TargetId))
                .GroupBy(r => r.TargetId!)
                .ToDictionary(g => g.Key, g => g.First())
            : null;

        // Settings archived by an earlier scope removal. If they can't be read, the import
        // continues with an empty map, so rows keep their default settings.
        IReadOnlyDictionary<string, RowUserSettings> archived;
        try
        {
            // 범위 해제로 삭제된 광고의 설정이 저장소에 미리 옮겨져 있다 — 다시 가져오면 설정 복원
            archived = await _dataStore.LoadArchivedSettingsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[가져오기] 보관된 설정 조회 실패(기본값으로 진행)");
            archived = new Dictionary<string, RowUserSettings>();
        }

        await ExecuteAsync(async () =>
        {
            // _refreshGate is held for the whole build, merge and save, and is released in the
            // finally below.
            await _refreshGate.WaitAsync();
            try
            {
                // Limits BuildRowsForGroupAsync calls to ImportConcurrency at a time. The
                // semaphore is made fresh for each import and disposed at the end of the try.
                using var gate = new SemaphoreSlim(ImportConcurrency);
                var rows = new List<BidTargetRow>();
                var importedAccountIds = new HashSet<string>(StringComparer.Ordinal);
                // Items are split by product, because each product group needs its own credential
                // scope.
                var groupsByProduct = groups.GroupBy(g => ProductTypeOf(g.CampaignType));
                foreach (var pg in groupsByProduct)
                {
                    // Credentials are scoped per product group, so every row in this group is tagged
                    // with that product's account; the app's active product is never switched.
                    using var productScope = _credentials.UseProduct(pg.Key);
                    // The customer id is read inside the product scope, so it is that product's
                    // account. If it is empty, the rows get an empty AccountId and no id is
                    // recorded.
                    var accountId = _credentials.Get().CustomerId;
                    if (!string.IsNullOrEmpty(accountId)) importedAccountIds.Add(accountId);
                    // Select is lazy. The builds start when Task.WhenAll enumerates them and are
                    // all awaited before productScope is disposed, so every API call runs under
                    // this product's credentials.
                    var tasks = pg.Select(async g =>
                    {
                        // The slot is released in finally. Because BuildRowsForGroupAsync returns
                        // an empty list on error, one failing group doesn't fault WhenAll.
                        await gate.WaitAsync().ConfigureAwait(false); try { return await BuildRowsForGroupAsync(g).ConfigureAwait(false); } finally { gate.Release(); }
                    });
                    // WhenAll returns results in the order of the groups, so rows keep that order.
                    foreach (var list in await Task.WhenAll(tasks))
                        foreach (var r in list)
                        {
                            // Rows are tagged with the account that was read inside the scope. Any
                            // value set during the build is overwritten.
                            r.AccountId = accountId;
                            rows.Add(r);
                        }
                    // Only items whose account is blank or matches after trimming get the scope's
                    // account. For example, "123 " becomes "123", while an item carrying "456"
                    // keeps it.
                    if (!string.IsNullOrEmpty(accountId))
                        foreach (var g in pg)
                            if (string.IsNullOrWhiteSpace(g.AccountId) || g.AccountId.Trim() == accountId)
                                g.AccountId = accountId;
                }
                // Restores the user's settings onto freshly built rows. Rows with an empty
                // TargetId keep their defaults.
                foreach (var r in rows)
                {
                    if (string.IsNullOrEmpty(r.TargetId)) continue;
                    // A matching previous row wins over an archived entry. Archived settings are
                    // used only for targets missing from the current table.
                    if (prevByTarget is not null && prevByTarget.TryGetValue(r.TargetId!, out var prev))
                    {
                            r.IsAutoBid = prev.IsAutoBid;
                            r.BidStandard = prev.BidStandard;
                            r.TargetRank = prev.TargetRank;
                            r.MaxBid = prev.MaxBid;
                            // A previous StartBid of 0 or less falls back to the freshly read bid.
                            // With 0 stored and 500 current, StartBid becomes 500.
                            r.StartBid = prev.StartBid > 0 ? prev.StartBid : r.CurrentBid;
                            r.AddAmount = prev.AddAmount;
                            r.ManualKeyword = prev.ManualKeyword;
                            // Only this path carries over CurrentRank and RankCheckedAt. The
                            // archived path leaves both at their defaults.
                            r.CurrentRank = prev.CurrentRank;
                            r.RankCheckedAt = prev.RankCheckedAt;
                        }
                    else if (archived.TryGetValue(r.TargetId!, out var arc))
                    {
                        r.IsAutoBid = arc.IsAutoBid;
                        // The archived record stores BidStandard as a number, so it is cast back
                        // to the enum.
                        r.BidStandard = (BidStandard)arc.BidStandard;
                        r.TargetRank = arc.TargetRank;
                        r.MaxBid = arc.MaxBid;
                        r.StartBid = arc.StartBid > 0 ? arc.StartBid : r.CurrentBid;
                        r.AddAmount = arc.AddAmount;
                        r.ManualKeyword = arc.ManualKeyword;
                    }
                }

                // Runs over the new rows after settings are restored and before they are merged
                // into _master.
                await ApplyBizmoneyStatusAsync(rows).ConfigureAwait(true);

                // The products in this import decide which existing rows and groups are replaced.
                var importedProducts = groups.Select(g => ProductTypeOf(g.CampaignType)).ToHashSet();
                var groupOwners = BuildGroupOwnerMap();
                // A row or group with no account counts as belonging to the imported accounts, so
                // it is replaced too.
                bool IsInImportedScope(string? accountId) => string.IsNullOrEmpty(accountId) || importedAccountIds.Contains(accountId);
                // True means keep. Say product A is imported for account 111. A rows with account
                // 222 are kept, A rows with 111 or no account are dropped, and rows of any other
                // product are kept.
                bool InScope(BidTargetRow r) => !importedProducts.Contains(r.Product) || !IsInImportedScope(r.AccountId);
                // Groups use the same rule. Their account comes from the item itself, or else from
                // the owner map of the current rows.
                bool InGroupScope(AdImportItem g) => !importedProducts.Contains(ProductTypeOf(g.CampaignType)) || !IsInImportedScope(ResolveGroupAccount(g, groupOwners));

                // Computed before ClearMaster, because both the filter and groupOwners read the
                // old _master.
                var preserved = _master.Where(InScope).ToList();

                // Groups without an AdGroupId are dropped from the preserved list.
                var preservedGroups = _importedGroups.Where(g => !string.IsNullOrEmpty(g.AdGroupId))
                                                     .Where(InGroupScope).ToList();
                // Preserved groups come first and new ones last, and Last() keeps the final one
                // per AdGroupId. An imported group therefore replaces a preserved entry with the
                // same id.
                _importedGroups = preservedGroups.Concat(groups).GroupBy(g => g.AdGroupId, StringComparer.Ordinal).Select(x => x.Last()).ToList();

                // The table is rebuilt with rows of other scopes first and the newly imported rows
                // after them.
                ClearMaster();
                AddMasterRange(preserved);
                AddMasterRange(rows);
                HasData = _master.Count > 0;
                // The sort is reset so the merged table shows in default order, and the header
                // arrows are cleared to match.
                ResetSort();
                Rebuild();
                SortCleared?.Invoke();
                // Saved after the merge, so the stored snapshot is the state that LoadAsync
                // restores on the next start.
                await _dataStore.SaveAsync(_importedGroups, _master.ToList(), true).ConfigureAwait(true);
                // The message reports the total row count in _master, including preserved rows,
                // not only the newly built ones.
                BottomMessage = preserveUserSettings
                    ? $"새로고침 완료 · 키워드 {_master.Count}건 업데이트"
                    : $"광고그룹 {groups.Count}개에서 키워드 {_master.Count}건을 가져왔습니다.";
                // 평균입찰가·경쟁도는 시간이 걸려 새로고침 본흐름과 분리해 비동기 채움 (그리드는 즉시 표시).
                _ = RefreshAverageBidsAsync();
                // This runs after each import, just as it does after a load.
                PrewarmKeywordReport();
            }
            finally { _refreshGate.Release(); }
        }, preserveUserSettings ? "데이터를 새로고침하는 중입니다..." : "광고 데이터를 가져오는 중입니다...");
    }

    /// <summary>
    /// 현재 표의 광고그룹 ID → 계정번호 소유 맵 — adGroupId가 있고 계정번호가 비지 않은 행만
    /// </summary>
    private Dictionary<string, string> BuildGroupOwnerMap()
    {
        // When several rows share an AdGroupId, the last row with a non-blank account sets the
        // owner. Accounts are trimmed, and blank ones are skipped.
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var r in _master)
        {
            if (string.IsNullOrEmpty(r.AdGroupId)) continue;
            var acc = r.AccountId?.Trim() ?? string.Empty;
            if (acc.Length > 0) owners[r.AdGroupId] = acc;
        }

        return owners;
    }

    /// <summary>광고 그룹의 계정번호 — 가져오기 항목에 실린 계정번호 우선, 없으면 표 소유(adGroupId) 맵</summary>
    private static string ResolveGroupAccount(AdImportItem group, Dictionary<string, string> owners) =>
        !string.IsNullOrWhiteSpace(group.AccountId)
            ? group.AccountId.Trim()
            : owners.TryGetValue(group.AdGroupId ?? string.Empty, out var acc) ? acc : string.Empty;

    /// <summary>
    /// 사용 중인 계정·상품의 활성 광고 범위가 비었을 때 목록에서 내린다:
    /// 사용 중인 계정 소속이면서 해당 상품인 행·그룹만 제거하고 재구성한다.
    /// 사용자 설정은 저장소에 보관 → 다시 가져오면 그대로 복원된다. 다른 계정 그룹·범위 외 상품 그룹은 보존.
    /// </summary>
    private async Task RemoveImportedScopeAsync(IReadOnlyCollection<AdProductType> scopeProducts)
    {
        // 사용 중(ON) 계정의 customerId — 다른 계정 광고를 내리지 않도록
        var scopeAccounts = new HashSet<string>(StringComparer.Ordinal);
        // Collects the trimmed customer id of each scope product's credentials. Blank ids are
        // ignored.
        foreach (var p in scopeProducts)
        {
            var cid = _credentials.GetForProduct(p).CustomerId?.Trim();
            if (!string.IsNullOrEmpty(cid)) scopeAccounts.Add(cid);
        }

        // With no account known, nothing is removed, because every account's rows could otherwise
        // match.
        if (scopeAccounts.Count == 0)
        {
            BottomMessage = "사용 중인 계정을 확인할 수 없어 목록을 변경하지 않았습니다.";
            _logger.LogWarning("[가져오기] 범위 해제 취소 — 상품 {Products} 의 활성 계정을 찾지 못했습니다.", string.Join(",", scopeProducts));
            return;
        }

        // A row is removed only when its AccountId is a scope account and its campaign type maps
        // to one of these products.
        var productSet = scopeProducts.ToHashSet();

        // 남길 행 — 사용 중인 계정이면서 해당 상품인 행만 내린다
        var keptRows = _master
            .Where(r => !(scopeAccounts.Contains(r.AccountId ?? string.Empty) && AdProductMap.TryMap(r.AdCampaignType, productSet.Select(p => p.ToCode()).ToArray(), out _, out _)))
            .ToList();

        // 가져오기 시 부착된 계정번호/광고그룹→계정 소유 맵 — AccountId가 비어 있으면 표의 소유 맵으로 판별
        var groupOwners = BuildGroupOwnerMap();

        // The owner map is built before ClearMaster, from the rows that still exist. A group is
        // kept unless its resolved account is in scope and its type maps to a scope product.
        // Groups with no AdGroupId are always dropped.
        var keptGroups = _importedGroups
            .Where(g => !string.IsNullOrEmpty(g.AdGroupId))
            .Where(g => !scopeAccounts.Contains(ResolveGroupAccount(g, groupOwners)) || !AdProductMap.TryMap(g.CampaignType, productSet.Select(p => p.ToCode()).ToArray(), out _, out _))
            .ToList();

        // For example, 50 rows with 38 kept means 12 rows are removed.
        var removed = _master.Count - keptRows.Count;
        // When neither rows nor groups change, only a message is shown. Nothing is saved and there
        // is no rebuild.
        if (removed == 0 && keptGroups.Count == _importedGroups.Count)
        {
            BottomMessage = "내릴 광고가 없습니다.";
            return;
        }

        // The kept groups and rows replace the current state before the redraw.
        _importedGroups = keptGroups;
        ClearMaster();
        AddMasterRange(keptRows);
        HasData = _master.Count > 0;

        // The sort is reset and the table redrawn, as after an import.
        ResetSort();
        Rebuild();
        SortCleared?.Invoke(); // 정렬 머리글 초기화

        // The reduced table is saved so a restart doesn't bring the removed rows back.
        await _dataStore.SaveAsync(_importedGroups, _master.ToList(), true);
        BottomMessage = $"광고 {removed}건을 목록에서 내렸습니다 · 설정은 보관되어 다시 가져오면 복원됩니다";
        _logger.LogInformation("[가져오기] 범위 해제: 행 {Removed}건 제거(상품 {Products})", removed, string.Join(",", scopeProducts));
    }

    /// <summary>
    /// 광고 그룹 하나 → 입찰대상 행들.
    /// 파워링크=키워드, 그 외=소재(플레이스는 업체 정보 포함)
    /// </summary>
    private async Task<List<BidTargetRow>> BuildRowsForGroupAsync(AdImportItem g)
    {
        // Campaign types that can't be mapped are handled as the "파워링크" product.
        var product = AdProductMap.TryMap(g.CampaignType, out var m) ? m : "파워링크";
        try
        {
            // If the group lookup returns null, the group is treated as biddable, with the
            // running-status text.
            var group = await GetGroupAsync(g.AdGroupId).ConfigureAwait(false);
            var groupState = group == null ? new AdgroupState(true, "운영중") : AdgroupStatusEvaluator.Evaluate(group);

            // 광고 그룹 입찰가를 기록 — 키워드/소재 입찰가가 없을 때 기본값
            if (group?.BidAmt is { } bidAmt) g.BidAmt = bidAmt;

            // The "파워링크" product bids per keyword. Every other product bids per ad.
            if (product == "파워링크")
            {
                var keywords = await _keywordService.GetListByAdgroupAsync(g.AdGroupId).ConfigureAwait(false);
                _logger.LogInformation("[진단] 파워링크 키워드 {Count}건 (그룹 {Group})", keywords.Count, g.AdGroupId);
                // A single creative name and id is read for the group and applied to every keyword
                // row.
                var (adCreativeName, adCreativeId) = await GetPowerLinkAdInfoAsync(g.AdGroupId).ConfigureAwait(false);
                // Each bid uses the keyword's own BidAmt, or else the group's BidAmt. CurrentBid,
                // StartBid and MaxBid start equal, with TargetRank 1 and the Pc standard.
                // ImportAdGroupsAsync may later overwrite these with saved settings. A
                // non-biddable group's status text replaces each keyword's status.
                return keywords.Select(kw => new BidTargetRow
                {
                    AdProduct = product,
                    AdCampaignType = g.CampaignType,
                    TargetId = kw.NccKeywordId ?? string.Empty,
                    AdGroupId = g.AdGroupId,
                    CampaignName = g.CampaignName,
                    GroupName = g.GroupName,
                    TargetName = kw.Keyword ?? string.Empty,
                    AdCreativeName = adCreativeName,
                    AdId = adCreativeId,
                    Status = groupState.Biddable ? MapKeywordStatus(kw) : groupState.StatusText,
                    TargetRank = 1,
                    CurrentBid = kw.BidAmt ?? g.BidAmt,
                    StartBid = kw.BidAmt ?? g.BidAmt,
                    MaxBid = kw.BidAmt ?? g.BidAmt,
                    BidStandard = BidStandard.Pc,
                    ChannelKey = ExtractChannelKey(kw.Links),
                }).ToList();
            }

            // Other products build one row per ad, using the ad's effective bid or else the
            // group's bid.
            var ads = await _adService.GetListByAdgroupAsync(g.AdGroupId).ConfigureAwait(false);
            _logger.LogInformation("[진단] {Product} 소재 {Count}건 (그룹 {Group})", product, ads.Count, g.AdGroupId);

            // 플레이스는 업체 정보(이름·주소·업종)를 함께 채운다
            if (product == "플레이스")
            {
                // For "플레이스", the name comes from the ad's info name, falling back to NccAdId and
                // then to an empty string. Address, category and description are filled in as
                // well.
                return ads.Select(ad => new BidTargetRow
                {
                    AdProduct = product,
                    AdCampaignType = g.CampaignType,
                    TargetId = ad.NccAdId ?? string.Empty,
                    AdType = ad.Type ?? string.Empty,
                    AdGroupId = g.AdGroupId,
                    CampaignName = g.CampaignName,
                    GroupName = g.GroupName,
                    TargetName = ExtractAdPath(ad, "info", "name") ?? ad.NccAdId ?? string.Empty,
                    ReferenceKey = ExtractAdPath(ad, "referenceKey"),
                    Description = ExtractAdPath(ad, "description"),
                    Address = ExtractAdPath(ad, "info", "address"),
                    LocalCategory = ExtractAdPath(ad, "info", "localCategoryName"),
                    ThumbnailUrl = ExtractPlaceThumbnail(ad),
                    Status = groupState.Biddable ? MapAdStatus(ad) : groupState.StatusText,
                    TargetRank = 1,
                    CurrentBid = ad.EffectiveBidAmt ?? g.BidAmt,
                    StartBid = ad.EffectiveBidAmt ?? g.BidAmt,
                    MaxBid = ad.EffectiveBidAmt ?? g.BidAmt,
                    BidStandard = BidStandard.Pc,
                }).ToList();
            }

            // The remaining products take the title from ExtractAdTitle, with the mall product id
            // and image from referenceData.
            return ads.Select(ad => new BidTargetRow
            {
                AdProduct = product,
                AdCampaignType = g.CampaignType,
                TargetId = ad.NccAdId ?? string.Empty,
                AdType = ad.Type ?? string.Empty,
                AdGroupId = g.AdGroupId,
                CampaignName = g.CampaignName,
                GroupName = g.GroupName,
                TargetName = ExtractAdTitle(ad),
                ReferenceKey = ExtractAdPath(ad, "referenceKey"),
                MallProductId = ExtractAdPath(ad, "referenceData", "mallProductId"),
                ThumbnailUrl = ExtractAdPath(ad, "referenceData", "imageUrl"),
                Status = groupState.Biddable ? MapAdStatus(ad) : groupState.StatusText,
                TargetRank = 1,
                CurrentBid = ad.EffectiveBidAmt ?? g.BidAmt,
                StartBid = ad.EffectiveBidAmt ?? g.BidAmt,
                MaxBid = ad.EffectiveBidAmt ?? g.BidAmt,
                BidStandard = BidStandard.Pc,
            }).ToList();
        }
        catch (Exception ex)
        {
            // Any failure in this group is logged with its product and names, and an empty list is
            // returned, so the import continues without this group.
            _logger.LogError(ex, "입찰 대상 조회 실패: {Product} {Campaign}/{Group}", product, g.CampaignName, g.GroupName);
            return new List<BidTargetRow>();
        }
    }
}
