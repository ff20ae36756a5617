// Stand-in for the search-results pages the rank tracker reads (RankTrackerService in
// src/Services/Tracking). Not the real search site: each page is computed from SearchState and the
// search-ad API stand-in's state, so a bid raised through the API moves the ad up on the next look.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using StubServer.NaverApi;

namespace StubServer.Search;

public static class SearchEndpoints
{
    /// <summary>GET /search.naver?where={ad|shopping|place, m_ prefix on mobile}&amp;query=</summary>
    public static WebApplication MapSearch(this WebApplication app, JsonObject seed)
    {
        var state = new SearchState(seed["search"]);
        app.MapGet("/search.naver", (string? where, string? query) =>
        {
            where = string.IsNullOrEmpty(where) ? "ad" : where;
            query ??= "";
            if (!state.TryTake(where, query))
                return Results.Text("too many requests", statusCode: 429);
            var mobile = where.StartsWith("m_", StringComparison.Ordinal);
            var type = mobile ? where[2..] : where;

            var naver = app.Services.GetRequiredService<NaverApiState>();
            List<SearchState.ListedAd> ads;
            lock (naver.Sync)
            {
                var competitors = type == "ad"
                    ? PowerLinkCompetitors(naver, query, mobile)
                    : state.Competitors(type, query);
                // Highest bid first; on equal bids the competitor, listed first, keeps its place.
                ads = competitors
                    .Concat(OwnAds(naver, type, query, mobile))
                    .OrderByDescending(a => a.Bid)
                    .Take(state.Slots(mobile))
                    .ToList();
            }
            return Results.Content(Page(query, type, ads), "text/html; charset=utf-8");
        });
        return app;
    }

    private static string Page(string query, string type, IReadOnlyList<SearchState.ListedAd> ads)
    {
        var q = WebUtility.HtmlEncode(query);
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html lang=\"ko\">\n<head><meta charset=\"utf-8\"><title>")
          .Append(q).Append(" : 검색결과</title></head>\n<body>\n<div id=\"main_pack\">\n");
        if (ads.Count > 0)
        {
            var heading = type switch { "shopping" => "쇼핑검색 광고", "place" => "플레이스 광고", _ => "파워링크" };
            sb.Append("<section class=\"sc_ad\" data-where=\"").Append(type).Append("\">\n<h2>").Append(heading).Append("</h2>\n<ul class=\"lst_ad\">\n");
            foreach (var ad in ads)
            {
                sb.Append("<li class=\"ad_item\" data-ad-id=\"").Append(WebUtility.HtmlEncode(ad.Id)).Append("\">")
                  .Append("<a class=\"lnk_tit\" href=\"").Append(WebUtility.HtmlEncode(ad.Url)).Append("\">")
                  .Append(WebUtility.HtmlEncode(ad.Title)).Append("</a></li>\n");
            }
            sb.Append("</ul>\n</section>\n");
        }
        sb.Append("<section class=\"sc_web\"><h2>웹문서</h2><ul class=\"lst_total\"><li class=\"bx\">")
          .Append(q).Append("</li></ul></section>\n</div>\n</body>\n</html>\n");
        return sb.ToString();
    }

    /// <summary>Other advertisers' PowerLink bids for the keyword and device, as the API stand-in holds them.</summary>
    private static IEnumerable<SearchState.ListedAd> PowerLinkCompetitors(NaverApiState naver, string query, bool mobile)
    {
        var q = NaverApiState.Normalize(query);
        var device = mobile ? "MOBILE" : "PC";
        return naver.Competitors
            .Where(c => NaverApiState.Normalize(c.Keyword) == q && string.Equals(c.Device, device, StringComparison.OrdinalIgnoreCase))
            .Select(c => new SearchState.ListedAd("ext-" + c.Name, c.Bid, c.Name, ""))
            .ToList();
    }

    /// <summary>
    /// The seeded accounts' ads that show for the query: PowerLink keywords with that text, shopping and
    /// place ads whose product or place names contain it. An ad that is off, or whose group or campaign
    /// is paused or off, does not show.
    /// </summary>
    private static List<SearchState.ListedAd> OwnAds(NaverApiState naver, string type, string query, bool mobile)
    {
        var q = NaverApiState.Normalize(query);
        var campaignTp = type switch { "shopping" => "SHOPPING", "place" => "PLACE", _ => "WEB_SITE" };
        var groups = naver.Adgroups
            .Where(g => Running(g.Status, g.UserLock))
            .Where(g => naver.Campaigns.Any(c => c.NccCampaignId == g.NccCampaignId && c.CampaignTp == campaignTp && Running(c.Status, c.UserLock)))
            .ToDictionary(g => g.NccAdgroupId);
        if (type == "ad")
        {
            return naver.Keywords
                .Where(k => groups.ContainsKey(k.NccAdgroupId) && Running(k.Status, k.UserLock) && NaverApiState.Normalize(k.Keyword) == q)
                .Select(k => new SearchState.ListedAd(
                    PageId(k.NccKeywordId),
                    k.UseGroupBidAmt ? groups[k.NccAdgroupId].BidAmt : k.BidAmt,
                    k.Keyword,
                    k.Links.GetValueOrDefault(mobile ? "mobile" : "pc") ?? ""))
                .ToList();
        }
        return naver.Ads
            .Where(a => groups.ContainsKey(a.NccAdgroupId) && !a.UserLock && NaverApiState.Normalize(Names(a)).Contains(q))
            .Select(a => new SearchState.ListedAd(
                PageId(a.NccAdId),
                // Place ads are ordered by their group's bid (the group bid is what is set for them).
                type == "place" || a.UseGroupBidAmt ? groups[a.NccAdgroupId].BidAmt : a.BidAmt ?? groups[a.NccAdgroupId].BidAmt,
                (string?)a.Content["productName"] ?? (string?)a.Content["name"] ?? "",
                ""))
            .ToList();
    }

    private static bool Running(string status, bool userLock) => !userLock && string.Equals(status, "ELIGIBLE", StringComparison.OrdinalIgnoreCase);

    /// <summary>The ad's product or place names and category, joined.</summary>
    private static string Names(NaverApiState.NccAd ad) => string.Join(' ',
        ad.Content.Concat(ad.Extra["referenceData"] as JsonObject ?? [])
            .Where(kv => kv.Key is "productName" or "name" or "productTitle" or "category")
            .Select(kv => (string?)kv.Value ?? ""));

    /// <summary>Pages show an id without its short type prefix ("nkw-", "nad-").</summary>
    private static string PageId(string id)
    {
        var dash = id.IndexOf('-');
        return dash > 0 && dash < 5 ? id[(dash + 1)..] : id;
    }
}
