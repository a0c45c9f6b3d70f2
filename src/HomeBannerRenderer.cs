/*
 * Draws a parsed banner design to PNG bytes: an optional background photo is scaled and
 * center-cropped, rectangles and ellipses are painted, then each text element is fitted into its
 * box by shrinking the font. At most two renders run at once, and further callers wait on the
 * semaphore rather than failing.
 */
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace HomeBanner.Server;
public sealed class HomeBannerRenderer : IDisposable
{
    private readonly SemaphoreSlim slots = new(2);
    private static FontFamily ResolveFont()
    {
        // Uses the first installed family in this list order; with none installed, every render
        // fails.
        foreach (var name in new[] { "Microsoft YaHei", "Noto Sans CJK SC", "Noto Sans SC", "WenQuanYi Zen Hei", "PingFang SC", "SimHei" })
        {
            if (SystemFonts.TryGet(name, out var family)) return family;
        }
        throw new InvalidOperationException("服务器缺少中文字体，请安装 Microsoft YaHei 或 Noto Sans CJK SC 后重启。");
    }
    public async Task<byte[]> RenderAsync(HomeBannerDesign design, int width, int height, CancellationToken ct, byte[]? backgroundBytes = null)
    {
        // Reuses the service check so rendering enforces the same 320-4096 × 180-2160 size bounds.
        HomeBannerService.ValidateRequest(new("render", width, height, null, "auto"));
        HomeBannerDesignParser.Validate(design);
        await slots.WaitAsync(ct);
        try
        {
            var family = ResolveFont();
            // The design colour fills the canvas and shows only where the photo is absent or
            // transparent.
            using var image = new Image<Rgba32>(width, height, (Rgba32)Color.ParseHex(design.Background));
            if (backgroundBytes is not null)
            {
                await HomeBannerBackground.ValidateAsync(backgroundBytes, ct);
                using var input = new MemoryStream(backgroundBytes, writable: false);
                using var background = await Image.LoadAsync<Rgba32>(new DecoderOptions { MaxFrames = 1 }, input, ct);
                // Crop scales to cover the canvas and trims evenly: 1600×1200 onto 1920×600 scales
                // to 1920×1440 and cuts 420 rows top and bottom.
                background.Mutate(c => c.AutoOrient().Resize(
                    new ResizeOptions { Size = new(width, height), Mode = ResizeMode.Crop, Position = AnchorPositionMode.Center }));
                ct.ThrowIfCancellationRequested();
                image.Mutate(c => c.DrawImage(background, new Point(0, 0), 1f));
            }
            // OrderBy is stable, so shapes keep their array order and all text is drawn after
            // them.
            foreach (var element in design.Elements.OrderBy(e => e.Kind == "text" ? 1 : 0))
            {
                ct.ThrowIfCancellationRequested();
                // Normalized coordinates become pixels; x 0.06 on a 1920-wide banner starts at
                // 115.2.
                var box = new RectangleF(element.X * width, element.Y * height,
                    element.Width * width, element.Height * height);
                var color = Color.ParseHex(element.Color);
                if (element.Kind == "rectangle") image.Mutate(c => c.Fill(color, box));
                else if (element.Kind == "ellipse") image.Mutate(c =>
                    c.Fill(color, new EllipsePolygon(box.X + box.Width / 2, box.Y + box.Height / 2,
                        box.Width, box.Height)));
                else
                {
                    var size = Math.Min(element.FontSize, box.Height);
                    RichTextOptions? options = null;
                    // Steps down one point at a time from the smaller of fontSize and box height;
                    // fontSize 72 in a 180 px box starts at 72 and stops at the first size whose
                    // wrapped text fits.
                    for (; size >= 10f; size--)
                    {
                        ct.ThrowIfCancellationRequested();
                        options = new RichTextOptions(family.CreateFont(size, element.Bold ? FontStyle.Bold : FontStyle.Regular))
                        {
                            Origin = new PointF(box.X, box.Y), WrappingLength = box.Width,
                            TextAlignment = element.Align switch { "center" => TextAlignment.Center, "right" => TextAlignment.End, _ => TextAlignment.Start },
                            WordBreaking = WordBreaking.BreakAll
                        };
                        var measured = TextMeasurer.MeasureSize(element.Text!, options);
                        if (measured.Width <= box.Width && measured.Height <= box.Height) break;
                    }
                    // Reached with size 9 when even 10 points overflow, or when the starting size
                    // was already below 10 so the loop never ran.
                    if (size < 10f || options is null)
                        throw new InvalidDataException("文字无法容纳在设计区域内，请减少文案或扩大尺寸。");
                    image.Mutate(c => c.DrawText(options, element.Text!, color));
                }
            }
            using var output = new MemoryStream();
            await image.SaveAsPngAsync(output, ct);
            return output.ToArray();
        }
        finally { slots.Release(); }
    }
    public void Dispose() => slots.Dispose();
}
