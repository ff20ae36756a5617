/*
 * Registers the search-ad API stack into the container. Options are bound from the "NaverApi"
 * section. The named HttpClient reads those options for its address and timeout and sends every
 * request through the signing handler. One NaverApiClient singleton holds that client, and the
 * per-area services are registered as singletons against their interfaces. The credential
 * provider, storage and account services it also registers are singletons too. The same collection
 * is returned, so calls can be chained.
 */
using System;
using System.Net.Http;
using BeltaVex.Infrastructure.Storage;
using BeltaVex.Services;
using BeltaVex.Services.Accounts;
using BeltaVex.Services.AutoBid;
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
using Serilog;
using BeltaVex.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace BeltaVex.Infrastructure.DI;

public static class NaverApiRegistration
{
    /// <summary>서명 핸들러가 붙은 검색광고 API 호출용 HttpClient 이름.</summary>
    public const string HttpClientName = "NaverSearchAd";

    public static IServiceCollection RegisterNaverApi(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The IOptions<NaverApiOptions> resolved when the HttpClient and the NaverApiClient are
        // built reads its values from this binding.
        services.Configure<NaverApiOptions>(configuration.GetSection("NaverApi"));

        services.AddSingleton<MutableCredentialProvider>();
        // The interface is resolved through the concrete registration, so both resolve to one
        // shared instance. Credentials changed through MutableCredentialProvider are therefore
        // seen by every consumer of INaverApiCredentialProvider. A separate AddSingleton<I,
        // MutableCredentialProvider> would create a second, unlinked instance.
        services.AddSingleton<INaverApiCredentialProvider>(sp => sp.GetRequiredService<MutableCredentialProvider>());

        services.AddSingleton<AppDataPaths>();
        services.AddSingleton<AccountVault>();
        services.AddSingleton<AccountFolderStore>();
        services.AddSingleton<INaverApiAuthValidator, NaverApiAuthValidator>();
        services.AddSingleton<IKeywordDataStore, SqliteKeywordStore>();
        services.AddSingleton<ISettingsStore, SqliteSettingsStore>();
        services.AddSingleton<ILoginStore, SqliteLoginStore>();
        services.AddSingleton<AccountManager>();

        // The handler is registered as transient because IHttpClientFactory builds a new handler
        // for each handler chain it creates.
        services.AddTransient<NaverApiSigningHandler>();

        services.AddHttpClient(HttpClientName, (sp, client) =>
        {
            var opts = sp.GetRequiredService<IOptions<NaverApiOptions>>().Value;
            // BaseUrl must be an absolute URI. An empty or relative value makes new Uri throw when
            // the client is created.
            client.BaseAddress = new Uri(opts.BaseUrl);
            // For example, a RequestTimeoutSec of 30 gives each request a 30-second limit.
            client.Timeout = TimeSpan.FromSeconds(opts.RequestTimeoutSec);
        })
        .AddHttpMessageHandler<NaverApiSigningHandler>();

        services.AddSingleton<INaverApiClient>(sp =>
        {
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            // The named client is created once here and kept by the singleton. The signing handler
            // chain attached to it is therefore fixed for the client's lifetime.
            return new NaverApiClient(
                factory.CreateClient(HttpClientName),
                sp.GetRequiredService<IOptions<NaverApiOptions>>(),
                sp.GetRequiredService<ILogger<NaverApiClient>>());
        });

        // Every API-area service below is a singleton. Each instance is shared for the whole run,
        // so it must not hold per-request state.
        services.AddSingleton<ICampaignService, CampaignService>();
        services.AddSingleton<IAdgroupService, AdgroupService>();
        services.AddSingleton<IAdService, AdService>();
        services.AddSingleton<IKeywordService, KeywordService>();
        services.AddSingleton<IKeywordToolService, KeywordToolService>();
        services.AddSingleton<IBizmoneyService, BizmoneyService>();
        services.AddSingleton<IStatService, StatService>();
        services.AddSingleton<IEstimateService, EstimateService>();
        services.AddSingleton<IStatReportService, StatReportService>();
        services.AddSingleton<IKeywordReportService, KeywordReportService>();
        services.AddSingleton<ITargetService, TargetService>();

        return services;
    }
}
