// Stand-in for the host program's registrations of the services it hands to a plug-in; the example
// host and the tests both use it.
using Microsoft.Extensions.DependencyInjection;
using TG.Agent.Plugins;

namespace TG.Agent.Host;

public sealed class PluginHostServices(IServiceProvider services) : IPluginHostServices
{
    public IServiceProvider Services => services;
}

public static class PluginHost
{
    public static IServiceCollection AddPluginHost(this IServiceCollection services, string dataDirectory, string mediaDirectory) => services
        .AddSingleton(new PluginDeploymentContext(dataDirectory))
        .AddSingleton<IPluginHostServices>(provider => new PluginHostServices(provider))
        .AddSingleton<IPluginDesignHost>(new FolderMediaLibrary(mediaDirectory))
        .AddSingleton<IPluginAiService, DesignAiService>();
}
