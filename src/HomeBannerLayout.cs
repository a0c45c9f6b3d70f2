/*
 * Maps a placement name to a reserved text region in 0–1 banner coordinates and checks that every
 * text element of a design fits inside it. "auto" imposes no region.
 */
namespace HomeBanner.Server;

public sealed record HomeBannerTextArea(float X, float Y, float Width, float Height);

public static class HomeBannerLayout
{
    public static HomeBannerTextArea? TextArea(string placement) => placement switch
    {
        "auto" => null,
        "left" => new(0.06f, 0.15f, 0.46f, 0.70f),
        "right" => new(0.48f, 0.15f, 0.46f, 0.70f),
        "center" => new(0.18f, 0.15f, 0.64f, 0.70f),
        _ => throw new ArgumentException("文字布局仅支持 auto、left、right 或 center。"),
    };

    public static void Validate(HomeBannerDesign design, string placement)
    {
        var area = TextArea(placement);
        if (area is null) return;
        foreach (var text in design.Elements.Where(e => e.Kind == "text"))
        {
            // Each edge allows 0.00001 of slack for float rounding. For "left" the region spans x
            // 0.06–0.52 and y 0.15–0.85.
            if (text.X < area.X - 0.00001f || text.Y < area.Y - 0.00001f ||
                text.X + text.Width > area.X + area.Width + 0.00001f ||
                text.Y + text.Height > area.Y + area.Height + 0.00001f)
            {
                throw new InvalidDataException("文字超出约定留白区域，请调整设计要求后重试。");
            }
        }
    }
}
