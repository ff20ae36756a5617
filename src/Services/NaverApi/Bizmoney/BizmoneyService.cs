/*
 * Reads the bizmoney balance through the shared client as raw JSON, as a parsed model, or as a
 * yes/no check against a minimum, and queries charge history for a date range. GetAsync passes the
 * raw text to ReadBalance, and HasSufficientBalanceAsync builds on GetAsync. ReadBalance is public
 * and static, so any JSON text can be parsed without a service instance.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BeltaVex.Services.NaverApi.Models;

namespace BeltaVex.Services.NaverApi.Bizmoney;

/// <summary>
/// 비즈머니 잔액/충전이력 서비스. GET /billing/bizmoney 원본 JSON과
/// 잔액을 추출한 모델을 함께 제공한다.
/// </summary>
public sealed class BizmoneyService : IBizmoneyService
{
    private const string BasePath = "/billing/bizmoney";
    private readonly INaverApiClient _client;

    public BizmoneyService(INaverApiClient client)
    {
        _client = client;
    }

    /// <inheritdoc />
    public Task<string?> GetRawAsync(CancellationToken ct = default)
        => _client.GetRawAsync(BasePath, ct: ct);

    /// <inheritdoc />
    public async Task<Models.Bizmoney?> GetAsync(CancellationToken ct = default)
    {
        var raw = await _client.GetRawAsync(BasePath, ct: ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var balance = ReadBalance(raw);
        // A non-empty response with no recognised balance field still yields a model with balance
        // 0, not null.
        return new Models.Bizmoney { BizMoney = balance ?? 0 };
    }

    /// <inheritdoc />
    public async Task<bool> HasSufficientBalanceAsync(long minBalance, CancellationToken ct = default)
    {
        var b = await GetAsync(ct).ConfigureAwait(false);
        // An empty response gives false for any minimum. A response without a balance reads as 0,
        // so minBalance 0 gives true and minBalance 1 gives false.
        return b is not null && b.BizMoney >= minBalance;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<BizmoneyHistory>> GetChargeHistoriesAsync(
        DateOnly since, DateOnly until, CancellationToken ct = default)
    {
        // Both bounds are sent as year-month-day strings with hyphens, in the format the query
        // expects.
        var query = new Dictionary<string, string>
        {
            ["searchStartDt"] = since.ToString("yyyy-MM-dd"),
            ["searchEndDt"] = until.ToString("yyyy-MM-dd"),
        };
        var result = await _client.GetAsync<List<BizmoneyHistory>>(
            "/billing/bizmoney/histories/charge", query, ct).ConfigureAwait(false);
        // A null result becomes an empty list, so callers never receive null.
        return result ?? new List<BizmoneyHistory>();
    }

    /// <summary>
    /// 응답 JSON에서 잔고 숫자를 추출한다. 키 이름은 대소문자 구분 없이
    /// "bizmoney" / "bizMoney" / "amount" 중 처음 매칭되는 것을 사용한다.
    /// </summary>
    public static long? ReadBalance(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            foreach (var p in root.EnumerateObject())
            {
                // Fields are checked in document order. A matching name whose value is not numeric
                // is skipped, and later matches are still tried.
                if (!IsBalanceField(p.Name)) continue;
                if (TryReadNumber(p.Value, out var v)) return v;
            }
        }
        catch
        {
            // 형식 이상은 null로 폴백
        }
        return null;
    }

    private static bool IsBalanceField(string name)
        => string.Equals(name, "bizmoney", StringComparison.OrdinalIgnoreCase)
           || string.Equals(name, "bizMoney", StringComparison.OrdinalIgnoreCase)
           || string.Equals(name, "amount", StringComparison.OrdinalIgnoreCase);

    private static bool TryReadNumber(JsonElement el, out long value)
    {
        value = 0;
        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                if (el.TryGetInt64(out var l)) { value = l; return true; }
                // Fractions are truncated toward zero, e.g. 2500.75 gives 2500.
                if (el.TryGetDouble(out var d)) { value = (long)d; return true; }
                return false;
            case JsonValueKind.String:
                var s = el.GetString();
                // Only plain integers parse here, using the current culture; "2,500" or "2500.5"
                // fail and leave value at 0 with false.
                if (long.TryParse(s, out var p)) { value = p; return true; }
                return false;
            default:
                return false;
        }
    }
}
