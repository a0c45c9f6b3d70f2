using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ImageSharp=SixLabors.ImageSharp.Image;
using TG.Agent.Common.Imaging;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using TG.Agent.Common.Dtos.Cms;
using TG.Agent.Common.Dtos.Plugins;
using TG.Agent.Plugins;
namespace HomeBanner.Server;

public sealed partial class PluginModule : IHotPluginModule
{
    /// <summary>
    /// The feature id here must match DesignTools.FeatureId for the tool to belong to this feature.
    /// </summary>
    public PluginDescriptor Descriptor=>new("home-banner","AI首页banner生成","1.2.4","","",[new PluginFeature("home-banner.core","AI首页banner生成",[],true)],[]);

    public void ConfigureServices(IServiceCollection services,IConfiguration configuration)
    {
        // SettingsStore and DesignGate are singletons because their semaphores must be shared by
        // all requests; per-scope instances would not serialize file access or limit concurrency.
        services.AddSingleton<SettingsStore>();
        services.AddSingleton<DesignGate>();
        services.AddScoped<DesignService>();
        services.AddScoped<IPluginToolProvider,DesignTools>();
        services.AddSingleton<HomeBannerRenderer>();
        services.AddScoped<HomeBannerService>();
    }

    public string? ValidateConfiguration(IReadOnlyDictionary<string,string?> values) => null;

    public void ConfigureApplication(IApplicationBuilder application)
    {
        // Run is terminal: every request reaching this branch goes to HandleRequestAsync and
        // nothing after it executes.
        application.Run(HandleRequestAsync);
    }
}
