using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using HomeBanner.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TG.Agent.Host;
using TG.Agent.Plugins;

namespace HomeBanner.Tests;

/// <summary>
/// Joins the plug-in as the host does: host services on a temporary folder, the plug-in's services
/// and its request pipeline.
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder, so tests running in parallel never share settings or
    /// media.
    /// </summary>
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "home-banner-" + Guid.NewGuid().ToString("N"));
    public string Media => Path.Combine(Directory, "media");
    public ServiceProvider Services { get; }
    private readonly RequestDelegate pipeline;

    /// <param name="configure">Replaces host services after the stand-ins are registered.</param>
    public TestHost(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection().AddPluginHost(Path.Combine(Directory, "data"), Media);
        configure?.Invoke(services);
        var module = new PluginModule();
        module.ConfigureServices(services, new ConfigurationBuilder().Build());
        Services = services.BuildServiceProvider();
        // No Map is applied here, so request paths are given without the /plugins/<id> prefix that
        // the example host adds.
        var application = new ApplicationBuilder(Services);
        module.ConfigureApplication(application);
        pipeline = application.Build();
    }

    public async Task<(int Status, JsonElement Body)> SendAsync(string method, string path, object? body = null)
    {
        // Each request gets its own scope, disposed once the response has been read.
        using var scope = Services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Request.Method = method;
        context.Request.Path = path;
        // The plug-in's own serializer options are used, so property names match what its
        // endpoints read.
        context.Request.Body = new MemoryStream(body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body, SettingsStore.Json));
        context.Response.Body = new MemoryStream();
        await pipeline(context);
        var text = Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray());
        // An empty response body gives a default element; Clone keeps the element valid after its
        // document is gone.
        return (context.Response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>Writes a plain background photo into the media folder and returns its URL.</summary>
    public string AddBackground(string name = "background.png")
    {
        System.IO.Directory.CreateDirectory(Media);
        // A uniform 800 by 400 image, which overwrites any earlier file with the same name.
        using var image = new Image<Rgba32>(800, 400, Color.LightSkyBlue);
        image.SaveAsPng(Path.Combine(Media, name));
        return "/cms-media/" + name;
    }

    /// <summary>The stand-in AI service, keeping the image URLs that each call hands to the model.</summary>
    public sealed class RecordingAiService : IPluginAiService
    {
        public List<string> ImageUrls { get; } = [];
        public Task<JsonNode> CompleteJsonAsync(string instruction, string context, IReadOnlyList<string> imageUrls, CancellationToken ct)
        {
            ImageUrls.AddRange(imageUrls);
            return new DesignAiService().CompleteJsonAsync(instruction, context, imageUrls, ct);
        }
    }

    public static (int Width, int Height, string? Type) Describe(byte[] bytes)
    {
        var info = Image.Identify(bytes);
        return (info.Width, info.Height, info.Metadata.DecodedImageFormat?.DefaultMimeType);
    }

    public void Dispose()
    {
        Services.Dispose();
        // The provider is disposed before the folder is deleted recursively.
        if (System.IO.Directory.Exists(Directory)) System.IO.Directory.Delete(Directory, true);
    }
}
