using System.Windows;
using BeltaVex.Models;
using BeltaVex.Services;
using BeltaVex.ViewModels.Base;
using Serilog;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace BeltaVex.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [RelayCommand]
    private void BatchChange()
    {
        var selected = _master.Where(k => k.IsSelected).ToList();
        if (selected.Count == 0)
        {
            ShowToast("선택된 키워드가 없습니다.", true);
            return;
        }

        BatchChangeRequested?.Invoke(selected);
    }

    /// <summary>일괄변경 진행 중일 때 표시할 문구.</summary>
    public string BatchUpdateProgressText => $"업데이트 중...({BatchUpdateDone:N0}/{BatchUpdateTotal:N0})";

    /// <summary>
    /// 일괄변경 패널에서 확정한 설정값을 선택된 행들에 일괄 적용한다.
    /// 자동입찰 ON이면 검증을 통과한 행에 설정값을 덮어쓰고, OFF면 자동입찰만 끈다.
    /// </summary>
    /// <remarks>
    /// 수천 건도 UI 프리징 없이 처리하기 위해 WindowStep 건마다 제어권을 돌려준다.
    /// </remarks>
    public async Task ApplyBatchChangeAsync(IReadOnlyList<BidTargetRow> rows, BatchChangeSettings settings)
    {
        // A second call while a batch is running returns at once, so two loops never write the
        // same rows or the shared progress counters.
        if (rows == null || rows.Count == 0 || IsBatchUpdating) return;

        int total = rows.Count;
        BatchUpdateTotal = total;
        BatchUpdateDone = 0;
        IsBatchUpdating = true;

        // 자동입찰 ON 건은 평균 입찰가(AvgBid) 조회 대상으로 모은다.
        var avgBidTargets = settings.AutoBid ? new List<BidTargetRow>(total) : null;

        int applied = 0;
        int skipped = 0;

        // 적용 중에는 행 변경 이벤트를 억제한다.
        _suppressRowEvents = true;
        try
        {
            for (int i = 0; i < total; i++)
            {
                var row = rows[i];

                if (settings.AutoBid)
                {
                    // 자동 입찰 ON
                    var error = ValidateAutoBidOn(row, settings.MaxBid, settings.AddAmount);
                    if (error != null)
                    {
                        skipped++;
                        // 제외된 건은 적용하지 않는다.
                        BatchUpdateDone = i + 1;
                        // A skipped row still advances the progress counter and yields on the same
                        // WindowStep boundary. Without this, a run of skipped rows could go past
                        // the yield point and freeze the UI.
                        if ((i + 1) % WindowStep == 0 || i + 1 == total)
                            await Task.Delay(1).ConfigureAwait(true);
                        continue;
                    }
                    row.BidStandard = settings.BidStandard;
                    row.TargetRank = settings.TargetRank;
                    // A manual start bid is used only when it is positive. Otherwise the current
                    // bid is copied. If both are zero or less, the row keeps its existing
                    // StartBid.
                    if (settings.StartBidMode == StartBidMode.Manual && settings.StartBid > 0)
                        row.StartBid = NormalizeBid(settings.StartBid);
                    else if (row.CurrentBid > 0)
                        row.StartBid = NormalizeBid(row.CurrentBid);
                    row.MaxBid = settings.MaxBid;
                    row.AddAmount = settings.AddAmount;
                    // AvgBid 표시를 '조회 중'으로 되돌리고 조회 대상에 적재한다.
                    row.AvgBid = null;
                    row.IsAvgBidLoading = true;
                    SnapAmounts(row);
                    avgBidTargets!.Add(row);
                    row.IsAutoBid = true;
                    applied++;
                }
                else
                {
                    row.IsAutoBid = false;
                    applied++;
                }

                BatchUpdateDone = i + 1;
                // This yields once per WindowStep rows and once on the last row. With WindowStep
                // 500 and 1,200 rows, it yields at 500, 1,000 and 1,200. ConfigureAwait(true)
                // keeps the loop on the UI thread, where it changes bound properties.
                if ((i + 1) % WindowStep == 0 || i + 1 == total)
                    await Task.Delay(1).ConfigureAwait(true); // UI 갱신/제어권 양보
            }
        }
        finally
        {
            // This runs in finally, so an exception in a row still re-enables row events and
            // clears the busy flag. Otherwise later batches would stay blocked by the guard.
            _suppressRowEvents = false;
            IsBatchUpdating = false;
        }

        // 자동입찰 ON 건에 대해 평균 입찰가 조회를 enqueue한다.
        if (avgBidTargets != null && avgBidTargets.Count > 0)
        {
            foreach (var r in avgBidTargets)
                _pendingAvgBidRows.Add(r);
            // Cancel the earlier delayed lookup so that only one average-bid refresh is pending.
            // Rows queued by earlier calls stay in _pendingAvgBidRows and are picked up by this
            // new run.
            _avgBidCts?.Cancel();
            var cts = new CancellationTokenSource();
            _avgBidCts = cts;
            _ = RefreshAverageBidsAfterDelayAsync(cts.Token);
        }

        // Persistence is scheduled only after the loop ends, so a batch of any size triggers one
        // save.
        SchedulePersist();

        if (skipped > 0)
            ShowToast($"{applied:N0}건 적용 완료 ({skipped:N0}건은 자동입찰 불가로 변경 없음)", true);
        else
            ShowToast($"{applied:N0}건의 변경사항이 저장되었습니다");

        _logger.LogInformation("선택일괄변경 적용 완료: 적용 {Applied}건 / 제외 {Skipped}건 / autoBid={AutoBid} / 시작가방식={Mode}",
            applied, skipped, settings.AutoBid, settings.StartBidMode);
    }

    /// <summary>70 이하는 70, 그 외는 1의 자리를 올려 10원 단위로 보정.</summary>
    private static long NormalizeBid(long bid)
    {
        // Any bid of 70 or less becomes 70. Otherwise a nonzero ones digit rounds up to the next
        // multiple of 10, so 1234 gives 1240 and 1230 stays 1230.
        if (bid <= 70) return 70;
        long digit = bid % 10;
        return digit == 0 ? bid : bid + (10 - digit);
    }

    [RelayCommand]
    private void ShowBidLog(BidTargetRow row)
    {
        if (row == null) return;
        _logger.LogInformation("입찰로그 조회 요청: {Target}", row.TargetName);
        BidLogRequested?.Invoke(row);
    }

    [RelayCommand]
    private void OpenStatChart(BidTargetRow row)
    {
        if (row == null) return;
        _logger.LogInformation("성과 차트 요청: {Target}", row.TargetName);
        StatChartRequested?.Invoke(row);
    }

    [RelayCommand]
    private void OpenKeywordReport(BidTargetRow row)
    {
        if (row == null || row.Product == AdProductType.None) return;
        _logger.LogInformation("키워드 조회 요청: {Product} {Group}", row.AdProduct, row.GroupName);
        KeywordReportRequested?.Invoke(row);
    }

    // ── 노출 설정: 표시 중인 광고그룹 목록을 넘겨서 창을 연다 ──
    [RelayCommand]
    private void OpenScheduleTarget()
    {
        // Group IDs are taken only from rows that pass the current filter, so the schedule window
        // lists only groups the user can see. Empty IDs are dropped.
        var visibleIds = _master.Where(PassesFilter).Select(r => r.AdGroupId)
            .Where(id => !string.IsNullOrEmpty(id)).ToHashSet(StringComparer.Ordinal);
        bool hasProductTab = TryCurrentProduct(out var currentProduct);
        // 가져온 광고그룹 중 현재 목록에 표시된 것만 간추린다.
        // 탭이 선택돼 있으면 그 탭의 광고 상품 그룹만 넘긴다. (전체 탭이거나 상품 불명이면 상품 제한 없음)
        var groups = _importedGroups
            .Where(g => !string.IsNullOrEmpty(g.AdGroupId) && !g.IsPlaceholder && visibleIds.Contains(g.AdGroupId))
            .Where(g => !hasProductTab || ProductTypeOf(g.CampaignType) == currentProduct)
            .Select(g => new ScheduleGroupOption(
                g.AdGroupId, ProductTypeOf(g.CampaignType), $"{g.CampaignName} · {g.GroupName}"))
            .ToList();
        if (groups.Count == 0)
        {
            ShowToast(hasProductTab
                ? $"{SelectedAdProduct} 탭에 가져온 광고그룹이 없습니다. '광고 가져오기'로 먼저 불러오세요."
                : "먼저 '광고 가져오기'로 광고그룹을 불러오세요.", true);
            return;
        }

        _logger.LogInformation("노출 설정 요청: 광고그룹 {Count}개", groups.Count);
        ScheduleTargetRequested?.Invoke(groups);
    }

    /// <summary>노출 설정 저장 후 MainView에서 안내를 띄울 때 쓴다.</summary>
    public void NotifyScheduleSaved(string message) => ShowToast(message);

    /// <summary>키워드 조회 창에서 '키워드 변경'으로 선택한 키워드를 행에 반영한다.</summary>
    public void ApplyKeywordFromReport(BidTargetRow row, string keyword)
    {
        // The keyword is trimmed before the check, so a null or whitespace-only keyword leaves
        // ManualKeyword unchanged.
        var k = (keyword ?? string.Empty).Trim();
        if (row == null || string.IsNullOrEmpty(k)) return;
        row.ManualKeyword = k;
    }

    // ── 광고 가져오기: API 데이터 불러오기 창을 연다 ──
    [RelayCommand]
    private void SyncGroup()
    {
        if (!_credentials.IsAuthenticated)
        {
            ShowToast("환경설정에서 API 등록 후 이용해주세요.", true);
            return;
        }
        AdImportRequested?.Invoke();
    }

    // ── 데이터 새로고침: 재인증 없이 API만 다시 호출한다 ──
    // 검색창·정렬·선택을 비우고 기본 화면으로 돌아간 뒤, 가져온 광고그룹 중
    // 현재 선택된 광고 계정과 일치하는 것만 골라 다시 불러온다.
    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (!_credentials.IsAuthenticated)
        {
            BottomMessage = AuthPromptMessage;
            return;
        }
        if (_importedGroups.Count == 0)
        {
            BottomMessage = "새로고침할 데이터가 없습니다. 먼저 광고 가져오기로 불러오세요.";
            return;
        }

        // 검색·정렬·선택 초기화
        SearchText = string.Empty;
        // This assumes SearchFields is not empty. Index 0 is the default search field.
        SelectedSearchField = SearchFields[0];
        ResetSort();
        SortCleared?.Invoke();
        IsAllSelected = false;
        foreach (var r in _master) r.IsSelected = false;

        // 소유 계정을 알 수 없는 그룹은 포함하고, 알면 현재 상품별 계정의 고객 ID 와 같은 것만 고른다.
        var groupOwners = BuildGroupOwnerMap();
        var targets = _importedGroups.Where(g =>
        {
            var owner = ResolveGroupAccount(g, groupOwners);
            // An empty owner means the owning account is unknown, and such groups are always
            // refreshed.
            if (owner.Length == 0) return true;
            var currentId = _credentials.GetForProduct(ProductTypeOf(g.CampaignType)).CustomerId?.Trim();
            // When the owner is known and the product has no customer ID set, the group is
            // excluded rather than matched.
            return !string.IsNullOrEmpty(currentId) && owner == currentId;
        }).ToList();
        if (targets.Count == 0)
        {
            BottomMessage = "현재 선택된 계정으로 새로고침할 광고가 없습니다. 계정을 전환해 보세요.";
            return;
        }

        await ImportAdGroupsAsync(targets, preserveUserSettings: true);
        // 다시 불러온 광고 목록을 맨 위에서 보여준다
        ScrollToTopRequested?.Invoke();
    }

    /// <summary>
    /// 새 버전이 미리 내려받아져 준비됐을 때 호출된다.
    /// UI 스레드에서 '재시작 시 적용' 안내와 [업데이트] 버튼을 켠다.
    /// </summary>
    private void OnUpdateReady(string version)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // The update callback can arrive on a background thread. It is re-posted to the dispatcher
        // because the properties and the toast below are bound to the UI. With no Application, it
        // runs in place.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(() => OnUpdateReady(version));
            return;
        }
        ApplyUpdatePending(version, notify: true);
    }

    private void ApplyUpdatePending(string version, bool notify)
    {
        IsUpdateAvailable = true;
        UpdateReadyMessage = string.IsNullOrWhiteSpace(version)
            ? "새 버전이 준비되었습니다. 재시작 시 적용됩니다."
            : $"새 버전 v{version} 이(가) 준비되었습니다. 재시작 시 적용됩니다.";
        UpdatePendingChanged?.Invoke();
        if (notify) ShowToast(UpdateReadyMessage);
    }

    /// <summary>하단 [업데이트] 버튼 표시 여부가 바뀌었을 때 View 가 구독해 툴팁을 갱신한다.</summary>
    public event Action? UpdatePendingChanged;

    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        if (_updateService.IsUpdatePending)
        {
            // The update is already downloaded, so the button is re-shown without a toast and
            // without another check.
            ApplyUpdatePending(_updateService.PendingVersion, notify: false);
            return;
        }

        UpdateStatus = "업데이트 확인 중...";
        IsUpdateAvailable = await _updateService.IsUpdateAvailableAsync();
        UpdateStatus = IsUpdateAvailable ? "새 버전이 있습니다" : "최신 버전입니다";
    }
}
