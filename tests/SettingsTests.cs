/*
 * Tests of the configuration endpoint. Reads fall back to defaults when no settings file exists,
 * and a write succeeds only when it carries the revision of the state it read.
 */
using System.Security.Cryptography;
using HomeBanner.Server;

namespace HomeBanner.Tests;

public sealed class SettingsTests
{
    [Fact]
    public async Task Settings_read_as_defaults_then_save_only_with_the_revision_read()
    {
        using var host = new TestHost();
        var (status, read) = await host.SendAsync("GET", "/configuration");
        Assert.Equal(200, status);
        // With no settings file yet, the revision is empty and the defaults are returned.
        Assert.Equal("", read.GetProperty("revision").GetString());
        Assert.Equal(new PluginSettings().CallKey, read.GetProperty("settings").GetProperty("callKey").GetString());

        var request = new ConfigurationRequest("", new PluginSettings(CallKey: "banner_key"));
        var (saved, body) = await host.SendAsync("PUT", "/configuration", request);
        Assert.Equal(200, saved);
        var file = await File.ReadAllBytesAsync(Path.Combine(host.Directory, "data", "settings.json"));
        // The revision is the uppercase hex SHA-256 of the exact bytes of the saved file.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(file)), body.GetProperty("revision").GetString());
        Assert.Equal("banner_key", body.GetProperty("settings").GetProperty("callKey").GetString());

        // Sending the request again carries the old empty revision, which no longer matches, so
        // the write is refused with 409.
        var (stale, error) = await host.SendAsync("PUT", "/configuration", request);
        Assert.Equal(409, stale);
        Assert.Equal("配置已变化，请重新加载。", error.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Settings_with_an_invalid_call_key_are_refused()
    {
        using var host = new TestHost();
        var (status, _) = await host.SendAsync("PUT", "/configuration", new ConfigurationRequest("", new PluginSettings(CallKey: "1bad")));
        Assert.Equal(400, status);
        // A refused key must leave no settings file behind.
        Assert.False(File.Exists(Path.Combine(host.Directory, "data", "settings.json")));
    }
}
