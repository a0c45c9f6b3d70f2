// Stand-in for the host's plug-in contracts (TG.Agent.Plugins): only the members the plug-in uses.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TG.Agent.Common.Dtos.Cms;
using TG.Agent.Common.Dtos.Plugins;

namespace TG.Agent.Plugins;

public interface IHotPluginModule
{
    PluginDescriptor Descriptor { get; }
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);
    string? ValidateConfiguration(IReadOnlyDictionary<string, string?> values);
    void ConfigureApplication(IApplicationBuilder application);
}

public interface IPluginHostServices
{
    IServiceProvider Services { get; }
}

public interface IPluginDesignHost
{
    Task<byte[]> ReadImageAsync(string url, CancellationToken ct);
    Task<CmsMediaDto> SaveRasterAsync(byte[] bytes, int width, int height, string fileName, string? altText, CancellationToken ct);
    Task<CmsMediaDto> SaveSvgAsync(string text, string fileName, string? altText, CancellationToken ct);
}

public interface IPluginAiService
{
    Task<JsonNode> CompleteJsonAsync(string instruction, string context, IReadOnlyList<string> imageUrls, CancellationToken ct);
}

public interface IPluginToolProvider
{
    string FeatureId { get; }
    IEnumerable<AIFunction> GetTools();
}

public sealed record PluginDeploymentContext(string DataDirectory);
