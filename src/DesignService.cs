using System.Text.Json.Nodes;

namespace HomeBanner.Server;

/// <summary>
/// The defaults give a 1920×600 banner with automatic text placement; DesignKind defaults to
/// "logo".
/// </summary>
public sealed record DesignRequest(
    string Requirement,
    int Width = 1920,
    int Height = 600,
    string? BackgroundImageUrl = null,
    string? ProductImageUrl = null,
    string TextPlacement = "auto",
    string DesignKind = "logo");

public sealed record DesignResult(string ImageBase64, string ContentType, int Width, int Height);
