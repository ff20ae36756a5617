using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeltaVex.ViewModels.Base;
using BeltaVex.Models;
using Microsoft.Extensions.Logging;
using BeltaVex.Services.NaverApi;
using BeltaVex.Services.NaverApi.Models;
using BeltaVex.Services.Storage;
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using System.Windows;

using System.Collections.Generic;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;
namespace BeltaVex.ViewModels;

public partial class MainViewModel : BeltaVex.ViewModels.Base.ViewModelBase
{

    public async Task RefreshAsync(bool silent, bool preserveUserSettings, CancellationToken ct)
    {
        // Does nothing when no account exists or a scope is active, so a refresh never replaces
        // rows while another operation holds the grid.
        if (!HasAccounts || HasActiveScope) return;

        // Settings are carried by TargetId; when several rows share one, the first row in _master
        // wins.
        Dictionary<string, BidTargetRow>? prevByTarget = preserveUserSettings
            ? _master.Where(r => !string.IsNullOrEmpty(r.TargetId))
                     .GroupBy(r => r.TargetId!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal)
            : null;
        Dictionary<string, RowUserSettings>? archived = null;
        if (preserveUserSettings)
        {
            // If loading local settings fails, refresh still runs, only without the archived
            // fallback.
            try
            {
                var localAll = await _localStore.GetAllAsync(ct);
                // Only rows whose KeywordId has a saved local entry are archived, keyed by
                // TargetId so they can match reloaded rows.
                archived = _master.Where(r => !string.IsNullOrEmpty(r.TargetId) && localAll.ContainsKey(r.KeywordId))
                                  .GroupBy(r => r.TargetId!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => localAll[g.First().KeywordId], StringComparer.Ordinal);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Refresh] 로컬 설정 선로드 실패 — 입찰설정 보전 없이 진행.");
            }
        }
        prevByTarget ??= new Dictionary<string, BidTargetRow>(StringComparer.Ordinal);
        archived ??= new Dictionary<string, RowUserSettings>(StringComparer.Ordinal);

        // This wait comes after the local preload, so that slower read does not hold the refresh
        // gate.
        await _refreshGate.WaitAsync(ct);
        try
        {
            // Allows at most five ad groups to load at once within each product.
            using var gate = new SemaphoreSlim(5);
            var rows = new List<BidTargetRow>();
            var importedAccountIds = new HashSet<string>(StringComparer.Ordinal);
            var groupsByProduct = _groups.GroupBy(g => ProductTypeOf(g.CampaignType));
            foreach (var pg in groupsByProduct)
            {
                // Credentials are switched per product group, so every row in this group is tagged
                // with the account active at load time.
                _credentials.SetActiveProduct(pg.Key);
                var accountId = _credentials.Get().CustomerId;
                if (!string.IsNullOrEmpty(accountId)) importedAccountIds.Add(accountId);
                var tasks = pg.Select(async g =>
                {
                    await gate.WaitAsync().ConfigureAwait(false); try { return await BuildRowsForGroupAsync(g).ConfigureAwait(false); } finally { gate.Release(); }
                });
                foreach (var list in await Task.WhenAll(tasks))
                    foreach (var r in list)
                    {
                        r.AccountId = accountId;
                        rows.Add(r);
                    }
                // A group already assigned to a different account keeps its AccountId; only empty
                // or matching ones are set.
                if (!string.IsNullOrEmpty(accountId))
                    foreach (var g in pg)
                        if (string.IsNullOrWhiteSpace(g.AccountId) || g.AccountId.Trim() == accountId)
                            g.AccountId = accountId;
            }
            // Restores the product that was active before the loop changed credentials.
            if (TryCurrentProduct(out var curProduct)) _credentials.SetActiveProduct(curProduct);

            foreach (var r in rows)
            {
                if (string.IsNullOrEmpty(r.TargetId)) continue;
                // Settings from the rows in memory take precedence over the archive; only this
                // path also carries over rank and rank-check time.
                if (prevByTarget is not null && prevByTarget.TryGetValue(r.TargetId!, out var prev))
                {
                        r.IsAutoBid = prev.IsAutoBid;
                        r.BidStandard = prev.BidStandard;
                        r.TargetRank = prev.TargetRank;
                        r.MaxBid = prev.MaxBid;
                        // A zero or negative stored start bid falls back to the freshly loaded
                        // current bid.
                        r.StartBid = prev.StartBid > 0 ? prev.StartBid : r.CurrentBid;
                        r.AddAmount = prev.AddAmount;
                        r.ManualKeyword = prev.ManualKeyword;
                        r.CurrentRank = prev.CurrentRank;
                        r.RankCheckedAt = prev.RankCheckedAt;
                    }
                else if (archived.TryGetValue(r.TargetId!, out var arc))
                {
                    r.IsAutoBid = arc.IsAutoBid;
                    r.BidStandard = (BidStandard)arc.BidStandard;
                    r.TargetRank = arc.TargetRank;
                    r.MaxBid = arc.MaxBid;
                    r.StartBid = arc.StartBid > 0 ? arc.StartBid : r.CurrentBid;
                    r.AddAmount = arc.AddAmount;
                    r.ManualKeyword = arc.ManualKeyword;
                }
            }

            await ApplyBizmoneyStatusAsync(rows).ConfigureAwait(true);

            var importedProducts = _groups.Select(g => ProductTypeOf(g.CampaignType)).ToHashSet();
            bool IsInImportedScope(string? accountId) => string.IsNullOrEmpty(accountId) || importedAccountIds.Contains(accountId);
            // A row is kept when its product was not reloaded or its account was outside the
            // reloaded accounts, so other accounts' rows survive.
            bool InScope(BeltaVex.Models.BidTargetRow r) => !importedProducts.Contains(r.Product) || !IsInImportedScope(r.AccountId);
            bool InGroupScope(BeltaVex.Models.AdImportItem g) => !importedProducts.Contains(ProductTypeOf(g.CampaignType)) || !IsInImportedScope(ResolveGroupAccount(g, groupOwners));

            var preserved = _master.Where(InScope).ToList();
            var groupOwners = BuildGroupOwnerMap();

            var preservedGroups = _importedGroups.Where(g => !string.IsNullOrEmpty(g.AdGroupId))
                                                 .Where(InGroupScope).ToList();
            // When the same AdGroupId appears in both lists, the freshly loaded group wins because
            // it comes last.
            _importedGroups = preservedGroups.Concat(_groups).GroupBy(g => g.AdGroupId, StringComparer.Ordinal).Select(x => x.Last()).ToList();

            ClearMaster();
            // Preserved rows go in before the new rows, so _master holds other-scope rows first.
            AddMasterRange(preserved);
            AddMasterRange(rows);
            HasData = _master.Count > 0;
            ResetSort();
            Rebuild();
            SortCleared?.Invoke();
            // The grid is saved only after _master has been rebuilt, so the file matches what the
            // grid shows.
            await _dataStore.SaveAsync(_importedGroups, _master.ToList(), true).ConfigureAwait(true);
            BottomMessage = preserveUserSettings
                ? $"새로고침 완료 · 키워드 {_master.Count}건 업데이트"
                : $"광고그룹 {_groups.Count}개에서 키워드 {_master.Count}건을 가져왔습니다.";
            // 평균입찰가·경쟁도는 시간이 걸려 새로고침 본흐름과 분리해 비동기 채움 (그리드는 즉시 표시).
            _ = RefreshAverageBidsAsync();
            PrewarmKeywordReport();
        }
        finally { _refreshGate.Release(); }
    }

    private enum AmountField
    {
        MaxBid,
        AddAmount,
        CurrentBid,
        StartBid
    }

}
