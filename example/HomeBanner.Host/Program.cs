// Example host: loads the plug-in, supplies the host's services (stand-ins from stubs/TG.Agent),
// mounts its requests, invokes its tools over HTTP and serves the media folder.
using System.Text.Json;
using HomeBanner.Server;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.FileProviders;
using TG.Agent.Host;
using TG.Agent.Plugins;

var builder = WebApplication.CreateBuilder(args);
var module = new PluginModule();
var error = module.ValidateConfiguration(builder.Configuration.GetSection("Plugin").GetChildren().ToDictionary(x => x.Key, x => x.Value));
if (error is not null)
{
    Console.Error.WriteLine(error);
    return 1;
}
var media = Path.GetFullPath(builder.Configuration["MediaDirectory"] ?? "media");
Directory.CreateDirectory(media);
builder.Services.AddPluginHost(Path.GetFullPath(builder.Configuration["DataDirectory"] ?? "data"), media);
module.ConfigureServices(builder.Services, builder.Configuration);

var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(media), RequestPath = "/cms-media" });
app.Map("/plugins/" + module.Descriptor.Id, module.ConfigureApplication);
app.MapPost("/tools/{name}", async (string name, Dictionary<string, JsonElement> arguments, HttpContext context) =>
{
    var tool = context.RequestServices.GetServices<IPluginToolProvider>().SelectMany(p => p.GetTools()).FirstOrDefault(t => t.Name == name);
    if (tool is null) return Results.NotFound();
    try
    {
        var result = await tool.InvokeAsync(new AIFunctionArguments(arguments.ToDictionary(x => x.Key, x => (object?)x.Value)) { Services = context.RequestServices }, context.RequestAborted);
        return Results.Content(result is JsonElement { ValueKind: JsonValueKind.String } text ? text.GetString() : JsonSerializer.Serialize(result), "application/json");
    }
    catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException)
    {
        // An agent host hands a tool's error back to the caller as its result.
        return Results.BadRequest(new { error = ex.Message });
    }
});
app.Run();
return 0;
