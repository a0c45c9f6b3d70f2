// Stand-in for the host's CMS media type (TG.Agent.Common.Dtos.Cms).
namespace TG.Agent.Common.Dtos.Cms;

public sealed record CmsMediaDto(string Id, string Url, string OriginalUrl, string FileName, string ContentType, long Length);
