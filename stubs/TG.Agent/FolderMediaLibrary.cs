// Stand-in for the host's CMS media library: keeps the media in one folder, served at /cms-media/.
using System.Text;
using TG.Agent.Common.Dtos.Cms;
using TG.Agent.Plugins;

namespace TG.Agent.Host;

public sealed class FolderMediaLibrary(string directory) : IPluginDesignHost
{
    public Task<byte[]> ReadImageAsync(string url, CancellationToken ct)
    {
        var name = url.StartsWith("/cms-media/", StringComparison.Ordinal) ? url[11..]
            : url.StartsWith("/static/upload/", StringComparison.Ordinal) ? url[15..] : null;
        var path = name is null ? null : Path.Combine(directory, name);
        if (path is null || !File.Exists(path)) throw new FileNotFoundException("媒体文件不存在。", url);
        return File.ReadAllBytesAsync(path, ct);
    }

    public Task<CmsMediaDto> SaveRasterAsync(byte[] bytes, int width, int height, string fileName, string? altText, CancellationToken ct)
    {
        var (extension, contentType) = bytes switch
        {
            [0x89, 0x50, 0x4E, 0x47, ..] => (".png", "image/png"),
            [0xFF, 0xD8, 0xFF, ..] => (".jpg", "image/jpeg"),
            [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => (".webp", "image/webp"),
            _ => throw new ArgumentException("只能保存 PNG、JPEG 或 WebP 图片。"),
        };
        return SaveAsync(bytes, extension, contentType, fileName, ct);
    }

    public Task<CmsMediaDto> SaveSvgAsync(string text, string fileName, string? altText, CancellationToken ct) =>
        SaveAsync(Encoding.UTF8.GetBytes(text), ".svg", "image/svg+xml", fileName, ct);

    private async Task<CmsMediaDto> SaveAsync(byte[] bytes, string extension, string contentType, string fileName, CancellationToken ct)
    {
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(directory);
        await File.WriteAllBytesAsync(Path.Combine(directory, id + extension), bytes, ct);
        var url = "/cms-media/" + id + extension;
        return new CmsMediaDto(id, url, url, fileName, contentType, bytes.Length);
    }
}
