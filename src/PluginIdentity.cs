/*
 * Fixed identity values for the plugin; Kind picks the SVG or raster path in
 * DesignService.SaveAsync.
 */
namespace HomeBanner.Server;

public static class PluginIdentity
{
    public const string Id = "home-banner";
    public const string Name = "AI首页banner生成";
    public const string Tool = "generate_cms_banner";
    public const string Version = "1.2.4";
    public const string Feature = "home-banner.core";
    public static readonly string Kind = "banner";
}
