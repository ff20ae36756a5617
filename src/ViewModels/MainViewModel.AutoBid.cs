using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BeltaVex.Services.AutoBid;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BeltaVex.Services.NaverApi.Models;
using BeltaVex.ViewModels.Base;
using BeltaVex.Models;
using System.Text;
using System.Text.Json;

namespace BeltaVex.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    // ----- 평균입찰가: 목표순위·디바이스별 실시간 예상입찰가(광고주 바인딩) -----
    private async Task RefreshAverageBidsAsync(
        IReadOnlyCollection<BidTargetRow>? rows = null,
        CancellationToken ct = default)
    {
        // rows 인자: 즉시 실행(키워드만 도착 직후)에는 그 키워드 행만, 정상 주기(전체 보정)는 생략(전체).
        var allTargets = rows ?? _master;
        // Empty input returns before any loading flag is touched; otherwise every row passed in
        // ends with IsAvgBidLoading false, whether it was queried or not.
        if (allTargets.Count == 0) return;
        var targets = allTargets
            .Where(r => !string.IsNullOrWhiteSpace(r.RankKeyword) && r.TargetRank > 0)
            .ToList();

        // 대상이 아닌 행은 평균 로딩 표시를 먼저 끈다.
        var targetSet = targets.ToHashSet();
        // Rows with no keyword or with TargetRank of zero or less are never queried, so their
        // loading flag is cleared here; otherwise a flag left by an earlier run would stay on.
        foreach (var row in allTargets)
        {
            if (!targetSet.Contains(row))
                row.IsAvgBidLoading = false;
        }

        // Without authentication nothing is queried, and the target rows, which were never
        // switched on, are left with loading off so no spinner stays up.
        if (!_credentials.IsAuthenticated || targets.Count == 0)
        {
            // 조회하지 않는 경우 로딩 표시가 남지 않도록 끈다.
            foreach (var r in targets)
                r.IsAvgBidLoading = false;
            return;
        }

        foreach (var r in targets)
            r.IsAvgBidLoading = true;

        try
        {
            // 광고상품·입찰 기준(PC/MO)별로 묶어 호출한다(EstimateChunkSize 건 단위로 청크 분할).
            foreach (var group in targets.GroupBy(r => (r.Product, r.BidStandard)))
            {
                var device = group.Key.BidStandard == BidStandard.Mobile ? "MOBILE" : "PC";

                // 이 그룹에 등장한 키워드 → (정규화 키, 목표 순위). 여러 행이 같은 키워드를 공유할 수 있다.
                var rowsByKeyword = new Dictionary<string, List<BidTargetRow>>(StringComparer.Ordinal);
                var keyRank = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var row in group)
                {
                    var key = NormalizeEstimateKey(row.RankKeyword);
                    // A keyword that normalizes to empty (all whitespace) is skipped. Its row
                    // stays in targets, so the outer finally still clears its loading flag.
                    if (key.Length == 0) continue;
                    if (!rowsByKeyword.TryGetValue(key, out var bucket))
                        rowsByKeyword[key] = bucket = new List<BidTargetRow>();
                    bucket.Add(row);
                    // TryAdd keeps the first row's TargetRank. If two rows share a keyword but
                    // want different ranks, only the first rank is requested, and every row with
                    // that key gets that bid.
                    keyRank.TryAdd(key, row.TargetRank);
                }

                if (keyRank.Count == 0) continue;

                // Chunk splits the keys into batches of at most EstimateChunkSize. For example,
                // 250 keys with a size of 100 make three calls of 100, 100 and 50.
                foreach (var chunk in keyRank.Chunk(EstimateChunkSize))
                {
                    // Cancellation is checked only between chunks. A request already in flight
                    // relies on the token passed to the service.
                    ct.ThrowIfCancellationRequested();
                    var items = chunk.Select(kv =>
                        new AveragePositionBidItem { Key = kv.Key, Position = kv.Value }).ToList();
                    // 이 청크에 속하는 모든 행(여러 행이 같은 키워드를 공유할 수 있음).
                    var chunkRows = chunk.SelectMany(kv =>
                        rowsByKeyword.TryGetValue(kv.Key, out var keyRows) ? keyRows.AsEnumerable() : Array.Empty<BidTargetRow>()).ToList();

                    try
                    {
                        var request = new BidEstimateRequest { Device = device, Items = items };
                        // 광고상품 컨텍스트를 묶어 예상입찰가 조회가 해당 상품 기준으로 이루어지도록 한다.
                        IReadOnlyList<BidEstimateResult> results;
                        // The product scope is disposed before the results are used, so it covers
                        // only the estimate call for this group's product.
                        using (_credentials.UseProduct(group.Key.Product))
                        {
                            // ConfigureAwait(true) resumes on the captured context. The rows are
                            // then updated afterwards from that context, which is the UI thread
                            // when the method is called from there.
                            results = await _estimateService
                                .GetAveragePositionBidAsync("keyword", request, ct)
                                .ConfigureAwait(true);
                        }

                        // 응답 매칭은 요청 때와 같은 정규화(대문자 + 공백 제거)로 키를 맞춘다.
                        var byKeyword = new Dictionary<string, long>(StringComparer.Ordinal);
                        foreach (var e in results)
                        {
                            // Response keys go through the same normalization as the request keys.
                            // A response entry with a null or blank MatchKey, or with no Bid, is
                            // dropped.
                            var responseKey = NormalizeEstimateKey(e.MatchKey);
                            if (responseKey.Length == 0 || e.Bid is not { } bid) continue;
                            // If the response repeats a key, the first bid wins.
                            byKeyword.TryAdd(responseKey, bid);
                        }

                        // 같은 키워드를 공유하는 모든 행에 반영한다.
                        var matched = 0;
                        foreach (var (key, bid) in byKeyword)
                        {
                            if (!rowsByKeyword.TryGetValue(key, out var keyRows)) continue;
                            foreach (var row in keyRows)
                            {
                                row.AvgBid = bid;
                                matched++;
                            }
                        }
                        _logger.LogInformation(
                            "[평균입찰가] {Product}/{Device} 요청 {Req}개 키워드 → 응답 {Res}건, 반영 {Matched}행",
                            group.Key.Product, device, items.Count, results.Count, matched);
                        // This case means a response arrived but no key matched, which usually
                        // points to a normalization mismatch. Up to three raw response keys are
                        // logged to help diagnose it.
                        if (results.Count > 0 && matched == 0)
                        {
                            // 응답은 왔지만 우리 키와 하나도 매칭되지 않음 → 키 정규화 불일치 진단용.
                            _logger.LogWarning(
                                "[평균입찰가] 응답은 왔으나 반영 0행 — 응답 키워드 예시: {Keys}",
                                string.Join(", ", results.Take(3).Select(e => e.MatchKey ?? "(null)")));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it is not logged as a lookup failure. The
                        // finally blocks still clear the loading flags.
                        throw; // 우리의 취소 절차는 그대로 흘려보낸다.
                    }
                    catch (Exception ex)
                    {
                        // 부가 정보 실패는 평균입찰가 표시만 건너뛰며 숫자 순위는 그대로 둔다.
                        _logger.LogWarning(ex,
                            "[평균입찰가] 조회 실패(무시): {Product}/{Device} {Count}개 키워드",
                            group.Key.Product, device, items.Count);
                    }
                    finally
                    {
                        // 청크 단위로 이 청크 행들의 평균 로딩을 끈다(응답 도착 시점에 개별 종료).
                        foreach (var r in chunkRows)
                            r.IsAvgBidLoading = false;
                    }
                }
            }
        }
        finally
        {
            // 혹시 남은(예외로 빠진) 행의 로딩 표시도 정리한다.
            foreach (var r in targets)
                r.IsAvgBidLoading = false;
        }
    }

    /// <summary>키워드 비교용 정규화: 공백(스페이스 등) 제거 + 대문자화(영숫자·한글 모두).</summary>
    private static string NormalizeEstimateKey(string? s)
    {
        // Null or whitespace-only input returns empty, and callers treat empty as "no key".
        // Example: " ab c " becomes "ABC".
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch)) continue;
            // ToUpperInvariant keeps the result culture-independent, so the request key and the
            // response key normalize the same way on any machine.
            sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// 파워링크 광고그룹의 대표 광고 정보를 조회한다. 첫 소재의 제목(headline/subject/description)과
    /// 전체 광고(nccAdId) ID 콤마열(CSV)을 반환한다.
    /// </summary>
    private async Task<(string Title, string AdIdCsv)> GetPowerLinkAdInfoAsync(string adgroupId)
    {
        // An empty adgroup id returns two empty strings without making a call, the same result as
        // a failed lookup.
        if (string.IsNullOrEmpty(adgroupId)) return (string.Empty, string.Empty);
        try
        {
            var ads = await _adService.GetListByAdgroupAsync(adgroupId).ConfigureAwait(false);
            var allAdIds = ads.Select(a => a.NccAdId)
                              .Where(s => !string.IsNullOrEmpty(s))
                              .Distinct()
                              .ToList();

            // No rank filter: use the adgroup's first ad title.
            var primary = string.Empty;
            foreach (var ad in ads)
            {
                // Ads are tried in list order, and the first one with a non-blank headline,
                // subject or description supplies the title.
                var t = ExtractAdContentString(ad, "headline", "subject", "description");
                if (!string.IsNullOrWhiteSpace(t))
                {
                    primary = t.Trim();
                    break;
                }
            }

            // Ad ids are de-duplicated, and empty ids are dropped before they are joined. Example:
            // the ids a1, a1 and a2 give "a1,a2".
            return (primary, string.Join(",", allAdIds));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[파워링크] 소재 조회 실패(가져오기 진행): {AdGroupId}", adgroupId);
        }
        // Failures are logged and swallowed so the import can go on with an empty title and ad id
        // list.
        return (string.Empty, string.Empty);
    }

    /// <summary>광고그룹(전체) 조회 — 사용자 잠금 여부(중지 상태)를 가져오기 위해 사용한다.</summary>
    private async Task<Adgroup?> GetGroupAsync(string adgroupId)
    {
        if (string.IsNullOrEmpty(adgroupId)) return null;
        try
        {
            return await _adgroupService.GetAsync(adgroupId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "광고그룹 조회 실패(가져오기 진행): {AdGroupId}", adgroupId);
            return null;
        }
    }

    /// <summary>API 표시용 상태 라벨(중지/운영중/노출제한).</summary>
    private static string MapKeywordStatus(AdKeyword kw)
    {
        // A user lock takes precedence over the API status. A missing or empty status counts as
        // running.
        if (kw.UserLock == true) return "중지";
        // API status: ELIGIBLE(운영중), PAUSED(중지), 그 외(노출제한)
        var s = (kw.Status ?? string.Empty).ToUpperInvariant();
        return s switch
        {
            "ELIGIBLE" or "" => "운영중",
            "PAUSED" => "중지",
            _ => "노출제한",
        };
    }

    /// <summary>
    /// 소재의 Content 또는 Extra 에서 주어진 키 순서대로 첫 번째 비어 있지 않은 값을 문자열로 추출한다.
    /// </summary>
    private static string? ExtractAdContentString(Ad ad, params string[] keys)
    {
        foreach (var key in keys)
        {
            // For each key, Content is checked before Extra, and a blank value falls through to
            // the next source.
            if (ad.Content != null && ad.Content.TryGetValue(key, out var rawObj))
            {
                var v = StringifyJsonValue(rawObj);
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            if (ad.Extra != null && ad.Extra.TryGetValue(key, out var extraEl))
            {
                var v = StringifyJsonValue(extraEl);
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
        }

        return null;
    }

    private static string? StringifyJsonValue(object? val)
    {
        switch (val)
        {
            case null:
                return null;
            case string s:
                return s;
            // A JsonElement string is unwrapped without its quotes. Null or Undefined gives null,
            // and objects and arrays return their raw JSON text.
            case JsonElement je:
                // Raw JsonElement string fallback (referenceData 등에서 T가 object인 경우).
                return je.ValueKind switch
                {
                    JsonValueKind.String => je.GetString(),
                    JsonValueKind.Number => je.ToString(),
                    JsonValueKind.True or JsonValueKind.False => je.GetBoolean().ToString(),
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    _ => je.GetRawText(),
                };
            default:
                return val.ToString();
        }
    }

    /// <summary>
    /// 소재 제목: referenceData.productTitle, 없으면 Content/Extra 의 제목 계열 키, 둘 다 없으면 nccAdId.
    /// </summary>
    private static string ExtractAdTitle(Ad ad)
        => ExtractAdPath(ad, "referenceData", "productTitle")
            ?? ExtractAdContentString(ad, "productName", "headline", "productTitle", "name", "title", "subject")
            ?? ad.NccAdId ?? string.Empty;

    /// <summary>중첩 경로(예: referenceData.productTitle)에서 토큰 텍스트를 추출한다. 없으면 null.</summary>
    private static string? ExtractAdPath(Ad ad, params string[] path)
    {
        if (!TryGetAdElement(ad, out var el, path)) return null;
        return StringifyJsonValue(el);
    }

    /// <summary>중첩 경로 끝의 원본 JSON 요소를 반환한다. (Extra → Content 순서로 최상위 노드를 찾음)</summary>
    private static bool TryGetAdElement(Ad ad, out JsonElement el, params string[] path)
    {
        el = default;
        if (path.Length == 0) return false;
        JsonElement cur;
        // Unlike ExtractAdContentString, this lookup prefers Extra over Content for the top-level
        // node. A Content value counts only if it is a JsonElement.
        if (ad.Extra != null && ad.Extra.TryGetValue(path[0], out var ex)) cur = ex;
        else if (ad.Content != null && ad.Content.TryGetValue(path[0], out var rawObj)
                 && rawObj is JsonElement rj) cur = rj;
        else return false;
        for (var i = 1; i < path.Length; i++)
        {
            // Each further segment must go through a JSON object. A missing property or a
            // non-object node on the way makes the lookup fail.
            if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(path[i], out cur))
                return false;
        }
        el = cur;
        return true;
    }

    /// <summary>썸네일: images 배열의 첫 이미지 URL(상대 경로면 이미지 기본 주소를 붙인다).</summary>
    private static string? ExtractPlaceThumbnail(Ad ad)
    {
        if (!TryGetAdElement(ad, out var images, "images") || images.ValueKind != JsonValueKind.Array
            || images.GetArrayLength() == 0) return null;
        var first = images[0];
        string? url = null;
        if (first.ValueKind == JsonValueKind.String) url = first.GetString();
        else if (first.ValueKind == JsonValueKind.Object)
            foreach (var k in new[] { "url", "imageUrl", "image", "path" })
                if (first.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String) { url = p.GetString(); break; }
        if (string.IsNullOrWhiteSpace(url)) return null;
        // A URL that does not start with "http" (case-insensitive) is treated as relative. Leading
        // slashes are removed before the base address is added, so the result never has a doubled
        // slash.
        return url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? url : PlaceImageBaseUrl + url.TrimStart('/');
    }

    /// <summary>광고(소재) API 상태 라벨(중지/운영중/검토중/제외).</summary>
    private static string MapAdStatus(Ad ad)
    {
        // A user lock takes precedence. An unknown or empty inspect status maps to running.
        if (ad.UserLock == true) return "중지";
        return (ad.InspectStatus ?? string.Empty).ToUpperInvariant() switch
        {
            "UNDER_REVIEW" or "WAITING" or "REVIEWING" or "PENDING" => "검토중",
            "DISAPPROVED" or "REJECTED" => "제외",
            _ => "운영중"
        };
    }

    /// <summary>
    /// 링크 사전에서 채널 키 문자열을 고른다: pc → mobile → 첫 번째 비어 있지 않은 값.
    /// </summary>
    private static string ExtractChannelKey(IReadOnlyDictionary<string, string>? links)
    {
        if (links == null || links.Count == 0) return string.Empty;
        if (links.TryGetValue("pc", out var pc) && !string.IsNullOrWhiteSpace(pc)) return pc;
        if (links.TryGetValue("mobile", out var m) && !string.IsNullOrWhiteSpace(m)) return m;
        // If neither pc nor mobile has a value, the first non-blank value in the dictionary's
        // enumeration order is used.
        return links.Values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
    }

    // ---- 자동입찰 ---------------------------------------------------------

    [RelayCommand]
    private void ToggleAutoBid()
    {
        if (!_credentials.IsAuthenticated)
        {
            BottomMessage = AuthPromptMessage;
            return;
        }
        // When the engine is running, the toggle always stops it, even if the service has expired
        // or no row is enabled.
        if (_autoBidEngine.IsRunning)
        {
            _autoBidEngine.Stop();   // 실제 중지 상태 이벤트가 버튼 표시를 진행/중지 로 되돌린다.
            return;
        }
        if (IsServiceExpired)
        {
            ShowToast("서비스 기간이 만료되었습니다. 서비스 신청 후 이용해 주세요.", isError: true);
            return;
        }
        if (!_master.Any(r => r.IsAutoBid))
        {
            ShowToast("자동입찰이 켜진 대상이 없습니다. 행의 자동입찰 토글을 먼저 켜세요.", isError: true);
            return;
        }

        // The snapshot and the wait interval are passed as delegates, so the engine reads the
        // current rows and settings each time it calls them.
        _autoBidEngine.Start(BuildAutoBidSnapshot, () => _autoBidSettings.WaitInterval);
        // 시작 직후 자동입찰 로그 화면을 연다.
        AutoBidWindowRequested?.Invoke();
    }

    /// <summary>
    /// 자동입찰 대상 행의 스냅샷(UI 스레드에서 만든다). 엔진은 이 스냅샷의
    /// 키워드·순위·입찰가/추가 금액으로 입찰한다.
    /// </summary>
    private IReadOnlyList<AutoBidTarget> BuildAutoBidSnapshot()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // A call from a worker thread is marshalled synchronously to the UI thread, because
        // _master and the accounts are read here.
        if (dispatcher != null && !dispatcher.CheckAccess())
            return dispatcher.Invoke(BuildAutoBidSnapshot);

        // 계정라벨 조회는 계정 수에 비례해 O(n²)라 customerId→라벨 맵(O(1))으로 만든다(필요할 때 한 번만).
        var labelByCustomer = _accounts.Accounts
            .Where(a => !string.IsNullOrEmpty(a.CustomerId))
            .GroupBy(a => a.CustomerId)
            .ToDictionary(g => g.Key, g => g.First().Label);
        return _master
            .Where(r => r.IsAutoBid)
            .Select(r => new AutoBidTarget
            {
                TargetId = r.TargetId,
                AdGroupId = r.AdGroupId,
                AdType = r.AdType,
                AdProduct = r.AdProduct,
                Product = r.Product,
                AccountLabel = labelByCustomer.TryGetValue(r.AccountId, out var lbl) ? lbl : string.Empty,
                AccountId = r.AccountId,
                CampaignName = r.CampaignName,
                GroupName = r.GroupName,
                TargetName = r.TargetName,
                AdCreativeName = r.AdCreativeName,
                RankKeyword = r.RankKeyword,
                ChannelKey = r.ChannelKey,
                AdId = r.AdId,
                TargetRank = r.TargetRank,
                CurrentBid = r.CurrentBid,
                StartBid = r.StartBid,
                MaxBid = r.MaxBid,
                AddAmount = r.AddAmount,
                Standard = r.BidStandard,
            })
            .ToList();
    }

    private void OnAutoBidRunningChanged(bool running)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => OnAutoBidRunningChanged(running)));
            return;
        }
        IsAutoBidRunning = running;
        // 하단 메시지바 — 시작/중지 시 표시.
        BottomMessage = running ? "자동입찰이 시작되었습니다." : "자동입찰이 중지되었습니다.";
        // On stop, the cycle counters and the countdown are reset so the next start does not show
        // the previous cycle's progress.
        if (!running)
        {
            // 다음 시작 때 깨끗한 초기 표시: "동작 중" + 새 카운터(입찰 첫 사이클이 진행 중으로 갱신).
            AutoBidStatusText = "자동입찰 동작 중";
            IsAutoBidWaiting = false;
            StopAutoBidCountdown();
            _cycleSeen.Clear();
            _cycleTotal = 0;
        }
        _logger.LogInformation("자동입찰 상태: {State}", running);
    }

    /// <summary>입찰 진행 상태 갱신 — "입찰 대기 중"/"입찰 진행 중 (X/Y)" 형태.</summary>
    private void OnAutoBidCycleChanged(AutoBidCycleInfo info)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => OnAutoBidCycleChanged(info)));
            return;
        }
        // 새 사이클 시작 시 진행 카운터를 0 으로 되돌린다(입찰 중).
        if (info.Phase == "입찰 중")
        {
            _cycleSeen.Clear();
            _cycleTotal = info.TargetCount;
        }

        // 타이틀바 버튼에 표시할 진행/대기 문구를 단계에 맞춰 갱신한다(동적 1개 버튼).
        AutoBidStatusText = info.Phase switch
        {
            "대기 중" => "입찰 대기 중",
            "입찰 중" when _cycleTotal > 0 => $"입찰 진행 중 (0 / {_cycleTotal})",
            "입찰 중" => "입찰 진행 중",
            _ => "자동입찰 동작 중",
        };
        IsAutoBidWaiting = info.Phase == "대기 중";
        _autoBidNextRunAt = info.NextRunAt;
        if (IsAutoBidWaiting) StartAutoBidCountdown();
        else StopAutoBidCountdown();
    }

    /// <summary>입찰 중 진행 상태 — 행별 진행 로그가 나올 때마다 "(완료개수 / 전체대상개수)" 로 표시.</summary>
    private void OnAutoBidProgress(AutoBidLogEntry entry)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => OnAutoBidProgress(entry)));
            return;
        }
        // Progress is counted only while bidding. Entries that arrive late, after the wait has
        // begun or after a stop, are ignored.
        if (!IsAutoBidRunning || IsAutoBidWaiting) return;
        // 같은 행의 완료는 한 번만 센다(중복 상태 갱신이 카운트를 부풀리지 않도록).
        if (!_cycleSeen.Add(entry)) return;
        // The count is capped at the total. For example, 12 distinct entries against 10 targets
        // show "10 / 10".
        var done = _cycleTotal > 0 ? Math.Min(_cycleSeen.Count, _cycleTotal) : _cycleSeen.Count; // 상한 가드(중복/지연 방지)
        AutoBidStatusText = _cycleTotal > 0
            ? $"입찰 진행 중 ({done} / {_cycleTotal})"
            : $"입찰 진행 중 ({done})";
    }

    /// <summary>대기 카운트다운 표시 시작(1초 타이머로 남은 시간을 갱신).</summary>
    private void StartAutoBidCountdown()
    {
        UpdateAutoBidCountdownText();
        _autoBidCountdownTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Tag marks that the Tick handler is already attached, so restarting the timer reuses it
        // and does not add a second handler.
        if (_autoBidCountdownTimer.Tag is null) // Tick 1회 등록 표시(중복 += 방지).
        {
            _autoBidCountdownTimer.Tick += (_, _) => UpdateAutoBidCountdownText();
            _autoBidCountdownTimer.Tag = true;
        }
        _autoBidCountdownTimer.Start();
    }

    /// <summary>카운트다운 종료(대기 해제 또는 자동입찰 중지).</summary>
    private void StopAutoBidCountdown()
    {
        _autoBidCountdownTimer?.Stop();
        AutoBidWaitCountdownText = string.Empty;
    }

    /// <summary>대기 남은 시간 문구 갱신(예: "다음 입찰까지 42초").</summary>
    private void UpdateAutoBidCountdownText()
    {
        if (!IsAutoBidWaiting || _autoBidNextRunAt is not { } next) { AutoBidWaitCountdownText = string.Empty; return; }
        // Ceiling rounds up, so 41.2 seconds left shows as 42 seconds. Zero or less shows that
        // bidding is about to start.
        var remain = (int)Math.Ceiling((next - DateTime.Now).TotalSeconds);
        AutoBidWaitCountdownText = remain <= 0 ? "곧 입찰 시작" : $"다음 입찰까지 {remain}초";
    }

    /// <summary>실시간 자동입찰 로그 → 행의 현재(실측) 순위·낙찰가도 갱신(조작 지연을 두지 않는다).</summary>
    private void OnAutoBidLog(AutoBidLogEntry entry)
    {
        var hasStatus = !string.IsNullOrEmpty(entry.RowStatus);  // 행 상태 전용 — 상태셀만 갱신.
        var hasRank = entry.CurrentRank >= 0;                   // 순위 확인 단계 — 순위/순위 확인 시각 셀.
        // Entries carrying no bid success, no status and no rank are dropped before they are
        // dispatched to the UI thread.
        if (entry.Status != "입찰성공" && !hasStatus && !hasRank) return;

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => OnAutoBidLog(entry)));
            return;
        }
        // A log entry for a row no longer in _master is ignored.
        var row = _master.FirstOrDefault(r => r.TargetId == entry.TargetId);
        if (row is null) return;
        var dirty = false;

        // 현재순위/순위 확인 시각은 '순위 로그'가 들어온 경우에만 갱신한다.
        if (hasRank)
        {
            if (row.CurrentRank != entry.CurrentRank)
            {
                row.CurrentRank = entry.CurrentRank;
                dirty = true;
            }
            // '순위 확인 시각'도 같은 로그의 측정 시간으로 즉시 맞춘다.
            if (row.RankCheckedAt != entry.Time)
            {
                row.RankCheckedAt = entry.Time;
                dirty = true;
            }
        }

        // 행 상태는 상태 로그가 들어온 경우에만 갱신한다.
        if (hasStatus && row.Status != entry.RowStatus)
        {
            row.Status = entry.RowStatus;
            dirty = true;
        }

        // 낙찰가는 '입찰 로그' 성공(실제 적용가 NewBid)일 때만 반영한다. 그 외 로그는 낙찰가를 지우지/바꾸지 않는다.
        if (entry.Status == "입찰성공")
        {
            if (row.CurrentBid != entry.NewBid || row.StartBid != entry.NewBid)
            {
                // The row event suppression covers only the two assignments, so the bid setters do
                // not set off row handlers. SnapAmounts then runs with events enabled again.
                _suppressRowEvents = true;
                row.CurrentBid = entry.NewBid;
                row.StartBid = entry.NewBid;
                _suppressRowEvents = false;
                // 금액을 보정하고 파생 금액을 재계산한다.
                SnapAmounts(row);
                dirty = true;
            }
        }

        // 변경이 있으면 저장을 예약한다.
        if (dirty) SchedulePersist();
    }

    /// <summary>자동입찰 로그 창 표시.</summary>
    [RelayCommand]
    private void ShowAutoBidLog() => AutoBidWindowRequested?.Invoke();

    /// <summary>설정 창 표시.</summary>
    [RelayCommand]
    private void OpenSettings() => OpenSettingsRequested?.Invoke();

}
