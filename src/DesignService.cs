/*
 * Generates a banner through the home-banner pipeline and saves an image to the media library, and
 * offers both steps as one AI tool. DesignTools builds a DesignRequest from the tool arguments.
 * DesignService.GenerateAsync checks it, takes one of two shared DesignGate slots and delegates to
 * HomeBannerService. SaveAsync then checks the returned base64 image and passes it to
 * IPluginDesignHost. The PNG from the first call goes into the second unchanged.
 */
using System.Text;
using System.Text.Json;
using ImageSharp = SixLabors.ImageSharp.Image;
using TG.Agent.Common.Imaging;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;
using TG.Agent.Common.Dtos.Cms;
using TG.Agent.Plugins;

namespace HomeBanner.Server;

public sealed record DesignRequest(
    string Requirement,
    int Width = 1920,
    int Height = 600,
    string? BackgroundImageUrl = null,
    string? ProductImageUrl = null,
    string TextPlacement = "auto",
    string DesignKind = "logo");

public sealed record DesignResult(string ImageBase64, string ContentType, int Width, int Height);

public sealed class DesignGate : IDisposable
{
    /// <summary>
    /// Caps concurrent generation at two; slots are taken without waiting, so a third concurrent
    /// request fails at once instead of queueing.
    /// </summary>
    public SemaphoreSlim Slots { get; } = new(2);
    public void Dispose() => Slots.Dispose();
}

public sealed class DesignService
{
    private readonly IPluginHostServices host;
    private readonly DesignGate gate;
    private readonly SettingsStore settings;
    private readonly IServiceProvider services;
    public DesignService(IPluginHostServices host,DesignGate gate,SettingsStore settings,IServiceProvider services){ this.host=host; this.gate=gate; this.settings=settings; this.services=services; }

    public async Task<DesignResult> GenerateAsync(DesignRequest request,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // HomeBannerService.ValidateRequest, reached later, is stricter (width 320-4096, height
        // 180-2160), so a width of 100 passes here but is rejected there.
        if(string.IsNullOrWhiteSpace(request.Requirement)||request.Requirement.Length>4000||request.Width is <32 or >4096||request.Height is <32 or >2160)
            throw new ArgumentException("请填写设计要求（最多 4000 字）及有效尺寸（32-4096 × 32-2160）。");
        // The wait sits outside the try, so the Release in finally runs only once a slot was
        // actually taken; if WaitAsync throws on cancellation, nothing is released.
        if(!await gate.Slots.WaitAsync(0,ct)) throw new InvalidOperationException("当前生成任务较多，请稍后重试。");
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Five minutes bound the settings read and the whole generation; HomeBannerService adds
        // its own three-minute limit inside this.
        try{ timeout.CancelAfter(TimeSpan.FromMinutes(5));
            await settings.ReadAsync(timeout.Token);
            var result=await services.GetRequiredService<HomeBannerService>().GenerateAsync(new HomeBannerRequest(request.Requirement,request.Width,request.Height,request.BackgroundImageUrl,request.TextPlacement,request.ProductImageUrl),timeout.Token);
            // A timeout that expired just as generation returned surfaces as
            // OperationCanceledException rather than a result.
            timeout.Token.ThrowIfCancellationRequested();
            return new DesignResult(result.PngBase64,"image/png",result.Width,result.Height);
        }finally{ gate.Slots.Release(); }
    }

    public async Task<CmsMediaDto> SaveAsync(SaveRequest request,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The limit counts base64 characters: 28 × 1024 × 1024 characters decode to at most 21
        // MiB, since every 4 characters carry 3 bytes.
        if(request.Image is null || request.Image.ImageBase64 is null || request.Image.ImageBase64.Length>28*1024*1024) throw new ArgumentException("图片内容无效或过大。");
        var bytes=Convert.FromBase64String(request.Image.ImageBase64);
        var storage=host.Services.GetRequiredService<IPluginDesignHost>();
        // Kind is compared at run time: with "svg" only SVG text checked by SafeSvg.Validate is
        // saved, otherwise the raster checks below apply.
        if(PluginIdentity.Kind=="svg"){
            if(request.Image.ContentType!="image/svg+xml") throw new ArgumentException("只允许保存 SVG。");
            var text=SafeSvg.Validate(Encoding.UTF8.GetString(bytes));
            return await storage.SaveSvgAsync(text,request.FileName,request.AltText,ct);
        }
        await using var input=new MemoryStream(bytes,false);
        // Reads size and format without a full pixel decode, so oversized or non-image data is
        // rejected cheaply.
        var info=await ImageSharp.IdentifyAsync(input,ct);
        if(info.Width<32 || info.Width>4096 || info.Height<32 || info.Height>2160 || info.Metadata.DecodedImageFormat?.DefaultMimeType is not ("image/png" or "image/jpeg" or "image/webp"))
            throw new ArgumentException("图片格式或尺寸无效。");
        // The width and height passed on come from the image itself, not from the request.
        return await storage.SaveRasterAsync(bytes,info.Width,info.Height,request.FileName,request.AltText,ct);
    }
}

public sealed class DesignTools(IServiceProvider services):IPluginToolProvider
{
    public string FeatureId=>PluginIdentity.Feature;
    public IEnumerable<AIFunction> GetTools()=>[
        AIFunctionFactory.Create(async([Description("设计要求，准确指定文字原文、风格，最多 4000 字。")]string requirement,[Description("输出文件名，不含路径。")]string fileName,[Description("图片替代文本。")]string altText,CancellationToken ct,[Description("输出宽度，32-4096 像素。")]int width=1920,[Description("输出高度，32-2160 像素。")]int height=600,[Description("Banner 底图的真实媒体库 URL；SVG 不需要。Banner 自动生底图时先调用 generate_cms_image。")]string? backgroundImageUrl=null,[Description("产品首图必填：媒体库中真实产品照片 URL，会实际传给图像编辑模型。")]string? productImageUrl=null,[Description("Banner 文字布局 left/right/center，与生底图约定一致；文字区域分别 x=0.06-0.52 / 0.48-0.94 / 0.18-0.82，均 y=0.15-0.85。")]string textPlacement="left",[Description("SVG 类型 icon 或 logo，无需底图。")]string designKind="logo")=>{
            ArgumentException.ThrowIfNullOrWhiteSpace(backgroundImageUrl);
            // Accepts only left, right or center, matching the text regions listed in the
            // textPlacement description; the record default "auto" is rejected here.
            if(textPlacement is not ("left"or"right"or"center")) throw new ArgumentException("Banner 工具的文字布局必须与底图的 left/right/center 留白约定一致。");
            var service=services.GetRequiredService<DesignService>();
            var result=await service.GenerateAsync(new DesignRequest(requirement,width,height,backgroundImageUrl,productImageUrl,textPlacement,designKind),ct);
            // The result is saved at once, so a tool call either returns a stored media item or
            // throws.
            var media=await service.SaveAsync(new SaveRequest(result,fileName,altText),ct);
            // Returns the stored media fields plus the requested size, serialized with the
            // SettingsStore.Json options.
            return JsonSerializer.Serialize(new{media.Id,media.Url,media.OriginalUrl,media.FileName,media.ContentType,media.Length,width,height},SettingsStore.Json);
        },PluginIdentity.Tool,"用媒体库底图排版首页 Banner 标题、副标题，合成封面并另存媒体库。底图提示词须先约定 textPlacement 的留白；返回 id/url/originalUrl/fileName/contentType/length/width/height，不修改轮播，保存轮播时 showTitle=false。")
    ];
}
