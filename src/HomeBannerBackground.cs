/*
 * Checks a banner background reference and its bytes before use. StoredName accepts only
 * media-library paths and returns the part after the prefix. ReadAsync runs that check, loads the
 * bytes through the plugin host, and then passes them to ValidateAsync, which limits size, pixel
 * count and format. Each rejection, including the wrapped ImageSharp and missing-file errors,
 * surfaces as ArgumentException.
 */
using SixLabors.ImageSharp;
using TG.Agent.Plugins;

namespace HomeBanner.Server;

public static class HomeBannerBackground
{
    public static string StoredName(string url)
    {
        // The prefixes are 15 and 11 characters long, so "/cms-media/a/b.png" yields "a/b.png".
        // Any other URL yields "", which the next check rejects.
        var file = url.StartsWith("/static/upload/", StringComparison.Ordinal)
            ? url[15..] : url.StartsWith("/cms-media/", StringComparison.Ordinal) ? url[11..] : "";
        // Empty, "." and ".." segments fail, so "a//b" and "../x" are rejected, as are
        // backslashes, colons, percent escapes, query and fragment marks.
        if (file.Length is 0 or > 100 || file.IndexOfAny(['\\', ':', '%', '?', '#']) >= 0 ||
            file.Any(char.IsControl) || file.Split('/').Any(x => x is "" or "." or ".."))
        {
            throw new ArgumentException("底图必须使用媒体库中的图片地址。");
        }
        return file;
    }

    public static async Task<byte[]> ReadAsync(IPluginDesignHost media, string url, CancellationToken ct)
    {
        // The result is discarded. The call only makes a bad URL throw before the host is asked to
        // read anything.
        StoredName(url);
        byte[] bytes;
        try { bytes = await media.ReadImageAsync(url, ct); }
        catch (FileNotFoundException ex) { throw new ArgumentException("底图不存在于媒体库或文件已失效。", ex); }
        await ValidateAsync(bytes, ct);
        return bytes;
    }

    public static async Task ValidateAsync(byte[] bytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Empty input is rejected too. The limit is 5,242,880 bytes.
        if (bytes.Length is > 5 * 1024 * 1024 or 0)
        {
            throw new ArgumentException("底图大小不得超过 5 MB。");
        }
        try
        {
            using var input = new MemoryStream(bytes, writable: false);
            // Identify reads only the header and metadata, so oversized images are refused without
            // decoding their pixels.
            var info = await Image.IdentifyAsync(input, ct);
            // The long cast keeps the product from overflowing int. 8000×5000 is exactly
            // 40,000,000 and passes, while 8001×5000 fails.
            if ((long)info.Width * info.Height > 40_000_000)
            {
                throw new ArgumentException("底图像素不得超过 4000 万。");
            }
            var mime = info.Metadata.DecodedImageFormat?.DefaultMimeType;
            if (mime is not ("image/jpeg" or "image/png" or "image/webp" or "image/gif"))
            {
                throw new ArgumentException("底图仅支持 JPEG、PNG、WebP 或 GIF。");
            }
        }
        catch (UnknownImageFormatException ex) { throw new ArgumentException("底图格式无效。", ex); }
        catch (InvalidImageContentException ex) { throw new ArgumentException("底图内容无效。", ex); }
    }
}
