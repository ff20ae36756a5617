// Stand-in for the Naver search-ad API (part A of shared/stub-server.md): the routes the services in
// src/Services/NaverApi call, answered from NaverApiState. Not the real service. Every route checks
// the request's signature as the real API does (401 for a missing or wrong one, or an unknown key)
// and sees only the signing customer's campaigns, groups, keywords, ads and report jobs.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StubServer.NaverApi;

public static class NaverApiEndpoints
{
    private const string AccountKey = "naver.account";
    private static readonly string[] DayKeys = ["MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN"];

    private sealed record EstimateBody(string? Device, List<EstimateItem>? Items);
    private sealed record EstimateItem(string? Key, int Position);
    private sealed record ReportBody(string? ReportTp, string? StatDt);
    private sealed record TargetBody(string? NccTargetId, string? OwnerId, string? TargetTp, Dictionary<string, int>? Target);

    /// <summary>Registers the state (seed key "naver") so tests and the other parts reach it through the app's services.</summary>
    public static IServiceCollection AddNaverApi(this IServiceCollection services, JsonObject seed) =>
        services.AddSingleton(new NaverApiState(seed["naver"]));

    public static WebApplication MapNaverApi(this WebApplication app)
    {
        var state = app.Services.GetRequiredService<NaverApiState>();
        var api = app.MapGroup("");
        api.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var h = http.Request.Headers;
            NaverApiState.Account? account;
            lock (state.Sync)
                account = state.Authenticate(h["X-Timestamp"], h["X-API-KEY"], h["X-Customer"], h["X-Signature"],
                    http.Request.Method, (http.Request.PathBase + http.Request.Path).ToUriComponent());
            if (account is null) return Error(401, 1018, "Signature verification failed");
            http.Items[AccountKey] = account;
            return await next(context);
        });

        api.MapGet("/billing/bizmoney", (HttpContext ctx) =>
        {
            var a = Me(ctx);
            lock (state.Sync) return Results.Json(new { customerId = long.Parse(a.CustomerId), bizmoney = a.Bizmoney, budgetLock = false, refundLock = false });
        });

        api.MapGet("/ncc/campaigns", (HttpContext ctx, string? campaignType) =>
        {
            var cid = Me(ctx).CustomerId;
            lock (state.Sync)
                return Json(state.Campaigns.Where(c => c.CustomerId == cid && (campaignType is null || c.CampaignTp == campaignType))
                    .Select(c => new { nccCampaignId = c.NccCampaignId, customerId = long.Parse(c.CustomerId), name = c.Name, campaignTp = c.CampaignTp, status = c.Status, userLock = c.UserLock }));
        });

        api.MapGet("/ncc/adgroups", (HttpContext ctx, string? nccCampaignId, string? ids) =>
        {
            var cid = Me(ctx).CustomerId;
            if (nccCampaignId is null && ids is null) return Error(400, 11001, "nccCampaignId or ids is required");
            var idSet = ids?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
            lock (state.Sync)
                return Json(state.Adgroups.Where(g => g.CustomerId == cid
                        && (nccCampaignId is null || g.NccCampaignId == nccCampaignId) && (idSet is null || idSet.Contains(g.NccAdgroupId)))
                    .Select(AdgroupJson));
        });

        api.MapGet("/ncc/adgroups/{id}", (HttpContext ctx, string id) =>
        {
            lock (state.Sync)
                return MyGroup(state, ctx, id) is { } g ? Json(AdgroupJson(g)) : NotFound(id);
        });

        api.MapPut("/ncc/adgroups/{id}", (HttpContext ctx, string id, string? fields, JsonObject body) =>
        {
            // Only fields=bidAmt is accepted here; the Naver search-ad API also updates other ad
            // group fields such as userLock, which this stub answers with 400.
            if (fields != "bidAmt") return Error(400, 11001, "unsupported fields: " + fields);
            lock (state.Sync)
            {
                if (MyGroup(state, ctx, id) is not { } g) return NotFound(id);
                if ((long?)body["bidAmt"] is not { } bid || !NaverApiState.ValidBid(bid)) return InvalidBid();
                g.BidAmt = bid;
                return Json(AdgroupJson(g));
            }
        });

        api.MapGet("/ncc/keywords", (HttpContext ctx, string? nccAdgroupId) =>
        {
            lock (state.Sync)
            {
                if (nccAdgroupId is null || MyGroup(state, ctx, nccAdgroupId) is null) return NotFound(nccAdgroupId);
                return Json(state.Keywords.Where(k => k.NccAdgroupId == nccAdgroupId).Select(KeywordJson));
            }
        });

        api.MapPut("/ncc/keywords/{id}", (HttpContext ctx, string id, string? fields, JsonObject body) =>
        {
            lock (state.Sync)
            {
                var k = state.Keywords.FirstOrDefault(x => x.NccKeywordId == id);
                if (k is null || MyGroup(state, ctx, k.NccAdgroupId) is null) return NotFound(id);
                switch (fields)
                {
                    case "bidAmt":
                        if ((long?)body["bidAmt"] is not { } bid || !NaverApiState.ValidBid(bid)) return InvalidBid();
                        k.BidAmt = bid;
                        k.UseGroupBidAmt = (bool?)body["useGroupBidAmt"] ?? k.UseGroupBidAmt;
                        break;
                    case "userLock":
                        if ((bool?)body["userLock"] is not { } locked) return Error(400, 11001, "userLock is required");
                        k.UserLock = locked;
                        break;
                    default:
                        return Error(400, 11001, "unsupported fields: " + fields);
                }
                return Json(KeywordJson(k));
            }
        });

        // 일괄 입찰가 변경: 바뀐 키워드만 돌려준다(남의 키워드나 잘못된 입찰가는 빠진다).
        api.MapPut("/ncc/keywords", (HttpContext ctx, string? fields, JsonArray body) =>
        {
            if (fields != "bidAmt") return Error(400, 11001, "unsupported fields: " + fields);
            var changed = new List<object>();
            lock (state.Sync)
            {
                foreach (var item in body)
                {
                    var k = state.Keywords.FirstOrDefault(x => x.NccKeywordId == (string?)item?["nccKeywordId"]);
                    if (k is null || MyGroup(state, ctx, k.NccAdgroupId) is null) continue;
                    if ((long?)item!["bidAmt"] is not { } bid || !NaverApiState.ValidBid(bid)) continue;
                    k.BidAmt = bid;
                    k.UseGroupBidAmt = (bool?)item["useGroupBidAmt"] ?? k.UseGroupBidAmt;
                    changed.Add(KeywordJson(k));
                }
            }
            return Json(changed);
        });

        api.MapGet("/ncc/ads", (HttpContext ctx, string? nccAdgroupId) =>
        {
            lock (state.Sync)
            {
                if (nccAdgroupId is null || MyGroup(state, ctx, nccAdgroupId) is not { } g) return NotFound(nccAdgroupId);
                return Results.Json(new JsonArray(state.Ads.Where(a => a.NccAdgroupId == nccAdgroupId).Select(a => (JsonNode)AdJson(a, g)).ToArray()));
            }
        });

        api.MapPut("/ncc/ads/{id}", (HttpContext ctx, string id, string? fields, JsonObject body) =>
        {
            if (fields != "adAttr") return Error(400, 11001, "unsupported fields: " + fields);
            lock (state.Sync)
            {
                var ad = state.Ads.FirstOrDefault(x => x.NccAdId == id);
                if (ad is null || MyGroup(state, ctx, ad.NccAdgroupId) is not { } g) return NotFound(id);
                var attr = body["adAttr"];
                if ((long?)attr?["bidAmt"] is not { } bid || !NaverApiState.ValidBid(bid)) return InvalidBid();
                ad.BidAmt = bid;
                ad.UseGroupBidAmt = (bool?)attr["useGroupBidAmt"] ?? ad.UseGroupBidAmt;
                return Results.Json(AdJson(ad, g));
            }
        });

        api.MapPost("/estimate/average-position-bid/keyword", (HttpContext ctx, EstimateBody body) =>
        {
            var cid = Me(ctx).CustomerId;
            if (body.Device is not ("PC" or "MOBILE") || body.Items is not { Count: > 0 })
                return Error(400, 11001, "device and items are required");
            lock (state.Sync)
                return Results.Json(new
                {
                    device = body.Device,
                    estimate = body.Items.Select(i => new { keyword = i.Key, position = i.Position, bid = state.AveragePositionBid(cid, i.Key ?? "", body.Device, i.Position) }),
                });
        });

        api.MapGet("/stats", (HttpContext ctx, string? ids, string? fields, string? timeRange, string? timeIncrement) =>
        {
            var cid = Me(ctx).CustomerId;
            string[] names;
            DateOnly since, until;
            try
            {
                names = JsonSerializer.Deserialize<string[]>(fields ?? "")!;
                var range = JsonNode.Parse(timeRange ?? "")!;
                since = DateOnly.Parse((string)range["since"]!);
                until = DateOnly.Parse((string)range["until"]!);
            }
            catch (Exception) { return Error(400, 11001, "fields and timeRange must be JSON"); }
            // Only timeIncrement=1 is answered; the Naver search-ad API also accepts allDays,
            // which this stub rejects with 400.
            if (timeIncrement != "1" || string.IsNullOrEmpty(ids)) return Error(400, 11001, "ids and timeIncrement=1 are required");
            var today = DateOnly.FromDateTime(DateTime.Today);
            var data = new JsonArray();
            lock (state.Sync)
            {
                foreach (var id in ids.Split(','))
                {
                    if (state.OwnerOf(id) != cid) return Error(403, 11003, "not your entity: " + id);
                    foreach (var s in state.Stats.Where(s => s.Id == id).OrderByDescending(s => s.DaysAgo))
                    {
                        var day = today.AddDays(-s.DaysAgo);
                        if (day < since || day > until) continue;
                        var row = new JsonObject { ["id"] = id, ["dateStart"] = day.ToString("yyyy-MM-dd"), ["dateEnd"] = day.ToString("yyyy-MM-dd") };
                        var all = new Dictionary<string, JsonNode?> { ["impCnt"] = s.ImpCnt, ["clkCnt"] = s.ClkCnt, ["salesAmt"] = s.SalesAmt, ["ccnt"] = s.Ccnt, ["revAmt"] = s.RevAmt };
                        foreach (var f in names) if (all.TryGetValue(f, out var v)) row[f] = v;
                        data.Add(row);
                    }
                }
            }
            return Results.Json(new JsonObject { ["data"] = data });
        });

        api.MapPost("/stat-reports", (HttpContext ctx, ReportBody body) =>
        {
            if (body.ReportTp is null || !DateTimeOffset.TryParse(body.StatDt, out var statDt)) return Error(400, 11001, "reportTp and statDt are required");
            lock (state.Sync)
                return Json(ReportJson(state.CreateReportJob(Me(ctx).CustomerId, body.ReportTp, DateOnly.FromDateTime(statDt.UtcDateTime))));
        });

        api.MapGet("/stat-reports", (HttpContext ctx) =>
        {
            var cid = Me(ctx).CustomerId;
            lock (state.Sync)
                return Json(state.ReportJobs.Where(j => j.CustomerId == cid).Select(j => { state.Build(j, Origin(ctx)); return ReportJson(j); }).ToList());
        });

        api.MapGet("/stat-reports/{id:long}", (HttpContext ctx, long id) =>
        {
            lock (state.Sync)
            {
                if (MyJob(state, ctx, id) is not { } job) return NotFound(id.ToString());
                state.Build(job, Origin(ctx));
                return Json(ReportJson(job));
            }
        });

        api.MapDelete("/stat-reports/{id:long}", (HttpContext ctx, long id) =>
        {
            lock (state.Sync)
            {
                if (MyJob(state, ctx, id) is not { } job) return NotFound(id.ToString());
                state.ReportJobs.Remove(job);
                return Results.NoContent();
            }
        });

        api.MapGet("/report-download", (HttpContext ctx, string? authtoken) =>
        {
            var cid = Me(ctx).CustomerId;
            lock (state.Sync)
            {
                var job = state.ReportJobs.FirstOrDefault(j => j.Token == authtoken && j.CustomerId == cid && j.Status == "BUILT");
                if (job is null) return NotFound(authtoken);
                job.Downloads++;
                return Results.Text(state.ReportTsv(job), "text/tab-separated-values");
            }
        });

        // 연관 키워드: 힌트와 같은(또는 힌트를 담은) 키워드가 속한 주제의 행 전부.
        api.MapGet("/keywordstool", (string? hintKeywords, string? showDetail) =>
        {
            if (string.IsNullOrWhiteSpace(hintKeywords)) return Error(400, 11001, "hintKeywords is required");
            var hint = NaverApiState.Normalize(hintKeywords);
            lock (state.Sync)
            {
                var topics = state.KeywordTool.Where(r => NaverApiState.Normalize(r.RelKeyword).Contains(hint)).Select(r => r.Topic).ToHashSet();
                var list = new JsonArray(state.KeywordTool.Where(r => topics.Contains(r.Topic)).Select(r => (JsonNode)new JsonObject
                {
                    ["relKeyword"] = r.RelKeyword,
                    ["monthlyPcQcCnt"] = r.PcQc?.DeepClone(),
                    ["monthlyMobileQcCnt"] = r.MobileQc?.DeepClone(),
                    ["monthlyAvePcCtr"] = r.PcCtr,
                    ["monthlyAveMobileCtr"] = r.MobileCtr,
                }).ToArray());
                return Results.Json(new JsonObject { ["keywordList"] = list });
            }
        });

        api.MapGet("/ncc/targets", (HttpContext ctx, string? ownerId, string? types) =>
        {
            lock (state.Sync)
            {
                if (ownerId is null || MyGroup(state, ctx, ownerId) is not { } g) return NotFound(ownerId);
                var wanted = types is null || types.Split(',').Contains("TIME_WEEKLY_TARGET");
                return Json(wanted ? [TargetJson(g)] : Array.Empty<object>());
            }
        });

        api.MapPut("/ncc/targets/{id}", (HttpContext ctx, string id, TargetBody body) =>
        {
            lock (state.Sync)
            {
                var g = state.Adgroups.FirstOrDefault(x => "tgt-" + x.NccAdgroupId == id);
                if (g is null || MyGroup(state, ctx, g.NccAdgroupId) is null) return NotFound(id);
                if (body.Target is { } t && t.Any(kv => !DayKeys.Contains(kv.Key) || kv.Value is < 0 or >= 1 << 24))
                    return Error(400, 11001, "target: day keys MON..SUN with 24-hour masks");
                g.WeeklySchedule = body.Target;
                return Json(TargetJson(g));
            }
        });

        return app;
    }

    private static NaverApiState.Account Me(HttpContext ctx) => (NaverApiState.Account)ctx.Items[AccountKey]!;

    private static NaverApiState.NccAdgroup? MyGroup(NaverApiState state, HttpContext ctx, string id) =>
        state.Adgroups.FirstOrDefault(g => g.NccAdgroupId == id && g.CustomerId == Me(ctx).CustomerId);

    private static NaverApiState.ReportJob? MyJob(NaverApiState state, HttpContext ctx, long id) =>
        state.ReportJobs.FirstOrDefault(j => j.ReportJobId == id && j.CustomerId == Me(ctx).CustomerId);

    private static string Origin(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    private static object AdgroupJson(NaverApiState.NccAdgroup g) => new
    {
        nccAdgroupId = g.NccAdgroupId, nccCampaignId = g.NccCampaignId, customerId = long.Parse(g.CustomerId),
        name = g.Name, bidAmt = g.BidAmt, status = g.Status, userLock = g.UserLock,
    };

    private static object KeywordJson(NaverApiState.NccKeyword k) => new
    {
        nccKeywordId = k.NccKeywordId, nccAdgroupId = k.NccAdgroupId, keyword = k.Keyword, bidAmt = k.BidAmt,
        useGroupBidAmt = k.UseGroupBidAmt, userLock = k.UserLock, status = k.Status, links = k.Links,
    };

    private static JsonObject AdJson(NaverApiState.NccAd a, NaverApiState.NccAdgroup g)
    {
        var o = (JsonObject)a.Extra.DeepClone();
        o["nccAdId"] = a.NccAdId;
        o["nccAdgroupId"] = a.NccAdgroupId;
        o["customerId"] = long.Parse(g.CustomerId);
        o["type"] = a.Type;
        o["ad"] = a.Content.DeepClone();
        o["adAttr"] = new JsonObject { ["bidAmt"] = a.BidAmt, ["useGroupBidAmt"] = a.UseGroupBidAmt };
        o["inspectStatus"] = a.InspectStatus;
        o["status"] = a.UserLock ? "PAUSED" : "ELIGIBLE";
        o["userLock"] = a.UserLock;
        return o;
    }

    private static object ReportJson(NaverApiState.ReportJob j) => new
    {
        reportJobId = j.ReportJobId, reportTp = j.ReportTp, statDt = j.StatDt.ToString("yyyy-MM-dd") + "T00:00:00Z",
        status = j.Status, downloadUrl = j.DownloadUrl, regTm = j.RegTm.ToString("o"),
    };

    private static object TargetJson(NaverApiState.NccAdgroup g) => new
    {
        nccTargetId = "tgt-" + g.NccAdgroupId, ownerId = g.NccAdgroupId, targetTp = "TIME_WEEKLY_TARGET", target = g.WeeklySchedule,
    };

    private static IResult Json(object value) => Results.Json(value, StubHost.Json);

    private static IResult NotFound(string? id) => Error(404, 11005, "not found: " + id);

    private static IResult InvalidBid() => Error(400, 11010,
        $"bidAmt must be {NaverApiState.MinBid}..{NaverApiState.MaxBid} in steps of 10");

    private static IResult Error(int status, int code, string title) => Results.Json(new { code, title }, statusCode: status);
}
