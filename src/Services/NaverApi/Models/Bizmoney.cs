using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeltaVex.Services.NaverApi.Models;

/// <summary>비즈머니 잔액(GET /billing/bizmoney 에서 추출).</summary>
public sealed class Bizmoney
{
    public long BizMoney { get; set; }
}

/// <summary>비즈머니 충전 내역 한 건 — 필드는 응답 그대로 보존한다.</summary>
public sealed class BizmoneyHistory
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Fields { get; set; }
}
