/*
 * Contract for the keyword tool: it takes one hint keyword and returns rows of related keywords.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Models;

namespace BeltaVex.Services.NaverApi.Keywords;

/// <summary>
/// 키워드 도구: 힌트키워드 → 연관키워드.
/// </summary>
public interface IKeywordToolService
{
    Task<IReadOnlyList<RelKeywordRow>> GetRelatedAsync(string hintKeyword, CancellationToken ct = default);
}
