// Stand-in for Exchange's text converters (Microsoft.Exchange.Data.TextConverters): RTF through RtfPipe, HTML through HtmlAgilityPack.
using System.IO;
using System.Text;
using HtmlAgilityPack;

namespace Microsoft.Exchange.Data.TextConverters
{
    public enum TextExtractionMode
    {
        NormalConversion = 0,
        UseFormatting
    }

    public class HtmlToText
    {
        private static readonly string[] blocks = { "p", "div", "br", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6", "table", "ul", "ol", "pre", "blockquote" };

        public HtmlToText()
        {
            InputEncoding = Encoding.UTF8;
            OutputEncoding = Encoding.UTF8;
        }

        public bool DetectEncodingFromByteOrderMark { get; set; }

        /// <summary>
        /// Stored but never read in this stub, so a meta charset in the HTML does not change how
        /// the input is decoded; Exchange uses it to pick the input encoding.
        /// </summary>
        public bool DetectEncodingFromMetaTag { get; set; }

        public Encoding InputEncoding { get; set; }

        public Encoding OutputEncoding { get; set; }

        public void Convert(Stream input, Stream output)
        {
            string html = new StreamReader(input, InputEncoding, DetectEncodingFromByteOrderMark).ReadToEnd();
            byte[] text = OutputEncoding.GetBytes(ToText(html));
            output.Write(text, 0, text.Length);
        }

        internal static string ToText(string html)
        {
            HtmlDocument document = new HtmlDocument();
            document.LoadHtml(html);
            StringBuilder text = new StringBuilder();
            Append(document.DocumentNode, text);
            return text.ToString().Trim() + "\r\n";
        }

        private static void Append(HtmlNode node, StringBuilder text)
        {
            if (node.NodeType == HtmlNodeType.Text)
            {
                text.Append(HtmlEntity.DeEntitize(node.InnerText).Replace("\r", "").Replace("\n", " "));
                return;
            }
            if (node.Name == "script" || node.Name == "style" || node.Name == "head" || node.NodeType == HtmlNodeType.Comment)
            {
                return;
            }
            foreach (HtmlNode child in node.ChildNodes)
            {
                Append(child, text);
            }
            if (System.Array.IndexOf(blocks, node.Name) >= 0)
            {
                text.Append("\r\n");
            }
        }
    }

    public class RtfToText
    {
        public RtfToText(TextExtractionMode mode)
        {
            OutputEncoding = Encoding.UTF8;
        }

        public Encoding OutputEncoding { get; set; }

        public void Convert(Stream input, Stream output)
        {
            string rtf = new StreamReader(input, Encoding.UTF8).ReadToEnd();
            byte[] text = OutputEncoding.GetBytes(HtmlToText.ToText(RtfPipe.Rtf.ToHtml(rtf)));
            output.Write(text, 0, text.Length);
        }
    }
}
