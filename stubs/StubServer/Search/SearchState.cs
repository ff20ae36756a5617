// Stand-in for the search-results pages the rank tracker reads (RankTrackerService in
// src/Services/Tracking). Not the real search site: shopping and place competitors and the request
// limit come from seed.json ("search"); PowerLink competitors and the accounts' own ads come from the
// search-ad API stand-in's state (see SearchEndpoints).
using System.Text.Json.Nodes;
using StubServer.NaverApi;

namespace StubServer.Search;

public sealed class SearchState
{
    /// <summary>An ad as it shows on a results page.</summary>
    public sealed record ListedAd(string Id, long Bid, string Title, string Url);

    private sealed record Competitor(string Keyword, string Type, ListedAd Ad);

    private readonly List<Competitor> _competitors = [];
    private readonly Dictionary<string, int> _slots = new(StringComparer.Ordinal);
    private readonly int _requestsPerMinute;
    private readonly Dictionary<string, Queue<DateTime>> _requests = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public SearchState(JsonNode? seed)
    {
        _requestsPerMinute = (int?)seed?["requestsPerMinute"] ?? 60;
        _slots["pc"] = (int?)seed?["slots"]?["pc"] ?? 10;
        _slots["mobile"] = (int?)seed?["slots"]?["mobile"] ?? 5;
        foreach (var c in seed?["competitors"]?.AsArray() ?? [])
        {
            var ad = new ListedAd((string)c!["id"]!, (long)c["bid"]!, (string?)c["title"] ?? "", (string?)c["url"] ?? "");
            _competitors.Add(new Competitor(NaverApiState.Normalize((string)c["keyword"]!), (string)c["type"]!, ad));
        }
    }

    /// <summary>How many ads a page shows on this device; the rest do not show.</summary>
    public int Slots(bool mobile) => _slots[mobile ? "mobile" : "pc"];

    /// <summary>
    /// Counts a request for one page; false once that page was asked for more than the limit within
    /// the last minute (the search site answers 429 then).
    /// </summary>
    public bool TryTake(string where, string keyword)
    {
        var key = where + "|" + NaverApiState.Normalize(keyword);
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            if (!_requests.TryGetValue(key, out var times)) _requests[key] = times = new Queue<DateTime>();
            while (times.Count > 0 && now - times.Peek() > TimeSpan.FromMinutes(1)) times.Dequeue();
            if (times.Count >= _requestsPerMinute) return false;
            times.Enqueue(now);
            return true;
        }
    }

    /// <summary>Shopping or place competitor ads held in the seed for a keyword ("shopping", "place").</summary>
    public IEnumerable<ListedAd> Competitors(string type, string keyword)
    {
        var k = NaverApiState.Normalize(keyword);
        return _competitors.Where(c => c.Type == type && c.Keyword == k).Select(c => c.Ad);
    }
}
