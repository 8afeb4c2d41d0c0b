/*
 * Creates, renders and re-reads MIME headers through the Exchange MIME library. Create parses a
 * "name: value" line as a tiny MIME document and detaches the resulting header. GetStringValue
 * writes a header out and strips its name. DecodeQP and EncodeQP chain these steps through a
 * temporary X-TempHeader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Exchange.Data.Mime;

internal static class HeaderUtils
{
    private static lanberex.Logging.Logger logger = new lanberex.Logging.Logger();

    public static Header Create(string name, string value)
    {
        var doc = new MimeDocument();
        // The blank line after the header ends the header block, so the document parses the line
        // as the root part's headers.
        var headerStr = string.Format("{0}: {1}\r\n\r\n", name, value);

        var writer = new StreamWriter(doc.GetLoadStream(), new UTF8Encoding());
        writer.Write(headerStr);
        writer.Flush();
        writer.Close();

        // Any compliance status other than Compliant or InvalidWrapping means the text did not
        // parse as a usable header, and null is returned.
        if (doc.ComplianceStatus != MimeComplianceStatus.InvalidWrapping
            && doc.ComplianceStatus != MimeComplianceStatus.Compliant
            )
        {
            return null;
        }

        var newHeader = ((IEnumerable<Header>)doc.RootPart.Headers)
                       .First(_header => _header.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));

        // Detaching the header lets it be inserted into another part's header list.
        newHeader.RemoveFromParent();
        return newHeader;
    }

    public static string GetStringValue(Header header, bool singleLine = true)
    {
        string res;

        var str = new MemoryStream();
        var encOptions = new EncodingOptions("utf-8", null, EncodingFlags.None);
        header.WriteTo(str, encOptions);
        str.Seek(0, SeekOrigin.Begin);
        res = new StreamReader(str).ReadToEnd();

        // Drops everything through the first colon: "Subject: Hi\r\n" becomes " Hi\r\n", which
        // single-line mode and Trim turn into "Hi"; a colon in the last position leaves the string
        // whole.
        if (res.IndexOf(':') != -1)
        {
            int i = res.IndexOf(':') + 1;

            if (i < res.Length)
            {
                res = res.Substring(i);
            }
        }

        if (singleLine)
        {
            res = res.Replace("\r", "");
            res = res.Replace("\n", "");
            res = res.Replace("\t", "");
        }
        else
        {
            // Multi-line mode keeps folded line breaks inside the value and only removes a leading
            // CR and then a leading LF.
            if (res.Length > 1 && res[0] == '\r')
            {
                res = res.Substring(1);
            }
            if (res.Length > 1 && res[0] == '\n')
            {
                res = res.Substring(1);
            }
        }

        res = res.Trim();
        return res;
    }

    public static string DecodeQP(string qpEncodedText)
    {
		try
		{
			var qpHeader = Create("X-TempHeader", qpEncodedText);
			if (qpHeader != null)
			{
				return qpHeader.Value;
			}
		}
		catch (Exception e)
		{
            logger.Critical("xPacker::HeaderUtils::DecodeQP", "Exception: {0}", e);
		}

		// On a null header or an exception, the input is returned unchanged.
		return qpEncodedText;
    }

    public static string EncodeQP(string qpDecodedText, bool singleLine = false)
    {
        var header = new TextHeader("X-TempHeader", qpDecodedText);
        return GetStringValue(header, singleLine);
    }
}
