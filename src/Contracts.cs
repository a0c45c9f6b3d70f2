/*
 * Request, save and simulation records exchanged as JSON by the plug-in endpoints, plus stored
 * settings whose constructor defaults supply omitted values.
 */
namespace HomeBanner.Server;

public sealed record PluginSettings(string DisplayName = PluginIdentity.Name, string CallKey = PluginIdentity.Tool, string Message = "清晰、简洁、专业，准确呈现用户指定的文字与主题。");

public sealed record ConfigurationRequest(string Revision, PluginSettings Settings);
public sealed record SaveRequest(DesignResult Image, string FileName, string AltText);

public sealed record SimulationRequest(string CallKey, string Text, string Image);
