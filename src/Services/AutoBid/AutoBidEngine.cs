using System.Collections.Concurrent;
using BeltaVex.Models;
using BeltaVex.Services.NaverApi.Ads;
using BeltaVex.Services.NaverApi.Adgroups;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Bizmoney;
using BeltaVex.Services.NaverApi.Keywords;
using BeltaVex.Services.NaverApi.Models;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.Tracking;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services.AutoBid;

/// <summary>
/// 수집된 대상(<see cref="AutoBidTarget"/>)을 상품 구분대로 실제 순위를 조회해 입찰가를 증감시킨다(JS autoBidEngine).
/// 메인 창의 수집 결과 컬렉션 스냅샷을 입력으로 받아 독립 루프로 동작하며,
/// 순위/비즈머니 API 호출은 별도 인메모리 자격증명 스코프에서 수행된다.
/// <para>
/// <b>적용 정책</b> —
/// <list type="bullet">
///   <item>쇼핑·플레이스는 대상(=광고 소재)마다 설정 간격 대기, 전체 사이클 완료 후 사용자가 정한 간격 대기; 파워링크는 일괄 처리.</item>
///   <item>순위 미수집, 입찰 중지 중(광고그룹/광고 상태), 비즈머니 부족 계정은 스킵.</item>
///   <item>
///     감지 순위가 목표순위 <b>보다 낮은 순</b>(숫자가 큼, 예: 10위, 목표 7위)이거나
///     <b>미노출</b>이면 순위 방어를 위해 <b>즉시 증액</b>, 목표순위 <b>이상</b>
///     (숫자가 작거나 같음, 예: 5위, 목표 7위)이면 최저가 탐색을 위해 <b>즉시 감액</b>.
///     연산식: 새 입찰가 = 현재 + (감액 ? −가감이하 : +가감이하), <b>70원 이상 · 최대입찰가 이하</b>로 클램프.
///   </item>
///   <item>
///     최대입찰가 정책 — 입찰가는 등록(=가감·목표순위 대비) 후 <b>실시간 상승/하락</b>하므로 매 사이클 재조회·재조정한다.
///     입찰가는 <b>최대입찰가를 넘지 않으며</b>, 최대입찰가가 현재 입찰가보다 낮아졌다면
///     <b>최대입찰가로 하향 조정</b>한다.
///   </item>
///   <item>
///     목표순위 유지 블록 — <b>목표순위(예: n위)에 도달</b>하면 유지 시간 동안 입찰가를 동결하고,
///     유지 시간이 지나면 최저가 탐색을 재개한다.
///   </item>
///   <item>
///     설정 변경 반영 — 동일 대상은 사이클마다 <b>최신값</b>(목표순위·최대입찰가·입찰기준·입찰가감·시작가)을
///     새로 읽어 적용하며, 설정이 바뀐 사이클에는 <see cref="AutoBidLogEntry.Message"/>에
///     "설정 변경 반영"을 남긴다. 목표순위 <b>또는 입찰기준이 바뀌면 목표유지 블록을 해제</b>해 새 조건으로 탐색한다.
///   </item>
///   <item>
///     시작가 — 작업 시작 후 <b>대상별 1회</b> 사용자가 지정한 시작가로
///     입찰가를 설정하고(70원 이상·최대입찰가 이하 클램프), 이후 목표순위·최대입찰가를 기준으로
///     증액/감액/유지를 판정한다. '시작가'가 비워졌으면 현재 입찰가에서 탐색한다.
///   </item>
/// </list>
/// 모름 = null, 미노출 = 0위.
/// </para>
/// </summary>
public sealed class AutoBidEngine : IAutoBidEngine
{
    /// <summary>입찰가 하한(원). 최대입찰가가 이 값보다 낮아도 입찰가는 70원 밑으로 내리지 않는다.</summary>
    private const long BidFloor = 70;

    // ── UI 상태 문구(= CollectStatus.Text) ──
    // 로그/UI 페이지에서 이 문구로 테두리(하이라이트) 행을 판정하므로 표시 문자열은 유지한다.
    private const string StatusSuccess = "입찰성공";
    internal const string StatusFail = "입찰실패";
    private const string StatusBidding = "입찰중";

    /// <summary>파워링크 일괄 입찰(/bulk) 요청당 건수 — 서버 상한 100.</summary>
    private const int BulkBidChunkSize = 100;

    private readonly IKeywordService _keywordService;
    private readonly IAdService _adService;
    private readonly IAdgroupService _adgroupService;
    private readonly IRankTrackerService _rankTracker;
    private readonly IBizmoneyService _bizmoney;
    private readonly MutableCredentialProvider _credentials;
    private readonly AccountManager _accounts;
    private readonly AutoBidSettings _settings;
    private readonly IBidLogFileStore _bidLogStore;
    private readonly ILogger<AutoBidEngine> _logger;

    // ── 입찰 로그 (JS window._autoBidHistory 대응) ──
    private const int MaxHistory = 20000; // 페이지네이션 + 검색 대상이라 넉넉하게(메모리 보호용 큰 상한)
    private readonly object _historyLock = new();
    private readonly List<AutoBidLogEntry> _history = new();

    /// <summary>입찰 로그 스냅샷 — 검색/페이지네이션은 로그 페이지가 UI 스레드에서 수행한다.</summary>
    public IReadOnlyList<AutoBidLogEntry> GetHistory()
    {
        // This returns a copy, so callers can enumerate it while the loop keeps adding.
        lock (_historyLock) return _history.ToList();
    }

    public void ClearHistory()
    {
        lock (_historyLock) _history.Clear();
    }

    private void AddHistory(AutoBidLogEntry entry)
    {
        lock (_historyLock)
        {
            _history.Add(entry);
            // Oldest entries are dropped first so the list never holds more than 20000. Example:
            // at 20005 entries, the first 5 are removed.
            if (_history.Count > MaxHistory) _history.RemoveRange(0, _history.Count - MaxHistory);
        }
    }

    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private Func<IReadOnlyList<AutoBidTarget>>? _snapshotProvider;
    private Func<TimeSpan>? _waitProvider;

    /// <summary>최초 목표 도달 시각(= JS _bidStudyTimes). 목표순위·입찰기준 변경 시 리셋.</summary>
    private readonly ConcurrentDictionary<string, DateTime> _reachedSince = new();

    /// <summary>시작가 1회 적용 완료 대상. 시작가가 변경되면 제거해 다시 적용한다.</summary>
    private readonly ConcurrentDictionary<string, byte> _seeded = new();

    /// <summary>설정 시그니처(목표순위|기준|최대|가감) — 사이클 간 설정 반영 감지용.</summary>
    private readonly ConcurrentDictionary<string, string> _settingsSignature = new();

    /// <summary>마지막으로 입찰가를 적용한 값(수동 시작가 입력 감지용).</summary>
    private readonly ConcurrentDictionary<string, long> _lastAppliedBid = new();

    /// <summary>마지막으로 본 시작가(설정 반영 후 값) — 사이클 간 '시작가 변경' 감지용. 첫 감지는 기본값으로 초기화해 변경으로 보지 않는다.</summary>
    private readonly ConcurrentDictionary<string, long> _lastSeenStartBid = new();

    public AutoBidEngine(
        IKeywordService keywordService,
        IAdService adService,
        IAdgroupService adgroupService,
        IRankTrackerService rankTracker,
        IBizmoneyService bizmoney,
        MutableCredentialProvider credentials,
        AccountManager accounts,
        AutoBidSettings settings,
        IBidLogFileStore bidLogStore,
        ILogger<AutoBidEngine> logger)
    {
        _accounts = accounts;
        _keywordService = keywordService;
        _adService = adService;
        _adgroupService = adgroupService;
        _rankTracker = rankTracker;
        _bizmoney = bizmoney;
        _credentials = credentials;
        _settings = settings;
        _bidLogStore = bidLogStore;
        _logger = logger;

        // 당일 입찰 로그 복원(재시작 후에도 보이도록 — JS _autoBidHistory 유실 방지)
        try
        {
            // Only today's file is restored, capped at the same 20000 limit. A failure is logged
            // and the engine still starts with an empty history.
            var prior = _bidLogStore.LoadDay(DateTime.Now, MaxHistory);
            if (prior.Count > 0)
            {
                lock (_historyLock) _history.AddRange(prior);
                _logger.LogInformation("[AutoBid] 당일 입찰 로그 {Count}건 복원", prior.Count);
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[AutoBid] 입찰 로그 복원 실패"); }
    }

    public bool IsRunning { get; private set; }

    /// <summary>현재 사이클 상태(대기/수집/입찰 중). null = 루프 미동작.</summary>
    public AutoBidCycleInfo? CurrentCycle { get; private set; }

    public event Action<AutoBidLogEntry>? LogEmitted;
    public event Action<bool>? RunningChanged;
    public event Action<AutoBidCycleInfo>? CycleChanged;
    public event Action<IReadOnlyDictionary<string, long>>? BizmoneyRefreshed;

    private void RaiseCycle(AutoBidCycleInfo info)
    {
        CurrentCycle = info;
        CycleChanged?.Invoke(info);
    }

    public void Start(Func<IReadOnlyList<AutoBidTarget>> snapshotProvider, Func<TimeSpan> waitProvider)
    {
        Configure(snapshotProvider, waitProvider);
        Start();
    }

    /// <summary>구성(스냅샷 공급자)만 설정한다(AutoBidService가 '광고 다시 가져오기' 후 재구성용).</summary>
    public void Configure(Func<IReadOnlyList<AutoBidTarget>> snapshotProvider, Func<TimeSpan> waitProvider)
    {
        _snapshotProvider = snapshotProvider;
        _waitProvider = waitProvider;
    }

    public bool Start()
    {
        // Start refuses to run twice and refuses before Configure has provided both providers. It
        // returns false in those cases instead of throwing.
        if (IsRunning) return false;
        if (_snapshotProvider is null || _waitProvider is null) return false; // 구성 전
        _cts = new CancellationTokenSource();
        SetRunning(true);
        _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
        _logger.LogInformation("[AutoBid] 시작");
        return true;
    }

    public void Stop()
    {
        if (!IsRunning) return;
        // Stop only signals cancellation. IsRunning turns false later, in the loop's finally
        // block, once the current await ends.
        _cts?.Cancel();
        _logger.LogInformation("[AutoBid] 중지 요청");
    }

    private void SetRunning(bool running)
    {
        IsRunning = running;
        RunningChanged?.Invoke(running);
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The snapshot is read again each cycle, so added or removed targets and edited
                // settings take effect on the next pass.
                var snapshot = _snapshotProvider?.Invoke() ?? Array.Empty<AutoBidTarget>();
                // OrderBy is stable. Targets with the same account and product order keep their
                // snapshot order, and unlisted accounts stay last in registration order.
                var targets = snapshot
                    .OrderBy(t => AccountOrder(t.AccountId))
                    .ThenBy(t => ProductOrder(t.Product))
                    .ToList();

                // 사이클 상태 보고(UI) — 구분별 대상 건수.
                int plCount = targets.Count(t => t.Product == AdProductType.PowerLink);
                int shCount = targets.Count(t => t.Product == AdProductType.Shopping);
                int placeCount = targets.Count(t => t.Product == AdProductType.Place);
                RaiseCycle(new AutoBidCycleInfo
                {
                    Phase = "입찰 중", TargetCount = targets.Count,
                    PowerLinkCount = plCount, ShoppingCount = shCount, PlaceCount = placeCount,
                });

                // 입찰 대상 광고그룹의 상태(중지/운영중)를 조회해 입찰 여부를 판정한다.
                var groupStates = await FetchGroupStatesAsync(targets, ct).ConfigureAwait(false);
                var bizmoneyBlocked = await RefreshBizmoneyAsync(targets, ct).ConfigureAwait(false);

                var cycleEntries = new List<AutoBidLogEntry>(); // 사이클 입찰 로그(로컬 파일 저장용)
                // 계정별 격리 처리 — 대상이 있는 계정만 처리한다.
                foreach (var byAccount in targets.GroupBy(t => t.AccountId, StringComparer.Ordinal))
                {
                    ct.ThrowIfCancellationRequested();
                    // 파워링크는 API 일괄 수정(processPowerLinkBatch), 쇼핑·플레이스는 개별.
                    var accountTargets = byAccount.ToList();

                    // OrderedProducts always includes all three products, so no product is dropped
                    // if BidOrder lists only some.
                    foreach (var product in OrderedProducts())
                    {
                        var group = accountTargets.Where(t => t.Product == product).ToList();
                        if (group.Count == 0) continue;

                if (product == AdProductType.PowerLink)
                {
                    var plEntries = await ProcessPowerLinkBatchAsync(group, groupStates, bizmoneyBlocked, ct).ConfigureAwait(false);
                    cycleEntries.AddRange(plEntries);
                }
                else
                {
                    // 쇼핑·플레이스는 대상(=광고 소재)마다 설정 간격 대기, 전체 사이클 완료 후 사용자 간격 대기(KW_TIMEOUT)
                    foreach (var t in group)
                    {
                        ct.ThrowIfCancellationRequested();
                        var (entry, needsBid, newBid) = await EvaluateTargetAsync(t, groupStates, bizmoneyBlocked, ct).ConfigureAwait(false);
                        if (needsBid) await ApplySingleBidAsync(t, newBid, entry, ct).ConfigureAwait(false);
                        AddHistory(entry);
                        LogEmitted?.Invoke(entry);
                        cycleEntries.Add(entry);
                        // The per-target wait also runs after skipped or failed targets.
                        // Cancellation during the wait ends the loop through
                        // OperationCanceledException.
                        await Task.Delay(_settings.PerBidWaitInterval, ct).ConfigureAwait(false);
                    }
                }
                    }
                }

                // 사이클 입찰 로그 로컬 파일 저장(당일 파일에 추가).
                await _bidLogStore.AppendAsync(cycleEntries, ct).ConfigureAwait(false);

                // 전체 사이클 완료 후 사용자 지정 간격 대기(KW_WAITTIME).
                var wait = _waitProvider?.Invoke() ?? TimeSpan.FromMinutes(1);
                RaiseCycle(new AutoBidCycleInfo
                {
                    Phase = "대기 중", TargetCount = targets.Count,
                    PowerLinkCount = plCount, ShoppingCount = shCount, PlaceCount = placeCount,
                    NextRunAt = DateTime.Now + wait,
                });
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* 정상 취소 */ }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[AutoBid] 루프 오류");
        }
        finally
        {
            // Every per-target state is cleared when the loop exits. On the next Start, each
            // target is seen for the first time again and its start bid is seeded again.
            _reachedSince.Clear();
            _seeded.Clear(); // 설정을 바꿔 다시 시작하면 시작가 1회 재적용 기회 부여
            _settingsSignature.Clear();
            _lastSeenStartBid.Clear();
            _lastAppliedBid.Clear();
            CurrentCycle = null;
            SetRunning(false);
            _logger.LogInformation("[AutoBid] 종료");
        }
    }

    /// <summary>
    /// 파워링크 대상을 계정별로 처리한다(JS processPowerLinkBatch). 평가(순위조회 → 입찰가 계산)는
    /// 동시성 제한 병렬로 수행한 뒤, 입찰가가 변경된 대상을 <b>/bulk(최대 100건/요청)</b>로 일괄 적용한다.
    /// </summary>
    private async Task<IReadOnlyList<AutoBidLogEntry>> ProcessPowerLinkBatchAsync(
        IReadOnlyList<AutoBidTarget> targets,
        IReadOnlyDictionary<string, AdgroupState> groupStates,
        IReadOnlySet<string> bizmoneyBlocked,
        CancellationToken ct)
    {
        // 1) 평가 단계 — 순위 조회가 네트워크 바운드이므로 병렬 처리.
        var evals = new ConcurrentBag<(AutoBidTarget Target, AutoBidLogEntry Entry, bool NeedsBid, long NewBid)>();
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount),
            CancellationToken = ct,
        };
        // Evaluations run in parallel, up to the processor count with a minimum of 2. The
        // ConcurrentBag returns entries in no fixed order, so the returned log order can differ
        // from the target order.
        await Parallel.ForEachAsync(targets, parallelOptions, async (t, _) =>
        {
            var (entry, needsBid, newBid) = await EvaluateTargetAsync(t, groupStates, bizmoneyBlocked, ct).ConfigureAwait(false);
            evals.Add((t, entry, needsBid, newBid));
            // Entries are logged right after evaluation with status "입찰중". The bulk step below
            // changes the same objects and sends them again through NotifyEntryUpdated.
            AddHistory(entry);
            LogEmitted?.Invoke(entry);
        }).ConfigureAwait(false);

        // 2) 일괄 입찰 — 적용 대상(bidAmt 변경/초기 적용)을 계정별 스코프에서 100건씩 /bulk 요청(JS processPowerLinkBatch).
        //    (응답이 200이어도 실패 건이 있으므로 항목별 반영 여부로 판정한다.)
        var toApply = evals.Where(e => e.NeedsBid && !string.IsNullOrEmpty(e.Target.TargetId)).ToList();

        foreach (var byAccount in toApply.GroupBy(e => e.Target.AccountId, StringComparer.Ordinal))
        {
            var accountTargets = byAccount.ToList();
            try
            {
                // The scope is taken from the account's first target. All entries in this group
                // share that AccountId.
                using var _ = UseAccountScope(accountTargets[0].Target);
                foreach (var chunk in accountTargets.Chunk(BulkBidChunkSize))
                {
                    ct.ThrowIfCancellationRequested();
                    var items = chunk.Select(e => (e.Target.TargetId, e.Target.AdGroupId, e.NewBid));
                    // Success is judged by the IDs present in the response, not by the call itself
                    // returning. Any item missing from the list is marked failed.
                    var success = (await _keywordService.UpdateBidAmtBulkAsync(items, ct).ConfigureAwait(false))
                        .Where(k => !string.IsNullOrEmpty(k.NccKeywordId))
                        .Select(k => k.NccKeywordId)
                        .ToHashSet(StringComparer.Ordinal);

                    foreach (var e in chunk)
                    {
                        if (success.Contains(e.Target.TargetId))
                        {
                            e.Entry.Status = StatusSuccess;
                            MarkBidApplied(e.Entry);
                        }
                        else
                        {
                            e.Entry.Action = "스킵";
                            e.Entry.Status = StatusFail;
                            e.Entry.Message = "일괄 입찰 응답에 반영되지 않았습니다(개별 확인 필요).";
                        }
                        NotifyEntryUpdated(e.Entry);
                    }
                    _logger.LogInformation("[AutoBid] 파워링크 일괄 입찰 {Ok}/{Total}건 반영",
                        success.Count, chunk.Length);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                foreach (var e in accountTargets)
                {
                    // When a later chunk fails, entries from earlier chunks that already succeeded
                    // keep their success status.
                    if (e.Entry.Status == StatusSuccess) continue;
                    e.Entry.Action = "스킵";
                    e.Entry.Status = StatusFail;
                    e.Entry.Message = "일괄 입찰 실패: " + ex.Message;
                    NotifyEntryUpdated(e.Entry);
                }
                _logger.LogError(ex, "[AutoBid] 파워링크 일괄 입찰 실패 (계정 {Account}, {Count}건)",
                    byAccount.Key, accountTargets.Count);
            }
        }

        return evals.Select(e => e.Entry).ToList();
    }

    private void NotifyEntryUpdated(AutoBidLogEntry entry) => LogEmitted?.Invoke(entry);

    /// <summary>입찰가 적용 성공 시 새 입찰가를 기록한다(시작가 변경 감지에 사용).</summary>
    private void MarkBidApplied(AutoBidLogEntry entry)
    {
        if (!string.IsNullOrEmpty(entry.TargetId)) _lastAppliedBid[entry.TargetId] = entry.NewBid;
    }

    /// <summary>
    /// 설정 변경 반영(= JS 설정 최신화) — 사이클마다 대상의 <b>최신값</b>을 읽어 적용한다.
    /// 바뀐 항목은 로그에 기록한다. 목표순위·입찰기준 변경 시
    /// 목표유지 블록을 해제해 새 조건으로 다시 탐색한다.
    /// MaxBid는 <see cref="EvaluateTargetAsync"/>에서 이미 <c>t.MaxBid</c>로 최신 적용된다(변경 감지만 수행).
    /// 대기 간격은 매 사이클 웨이터(<c>_waitProvider</c>)를 재호출해 최신값을 적용하므로 별도 처리하지 않는다.
    /// </summary>
    /// <returns>이번 사이클에 설정 변경이 반영되었으면 true.</returns>
    private bool ApplySettingsChange(AutoBidTarget t)
    {
        if (string.IsNullOrEmpty(t.TargetId)) return false;

        var sig = $"{t.TargetRank}|{t.Standard}|{t.MaxBid}|{t.AddAmount}";
        // 시작가 변경 감지: 마지막으로 본 시작가와 다르고, 마지막으로 적용한 입찰가와도 다를 때만 변경으로 본다.
        // _lastSeenStartBid는 첫 관측 시 기본값으로 초기화해 "사용자가 바꾼 것"만 변경으로 잡는다(= JS _studyStartBidRef 초기화).
        long prevSeenStart = _lastSeenStartBid.TryGetValue(t.TargetId, out var startPrev) ? startPrev : t.StartBid;
        _lastSeenStartBid[t.TargetId] = t.StartBid;
        // A new StartBid counts as a change only if it also differs from the bid last applied.
        // Example: the last applied bid was 800 and the user types 800; nothing is re-seeded,
        // because the bid is already there.
        bool startChanged = t.StartBid != prevSeenStart
                            && (!_lastAppliedBid.TryGetValue(t.TargetId, out var lastBid) || t.StartBid != lastBid);

        // 대상의 최초 관측 — 그대로 기준으로 잡는다.
        if (!_settingsSignature.TryGetValue(t.TargetId, out var prev))
        {
            _settingsSignature[t.TargetId] = sig;
            return false;
        }

        if (string.Equals(prev, sig, StringComparison.Ordinal) && !startChanged) return false; // 변경 없음

        _settingsSignature[t.TargetId] = sig;

        // 목표순위 또는 입찰기준이 바뀌면 목표유지 블록을 풀어 최저입찰가 탐색을 재개한다.
        var parts = prev.Split('|');
        // This compares against the previous signature's fields 0 and 1 (target rank and
        // standard). A change only to the max or the step keeps the hold timer running.
        if (parts.Length == 4
            && (parts[0] != t.TargetRank.ToString(System.Globalization.CultureInfo.InvariantCulture)
                || parts[1] != t.Standard.ToString()))
        {
            _reachedSince.TryRemove(t.TargetId, out _);
        }

        // Clearing the seed mark lets the TryAdd in EvaluateTargetAsync succeed again in this same
        // evaluation, so the new start bid is applied right away.
        if (startChanged) _seeded.TryRemove(t.TargetId, out _); // 시작가 재적용(이번 사이클 평가에 반영)

        _logger.LogInformation("[AutoBid] 설정 변경 반영: {Product} '{Title}' (목표순위|기준|최대|가감: {Prev} → {Next}, 시작가 {PrevStart} → {NextStart}{UserEdited})",
            t.AdProduct, t.TargetName, prev, sig, prevSeenStart, t.StartBid, startChanged ? " 사용자변경" : string.Empty);
        return true;
    }

    /// <summary>
    /// 대상 1건을 평가한다(순위조회 → 입찰가 계산). 적용(API 호출)은 하지 않는다.
    /// 일괄(파워링크)·개별(쇼핑/플레이스) 경로가 공용으로 사용한다.
    /// </summary>
    private async Task<(AutoBidLogEntry Entry, bool NeedsBid, long NewBid)> EvaluateTargetAsync(
        AutoBidTarget t,
        IReadOnlyDictionary<string, AdgroupState> groupStates,
        IReadOnlySet<string> bizmoneyBlocked,
        CancellationToken ct)
    {
        var isPowerLink = t.Product == AdProductType.PowerLink;
        // 광고소재는 소재명, 그 외는 대상명을 표시한다.
        var displayTarget = isPowerLink && !string.IsNullOrWhiteSpace(t.AdCreativeName) ? t.AdCreativeName : t.TargetName;
        var entry = new AutoBidLogEntry
        {
            TargetId = t.TargetId,
            Account = t.AccountLabel,
            Product = t.AdProduct,
            Campaign = t.CampaignName,
            Group = t.GroupName,
            Target = displayTarget,
            Keyword = t.RankKeyword,
            TargetRank = t.TargetRank,
            OldBid = t.CurrentBid,
            NewBid = t.CurrentBid,
            CurrentRank = -1, // 미확인(표시 "—") → 조회 후 실제 순위 또는 미노출로 갱신
        };

        // 설정 변경 반영(사이클마다 최신값) — 목표순위·입찰기준 변경 시 최저가 탐색을 재개한다.
        bool settingsChanged = ApplySettingsChange(t);

        // 비즈머니 부족 계정은 입찰 보류(계정 단위 1사이클 1회 점검 결과 — JS _bizmoneyBlockedCIDs)
        if (!string.IsNullOrEmpty(t.AccountId) && bizmoneyBlocked.Contains(t.AccountId))
        {
            entry.RowStatus = "비즈머니 부족";
            entry.Action = "스킵";
            entry.Status = StatusFail;
            entry.Message = "비즈머니 부족으로 입찰 보류";
            _logger.LogDebug("[AutoBid] 비즈머니 부족 — 입찰 보류: {Product} '{Title}' (계정 {Account})", t.AdProduct, t.TargetName, t.AccountId);
            return (entry, false, entry.NewBid);
        }

        // ── 광고그룹 상태에 따른 입찰 여부 판정 ──
        // A group missing from the map, because its lookup failed or it was not returned, is not
        // blocked here. Evaluation continues without a row status.
        if (groupStates.TryGetValue(t.AdGroupId, out var groupState))
        {
            entry.RowStatus = groupState.StatusText;
            if (!groupState.Biddable)
            {
                entry.Action = "스킵";
                entry.Status = StatusFail;
                entry.Message = "입찰 미실행: " + groupState.StatusText + "(캠페인/광고그룹 중지 상태).";
                _logger.LogDebug("[순위체크] {Product} '{Title}' (adId={AdId}) → 입찰스킵({Reason})", t.AdProduct, t.TargetName, t.TargetId, groupState.StatusText);
                return (entry, false, entry.NewBid);
            }
        }

        try
        {
            // The rank request runs outside any account credential scope.
            var result = await _rankTracker.CheckAsync(BuildRankRequest(t), ct).ConfigureAwait(false);
            var rankDisplay = !result.IsSuccess ? $"조회실패({result.Message ?? $"code={result.Code}"})" : result.Rank == 0 ? "미노출" : $"{result.Rank}위";
            _logger.LogInformation("[순위체크] {Product} '{Title}' → {Rank}", t.AdProduct, t.TargetName, rankDisplay);
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                var exposed = result.Exposed.Count == 0 ? "(노출 광고 없음)" : string.Join(", ", result.Exposed.Select(a => $"{a.Position}.{a.Id}"));
                _logger.LogDebug("[순위체크] '{Title}' (adId={AdId}) 노출광고 {Count}개: {Exposed}", t.TargetName, t.TargetId, result.Exposed.Count, exposed);
            }
            // A failed lookup leaves CurrentRank at -1. The hold timer and the seed mark are
            // untouched, so the seed is still pending for the next valid rank.
            if (!result.IsSuccess)
            {
                // 조회실패는 '입찰스킵'이지 '순위미노출'이 아니다 — 순위 조회가 유효하지 않을 때는
                // 순위조건(목표유지·시작가 최초적용)을 평가하지 않고, 입찰가도 바꾸지 않는다.
                // (순위 칸은 초기값 '—'(=CurrentRank -1)로 두어 미노출(0위)과 구분한다.)
                entry.Action = "스킵";
                entry.Status = StatusFail;
                entry.Message = "순위 조회 실패: " + (result.Message ?? $"code={result.Code}");
                return (entry, false, entry.NewBid);
            }
            entry.CurrentRank = result.Rank; // 0위=미노출, 그 외 = 실제 최고 노출 순위

            // ===== 입찰가 계산(JS autoBidEngine) =====
            // 감지 순위가 목표순위보다 '낮은 순'(숫자가 큼, 예: 현재 10위, 목표 7위)이거나
            // '미노출'이면 순위 방어를 위해 '즉시 증액', 목표순위 이상(숫자가 작거나 같음, 예: 현재 5위)이면
            // 최저가 탐색을 위해 '즉시 감액'. 증액·감액 모두 가감이하(ADD_AMOUNT) 단위, 70원 이상 · 최대입찰가 이하로 클램프.
            var (newBid, action, maxCapped) = ComputeNewBid(t, result.Rank);

            // 입찰가 등록(수집) 후 실시간 상승/하락에 대응해 매 사이클 재조정한다.
            //  - 시작가: 작업 시작 후 '대상별 1회' 사용자 지정 시작가를 적용.
            //    시작가가 비워졌으면 현재 입찰가에서 목표순위·최대입찰가를 기준으로
            //    증액/감액/유지를 판정한다.
            //  - 목표순위 유지: 목표순위에 도달하면 유지 시간 동안 입찰가를 동결한다.
            if (t.StartBid > 0 && _seeded.TryAdd(t.TargetId, 0))
            {
                // 시작가는 첫 평가부터 적용한다(이후 사용자가 바꾸면 재적용).
                var cap = Math.Max(BidFloor, t.MaxBid);
                newBid = Math.Clamp(t.StartBid, BidFloor, cap);
                action = "시작가 적용";
                entry.Message = $"시작 입찰가 {t.StartBid:N0}원으로 시작";
            }
            else
            {
                // The hold applies only when the rank equals the target exactly. Any other rank,
                // including 0, drops the timer in the else branch.
                if (result.Rank > 0 && result.Rank == t.TargetRank)
                {
                    // 목표순위에 도달 — 최초 도달(설정 변경 시 리셋) 시각을 기록하고,
                    // 체류 시간이 유지 간격 미만이면 입찰가를 조정하지 않고 유지한다.
                    // 체류가 유지 간격을 넘기면 기준 시각을 갱신하고 최저가 탐색을 재개한다.
                    var now = DateTime.UtcNow;
                    // GetOrAdd keeps the first time the target was reached across cycles. The
                    // timestamp uses UTC, so clock changes do not stretch or shorten the hold.
                    var first = _reachedSince.GetOrAdd(t.TargetId, now);
                    if (now - first < _settings.TargetHoldInterval)
                    {
                        // A frozen bid is still pulled down to the cap. Example: holding at 900
                        // with MaxBid lowered to 700 sends 700.
                        newBid = Math.Clamp(t.CurrentBid, BidFloor, Math.Max(BidFloor, t.MaxBid));
                        action = "유지(목표유지)";
                        entry.Message = newBid == t.CurrentBid
                            ? $"목표순위({t.TargetRank}위) 도달로 입찰가 동결({t.CurrentBid:N0}원)"
                            : $"목표순위({t.TargetRank}위) 도달로 동결 중이나 최대입찰가({t.MaxBid:N0}원)에 맞춰 하향({t.CurrentBid:N0} → {newBid:N0}원)";
                    }
                    else
                    {
                        // After the hold expires, the timer restarts from now. The ComputeNewBid
                        // result, a decrease because rank equals the target, is then used this
                        // cycle.
                        _reachedSince[t.TargetId] = now; // 유지 시간 초과 — 기준 시각 갱신 후 최저가 탐색 재개
                    }
                }
                else
                {
                    // 목표 미도달(또는 순위 미노출 0) — 최초 도달 시각 리셋
                    _reachedSince.TryRemove(t.TargetId, out _);
                }

                // These messages are written only if the seed or hold branch left the message
                // empty, so the more specific reason wins.
                if (maxCapped && string.IsNullOrEmpty(entry.Message))
                {
                    entry.Message = newBid == t.CurrentBid
                        ? $"최대입찰가({t.MaxBid:N0}원) 도달로 입찰가 동결"
                        : newBid < t.CurrentBid
                            ? $"최대입찰가({t.MaxBid:N0}원)가 현재 입찰가보다 낮아 하향 조정({t.CurrentBid:N0} → {newBid:N0}원)"
                            : $"최대입찰가({t.MaxBid:N0}원) 상한으로 증액 제한({t.CurrentBid:N0} → {newBid:N0}원) — 현재 {rankDisplay}, 목표 {t.TargetRank}위.";
                }
                else if (newBid < t.CurrentBid && string.IsNullOrEmpty(entry.Message))
                {
                    // 최저가 탐색 중 감액 — 사유 문구를 남긴다.
                    entry.Message = $"최저가 탐색을 위해 입찰가 감액({t.CurrentBid:N0} → {newBid:N0}원)";
                }
            }

            entry.NewBid = newBid;
            entry.Action = action;
            // The settings-change prefix is added after every branch, so it survives the seed and
            // hold messages.
            if (settingsChanged)
            {
                entry.Message = string.IsNullOrEmpty(entry.Message)
                    ? "설정 변경 반영(목표순위/입찰기준/최대입찰가/가감액/시작가)"
                    : "설정 변경 반영 · " + entry.Message;
            }

            // A bid change is only requested when the value differs. Unchanged values are marked
            // as a success below with no API call.
            if (newBid != t.CurrentBid)
            {
                // This check runs only when a change is needed. Groupless targets whose bid is
                // unchanged still report success.
                if (string.IsNullOrEmpty(t.AdGroupId))
                {
                    // 광고그룹 ID가 비면 입찰 요청을 보낼 수 없다.
                    entry.Action = "스킵";
                    entry.Status = StatusFail;
                    entry.Message = "광고그룹ID가 비어 있습니다. '광고 다시 가져오기' 또는 '새로고침' 후 재시도하세요.";
                    return (entry, false, entry.NewBid);
                }
                entry.Status = StatusBidding; // 입찰 대기(실행 중)
                return (entry, true, newBid); // 평가·로그 완료, 실제 입찰 적용은 호출부
            }
            entry.Status = StatusSuccess; // 입찰가 변경 불필요
            // Recording the unchanged bid keeps _lastAppliedBid current. StartBid edits that
            // match the live bid are then not seen as changes.
            MarkBidApplied(entry);

            return (entry, false, newBid);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            entry.Action = "스킵";
            entry.Status = StatusFail;
            entry.Message = "처리 오류: " + ex.Message;
            _logger.LogError(ex, "[AutoBid] 대상 처리 실패: {Product}/{Target}", t.AdProduct, t.TargetName);
            return (entry, false, entry.NewBid);
        }
    }

    /// <summary>쇼핑·플레이스 경로 — 행 단위 입찰가 적용.</summary>
    private async Task ApplySingleBidAsync(AutoBidTarget t, long newBid, AutoBidLogEntry entry, CancellationToken ct)
    {
        try
        {
            using (UseAccountScope(t))
            {
                await ApplyBidAsync(t, newBid, ct).ConfigureAwait(false);
            }
            entry.Status = StatusSuccess;
            MarkBidApplied(entry);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            entry.Action = "스킵";
            entry.Status = StatusFail;
            entry.Message = "입찰 적용 실패: " + ex.Message;
            _logger.LogError(ex, "[AutoBid] 입찰 적용 실패: {Product}/{Target}", t.AdProduct, t.TargetName);
        }
    }

    /// <summary>
    /// 입찰가 계산(JS autoBidEngine — 증액/감액 모두 ADD_AMOUNT 단위, 70원 이상 · 최대입찰가 이하로 클램프).
    /// <list type="bullet">
    ///   <item>증액: 감지 rank &gt; 목표순위(숫자가 큼 — 낮은 순) 또는 미노출(rank 0).</item>
    ///   <item>감액: 감지 rank ≤ 목표순위(숫자가 작거나 같음).</item>
    ///   <item>상한(최대입찰가) 초과 요청은 최대입찰가로 제한한다.</item>
    ///   <item>최대입찰가가 현재 입찰가보다 낮으면 최대입찰가로 하향한다.</item>
    /// </list>
    /// 반환 Capped = 최대입찰가 상한을 적용했는지.
    /// </summary>
    private static (long NewBid, string Action, bool Capped) ComputeNewBid(AutoBidTarget t, int rank)
    {
        // A negative step is treated as 0, so the direction can never flip. A zero step always
        // yields "유지" unless the cap or floor moves the bid.
        var add = Math.Max(0, t.AddAmount);
        var cur = t.CurrentBid;
        // A rank of 0 (not shown) or any rank with a larger number than the target raises the bid.
        // A negative rank also counts as not shown. Only ranks from 1 up to the target lower it.
        // For example, with current 500, step 50 and target 7th: a rank of 10th or 0 gives 550,
        // and a rank of 5th or 7th gives 450.
        var raiseBid = rank <= 0 || rank > t.TargetRank; // 미노출 또는 목표보다 낮은 순 → 증액
        var steppedBid = raiseBid ? cur + add : cur - add;
        // The ceiling is never below the 70 floor. A MaxBid of 0 or less gives a cap of 70, so the
        // bid can only sit at 70.
        var cap = Math.Max(BidFloor, t.MaxBid);
        // This is also true when the step is a decrease but the cap has dropped below the current
        // bid. Example: current 600, MaxBid 500, step 50 on a decrease gives 550, which is clamped
        // to 500 and flagged as capped. The caller uses the flag to pick the "lowered to max"
        // message.
        var capped = steppedBid > cap || cap < cur;
        // Clamp with floor 70 and cap at least 70 never throws, because the minimum can never
        // exceed the maximum. Example: current 100, step 50 on a decrease gives 50, which is
        // raised back to 70.
        var newBid = Math.Clamp(steppedBid, BidFloor, cap);

        string action;
        if (newBid == cur)
            action = capped && raiseBid ? "유지(최대입찰가)" : "유지";
        else if (newBid > cur)
            action = rank <= 0 ? "증액(미노출)" : "증액";
        else
            action = "감액";

        return (newBid, action, capped);
    }

    /// <summary>구분별 입찰가 변경 API 호출(단건).</summary>
    private async Task ApplyBidAsync(AutoBidTarget t, long newBid, CancellationToken ct)
    {
        // Product values other than these three make no call, so ApplySingleBidAsync reports
        // success.
        switch (t.Product)
        {
            case AdProductType.PowerLink:
                await _keywordService.UpdateBidAmtAsync(t.TargetId, t.AdGroupId, newBid, ct).ConfigureAwait(false);
                break;
            case AdProductType.Shopping:
                await _adService.UpdateBidAmtAsync(t.TargetId, t.AdType, newBid, ct).ConfigureAwait(false);
                break;
            case AdProductType.Place:
                await _adgroupService.UpdateBidAmtAsync(t.AdGroupId, newBid, ct).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>순위 조회 요청 — 대상의 입력 정보에 매체/입찰기준을 더해 구성(키워드/채널 정규화).</summary>
    private static RankCheckRequest BuildRankRequest(AutoBidTarget t) => new()
    {
        Keyword = string.IsNullOrWhiteSpace(t.RankKeyword) ? t.TargetName : t.RankKeyword,
        // ID가 'N-'/'GAD-' 등 접두사 형태일 수 있어 접두사를 제거해 정규화한다.
        KeywordId = NormalizeMatchKey(t.TargetId),
        ChannelKey = t.ChannelKey,
        AdId = t.AdId,
        Type = t.Product switch
        {
            AdProductType.Shopping => AdRankType.Shopping,
            AdProductType.Place => AdRankType.Place,
            _ => AdRankType.PowerLink,
        },
        Standard = t.Standard == BidStandard.Mobile ? RankStandard.Mobile : RankStandard.Pc,
    };

    /// <summary>ID 접두사 정규화 — 앞단 '문자 세그먼트+하이픈'(1~4자, 예: 'N-', 'GAD-')은 제거한다.</summary>
    private static string? NormalizeMatchKey(string? id)
    {
        if (string.IsNullOrEmpty(id)) return id;
        var dash = id.IndexOf('-');
        // Only a prefix of 1 to 4 characters before the first hyphen is removed. "N-123" becomes
        // "123". "ABCDE-1" (hyphen at index 5) and "-12" (hyphen at index 0) are returned
        // unchanged.
        return dash > 0 && dash < 5 ? id[(dash + 1)..] : id;
    }

    /// <summary>
    /// 입찰 대상 광고그룹의 최신 상태를 광고그룹ID별로 조회하고
    /// 입찰 가능 여부를 판정한다.
    /// 조회 실패는 해당 계정 대상만 생략(조회 성공분만 반영)한다.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, AdgroupState>> FetchGroupStatesAsync(
        IReadOnlyList<AutoBidTarget> targets,
        CancellationToken ct)
    {
        var map = new Dictionary<string, AdgroupState>();
        foreach (var byAccount in targets.GroupBy(t => t.AccountId, StringComparer.Ordinal))
        {
            var accountTargets = byAccount.ToList();
            var groupIds = accountTargets.Select(t => t.AdGroupId)
                .Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            // Accounts whose targets have no group IDs are skipped without an API call.
            if (groupIds.Count == 0) continue;
            try
            {
                using var _ = UseAccountScope(accountTargets[0]);
                foreach (var g in await _adgroupService.GetByIdsAsync(groupIds, ct).ConfigureAwait(false))
                {
                    if (string.IsNullOrEmpty(g.NccAdgroupId)) continue;
                    map[g.NccAdgroupId] = AdgroupStatusEvaluator.Evaluate(g);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[AutoBid] 계정 {Account} 광고그룹 상태조회 실패 — 해당 계정 상태검사 생략", byAccount.Key);
            }
        }
        return map;
    }

    private async Task<IReadOnlySet<string>> RefreshBizmoneyAsync(IReadOnlyList<AutoBidTarget> targets, CancellationToken ct)
    {
        var blocked = new HashSet<string>(StringComparer.Ordinal);
        var balances = new Dictionary<string, long>(StringComparer.Ordinal);

        // 사이클당 1회 비즈머니 점검 — 계정별 최고 입찰가 기준으로 잔액 부족을 판정한다.
        var maxBidByAccount = targets.Where(t => !string.IsNullOrEmpty(t.AccountId))
            .GroupBy(t => t.AccountId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Max(t => t.CurrentBid), StringComparer.Ordinal);

        // Accounts are deduplicated by trimmed CustomerId, so each balance is queried once.
        // Accounts with no targets are still queried and reported, but they are never blocked.
        foreach (var account in _accounts.UsableAccounts
            .Where(a => !string.IsNullOrWhiteSpace(a.CustomerId))
            .GroupBy(a => a.CustomerId.Trim(), StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList())
        {
            ct.ThrowIfCancellationRequested();
            var customerId = account.CustomerId.Trim();
            try
            {
                var credentials = account.ToCredentials();
                if (!credentials.IsValid)
                {
                    _logger.LogDebug("[AutoBid] 계정 {Account} 자격증명 불완전 — 비즈머니 갱신 생략", customerId);
                    continue;
                }
                using (_credentials.UseCredential(credentials))
                {
                    var bizmoney = await _bizmoney.GetAsync(ct).ConfigureAwait(false);
                    // A null result, like an exception, leaves the account unblocked for this
                    // cycle.
                    if (bizmoney is null)
                    {
                        _logger.LogWarning("[AutoBid] 계정 {Account} 비즈머니 조회 실패 — 잔액 점검 생략", customerId);
                        continue;
                    }
                    balances[customerId] = bizmoney.BizMoney;
                    if (!maxBidByAccount.TryGetValue(customerId, out var maxBid)) continue;
                    var threshold = _settings.BizmoneySafetyThreshold(maxBid);
                    // The comparison is inclusive: a balance exactly equal to the threshold blocks
                    // bidding.
                    if (bizmoney.BizMoney <= threshold)
                    {
                        blocked.Add(customerId);
                        _logger.LogWarning("[AutoBid] 계정 {Account} 비즈머니 부족(잔액 {Balance}원 ≤ 기준 {Threshold}원, 최고입찰가 {MaxBid}원) — 입찰 보류",
                            customerId, bizmoney.BizMoney, threshold, maxBid);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[AutoBid] 계정 {Account} 비즈머니 점검 오류 — 잔액 점검 생략", customerId);
            }
        }

        if (balances.Count > 0)
        {
            _logger.LogInformation("[AutoBid] 비즈머니 갱신 {Count}계정: {Balances}",
                balances.Count, string.Join(", ", balances.Select(kv => $"{kv.Key}={kv.Value:N0}원")));
            // Subscriber errors are contained here so the balance check still returns its blocked
            // set.
            try { BizmoneyRefreshed?.Invoke(balances); }
            catch (Exception ex) { _logger.LogWarning(ex, "[AutoBid] 비즈머니 갱신 통지 실패"); }
        }

        return blocked;
    }

    /// <summary>'계정설정' 순서 목록에서 계정 ID의 순번, 목록에 없으면 MaxValue(등록순 유지).</summary>
    private int AccountOrder(string accountId)
    {
        var order = _settings.AccountOrder;
        // An empty order list or an empty ID sorts last, at MaxValue.
        if (order.Count == 0 || string.IsNullOrEmpty(accountId)) return int.MaxValue;
        for (var i = 0; i < order.Count; i++)
            if (string.Equals(order[i], accountId, StringComparison.Ordinal)) return i;
        return int.MaxValue;
    }

    private IDisposable UseAccountScope(AutoBidTarget t)
    {
        // 항상 대상 계정 또는 상품 스코프를 적용한다.
        var credentials = _accounts.GetCredentialsByCustomerId(t.AccountId);
        // If the account has no valid credentials, the product-level scope is used instead.
        return credentials.IsValid
            ? _credentials.UseCredential(credentials)
            : _credentials.UseProduct(t.Product);
    }

    /// <summary>'입찰순서' 설정에서의 상품 순번, 없으면 MaxValue.</summary>
    private int ProductOrder(AdProductType p)
    {
        var order = _settings.BidOrder;
        for (var i = 0; i < order.Count; i++) if (order[i] == p) return i;
        return int.MaxValue;
    }

    private IReadOnlyList<AdProductType> OrderedProducts()
    {
        var result = new List<AdProductType>();
        foreach (var p in _settings.BidOrder)
        {
            // Duplicate entries in BidOrder are processed only once, at their first position.
            if (!result.Contains(p)) result.Add(p);
        }
        foreach (var fallback in new[] { AdProductType.PowerLink, AdProductType.Shopping, AdProductType.Place })
        {
            if (!result.Contains(fallback)) result.Add(fallback);
        }
        return result;
    }
}
