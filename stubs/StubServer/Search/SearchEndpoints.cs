// Stand-in for the search-results pages the rank tracker reads (RankTrackerService in
// src/Services/Tracking). Not the real search site: each page is computed from SearchState and the
// search-ad API stand-in's state, so a bid raised through the API moves the ad up on the next look.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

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

            // Highest bid first; on equal bids the ad listed earlier keeps its place.
            var ads = state.Competitors(type, query)
                .Concat(OwnAds(app.Services, type, query))
                .OrderByDescending(a => a.Bid)
                .Take(state.Slots(mobile))
                .ToList();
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

    /// <summary>The accounts' own ads that show for a keyword (PENDING: read from the search-ad API stand-in).</summary>
    private static IEnumerable<SearchState.ListedAd> OwnAds(IServiceProvider services, string type, string keyword) => [];
}
