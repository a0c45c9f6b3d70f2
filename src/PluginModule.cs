/*
 * Registers the plug-in's services and answers its HTTP requests by matching method and path,
 * deserializing the body with SettingsStore's strict JSON options and dispatching to SettingsStore
 * or DesignService. Whatever object comes back is written as JSON, while an unmatched route yields
 * 404. The listed exception types become a JSON error body with status 409 or 400.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TG.Agent.Common.Dtos.Plugins;
using TG.Agent.Plugins;
namespace HomeBanner.Server;

public sealed partial class PluginModule : IHotPluginModule
{
    public PluginDescriptor Descriptor=>new(PluginIdentity.Id,PluginIdentity.Name,PluginIdentity.Version,"","",[new PluginFeature(PluginIdentity.Feature,PluginIdentity.Name,[],true)],[]);

    public void ConfigureServices(IServiceCollection services,IConfiguration configuration)
    {
        // SettingsStore, DesignGate and HomeBannerRenderer are singletons, so one instance of
        // each, including the store's semaphore, is shared by all requests; the scoped services
        // come fresh from each request's RequestServices.
        services.AddSingleton<SettingsStore>();
        services.AddSingleton<DesignGate>();
        services.AddScoped<DesignService>();
        services.AddScoped<IPluginToolProvider,DesignTools>();
        services.AddSingleton<HomeBannerRenderer>();
        services.AddScoped<HomeBannerService>();
    }

    /// <summary>
    /// Returning null accepts any host configuration; plug-in settings are instead validated when
    /// saved through PUT /configuration.
    /// </summary>
    public string? ValidateConfiguration(IReadOnlyDictionary<string,string?> values) => null;

    public void ConfigureApplication(IApplicationBuilder application)
    {
        // Run makes this the terminal handler, so every request reaching the plug-in ends here,
        // including unknown paths.
        application.Run(HandleRequestAsync);
    }

    /// <summary>
    /// Serves the plug-in's own requests; the path is relative to where the host mounts the plug-in.
    /// </summary>
    private static async Task HandleRequestAsync(HttpContext context)
    {
        var services=context.RequestServices;
        var ct=context.RequestAborted;
        try
        {
            // Each body is read only inside the arm that matched, so an unknown route never
            // touches the body; the default arm's null marks that case.
            object? result=(context.Request.Method,context.Request.Path.Value) switch
            {
                ("GET","/configuration")=>await services.GetRequiredService<SettingsStore>().ReadAsync(ct),
                ("PUT","/configuration")=>await services.GetRequiredService<SettingsStore>().SaveAsync(await ReadAsync<ConfigurationRequest>(context),ct),
                ("POST","/generate")=>await services.GetRequiredService<DesignService>().GenerateAsync(await ReadAsync<DesignRequest>(context),ct),
                ("POST","/save")=>await services.GetRequiredService<DesignService>().SaveAsync(await ReadAsync<SaveRequest>(context),ct),
                ("POST","/simulate")=>await SimulateAsync(services,await ReadAsync<SimulationRequest>(context),ct),
                _=>null
            };
            // Passing the runtime type serializes the concrete record's members rather than
            // treating the value as a bare object.
            if(result is null) context.Response.StatusCode=StatusCodes.Status404NotFound;
            else await context.Response.WriteAsJsonAsync(result,result.GetType(),SettingsStore.Json,ct);
        }
        catch(Exception ex) when(ex is ArgumentException or InvalidDataException or JsonException or FormatException or SixLabors.ImageSharp.ImageFormatException or InvalidOperationException)
        {
            // InvalidOperationException comes from a stale revision in SettingsStore.SaveAsync, so
            // 409 tells the client to reload; the other listed types mean bad input and give 400,
            // and any unlisted exception, cancellation included, propagates to the host.
            context.Response.StatusCode=ex is InvalidOperationException?StatusCodes.Status409Conflict:StatusCodes.Status400BadRequest;
            await context.Response.WriteAsJsonAsync(new{error=ex.Message},SettingsStore.Json,ct);
        }
    }

    /// <summary>
    /// A body that is the JSON literal null deserializes to null and is turned into
    /// ArgumentException, giving 400.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpContext context)=>
        await JsonSerializer.DeserializeAsync<T>(context.Request.Body,SettingsStore.Json,context.RequestAborted)??throw new ArgumentException("请求内容不能为空。");

    /// <summary>
    /// The supplied call key must equal the saved one by ordinal, case-sensitive comparison, so
    /// saved "banner" against "Banner" gives 400; an empty image string becomes a null background
    /// URL.
    /// </summary>
    private static async Task<DesignResult> SimulateAsync(IServiceProvider services,SimulationRequest request,CancellationToken ct)
    {
        var configuration=await services.GetRequiredService<SettingsStore>().ReadAsync(ct);
        if(configuration.Settings.CallKey!=request.CallKey) throw new ArgumentException("调用标识不正确。");
        return await services.GetRequiredService<DesignService>().GenerateAsync(new DesignRequest(request.Text,BackgroundImageUrl:string.IsNullOrEmpty(request.Image)?null:request.Image),ct);
    }
}
