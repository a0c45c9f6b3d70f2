// Stand-in for the host's AI service: no model runs here, so the design is built from the request's
// own context (requirement, size and text area) instead of being proposed by a model.
using System.Text.Json.Nodes;
using TG.Agent.Plugins;

namespace TG.Agent.Host;

public sealed class DesignAiService : IPluginAiService
{
    public Task<JsonNode> CompleteJsonAsync(string instruction, string context, IReadOnlyList<string> imageUrls, CancellationToken ct)
    {
        var request = JsonNode.Parse(context)!;
        var lines = request["requirement"]!.GetValue<string>().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var height = request["height"]!.GetValue<int>();
        var area = request["textArea"];
        // Without a text area the slide less a margin of 0.06 at the sides and 0.1 above and below.
        float x = area?["x"]!.GetValue<float>() ?? 0.06f, y = area?["y"]!.GetValue<float>() ?? 0.1f;
        float width = area?["width"]!.GetValue<float>() ?? 0.88f, depth = area?["height"]!.GetValue<float>() ?? 0.8f;
        var align = request["textPlacement"]?.GetValue<string>() switch { "right" => "right", "center" => "center", _ => "left" };
        var elements = new JsonArray();
        var subtitle = string.Join('\n', lines.Skip(1));
        var titleDepth = subtitle.Length == 0 ? depth : depth * 0.5f;
        elements.Add(Text(lines[0], x, y, width, titleDepth, height * 0.12f, true, align));
        if (subtitle.Length > 0) elements.Add(Text(subtitle, x, y + titleDepth, width, depth - titleDepth, height * 0.06f, false, align));
        return Task.FromResult<JsonNode>(new JsonObject { ["background"] = "#FFFFFF", ["elements"] = elements });
    }

    private static JsonObject Text(string text, float x, float y, float width, float height, float fontSize, bool bold, string align) => new()
    {
        ["kind"] = "text", ["x"] = x, ["y"] = y, ["width"] = width, ["height"] = height, ["color"] = "#1F2937",
        ["text"] = text[..Math.Min(text.Length, 500)], ["fontSize"] = Math.Clamp(fontSize, 10, 400), ["bold"] = bold, ["align"] = align,
    };
}
