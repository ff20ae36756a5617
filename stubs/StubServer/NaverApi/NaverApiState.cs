// Stand-in for the Naver search-ad API (part A of shared/stub-server.md): the state behind the routes
// in NaverApiEndpoints.cs. Not the real service: accounts, campaigns, groups, keywords, ads, competitor
// bids, keyword-tool rows, daily stats and search-term report rows come from seed.json ("naver");
// bids, locks, schedules and report jobs change with the requests taken. All collections are public
// so other parts (search results for rank tracking) and tests can read them; lock on Sync first.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StubServer.NaverApi;

public sealed class NaverApiState
{
    public sealed record Account(string CustomerId, string ApiKey, string SecretKey)
    {
        public long Bizmoney { get; set; }
    }

    public sealed class NccCampaign
    {
        public required string CustomerId { get; init; }
        public required string NccCampaignId { get; init; }
        public required string Name { get; init; }
        public required string CampaignTp { get; init; }
        public string Status { get; set; } = "ELIGIBLE";
        public bool UserLock { get; set; }
    }

    public sealed class NccAdgroup
    {
        public required string CustomerId { get; init; }
        public required string NccAdgroupId { get; init; }
        public required string NccCampaignId { get; init; }
        public required string Name { get; init; }
        public long BidAmt { get; set; }
        public string Status { get; set; } = "ELIGIBLE";
        public bool UserLock { get; set; }
        /// <summary>TIME_WEEKLY_TARGET: day key (MON…SUN) → 24-bit hour mask; null = no hour limit.</summary>
        public Dictionary<string, int>? WeeklySchedule { get; set; }
    }

    public sealed class NccKeyword
    {
        public required string NccKeywordId { get; init; }
        public required string NccAdgroupId { get; init; }
        public required string Keyword { get; init; }
        public long BidAmt { get; set; }
        public bool UseGroupBidAmt { get; set; }
        public bool UserLock { get; set; }
        public string Status { get; set; } = "ELIGIBLE";
        public Dictionary<string, string> Links { get; init; } = [];
    }

    public sealed class NccAd
    {
        public required string NccAdId { get; init; }
        public required string NccAdgroupId { get; init; }
        public required string Type { get; init; }
        public long? BidAmt { get; set; }
        public bool UseGroupBidAmt { get; set; } = true;
        public bool UserLock { get; set; }
        public string InspectStatus { get; set; } = "APPROVED";
        /// <summary>The ad content ("ad") and the other fields as the API gives them (referenceData …).</summary>
        public JsonObject Content { get; init; } = [];
        public JsonObject Extra { get; init; } = [];
    }

    /// <summary>An advertiser outside the seeded accounts bidding on a keyword for a device (PC, MOBILE).</summary>
    public sealed record Competitor(string Keyword, string Device, string Name, long Bid);

    /// <summary>A keyword-tool row; rows of one topic are related. Counts stay as given ("&lt; 10" strings too).</summary>
    public sealed record RelatedKeyword(string Topic, string RelKeyword, JsonNode? PcQc, JsonNode? MobileQc, double PcCtr, double MobileCtr);

    /// <summary>One day of an entity's performance, that many days before today.</summary>
    public sealed record DailyStat(string Id, int DaysAgo, long ImpCnt, long ClkCnt, long SalesAmt, double Ccnt, long RevAmt);

    /// <summary>A search term that showed an ad, that many days before today (KST): a SHOPPINGKEYWORD_DETAIL row.</summary>
    public sealed record SearchTerm(string AdgroupId, string AdId, string Query, int DaysAgo, long ImpCnt, long ClkCnt);

    public sealed class ReportJob
    {
        public required long ReportJobId { get; init; }
        public required string CustomerId { get; init; }
        public required string ReportTp { get; init; }
        public required DateOnly StatDt { get; init; }
        public required DateTimeOffset RegTm { get; init; }
        public string Status { get; set; } = "REGIST";
        public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        public string? DownloadUrl { get; set; }
        public int Downloads { get; set; }
    }

    public object Sync { get; } = new();
    public List<Account> Accounts { get; } = [];
    public List<NccCampaign> Campaigns { get; } = [];
    public List<NccAdgroup> Adgroups { get; } = [];
    public List<NccKeyword> Keywords { get; } = [];
    public List<NccAd> Ads { get; } = [];
    public List<Competitor> Competitors { get; } = [];
    public List<RelatedKeyword> KeywordTool { get; } = [];
    public List<DailyStat> Stats { get; } = [];
    public List<SearchTerm> SearchTerms { get; } = [];
    public List<ReportJob> ReportJobs { get; } = [];
    private long _nextJobId = 1000;

    public const long MinBid = 70, MaxBid = 100_000;

    public NaverApiState(JsonNode? seed)
    {
        foreach (var a in Items(seed, "accounts"))
            Accounts.Add(new Account(S(a, "customerId"), S(a, "apiKey"), S(a, "secretKey")) { Bizmoney = (long?)a["bizmoney"] ?? 0 });
        foreach (var c in Items(seed, "campaigns"))
            Campaigns.Add(new NccCampaign
            {
                CustomerId = S(c, "customerId"), NccCampaignId = S(c, "nccCampaignId"), Name = S(c, "name"),
                CampaignTp = S(c, "campaignTp"), Status = (string?)c["status"] ?? "ELIGIBLE", UserLock = (bool?)c["userLock"] ?? false,
            });
        foreach (var g in Items(seed, "adgroups"))
        {
            var campaignId = S(g, "nccCampaignId");
            Adgroups.Add(new NccAdgroup
            {
                CustomerId = Campaigns.First(c => c.NccCampaignId == campaignId).CustomerId,
                NccAdgroupId = S(g, "nccAdgroupId"), NccCampaignId = campaignId, Name = S(g, "name"),
                BidAmt = (long?)g["bidAmt"] ?? MinBid, Status = (string?)g["status"] ?? "ELIGIBLE", UserLock = (bool?)g["userLock"] ?? false,
                WeeklySchedule = g["weeklySchedule"]?.AsObject().ToDictionary(kv => kv.Key, kv => (int)kv.Value!),
            });
        }
        foreach (var k in Items(seed, "keywords"))
            Keywords.Add(new NccKeyword
            {
                NccKeywordId = S(k, "nccKeywordId"), NccAdgroupId = S(k, "nccAdgroupId"), Keyword = S(k, "keyword"),
                BidAmt = (long?)k["bidAmt"] ?? MinBid, UseGroupBidAmt = (bool?)k["useGroupBidAmt"] ?? false,
                UserLock = (bool?)k["userLock"] ?? false, Status = (string?)k["status"] ?? "ELIGIBLE",
                Links = k["links"]?.AsObject().ToDictionary(kv => kv.Key, kv => (string)kv.Value!) ?? [],
            });
        foreach (var a in Items(seed, "ads"))
            Ads.Add(new NccAd
            {
                NccAdId = S(a, "nccAdId"), NccAdgroupId = S(a, "nccAdgroupId"), Type = S(a, "type"),
                BidAmt = (long?)a["bidAmt"], UseGroupBidAmt = (bool?)a["useGroupBidAmt"] ?? true, UserLock = (bool?)a["userLock"] ?? false,
                Content = a["ad"]?.DeepClone().AsObject() ?? [], Extra = a["extra"]?.DeepClone().AsObject() ?? [],
            });
        foreach (var c in Items(seed, "competitors"))
            Competitors.Add(new Competitor(S(c, "keyword"), S(c, "device"), S(c, "name"), (long)c["bid"]!));
        foreach (var r in Items(seed, "keywordTool"))
            KeywordTool.Add(new RelatedKeyword(S(r, "topic"), S(r, "relKeyword"), r["monthlyPcQcCnt"]?.DeepClone(),
                r["monthlyMobileQcCnt"]?.DeepClone(), (double?)r["monthlyAvePcCtr"] ?? 0, (double?)r["monthlyAveMobileCtr"] ?? 0));
        foreach (var s in Items(seed, "stats"))
            Stats.Add(new DailyStat(S(s, "id"), (int)s["daysAgo"]!, (long?)s["impCnt"] ?? 0, (long?)s["clkCnt"] ?? 0,
                (long?)s["salesAmt"] ?? 0, (double?)s["ccnt"] ?? 0, (long?)s["revAmt"] ?? 0));
        foreach (var t in Items(seed, "searchTerms"))
            SearchTerms.Add(new SearchTerm(S(t, "adgroupId"), S(t, "adId"), S(t, "query"), (int)t["daysAgo"]!,
                (long?)t["impCnt"] ?? 0, (long?)t["clkCnt"] ?? 0));
    }

    /// <summary>The account whose key signed the request, or null when the key, customer or signature is wrong.</summary>
    public Account? Authenticate(string? timestamp, string? apiKey, string? customer, string? signature, string method, string path)
    {
        var account = Accounts.FirstOrDefault(a => a.ApiKey == apiKey);
        if (account is null || account.CustomerId != customer || string.IsNullOrEmpty(timestamp) || string.IsNullOrEmpty(signature))
            return null;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(account.SecretKey));
        var expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{timestamp}.{method}.{path}")));
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(signature)) ? account : null;
    }

    /// <summary>The customer owning a campaign, group, keyword or ad id (null when none does).</summary>
    public string? OwnerOf(string id)
    {
        var groupId = Keywords.FirstOrDefault(k => k.NccKeywordId == id)?.NccAdgroupId
            ?? Ads.FirstOrDefault(a => a.NccAdId == id)?.NccAdgroupId ?? id;
        return Adgroups.FirstOrDefault(g => g.NccAdgroupId == groupId)?.CustomerId
            ?? Campaigns.FirstOrDefault(c => c.NccCampaignId == id)?.CustomerId;
    }

    public static bool ValidBid(long bid) => bid is >= MinBid and <= MaxBid && bid % 10 == 0;

    /// <summary>The bid that would hold the given position: just above the competitor in that place, else the minimum.</summary>
    public long AveragePositionBid(string customerId, string keyword, string device, int position)
    {
        var key = Normalize(keyword);
        // 다른 광고주: 시드의 경쟁 입찰 + 다른 계정이 같은 키워드에 건 입찰.
        var others = Competitors.Where(c => Normalize(c.Keyword) == key && string.Equals(c.Device, device, StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Bid)
            .Concat(Keywords.Where(k => Normalize(k.Keyword) == key && OwnerOf(k.NccKeywordId) != customerId && !k.UserLock).Select(k => k.BidAmt))
            .OrderByDescending(b => b).ToList();
        return position >= 1 && position <= others.Count ? Math.Min(MaxBid, others[position - 1] + 10) : MinBid;
    }

    public ReportJob CreateReportJob(string customerId, string reportTp, DateOnly statDt)
    {
        var job = new ReportJob { ReportJobId = ++_nextJobId, CustomerId = customerId, ReportTp = reportTp, StatDt = statDt, RegTm = DateTimeOffset.UtcNow };
        ReportJobs.Add(job);
        return job;
    }

    /// <summary>Builds a registered job on its first look: BUILT with a download URL when the day has rows, else NONE.</summary>
    public void Build(ReportJob job, string origin)
    {
        if (job.Status != "REGIST") return;
        var rows = ReportRows(job).Any();
        job.Status = rows ? "BUILT" : "NONE";
        if (rows) job.DownloadUrl = $"{origin}/report-download?authtoken={job.Token}";
    }

    /// <summary>The SHOPPINGKEYWORD_DETAIL TSV: date, customer, campaign, group, search term, ad, channel, hour, region, media, device, impressions, clicks, cost.</summary>
    public string ReportTsv(ReportJob job) => string.Concat(ReportRows(job).Select(r =>
    {
        var g = Adgroups.First(x => x.NccAdgroupId == r.AdgroupId);
        return string.Join('\t', job.StatDt.ToString("yyyyMMdd"), job.CustomerId, g.NccCampaignId, g.NccAdgroupId, r.Query, r.AdId,
            "-", "-", "-", "-", "P", r.ImpCnt, r.ClkCnt, r.ClkCnt * 100) + "\n";
    }));

    private IEnumerable<SearchTerm> ReportRows(ReportJob job) => job.ReportTp != "SHOPPINGKEYWORD_DETAIL" ? [] :
        SearchTerms.Where(t => KstToday.AddDays(-t.DaysAgo) == job.StatDt && OwnerOf(t.AdgroupId) == job.CustomerId);

    public static DateOnly KstToday => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(9));

    public static string Normalize(string s) => new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    private static IEnumerable<JsonNode> Items(JsonNode? seed, string key) => seed?[key]?.AsArray().Select(n => n!) ?? [];

    private static string S(JsonNode n, string key) => (string?)n[key] ?? string.Empty;
}
