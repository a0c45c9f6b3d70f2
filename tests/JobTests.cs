using System.Text.Json;
using HomeBanner.Server;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TG.Agent.Plugins;

namespace HomeBanner.Tests;

public sealed class JobTests
{
    [Fact]
    public void Plugin_loads_with_its_tools_under_its_feature()
    {
        using var host = new TestHost();
        var descriptor = new PluginModule().Descriptor;
        Assert.Equal("home-banner", descriptor.Id);
        Assert.Null(new PluginModule().ValidateConfiguration(new Dictionary<string, string?>()));
        using var scope = host.Services.CreateScope();
        // Assert.Single fails unless the plug-in registers exactly one tool provider, and that
        // provider's FeatureId must name a feature of the descriptor.
        var provider = Assert.Single(scope.ServiceProvider.GetServices<IPluginToolProvider>());
        Assert.Contains(descriptor.Features, f => f.Id == provider.FeatureId);
        Assert.Equal(PluginIdentity.Tool, Assert.Single(provider.GetTools()).Name);
    }

    [Fact]
    public async Task Banner_tool_draws_text_over_the_background_saves_it_and_needs_a_background()
    {
        var ai = new TestHost.RecordingAiService();
        using var host = new TestHost(services => services.AddSingleton<IPluginAiService>(ai));
        using var scope = host.Services.CreateScope();
        var tool = scope.ServiceProvider.GetServices<IPluginToolProvider>().SelectMany(p => p.GetTools()).Single(t => t.Name == PluginIdentity.Tool);
        var arguments = new AIFunctionArguments
        {
            ["requirement"] = "春季新品发布会\n全场八折", ["fileName"] = "spring.png", ["altText"] = "春季新品",
            ["width"] = 1280, ["height"] = 400, ["backgroundImageUrl"] = host.AddBackground(),
            ["productImageUrl"] = "/cms-media/product.png",
        };
        // The tool's result is a JSON string whose text is itself the saved media record, so it is
        // parsed twice.
        var result = JsonDocument.Parse(((JsonElement)(await tool.InvokeAsync(arguments))!).GetString()!).RootElement;
        Assert.Equal("spring.png", result.GetProperty("fileName").GetString());
        // The returned url ends in the stored file name, which is joined onto the media folder to
        // read the bytes back.
        var bytes = await File.ReadAllBytesAsync(Path.Combine(host.Media, Path.GetFileName(result.GetProperty("url").GetString()!)));
        Assert.Equal((1280, 400, "image/png"), TestHost.Describe(bytes));
        using var image = Image.Load<Rgba32>(bytes);
        // The corner pixel must still show the plain background colour, so no drawn text may reach
        // it.
        Assert.Equal(Color.LightSkyBlue.ToPixel<Rgba32>(), image[2, 2]);
        Assert.Contains(Enumerable.Range(0, 600).SelectMany(x => Enumerable.Range(60, 140).Select(y => image[x, y])), p => p.R < 100 && p.G < 100);
        // Both URLs go to the model in one call, with the background first and the product second.
        Assert.Equal(["/cms-media/background.png", "/cms-media/product.png"], ai.ImageUrls);

        arguments.Remove("backgroundImageUrl");
        // ThrowsAnyAsync also accepts types derived from ArgumentException.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => tool.InvokeAsync(arguments).AsTask());
    }

    [Fact]
    public async Task Generate_returns_a_png_and_refuses_at_once_when_both_slots_are_taken()
    {
        using var host = new TestHost();
        // The arguments are the requirement, a width of 960, a height of 320, the background and
        // right-hand text placement.
        var request = new DesignRequest("夏日清凉节\n满 200 减 50", 960, 320, host.AddBackground(), TextPlacement: "right");
        var (status, body) = await host.SendAsync("POST", "/generate", request);
        Assert.Equal(200, status);
        Assert.Equal((960, 320, "image/png"), TestHost.Describe(Convert.FromBase64String(body.GetProperty("imageBase64").GetString()!)));

        // The gate is resolved from the root provider, so the test depends on requests seeing this
        // same instance.
        var gate = host.Services.GetRequiredService<DesignGate>();
        // Taking both slots by hand leaves none free, so the next generate call gets 409 at once
        // instead of waiting.
        gate.Slots.Wait();
        gate.Slots.Wait();
        Assert.Equal(409, (await host.SendAsync("POST", "/generate", request)).Status);
    }

    [Fact]
    public async Task Save_stores_a_generated_png_and_refuses_bytes_that_are_no_image()
    {
        using var host = new TestHost();
        // The whole generate reply is passed back unchanged as the image of the save request.
        var (_, generated) = await host.SendAsync("POST", "/generate", new DesignRequest("夏日清凉节", 640, 240));
        var (status, media) = await host.SendAsync("POST", "/save", new { image = generated, fileName = "summer.png", altText = "夏日" });
        Assert.Equal(200, status);
        Assert.Equal(("summer.png", "image/png"), (media.GetProperty("fileName").GetString(), media.GetProperty("contentType").GetString()));
        var stored = new FileInfo(Path.Combine(host.Media, Path.GetFileName(media.GetProperty("url").GetString()!)));
        // The length reported in the reply must equal the size of the file written to the media
        // folder.
        Assert.Equal(stored.Length, media.GetProperty("length").GetInt64());

        // These bytes are text that is only labelled image/png, and the declared type alone must
        // not get them stored.
        var text = new DesignResult(Convert.ToBase64String("not an image"u8.ToArray()), "image/png", 640, 240);
        Assert.Equal(400, (await host.SendAsync("POST", "/save", new SaveRequest(text, "x.png", "x"))).Status);
    }

    [Fact]
    public async Task Simulate_needs_the_configured_call_key()
    {
        using var host = new TestHost();
        // An empty revision matches settings that were never saved, so this write succeeds and
        // stores the key.
        await host.SendAsync("PUT", "/configuration", new ConfigurationRequest("", new PluginSettings(CallKey: "banner_key")));
        var (status, body) = await host.SendAsync("POST", "/simulate", new SimulationRequest("banner_key", "模拟调用", host.AddBackground()));
        Assert.Equal(200, status);
        // The simulation request gives no size, and the image comes back at 1920 by 600.
        Assert.Equal((1920, 600, "image/png"), TestHost.Describe(Convert.FromBase64String(body.GetProperty("imageBase64").GetString()!)));
        // After another key is saved, the default key no longer matches, and the call is refused
        // with 400.
        Assert.Equal(400, (await host.SendAsync("POST", "/simulate", new SimulationRequest(new PluginSettings().CallKey, "模拟调用", ""))).Status);
    }

    [Fact]
    public async Task Generate_and_save_checks_the_file_name_before_generating()
    {
        using var host = new TestHost();
        using var scope = host.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<HomeBannerService>();
        // The background is missing, so only a check made before generation can give the file-name error.
        var request = new HomeBannerRequest("新品上市", 640, 240, "/cms-media/missing.png", "left");
        // The name carries a folder part, so it is refused with a message beginning 文件名.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => service.GenerateAndSaveAsync(request, "banners/new.png", null, default));
        Assert.StartsWith("文件名", error.Message);

        // The with expression swaps in an existing background and leaves the other request fields
        // unchanged.
        var media = await service.GenerateAndSaveAsync(request with { BackgroundImageUrl = host.AddBackground() }, "new.png", "新品", default);
        Assert.Equal("new.png", media.FileName);
        Assert.Equal((640, 240, "image/png"), TestHost.Describe(await File.ReadAllBytesAsync(Path.Combine(host.Media, Path.GetFileName(media.Url)))));
    }
}
