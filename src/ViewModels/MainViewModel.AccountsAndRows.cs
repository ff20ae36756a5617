/*
 * Keeps the main screen's account selector, per-product account status lines, bizmoney balances
 * and keyword grid in step with credentials and row edits. Imported rows live in _master; Rebuild
 * filters and sorts them into _filteredSorted, and ApplyRender puts a first window into Keywords,
 * which LoadMoreDownAsync then extends. Row edits come in through OnRowPropertyChanged, which
 * checks amounts against the snapshots in _amountSnap, sends current-bid changes to the API, and
 * schedules debounced average-bid refreshes and saves. Balances are cached by trimmed customer id
 * in _bizmoneyByAccount, filled from engine events or direct queries, and copied into
 * AccountStatuses. Bizmoney queries switch the active credential product and switch it back
 * afterwards.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows.Input;
using BeltaVex.Models;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Bizmoney;
using BeltaVex.Services.Storage;
using BeltaVex.Services.Update;
using BeltaVex.ViewModels.Base;
using Microsoft.Extensions.Logging;

namespace BeltaVex.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>사용 가능한 계정 목록과 선택된 계정을 다시 채움.</summary>
    private void RefreshAccountSelector()
    {
        // The flag stays raised for the whole clear, refill and reselection, so code that reads it
        // can tell these selection changes come from the refill and not from the user.
        _suppressAccountSelection = true;
        AvailableAccounts.Clear();
        foreach (var a in _accounts.UsableAccounts)
            AvailableAccounts.Add(a);
        // The selected account is picked by product priority: PowerLink first, then Shopping, then
        // Place. The first product that has a selection wins.
        var sel = _accounts.GetSelected(AdProductType.PowerLink)
                  ?? _accounts.GetSelected(AdProductType.Shopping)
                  ?? _accounts.GetSelected(AdProductType.Place);
        // The match is by Id against the refilled list, so SelectedAccount is an instance held in
        // AvailableAccounts. It becomes null when no selection exists or the selected account is
        // no longer usable.
        SelectedAccount = sel is null ? null : AvailableAccounts.FirstOrDefault(a => a.Id == sel.Id);
        _suppressAccountSelection = false;
        OnPropertyChanged(nameof(ShowAccountSelector));
        OnPropertyChanged(nameof(HasAccountInfo));
    }

    /// <summary>인증 상태(설정 저장/삭제·로그인)에 따라 화면 상태를 갱신.</summary>
    private void ApplyAuthState()
    {
        // The active product must be set before any credential is read, because
        // UpdateActiveAccountState calls _credentials.Get(), which works on it. If the current tab
        // has no product, the first registered product is used.
        if (TryCurrentProduct(out var p))
            _credentials.SetActiveProduct(p);
        else
            _credentials.SetActiveProduct(FirstRegisteredProduct());

        IsApiRegistered = _credentials.AnyRegistered;
        // With no credentials at all, the shown id and balance are cleared and the authentication
        // prompt replaces the bottom message.
        if (!_credentials.AnyRegistered)
        {
            NaverCustomerId = string.Empty;
            BizMoney = 0;
            BottomMessage = AuthPromptMessage;
        }
        else
        {
            UpdateActiveAccountState();
            // 데이터 유무와 무관하게 가져오기 안내가 항상 보이게 함.
            BottomMessage = IsCurrentTabRegistered ? ImportPromptMessage : ProductAuthPromptMessage;
        }

        // HasData is set before Rebuild. Rebuild shows nothing when no credentials exist, because
        // ComputeFilteredSorted returns an empty list in that case.
        HasData = _master.Count > 0;
        Rebuild();
        // This also rebuilds the status lines, which can start a live balance query.
        RaiseTabPromptChanged();
    }

    /// <summary>스캔된 계정 폴더 중 설정에 등록되지 않은(예: 잘못 등록된) 계정의 행·그룹을 제거 후 저장.</summary>
    private void PruneOrphanAccountRows()
    {
        // Valid ids are the trimmed, non-empty customer ids from the account settings, compared
        // ordinally.
        var validIds = new HashSet<string>(
            _accounts.Accounts.Select(a => a.CustomerId?.Trim() ?? string.Empty).Where(c => c.Length > 0),
            StringComparer.Ordinal);
        // Ids taken from account folders count as valid too, so rows stay when only the folder
        // exists.
        foreach (var id in _paths.ScanAccountIds())
            validIds.Add(id); // 폴더만 있고 계정설정 누락

        // Rows with no AccountId are never treated as orphans.
        var orphans = _master.Where(r => !string.IsNullOrEmpty(r.AccountId) && !validIds.Contains(r.AccountId)).ToList();
        if (orphans.Count == 0)
            return;

        // A group is dropped only if it held an orphan row and no remaining row still uses it. For
        // example, if group G has rows from removed account A and valid account B, G is kept
        // because B's row remains.
        var removedGroupIds = new HashSet<string>(orphans.Select(r => r.AdGroupId));
        foreach (var r in orphans)
        {
            // The handler is detached so that removed rows can no longer trigger validation or
            // saves.
            r.PropertyChanged -= OnRowPropertyChanged;
            _master.Remove(r);
            _amountSnap.Remove(r);
        }

        var keptGroupIds = new HashSet<string>(_master.Select(r => r.AdGroupId));
        _importedGroups = _importedGroups.Where(g => !removedGroupIds.Contains(g.AdGroupId) || keptGroupIds.Contains(g.AdGroupId)).ToList();
        HasData = _master.Count > 0;
        // The save is not awaited, so the log line below is written before the save finishes.
        _ = _dataStore.SaveAsync(_importedGroups, _master.ToList()); // fire-and-forget: 복원된 목록이 다음 실행에 되살아나지 않도록 저장
        _logger.LogInformation("[동기화] 존재하지 않는 계정 행 {Count}건 제거", orphans.Count);
    }

    /// <summary>제품별 아이디(크리덴셜)를 다시 읽어 현재 '아이디:' 표시를 갱신.</summary>
    private void UpdateActiveAccountState()
    {
        var cred = _credentials.Get();
        // An invalid credential shows an empty id instead of a stale one.
        NaverCustomerId = cred.IsValid ? cred.CustomerId : string.Empty;
    }

    /// <summary>탭/인증 상태 변경을 UI 바인딩(안내·빈 상태·계정 상태)으로 통지.</summary>
    private void RaiseTabPromptChanged()
    {
        OnPropertyChanged(nameof(IsCurrentTabRegistered));
        OnPropertyChanged(nameof(ShowAuthPrompt));
        OnPropertyChanged(nameof(ShowImportPrompt));
        OnPropertyChanged(nameof(ShowNoTargets));
        OnPropertyChanged(nameof(ProductAuthPromptMessage));
        // This runs last so the status lines match the tab state just announced. It may start a
        // balance query.
        RebuildAccountStatuses();
    }

    /// <summary>현재 탭(또는 전체)의 계정 등록·비즈머니 상태 라인 재구성.</summary>
    private void RebuildAccountStatuses()
    {
        AccountStatuses.Clear();
        // The All tab covers all three products. Any other tab covers only its own product, or no
        // product when TryCurrentProduct fails, which leaves the list empty.
        var products = IsAllTab
            ? new[] { AdProductType.PowerLink, AdProductType.Shopping, AdProductType.Place }
            : TryCurrentProduct(out var current) ? new[] { current } : Array.Empty<AdProductType>();
        foreach (var p in products)
        {
            var cred = _credentials.GetForProduct(p);
            var activeSel = _accounts.GetSelected(p);
            AccountStatuses.Add(new AccountStatusVm
            {
                Product = p,
                ProductName = ProductDisplayName(p),
                CustomerId = cred.CustomerId,
                Label = activeSel?.Label ?? string.Empty,
                IsRegistered = cred.IsValid
            });
        }
        OnPropertyChanged(nameof(CurrentAccount));
        // Cached balances are shown straight away, before any live query fills in fresh values.
        ApplyCachedBizmoney();
        // 자동입찰 실행 중에는 조회 API를 추가로 호출하지 않는다.
        if (_autoBidEngine.IsRunning) return;
        // The query is started only when at least one line is registered, and its task is not
        // awaited.
        if (AccountStatuses.Any(s => s.IsRegistered)) _ = LoadAccountStatusBizMoneyAsync();
    }

    /// <summary>엔진이 조회한 계정별 잔액을 반영(조회 명령은 내리지 않음 — 주기 동기화는 엔진 몫).</summary>
    private void OnBizmoneyRefreshed(IReadOnlyDictionary<string, long> balances)
    {
        var ui = System.Windows.Application.Current?.Dispatcher;
        // When called off the UI thread, the method posts itself to the dispatcher and returns.
        // With no running Application it runs on the calling thread.
        if (ui is not null && !ui.CheckAccess()) { ui.BeginInvoke(() => OnBizmoneyRefreshed(balances)); return; }
        try
        {
            // Incoming balances overwrite existing keys. Accounts missing from this event keep
            // their earlier cached value.
            foreach (var kv in balances)
                _bizmoneyByAccount[kv.Key] = kv.Value;
            ApplyCachedBizmoney();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[계정정보] 비즈머니 갱신 반영 실패"); }
    }

    /// <summary>캐시된 잔액을 계정 상태 행에 반영(API 호출 없음).</summary>
    private void ApplyCachedBizmoney()
    {
        if (_bizmoneyByAccount.Count == 0) return;
        foreach (var st in AccountStatuses)
        {
            // The lookup uses the trimmed customer id, matching how keys are written in
            // LoadAccountStatusBizMoneyAsync. Lines with no cache entry keep their current state.
            if (st.IsRegistered && !string.IsNullOrWhiteSpace(st.CustomerId)
                && _bizmoneyByAccount.TryGetValue(st.CustomerId.Trim(), out var bal))
            {
                st.BizMoney = bal;
                st.BizMoneyLoaded = true;
            }
        }
    }

    /// <summary>등록된 각 제품의 비즈머니를 조회해 계정 상태 행에 채움.</summary>
    private async Task LoadAccountStatusBizMoneyAsync()
    {
        // The loop runs over a copy, because a rebuild during an await clears AccountStatuses and
        // would otherwise break the enumeration. ConfigureAwait(true) resumes on the captured
        // context before the line is updated.
        foreach (var st in AccountStatuses.ToList())
        {
            if (!st.IsRegistered) continue;
            try
            {
                // GetRawAsync takes no account argument, so the active product is switched first
                // to direct the query to this line's product.
                _credentials.SetActiveProduct(st.Product);
                var raw = await _bizmoneyService.GetRawAsync().ConfigureAwait(true);
                // An unreadable balance is shown as 0.
                st.BizMoney = BizmoneyService.ReadBalance(raw) ?? 0;
                if (!string.IsNullOrWhiteSpace(st.CustomerId))
                    _bizmoneyByAccount[st.CustomerId.Trim()] = st.BizMoney;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[계정정보] 비즈머니 조회 실패: {Product}", st.ProductName);
            }
            finally
            {
                // The line is marked loaded whether the query succeeded or failed. After a
                // failure, BizMoney keeps its earlier value.
                st.BizMoneyLoaded = true;
            }
        }
        // 자격증명 컨텍스트를 현재 탭으로 되돌림.
        if (TryCurrentProduct(out var cur)) _credentials.SetActiveProduct(cur);
        else _credentials.SetActiveProduct(FirstRegisteredProduct());
    }

    /// <summary>
    /// Any other enum value falls back to its name.
    /// </summary>
    private static string ProductDisplayName(AdProductType p) => p switch
    {
        AdProductType.PowerLink => "파워링크",
        AdProductType.Shopping => "쇼핑검색",
        AdProductType.Place => "플레이스",
        _ => p.ToString()
    };

    /// <summary>이 세션 UI 전용 — '운영중' -> '비즈머니 부족' 표기만, 파일·DB 저장 안 함.</summary>
    private async Task ApplyBizmoneyStatusAsync(IReadOnlyList<BidTargetRow> rows)
    {
        // This only changes the status text shown in this session. Any exception stops the
        // processing of the remaining accounts.
        if (rows is null || rows.Count == 0)
            return;
        try
        {
            // Rows are grouped by account with ordinal comparison. Rows with no account are
            // skipped.
            foreach (var byAccount in rows.Where(r => !string.IsNullOrEmpty(r.AccountId)).GroupBy(r => r.AccountId!, StringComparer.Ordinal))
            {
                var account = _accounts.GetCredentialsByCustomerId(byAccount.Key);
                if (!account.IsValid)
                    continue;
                // The safety threshold comes from the highest current bid among that account's
                // rows.
                var maxBid = byAccount.Max(r => r.CurrentBid);
                var threshold = _autoBidSettings.BizmoneySafetyThreshold(maxBid);
                long? balance;
                // The account's credential is applied only for the duration of this query, ending
                // when the using block is disposed.
                using (_credentials.UseCredential(account))
                {
                    var json = await _bizmoneyService.GetRawAsync().ConfigureAwait(true);
                    balance = BizmoneyService.ReadBalance(json);
                }
                // The loop skips the account when the balance can't be read or is above the
                // threshold. A balance equal to the threshold counts as short: for example, a
                // balance of 5,000 against a threshold of 5,000 marks the rows.
                if (balance is not { } bal || bal > threshold)
                    continue;
                foreach (var row in byAccount)
                {
                    // Only rows whose status is exactly the operating value are relabelled. Other
                    // statuses are left unchanged.
                    if (row.Status == "운영중")
                        row.Status = BizmoneyShortStatus;
                }
                _logger.LogInformation(
                    "[Bizmoney] 계정 {Account} 안전잔액 미달(잔액 {Balance}원 ≤ 기준 {Threshold}원, 최고입찰가 {MaxBid}원) — '비즈머니 부족' 표기",
                    byAccount.Key, bal, threshold, maxBid);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Bizmoney] 상태 표기 반영 실패");
        }
    }

    /// <summary>활성 계정 자격증명으로 비즈머니 조회(아이디별로 잔액 제각각).</summary>
    private async Task LoadBizmoneyAsync()
    {
        try
        {
            // The query uses whichever credential is active at the time of the call.
            var raw = await _bizmoneyService.GetRawAsync();
            _logger.LogDebug("[Bizmoney] 응답 원문: {Raw}", raw);
            var balance = BizmoneyService.ReadBalance(raw);
            BizMoney = balance ?? 0;
            // When no balance can be read, the raw response is put in the message, shortened by
            // Trunc.
            BottomMessage = balance is { } bal
                ? $"비즈머니 {bal:N0}원"
                : "비즈머니 응답 파싱 실패 · 원문: " + Trunc(raw);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "비즈머니 조회 실패");
            BizMoney = 0;
            BottomMessage = "비즈머니 조회 실패: " + ex.Message;
        }
    }

    /// <summary>
    /// A null or empty response gives a placeholder text. A longer response is cut to its first 200
    /// characters.
    /// </summary>
    private static string Trunc(string s) => string.IsNullOrEmpty(s) ? "(빈 응답)" : (s.Length > 200 ? s[..200] : s);

    /// <summary>현재 탭/서브탭 + 상단 계정 + 검색 조건.</summary>
    private bool PassesFilter(BidTargetRow row)
    {
        // The All tab skips the product check.
        if (!IsAllTab && row.AdProduct != SelectedAdProduct)
            return false;
        // Rows tied to an account appear only when that account is the one selected for the row's
        // product. Rows with no account skip this check.
        if (!string.IsNullOrEmpty(row.AccountId))
        {
            var sel = _accounts.GetSelected(row.Product);
            if (sel is null)
                return false;
            // The row's id is compared ordinally with the trimmed selected customer id.
            if (!string.Equals(row.AccountId, sel.CustomerId?.Trim(), StringComparison.Ordinal))
                return false;
        }
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var needle = SearchText.Trim();
            // The chosen search field limits where the needle is looked for. Any other field value
            // searches the campaign, group and target names, all case-insensitively.
            var match = SelectedSearchField switch
            {
                "캠페인" => row.CampaignName.Contains(needle, StringComparison.OrdinalIgnoreCase),
                "광고그룹" => row.GroupName.Contains(needle, StringComparison.OrdinalIgnoreCase),
                "키워드" => row.TargetName.Contains(needle, StringComparison.OrdinalIgnoreCase),
                _ => row.CampaignName.Contains(needle, StringComparison.OrdinalIgnoreCase)
                     || row.GroupName.Contains(needle, StringComparison.OrdinalIgnoreCase)
                     || row.TargetName.Contains(needle, StringComparison.OrdinalIgnoreCase)
            };
            if (!match)
                return false;
        }
        return true;
    }

    /// <summary>필터·정렬을 전체 기준으로 재계산 후 첫 윈도우만 표시.</summary>
    private void Rebuild()
    {
        ++_rebuildToken;
        ApplyRender(ComputeFilteredSorted(_master));
    }

    private List<BidTargetRow> ComputeFilteredSorted(IReadOnlyList<BidTargetRow> source)
    {
        // An expired service or the lack of any API key both give an empty list, so the grid
        // empties without touching _master.
        if (IsServiceExpired)
            return new List<BidTargetRow>();
        if (!_credentials.AnyRegistered)
            return new List<BidTargetRow>(); // API 키가 하나도 없으면 표시하지 않음
        var filtered = source.Where(PassesFilter).ToList();
        // Without a sort path, rows are ordered by target name, ignoring case. With a sort path,
        // the comparison result is negated for descending order.
        if (_sortPath is null)
            filtered = filtered.OrderBy(r => r.TargetName, StringComparer.OrdinalIgnoreCase).ToList();
        else
            filtered.Sort((a, b) =>
            {
                var cmp = CompareByPath(a, b, _sortPath);
                return _sortDir == ListSortDirection.Descending ? -cmp : cmp;
            });
        return filtered;
    }

    /// <summary>준비된 필터·정렬 결과로 화면(No·창 구간) 갱신 — 동기.</summary>
    private void ApplyRender(List<BidTargetRow> filtered)
    {
        _filteredSorted = filtered;
        int total = filtered.Count;

        bool desc = _sortDir == ListSortDirection.Descending;
        // In descending order the numbers count down. For example, 5 rows get 5, 4, 3, 2, 1, so
        // each row keeps the number it has in ascending order.
        for (int i = 0; i < total; i++)
            filtered[i].RowNo = desc ? total - i : i + 1;

        // Only the first InitialWindow rows are put into Keywords, or fewer when the total is
        // smaller. The rest are added on scroll.
        _windowSize = Math.Min(InitialWindow, total);
        Keywords.Clear();
        for (int i = 0; i < _windowSize; i++)
            Keywords.Add(filtered[i]);
        HasVisibleRows = total > 0;
    }

    /// <summary>아래로 스크롤 시 다음 구간 표시(미리 가공된 결과 사용). 로딩 중이면 스피너 표시.</summary>
    public async Task LoadMoreDownAsync()
    {
        // This guard stops overlapping loads while a load is already running.
        if (IsLoadingMore)
            return;
        int total = _filteredSorted.Count;
        // The call returns when every row is already shown.
        if (_windowSize >= total)
            return;

        IsLoadingMore = true;
        try
        {
            await Task.Delay(16); // 화면에 스피너가 보이도록 한 프레임(약 16ms) 대기

            // Append at most WindowStep rows. For example, with 130 total, 100 shown and a step of
            // 50, only 30 are added. The count is read again, since a rebuild during the wait may
            // have replaced the list and reset the window.
            int n = Math.Min(WindowStep, _filteredSorted.Count - _windowSize);
            for (int i = _windowSize; i < _windowSize + n; i++)
                Keywords.Add(_filteredSorted[i]);
            _windowSize += n;
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    private void ClearMaster()
    {
        // The pending delayed save is cancelled first, so it can't write an emptied list over the
        // stored data.
        _persistCts?.Cancel(); // 초기화/새로고침 시 대기 중인 지연 저장이 비운 목록을 되살리지 않도록
        // Handlers are detached before the clear, so cleared rows no longer trigger saves.
        foreach (var row in _master)
            row.PropertyChanged -= OnRowPropertyChanged;
        _master.Clear();
        _amountSnap.Clear();
        // Pending average-bid rows are dropped so that a later refresh doesn't touch rows that
        // have been cleared.
        _pendingAvgBidRows.Clear();
    }

    private void AddMasterRange(IEnumerable<BidTargetRow> rows)
    {
        foreach (var row in rows)
        {
            _master.Add(row);
            // The snapshot is taken before the handler is attached, so the first rejected edit has
            // a value to revert to.
            SnapAmounts(row);
            row.PropertyChanged += OnRowPropertyChanged;
        }
    }

    /// <summary>
    /// This is a depth counter: each true adds one and each false removes one, never going below
    /// zero. Nested suppression therefore lasts until the outermost false.
    /// </summary>
    private bool _suppressRowEvents
    {
        get => _suppressRowEventsDepth > 0;
        set
        {
            if (value) _suppressRowEventsDepth++;
            else if (_suppressRowEventsDepth > 0) _suppressRowEventsDepth--;
        }
    }

    /// <summary>행의 입력 금액 스냅샷(유효 검증 통과 값, 되돌리기 기준).</summary>
    private void SnapAmounts(BidTargetRow row) => _amountSnap[row] = (row.MaxBid, row.AddAmount, row.CurrentBid, row.StartBid);

    /// <summary>
    /// Each accepted change to a persisted property ends in a debounced save and a confirmation
    /// toast. A rejected amount is reverted to its snapshot and shows an error toast instead.
    /// </summary>
    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes made by the view model's own reverts are ignored here, so they don't loop back
        // into validation.
        if (_suppressRowEvents) return;
        if (e.PropertyName is null || !PersistedRowProps.Contains(e.PropertyName)) return;
        if (sender is not BidTargetRow row) return;

        if (e.PropertyName == nameof(BidTargetRow.MaxBid))
        {
            // The maximum bid must be at least 70 and a multiple of 10. For example, 75 is
            // reverted and 80 is accepted and snapshotted.
            if (row.MaxBid < 70 || row.MaxBid % 10 != 0)
            {
                RevertAmount(row, AmountField.MaxBid);
                ShowToast("최대입찰가는 70원 이상, 10원 단위로 입력해주세요.", isError: true);
                return;
            }
            SnapAmounts(row);
        }
        else if (e.PropertyName == nameof(BidTargetRow.StartBid))
        {
            if (row.StartBid < 70 || row.StartBid % 10 != 0)
            {
                RevertAmount(row, AmountField.StartBid);
                ShowToast("시작 입찰가는 70원 이상, 10원 단위로 입력해주세요.", isError: true);
                return;
            }
            SnapAmounts(row);
        }
        else if (e.PropertyName == nameof(BidTargetRow.AddAmount))
        {
            // The add amount must be at least 10 and a multiple of 10.
            if (row.AddAmount < 10 || row.AddAmount % 10 != 0)
            {
                RevertAmount(row, AmountField.AddAmount);
                ShowToast("가감액은 10원 이상, 10원 단위로 입력해주세요.", isError: true);
                return;
            }
            SnapAmounts(row);
        }
        else if (e.PropertyName == nameof(BidTargetRow.CurrentBid))
        {
            // The current bid must be above 50, so 50 itself is rejected. No multiple-of-10 check
            // applies here.
            if (row.CurrentBid <= 50)
            {
                RevertAmount(row, AmountField.CurrentBid);
                ShowToast("현재 입찰가는 50원 이하로 설정할 수 없습니다.", isError: true);
                return;
            }
            // The previous bid comes from the snapshot taken before this edit. It falls back to
            // the new value when no snapshot exists.
            var prev = _amountSnap.TryGetValue(row, out var snap) ? snap.CurrentBid : row.CurrentBid;
            SnapAmounts(row);
            _ = ApplyCurrentBidAsync(row, row.CurrentBid, prev);
            // The method returns before the generic save, because ApplyCurrentBidAsync schedules a
            // save only after the API accepts the change.
            return;
        }
        else if (e.PropertyName == nameof(BidTargetRow.IsAutoBid) && row.IsAutoBid)
        {
            // Only switching auto bid on is checked. Switching it off goes straight through to the
            // save.
            var error = ValidateAutoBidOn(row);
            if (error is not null)
            {
                _suppressRowEvents = true;
                // The value is set back under suppression, so resetting it doesn't re-enter this
                // handler.
                row.IsAutoBid = false;
                _suppressRowEvents = false;
                ShowToast(error, isError: true);
                return;
            }
        }

        // 순위·입찰 기준·수동 키워드가 바뀌면 해당 행만 평균노출가 비동기 갱신
        if (e.PropertyName is nameof(BidTargetRow.TargetRank)
            or nameof(BidTargetRow.BidStandard)
            or nameof(BidTargetRow.ManualKeyword))
        {
            // The old average is cleared and a loading state is shown until the debounced refresh
            // fills in the new value.
            row.AvgBid = null;
            row.IsAvgBidLoading = true;
            ScheduleAverageBidRefresh(row);
        }

        SchedulePersist();
        ShowToast("변경사항이 저장되었습니다");
    }

    /// <summary>행을 모아 두고 디바운스 후 평균노출가 갱신을 예약.</summary>
    private void ScheduleAverageBidRefresh(BidTargetRow row)
    {
        _pendingAvgBidRows.Add(row);
        // Cancelling the previous timer means only the latest one goes on. Rows queued by earlier
        // edits stay pending and are refreshed together.
        _avgBidCts?.Cancel();
        var cts = new CancellationTokenSource();
        _avgBidCts = cts;
        _ = RefreshAverageBidsAfterDelayAsync(cts.Token);
    }

    /// <summary>연속 편집 때 마지막 변경 기준으로 한 번만 비동기 갱신.</summary>
    private async Task RefreshAverageBidsAfterDelayAsync(CancellationToken ct)
    {
        // The refresh waits 400 ms. If it is cancelled during the wait, it returns and leaves the
        // pending rows for the newer timer.
        try { await Task.Delay(400, ct); }
        catch (TaskCanceledException) { return; }
        if (ct.IsCancellationRequested)
            return;

        // The pending rows are copied and then cleared, so edits made during the refresh are
        // collected for the next round.
        var rows = _pendingAvgBidRows.ToList();
        _pendingAvgBidRows.Clear();
        if (rows.Count == 0)
            return;
        try { await RefreshAverageBidsAsync(rows, ct); }
        catch (OperationCanceledException)
        {
            // 갱신 대기 중 새 편집으로 취소됨 — 행을 돌려놓아 후속 갱신에 포함(로딩 표시가 조용히 남지 않도록)
            foreach (var r in rows)
                _pendingAvgBidRows.Add(r);
        }
    }

    /// <summary>현재 입찰가 셀 편집 후 실제 광고그룹(또는 파워링크 키워드)의 입찰가를 갱신.</summary>
    private async Task ApplyCurrentBidAsync(BidTargetRow row, long newBid, long previousBid)
    {
        try
        {
            // A missing group id is thrown on purpose, so the catch block reverts the cell and
            // reports the error.
            if (string.IsNullOrEmpty(row.AdGroupId))
                throw new InvalidOperationException("광고그룹 정보가 없습니다. '새로고침' 후 다시 시도하세요.");
            // The row's product credential is used only for the duration of the update call.
            using (_credentials.UseProduct(row.Product))
            {
                // PowerLink updates the keyword by target and group, Shopping updates the ad by
                // target and ad type, and Place updates the ad group's bid.
                switch (row.Product)
                {
                    case AdProductType.PowerLink:
                        await _keywordService.UpdateBidAmtAsync(row.TargetId, row.AdGroupId, newBid);
                        break;
                    case AdProductType.Shopping:
                        await _adService.UpdateBidAmtAsync(row.TargetId, row.AdType, newBid);
                        break;
                    case AdProductType.Place:
                        await _adgroupService.UpdateBidAmtAsync(row.AdGroupId, newBid);
                        break;
                }
            }
            SchedulePersist();
            ShowToast($"현재 입찰가를 {newBid:N0}원으로 변경했습니다");
            _logger.LogInformation("현재 입찰가 변경: {Product}/{Target} {Old} → {New}",
                row.AdProduct, row.TargetName, previousBid, newBid);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "현재 입찰가 변경 실패: {Product}/{Target}", row.AdProduct, row.TargetName);
            _suppressRowEvents = true;
            // The bid is restored under suppression and then re-snapshotted, so later reverts go
            // back to the restored value.
            row.CurrentBid = previousBid;
            _suppressRowEvents = false;
            SnapAmounts(row);
            ShowToast("현재 입찰가 변경 실패: " + ex.Message, isError: true);
        }
    }

    private void RevertAmount(BidTargetRow row, AmountField field)
    {
        // With no snapshot for the row, nothing is reverted.
        if (!_amountSnap.TryGetValue(row, out var snap)) return;
        _suppressRowEvents = true;
        switch (field)
        {
            case AmountField.MaxBid: row.MaxBid = snap.MaxBid; break;
            case AmountField.AddAmount: row.AddAmount = snap.AddAmount; break;
            case AmountField.CurrentBid: row.CurrentBid = snap.CurrentBid; break;
            case AmountField.StartBid: row.StartBid = snap.StartBid; break;
        }
        _suppressRowEvents = false;
    }

    /// <summary>자동입찰 ON 전제 조건. 위반 시 오류 메시지를, 통과 시 null을 반환합니다.</summary>
    private static string? ValidateAutoBidOn(BidTargetRow row) => ValidateAutoBidOn(row, row.MaxBid, row.AddAmount);

    /// <summary>자동입찰 ON 전제 조건을 지정한 최대입찰가·가감액으로 검증.</summary>
    private static string? ValidateAutoBidOn(BidTargetRow row, long maxBid, long addAmount)
    {
        // The checks run in order and only the first failing message is returned.
        if (string.IsNullOrWhiteSpace(row.RankKeyword))
            return "키워드를 입력해주세요.";
        // Rows labelled as short of bizmoney may still be switched on, besides operating rows.
        if (row.Status != "운영중" && row.Status != BizmoneyShortStatus)
            return "운영중 상태의 대상만 자동입찰할 수 있습니다.";
        // Only the minimum of 70 is checked for maxBid here, without the multiple-of-10 rule used
        // when editing the cell.
        if (maxBid < 70)
            return "최대입찰가는 최소 70원 이상 입력해주세요.";
        if (addAmount < 10 || addAmount % 10 != 0)
            return "가감액은 최소 10원, 10원 단위로 입력해주세요.";
        return null;
    }

    /// <summary>최근 입력 직후 디바운스(800ms) 자동 저장. 빠른 연속 입력은 마지막 한 번만 저장.</summary>
    private void SchedulePersist()
    {
        // Each call restarts the 800 ms wait. For example, edits at 0, 300 and 600 ms give a
        // single save about 1,400 ms after the first edit.
        _persistCts?.Cancel();
        var cts = new CancellationTokenSource();
        _persistCts = cts;
        _ = PersistAfterDelayAsync(cts.Token);
    }

    private async Task PersistAfterDelayAsync(CancellationToken ct)
    {
        try { await Task.Delay(800, ct); } catch (TaskCanceledException) { return; }
        if (ct.IsCancellationRequested)
            return;
        try
        {
            // The save receives a copy of _master taken when this line runs, after the delay.
            await _dataStore.SaveAsync(_importedGroups, _master.ToList()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "편집 내용 자동 저장 실패");
        }
    }

    /// <summary>대기 중인 지연 저장을 즉시 저장하고 타이머를 끈다(업데이트 재시작·로그아웃용).</summary>
    public async Task FlushPendingPersistAsync()
    {
        // The pending timer is cancelled so it can't save a second time after this flush.
        _persistCts?.Cancel();
        _persistCts = null;
        // An empty list is not written, so the previously stored data is kept.
        if (_master.Count == 0)
            return; // 빈 상태 덮어쓰기 방지(기존 저장은 유지)
        try
        {
            await _dataStore.SaveAsync(_importedGroups, _master.ToList()).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "로그아웃 전 저장 실패");
        }
    }

    /// <summary>상단 팝업 알림(2초 후 자동 비표시). <paramref name="isError"/>면 빨간색으로 표시해 실패를 구분합니다.</summary>
    private void ShowToast(string text, bool isError = false)
    {
        // Each call adds its own toast, so several toasts can be on screen at the same time.
        var toast = new ToastMessage { Text = text, IsError = isError };
        Toasts.Add(toast);
        _ = RemoveToastAfterDelayAsync(toast); // fire-and-forget: 2초 후 퇴장 애니메이션을 거쳐 자동 제거
    }

    /// <summary>2초간 표시 후 퇴장 애니메이션을 거쳐 토스트를 제거합니다.</summary>
    private async Task RemoveToastAfterDelayAsync(ToastMessage toast)
    {
        await Task.Delay(2000);
        // IsClosing is set first and the toast is removed 320 ms later, so each toast lasts about
        // 2.3 seconds in total.
        toast.IsClosing = true;
        await Task.Delay(320); // 퇴장 애니메이션이 끝나기를 기다림
        Toasts.Remove(toast);
    }
}
