// Stand-in server for the outside hosts the program talks to. Not the real services: its state lives
// in memory, loaded from seed.json, and every answer is computed from that state and the requests taken.
using System.Text.Json;
using System.Text.Json.Nodes;
using StubServer.Backend;
using StubServer.NaverApi;

namespace StubServer;

public static class StubHost
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Builds the server from the seed beside it; each part maps its own routes.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();

        builder.Services.AddBackend(seed);
        builder.Services.AddNaverApi(seed);

        var app = builder.Build();
        app.MapBackend();
        app.MapNaverApi();
        Search.SearchEndpoints.MapSearch(app, seed);
        return app;
    }
}
