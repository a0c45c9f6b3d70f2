// Stand-in for the host's plug-in descriptor types (TG.Agent.Common.Dtos.Plugins).
namespace TG.Agent.Common.Dtos.Plugins;

public sealed record PluginFeature(string Id, string Name, IReadOnlyList<string> Dependencies, bool EnabledByDefault);

public sealed record PluginDescriptor(string Id, string Name, string Version, string Description, string Author,
    IReadOnlyList<PluginFeature> Features, IReadOnlyList<string> Dependencies);
