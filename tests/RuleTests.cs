/*
 * Unit tests that use the plug-in's rule classes and renderer directly, without a host. They cover
 * parsing a model reply into a design, checking text against the placement area, mapping a
 * background URL to a stored file name, and rendering.
 */
using HomeBanner.Server;

namespace HomeBanner.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// One text element covering x from 0.1 to 0.5 and y from 0.2 to 0.5.
    /// </summary>
    private const string Title = "{\"kind\":\"text\",\"x\":0.1,\"y\":0.2,\"width\":0.4,\"height\":0.3,\"color\":\"#163E36\",\"text\":\"示例公司\",\"fontSize\":72,\"bold\":true}";

    /// <summary>
    /// Builds a design with one text element, whose y is always 0.2.
    /// </summary>
    private static HomeBannerDesign Design(float x, float width, float height, string text = "示例公司") =>
        new("#FFFFFF", [new HomeBannerElement("text", x, 0.2f, width, height, "#163E36", text)]);

    [Fact]
    public void Parser_reads_a_fenced_reply_and_refuses_overlapping_text_and_short_colours()
    {
        // The reply is wrapped in a json code fence, and it must still parse.
        var design = HomeBannerDesignParser.Parse("```json\n{\"background\":\"#EDF7F4\",\"elements\":[" + Title + "]}\n```");
        Assert.Equal("示例公司", Assert.Single(design.Elements).Text);
        // Two identical elements overlap completely, so the reply is refused.
        Assert.Throws<InvalidDataException>(() => HomeBannerDesignParser.Parse("{\"background\":\"#EDF7F4\",\"elements\":[" + Title + "," + Title + "]}"));
        // The three-digit colour #fff is refused, while the six-digit colours above pass.
        Assert.Throws<InvalidDataException>(() => HomeBannerDesignParser.Parse("{\"background\":\"#fff\",\"elements\":[" + Title + "]}"));
    }

    [Fact]
    public void Layout_refuses_text_outside_the_placement_area()
    {
        HomeBannerLayout.Validate(Design(0.1f, 0.4f, 0.3f), "left");
        // The element spans x from 0.1 to 0.5, which is accepted for left placement but not for
        // right.
        Assert.Throws<InvalidDataException>(() => HomeBannerLayout.Validate(Design(0.1f, 0.4f, 0.3f), "right"));
    }

    [Fact]
    public void Background_url_gives_the_stored_name_and_refuses_traversal()
    {
        // A subfolder after the prefix stays part of the stored name.
        Assert.Equal("banners/a.png", HomeBannerBackground.StoredName("/cms-media/banners/a.png"));
        Assert.Equal("a.png", HomeBannerBackground.StoredName("/static/upload/a.png"));
        // A parent-folder step and a full external URL are both refused.
        Assert.Throws<ArgumentException>(() => HomeBannerBackground.StoredName("/cms-media/../a.png"));
        Assert.Throws<ArgumentException>(() => HomeBannerBackground.StoredName("https://example.com/a.png"));
    }

    [Fact]
    public async Task Renderer_draws_a_png_of_the_asked_size_and_refuses_text_that_cannot_fit()
    {
        using var renderer = new HomeBannerRenderer();
        var png = await renderer.RenderAsync(Design(0.1f, 0.4f, 0.3f), 640, 360, CancellationToken.None);
        Assert.Equal((640, 360, "image/png"), TestHost.Describe(png));
        // 200 characters cannot fit a box of 5% by 5%, which is 32 by 18 pixels at 640 by 360.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            renderer.RenderAsync(Design(0.1f, 0.05f, 0.05f, new string('字', 200)), 640, 360, CancellationToken.None));
    }
}
