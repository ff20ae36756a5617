using BeltaVex.Infrastructure;
using BeltaVex.Infrastructure.DI;
using BeltaVex.Infrastructure.Storage;
using BeltaVex.Services;
using BeltaVex.Services.AutoBid;
using BeltaVex.Services.ClientPresence;
using BeltaVex.Services.Session;
using BeltaVex.Services.Storage;
using BeltaVex.Services.Tracking;
using BeltaVex.Services.Update;
using BeltaVex.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BeltaVex.Tests;

/// <summary>
/// The program's services as RegisterAppServices joins them, less the windows (which fail to load here),
/// with the host's configuration and logging, every server setting pointed at the stand-in.
/// </summary>
internal static class AppServices
{
    /// <summary>One retry after a short wait, instead of two after 1.5 s, for the results pages' 429.</summary>
    public static readonly IReadOnlyDictionary<string, string?> QuickRankRetries = new Dictionary<string, string?>
    {
        ["RankTracker:MaxRetries"] = "1",
        ["RankTracker:RetryDelayMs"] = "10",
    };

    /// <param name="baseUrl">The stand-in's address (a test that calls no server may give any loopback address).</param>
    /// <param name="user">The signed-in user whose data folder AppDataPaths uses.</param>
    /// <param name="settings">More configuration values.</param>
    /// <param name="overrides">Registrations a test puts after the program's (e.g. a TimeProvider).</param>
    public static ServiceProvider Build(string baseUrl, string? user = null,
        IEnumerable<KeyValuePair<string, string?>>? settings = null, Action<IServiceCollection>? overrides = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Api:BaseUrl"] = baseUrl,
            ["NaverApi:BaseUrl"] = baseUrl,
            ["RankTracker:BaseUrl"] = baseUrl,
        }).AddInMemoryCollection(settings ?? []).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);

        services.Configure<AppSettings>(configuration.GetSection("App"));
        services.Configure<ApiSettings>(configuration.GetSection("Api"));
        services.Configure<RankTrackerOptions>(configuration.GetSection("RankTracker"));
        // 프로그램처럼 뒤의 싱글턴 등록이 이긴다: 이 형식화 클라이언트는 쓰이지 않는다
        services.AddHttpClient<INaverAdApiService, NaverAdApiService>(client =>
        {
            client.BaseAddress = new Uri("https://api.naver.com/");
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        services.AddHttpClient<IZentelinApiService, ZentelinApiService>(client =>
        {
            client.BaseAddress = new Uri(AppUrls.Normalize(configuration["Api:BaseUrl"]) ?? AppUrls.ApiBaseUrl);
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        services.AddSingleton<AuthTokenStore>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddHostedService<UpdateBackgroundService>();
        services.AddSingleton<INaverAdApiService, NaverAdApiService>();
        services.AddSingleton<IRankTrackerService, RankTrackerService>();
        services.AddSingleton<AutoBidSettings>();
        services.AddSingleton<IBidLogFileStore, BidLogFileStore>();
        services.AddSingleton<IAutoBidEngine, AutoBidEngine>();
        services.AddSingleton<IClientPresenceService, ClientPresenceService>();
        services.AddSingleton<ISessionWatchService, SessionWatchService>();
        services.RegisterNaverApi(configuration);
        services.AddTransient<LoginViewModel>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<BatchChangeViewModel>();
        services.AddTransient<AdImportViewModel>();
        services.AddTransient<BidLogViewModel>();
        services.AddTransient<AutoBidViewModel>();
        services.AddTransient<KeywordReportViewModel>();
        services.AddTransient<ScheduleTargetViewModel>();
        services.AddTransient<StatChartViewModel>();
        overrides?.Invoke(services);

        var sp = services.BuildServiceProvider();
        if (user != null) sp.GetRequiredService<AppDataPaths>().SetUser(user);
        return sp;
    }
}
