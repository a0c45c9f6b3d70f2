/*
 * Turns model output text into a HomeBannerDesign and enforces its rules. Parse caps the length,
 * strips a surrounding Markdown code fence, and deserializes with options that reject unknown
 * properties. It then calls Validate, which checks colours, the element count, element bounds in
 * the 0–1 banner space, text content, and that no two text boxes overlap. Serialize uses the same
 * options, so its output uses the same property names Parse reads.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace HomeBanner.Server;

/// <summary>
/// JsonRequired makes a missing property a JsonException. Text, FontSize (48), Bold and Align
/// ("left") may be omitted.
/// </summary>
public sealed record HomeBannerDesign([property: JsonRequired] string Background, [property: JsonRequired] List<HomeBannerElement> Elements);
public sealed record HomeBannerElement(
    [property: JsonRequired] string Kind, [property: JsonRequired] float X, [property: JsonRequired] float Y,
    [property: JsonRequired] float Width, [property: JsonRequired] float Height, [property: JsonRequired] string Color,
    string? Text = null, float FontSize = 48, bool Bold = false, string Align = "left");

public static class HomeBannerDesignParser
{
    public static HomeBannerDesign Parse(string text)
    {
        // The length is measured before trimming, so surrounding whitespace counts toward the
        // 24,000-character cap.
        if (text.Length > 24_000) throw new InvalidDataException("模型返回内容过长。");
        text = text.Trim();
        if (text.StartsWith("```", StringComparison.Ordinal) && text.EndsWith("```", StringComparison.Ordinal))
        {
            var first = text.IndexOf('\n');
            // Drops the opening fence line, such as "```json", and the closing three backticks.
            // Without a newline the text is left unchanged and then fails to parse.
            if (first >= 0) text = text[(first + 1)..^3].Trim();
        }
        HomeBannerDesign design;
        // A JSON null literal deserializes to null and is reported as no design. Missing required
        // or unknown members raise JsonException, which is rewrapped below.
        try { design = JsonNode.Parse(text)?.Deserialize<HomeBannerDesign>(JsonOptions) ?? throw new InvalidDataException("模型未返回设计。"); }
        catch (JsonException ex) { throw new InvalidDataException("模型返回的设计 JSON 无效。", ex); }
        Validate(design);
        return design;
    }

    public static string Serialize(HomeBannerDesign design) => JsonSerializer.Serialize(design, JsonOptions);

    public static void Validate(HomeBannerDesign design)
    {
        if (!ValidColor(design.Background) || design.Elements is null || design.Elements.Count is < 1 or > 32)
        {
            throw new InvalidDataException("背景或元素数量无效。");
        }
        foreach (var element in design.Elements)
        {
            if (element is null || element.Kind is not ("text" or "rectangle" or "ellipse") || !ValidColor(element.Color) ||
                !float.IsFinite(element.X) || !float.IsFinite(element.Y) || !float.IsFinite(element.Width) || !float.IsFinite(element.Height) ||
                element.X < 0 || element.Y < 0 || element.Width <= 0 || element.Height <= 0 ||
                element.X + element.Width > 1.00001f || element.Y + element.Height > 1.00001f)
            {
                throw new InvalidDataException("设计元素类型、颜色或边界无效。");
            }
            if (element.Kind == "text" &&
                (string.IsNullOrWhiteSpace(element.Text) || element.Text.Length > 500 ||
                 !float.IsFinite(element.FontSize) || element.FontSize is < 10 or > 400 ||
                 element.Align is not ("left" or "center" or "right") ||
                 element.Text.Any(c => char.IsControl(c) && c != '\n')))
            {
                throw new InvalidDataException("文字内容或字号无效。");
            }
        }
        var text = design.Elements.Where(e => e.Kind == "text").ToArray();
        if (text.Length == 0) throw new InvalidDataException("幻灯片必须包含文字。");
        for (var a = 0; a < text.Length; a++)
        {
            for (var b = a + 1; b < text.Length; b++)
            {
                // Strict comparisons treat shared edges as not overlapping. A box spanning 0.1 to
                // 0.5 next to one starting at 0.5 passes.
                if (text[a].X < text[b].X + text[b].Width && text[b].X < text[a].X + text[a].Width &&
                    text[a].Y < text[b].Y + text[b].Height && text[b].Y < text[a].Y + text[a].Height)
                {
                    throw new InvalidDataException("文字区域重叠，请重新生成。");
                }
            }
        }
    }

    /// <summary>
    /// The value must be exactly '#' plus six hex digits of either case, such as "#1A2b3C". "#fff"
    /// and eight-digit alpha forms fail.
    /// </summary>
    private static bool ValidColor(string? value) =>
        value is { Length: 7 } && value[0] == '#' && value.AsSpan(1).IndexOfAnyExcept(HexDigits) < 0;

    private static readonly SearchValues<char> HexDigits = SearchValues.Create("0123456789abcdefABCDEF");
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };
}
