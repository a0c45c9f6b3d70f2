// Stand-in for the host's SVG check (TG.Agent.Common.Imaging).
using System.Xml;
using System.Xml.Linq;

namespace TG.Agent.Common.Imaging;

public static class SafeSvg
{
    /// <summary>Returns the text when it is an SVG document without scripts, foreign objects or event attributes.</summary>
    public static string Validate(string text)
    {
        XDocument document;
        try
        {
            using var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            document = XDocument.Load(reader);
        }
        catch (XmlException ex) { throw new ArgumentException("SVG 内容无效。", ex); }
        if (document.Root?.Name.LocalName != "svg") throw new ArgumentException("SVG 根元素必须是 svg。");
        if (document.Root.DescendantsAndSelf().Any(e => e.Name.LocalName is "script" or "foreignObject" ||
            e.Attributes().Any(a => a.Name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase))))
            throw new ArgumentException("SVG 不得包含脚本、foreignObject 或事件属性。");
        return text;
    }
}
