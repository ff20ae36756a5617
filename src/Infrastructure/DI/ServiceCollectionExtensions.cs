/*
 * Wires the application's services into the container. It binds three configuration sections and
 * registers two typed HttpClients, the token store, and the update service with its background
 * host. It also registers the rank, auto-bid, presence and session services, then calls
 * RegisterNaverApi for the search-ad stack. View models and windows are registered as transient,
 * so each resolve yields a new instance. AppSettings and ApiSettings below are the shapes bound
 * from the "App" and "Api" sections.
 */
using System;
using System.Net.Http;
using BeltaVex.Services;
using BeltaVex.Services.AutoBid;
using BeltaVex.Services.ClientPresence;
using BeltaVex.Services.NaverApi;
using BeltaVex.Services.NaverApi.Adgroups;
using BeltaVex.Services.NaverApi.Ads;
using BeltaVex.Services.NaverApi.Auth;
using BeltaVex.Services.NaverApi.Bizmoney;
using BeltaVex.Services.NaverApi.Campaigns;
using BeltaVex.Services.NaverApi.Estimates;
using BeltaVex.Services.NaverApi.Keywords;
using BeltaVex.Services.NaverApi.Reports;
using BeltaVex.Services.NaverApi.Stats;
using BeltaVex.Services.NaverApi.Targets;
using BeltaVex.Services.Storage;
using BeltaVex.Services.Session;
using BeltaVex.Services.Tracking;
using BeltaVex.Services.Update;
using Serilog;
using BeltaVex.ViewModels;
using BeltaVex.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace BeltaVex.Infrastructure.DI;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// A missing "App", "Api" or "RankTracker" section leaves the bound options at their property
    /// defaults.
    /// </summary>
    public static IServiceCollection RegisterAppServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<AppSettings>(configuration.GetSection("App"));
        services.Configure<ApiSettings>(configuration.GetSection("Api"));
        services.Configure<RankTrackerOptions>(configuration.GetSection("RankTracker"));

        // HttpClient
        services.AddHttpClient<INaverAdApiService, NaverAdApiService>(client =>
        {
            // This base address is fixed in code and is not read from configuration.
            client.BaseAddress = new Uri("https://api.naver.com/");
            client.Timeout = TimeSpan.FromSeconds(30);
        });

        services.AddHttpClient<IZentelinApiService, ZentelinApiService>(client =>
        {
            // The raw "Api:BaseUrl" key goes through AppUrls.Normalize. When that returns null,
            // AppUrls.ApiBaseUrl is used instead.
            client.BaseAddress = new Uri(AppUrls.Normalize(configuration["Api:BaseUrl"]) ?? AppUrls.ApiBaseUrl);
            client.Timeout = TimeSpan.FromSeconds(30);
        });

        // 자체 백엔드 인증 토큰
        services.AddSingleton<AuthTokenStore>();

        // 자동 업데이트
        services.AddSingleton<IUpdateService, UpdateService>();
        // The hosted service starts with the host and runs in the background alongside the UI.
        services.AddHostedService<UpdateBackgroundService>();

        services.AddSingleton<INaverAdApiService, NaverAdApiService>();

        services.AddSingleton<IRankTrackerService, RankTrackerService>();

        // AutoBidSettings is registered as its concrete type. Every consumer that injects it
        // shares one instance, so a change made by one is seen by all.
        services.AddSingleton<AutoBidSettings>();
        services.AddSingleton<IBidLogFileStore, BidLogFileStore>();
        services.AddSingleton<IAutoBidEngine, AutoBidEngine>();
        services.AddSingleton<IClientPresenceService, ClientPresenceService>();
        services.AddSingleton<ISessionWatchService, SessionWatchService>();

        // 네이버 검색광고 API
        services.RegisterNaverApi(configuration);

        // ViewModels
        services.AddTransient<LoginViewModel>();
        // Being transient, each opened window gets its own view model, and no state carries over
        // between opens.
        services.AddTransient<MainViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<BatchChangeViewModel>();
        services.AddTransient<AdImportViewModel>();
        services.AddTransient<BidLogViewModel>();
        services.AddTransient<AutoBidViewModel>();
        services.AddTransient<KeywordReportViewModel>();
        services.AddTransient<ScheduleTargetViewModel>();
        services.AddTransient<StatChartViewModel>();

        // Views
        services.AddTransient<LoginWindow>();
        // A closed WPF Window cannot be shown again, so each open needs a fresh instance.
        // Transient registration provides that.
        services.AddTransient<MainWindow>();
        services.AddTransient<SettingsWindow>();
        services.AddTransient<BatchChangeWindow>();
        services.AddTransient<AdImportWindow>();
        services.AddTransient<BidLogWindow>();
        services.AddTransient<AutoBidWindow>();
        services.AddTransient<KeywordReportWindow>();
        services.AddTransient<ScheduleTargetWindow>();
        services.AddTransient<StatChartWindow>();

        return services;
    }
}

/// <summary>
/// Bound from the "App" section. Any key absent from configuration keeps the initializer value
/// below.
/// </summary>
public class AppSettings
{
    public string Version { get; set; } = "1.0.0";

    /// <summary>
    /// Velopack 업데이트 피드 URL.
    /// </summary>
    public string UpdateFeedUrl { get; set; } = string.Empty;

    /// <summary>
    /// 빌드 대상.
    /// </summary>
    public string BuildTarget { get; set; } = string.Empty;
}

public class ApiSettings
{
    /// <summary>
    /// This default applies only when "Api:BaseUrl" is absent. ApiKey stays empty unless
    /// configured.
    /// </summary>
    public string BaseUrl { get; set; } = "https://api.bidservice.example/";
    public string ApiKey { get; set; } = string.Empty;
}
