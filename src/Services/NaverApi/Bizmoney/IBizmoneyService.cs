using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Bizmoney;

/// <summary>비즈머니 조회.</summary>
public interface IBizmoneyService
{
    /// <summary>비즈머니 조회 → 정규화 행.</summary>
    Task<Models.Bizmoney?> GetAsync(CancellationToken ct = default);

    /// <summary>비즈머니 조회 → 본문 원문.</summary>
    Task<string?> GetRawAsync(CancellationToken ct = default);

    /// <summary>이 고객 비즈머니 잔액 ≥ minBalance 여부.</summary>
    Task<bool> HasSufficientBalanceAsync(long minBalance, CancellationToken ct = default);

    /// <summary>충전 내역.</summary>
    Task<IReadOnlyList<BizmoneyHistory>> GetChargeHistoriesAsync(DateOnly since, DateOnly until, CancellationToken ct = default);
}
