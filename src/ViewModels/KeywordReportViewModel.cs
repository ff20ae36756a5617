/*
 * Searches related keywords for one bid target and hands the chosen keyword back to the view
 * through events. Initialize must run first: it stores the target and resets the search text,
 * list, selection and message. SearchAsync reads that target to choose credentials, fetches the
 * related rows, sorts them by TotalQc and puts the searched keyword first. Pick and ApplySelected
 * both go through Apply, which raises KeywordChosen and then CloseRequested.
 */
using System.Collections.ObjectModel;
using BeltaVex.Models;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Keywords;
using BeltaVex.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace BeltaVex.ViewModels;

/// <summary>
/// 연관키워드 조회 뷰모델. 검색 키워드의 연관 키워드를 조회수 순으로 보여주고,
/// 선택한 키워드를 호출자에게 돌려준다.
/// </summary>
public partial class KeywordReportViewModel : ViewModelBase
{
    private readonly IKeywordToolService _keywordTool;
    private readonly MutableCredentialProvider _credentials;
    private readonly AccountManager _accounts;
    private readonly ILogger<KeywordReportViewModel> _logger;

    /// <summary>
    /// Only Initialize assigns this. SearchAsync reads it with null-conditional access, so before
    /// Initialize it uses a null account id and the PowerLink product.
    /// </summary>
    private BidTargetRow _target = null!;

    public ObservableCollection<RelKeywordRow> Keywords { get; } = new();

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private RelKeywordRow? _selectedKeyword;
    [ObservableProperty] private string _emptyMessage = "검색할 키워드를 입력하고 검색하세요.";

    /// <summary>키워드 적용/닫기 요청(View가 창을 닫고 결과를 받아 호출자에게 돌려준다).</summary>
    public event Action<string>? KeywordChosen;
    public event Action? CloseRequested;

    public KeywordReportViewModel(
        IKeywordToolService keywordTool,
        MutableCredentialProvider credentials,
        AccountManager accounts,
        ILogger<KeywordReportViewModel> logger)
    {
        _keywordTool = keywordTool;
        _credentials = credentials;
        _accounts = accounts;
        _logger = logger;
    }

    public void Initialize(BidTargetRow target)
    {
        _target = target;
        SearchText = string.Empty;
        Keywords.Clear();
        SelectedKeyword = null;
        EmptyMessage = "검색할 키워드를 입력하고 검색하세요.";
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        var kw = (SearchText ?? string.Empty).Trim();
        if (kw.Length == 0)
        {
            Keywords.Clear();
            SelectedKeyword = null;
            EmptyMessage = "검색할 키워드를 입력하세요.";
            return;
        }

        await ExecuteAsync(async () =>
        {
            EmptyMessage = string.Empty;
            IReadOnlyList<RelKeywordRow> rows;
            try
            {
                var customerId = _target?.AccountId;
                var creds = _accounts.GetCredentialsByCustomerId(customerId);
                // Valid account credentials win; otherwise the product-based credential is used.
                // The using block ends right after GetRelatedAsync, so the credential choice
                // covers only this one call.
                using (creds.IsValid ? _credentials.UseCredential(creds) : _credentials.UseProduct(_target?.Product ?? AdProductType.PowerLink))
                {
                    rows = await _keywordTool.GetRelatedAsync(kw);
                }
            }
            catch (Exception ex)
            {
                // The return ends only the lambda passed to ExecuteAsync, leaving the list empty
                // and showing the failure message.
                _logger.LogError(ex, "[연관키워드] 조회 실패: {Kw}", kw);
                Keywords.Clear();
                SelectedKeyword = null;
                EmptyMessage = "연관 키워드 조회에 실패했습니다. 잠시 후 다시 시도하세요.";
                return;
            }

            // OrderByDescending is a stable sort, so rows with equal TotalQc keep the API's order.
            var list = rows.OrderByDescending(r => r.TotalQc).ToList();
            var norm = Normalize(kw);
            // API 결과에 검색 키워드 자체(정규화 일치)가 있으면 첫 행으로 옮기고,
            // 없으면 검색 키워드만 담은 행을 만들어 첫 행으로 붙인다.
            var matchIdx = list.FindIndex(r => Normalize(r.Keyword) == norm);
            // Index 0 means the match is already first and nothing moves. For example, a search
            // for "신발" matches a row "신 발" at index 3, and that row moves to index 0. With no
            // match, a new row holding only the trimmed text is inserted, with no counts set.
            if (matchIdx > 0)
            {
                var match = list[matchIdx];
                list.RemoveAt(matchIdx);
                list.Insert(0, match);
            }
            else if (matchIdx < 0)
            {
                list.Insert(0, new RelKeywordRow { Keyword = kw });
            }

            // Only the first row, the searched keyword, gets IsSearched set to true.
            for (var i = 0; i < list.Count; i++)
            {
                list[i].IsSearched = i == 0;
            }

            Keywords.Clear();
            foreach (var item in list) Keywords.Add(item);
            // The first row, the searched keyword, starts out selected.
            SelectedKeyword = Keywords.Count > 0 ? Keywords[0] : null;
            EmptyMessage = Keywords.Count == 0 ? "연관 키워드가 없습니다." : string.Empty;
            _logger.LogInformation("[연관키워드] '{Kw}' → {Count}건", kw, Keywords.Count);
        }, "연관 키워드를 조회하는 중입니다...");
    }

    /// <summary>특정 행(또는 더블클릭한 행)의 키워드를 적용한다.</summary>
    [RelayCommand]
    private void Pick(RelKeywordRow? row) => Apply(row?.Keyword ?? SelectedKeyword?.Keyword);

    /// <summary>목록에서 선택된 키워드를 적용한다.</summary>
    [RelayCommand]
    private void ApplySelected() => Apply(SelectedKeyword?.Keyword);

    private void Apply(string? keyword)
    {
        // Whitespace-only input trims to empty and shows a status message instead of raising any
        // event.
        var kw = (keyword ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(kw))
        {
            StatusMessage = "목록에서 키워드를 선택하세요.";
            return;
        }

        // KeywordChosen fires before CloseRequested, so subscribers get the keyword before the
        // window is asked to close.
        KeywordChosen?.Invoke(kw);
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    /// <summary>
    /// Removes every whitespace character and upper-cases invariantly, so " ab c" and "AB C" both
    /// become "ABC".
    /// </summary>
    private static string Normalize(string? s) =>
        new string((s ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
}
