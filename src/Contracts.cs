using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ImageSharp = SixLabors.ImageSharp.Image;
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

/// <summary>
/// Defaults are used when no settings file exists; they must satisfy SettingsStore.Validate,
/// including the CallKey pattern.
/// </summary>
public sealed record PluginSettings(string DisplayName = "AI首页banner生成", string CallKey = "generate_cms_banner", string Message = "清晰、简洁、专业，准确呈现用户指定的文字与主题。");

/// <summary>
/// Revision is the hex SHA-256 of the stored file, or empty when none exists; saves must echo the
/// revision they read.
/// </summary>
public sealed record ConfigurationRequest(string Revision, PluginSettings Settings);
public sealed record SaveRequest(DesignResult Image, string FileName, string AltText);

public sealed record SimulationRequest(string CallKey, string Text, string Image);
