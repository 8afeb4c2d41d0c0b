/*
 * Converts RTF and HTML text to plain text and exposes a MIME part's headers through an
 * enumerator-style interface. TextUnpacker feeds each input string through an Exchange text
 * converter using in-memory streams. MimeHeaderEnumerator wraps one MimePart. GetFirstAttr starts
 * a fresh header enumeration, and GetNextAttr then advances it one header per call. The other
 * methods read, size, add, replace or remove headers directly on the part, rendering values
 * through HeaderUtils.GetStringValue.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

using Microsoft.Exchange.Data.TextConverters;

namespace lanberex.MailServers
{
    using lanberex.Logging;

    /// <summary>
    /// The fixed Guid gives the class a stable identity when it is exposed to COM.
    /// </summary>
    [Guid("9C936515-31B6-4C9A-A8F9-4329DFBA0E0B")]
    public class TextUnpacker : ITextUnpacker
    {
        public void UnpackRTF(string input,
            out string output)
        {
            output = "";

            // The RTF string is handed to the converter as UTF-8 bytes, while the converter's
            // output is set to UTF-16 and decoded with that same encoding.
            using (MemoryStream ins = new MemoryStream(UTF8Encoding.UTF8.GetBytes(input), false))
                using (MemoryStream outs = new MemoryStream())
                {
                    RtfToText r2t = new RtfToText(TextExtractionMode.UseFormatting);
                    r2t.OutputEncoding = Encoding.Unicode;
                    r2t.Convert(ins, outs);
                    // GetBuffer returns the whole backing array, so only the first outs.Length
                    // bytes are decoded.
                    output = Encoding.Unicode.GetString(outs.GetBuffer(), 0, (int)outs.Length);
                }
        }

        public void UnpackHTML(string input,
            out string output)
        {
            output = "";

            Encoding e = Encoding.Unicode;

            using (MemoryStream ins = new MemoryStream(e.GetBytes(input), false))
                using (MemoryStream outs = new MemoryStream())
                {
                    var h2t = new HtmlToText();

                    // Both detections are off, so the converter reads the bytes only as the UTF-16
                    // given in InputEncoding, which matches how the input was encoded above.
                    h2t.DetectEncodingFromByteOrderMark = false;
                    h2t.DetectEncodingFromMetaTag = false;
                    h2t.InputEncoding = e;
                    h2t.OutputEncoding = e;

                    h2t.Convert(ins, outs);
                   
					// InputEncoding and OutputEncoding are the same UTF-16 object, so decoding
					// with InputEncoding matches what the converter wrote.
					output = h2t.InputEncoding.GetString(outs.GetBuffer(), 0, (int)outs.Length);
                }
        }
    }

    internal class MimeHeaderEnumerator: IHeaderEnumerator
    {
        private Microsoft.Exchange.Data.Mime.MimeNode.Enumerator<Microsoft.Exchange.Data.Mime.Header> headersEnumerator;
        private Microsoft.Exchange.Data.Mime.MimePart thisPart;
        private Microsoft.Exchange.Data.Transport.Email.EmailMessage message;
        
       public MimeHeaderEnumerator(Microsoft.Exchange.Data.Transport.Email.EmailMessage message_, Microsoft.Exchange.Data.Mime.MimePart part)
        {
            message = message_;
            thisPart = part;
       }

        public void GetFirstAttr(ref Boolean bResult)
        {
            // Each call restarts enumeration from the first header without advancing, so the first
            // GetNextAttr returns the first header.
            headersEnumerator = thisPart.Headers.GetEnumerator();
            IEnumerable<Microsoft.Exchange.Data.Mime.Header> headers = thisPart.Headers;
            bResult = headers.Any();
        }

        public void GetNextAttr(ref Boolean bResult,
            ref String sName,
            ref String sValue)
        {
            bResult = false;

            // Values come back as one line with the header name removed; at the end of the headers
            // bResult stays false and sName and sValue keep their previous contents.
            if (headersEnumerator.MoveNext())
            {
                sName = headersEnumerator.Current.Name;
                sValue = HeaderUtils.GetStringValue(headersEnumerator.Current, true);
                bResult = true;
            }
        }

        public void GetRealFileName(ref string sName)
        {
			sName = "body";

			var contentDisposition = thisPart.Headers.FindFirst(Microsoft.Exchange.Data.Mime.HeaderId.ContentDisposition);
			var contentType = thisPart.Headers.FindFirst(Microsoft.Exchange.Data.Mime.HeaderId.ContentType);

			// A Content-Type name parameter is applied after the Content-Disposition filename, so
			// it wins when both exist; with neither, the name stays "body".
			if (contentDisposition != null)
			{
				var filenameParam = ((IEnumerable)contentDisposition)
					                .Cast<Microsoft.Exchange.Data.Mime.MimeParameter>()
					                .FirstOrDefault(param => param.Name == "filename");

				if (filenameParam != null)
				{
					sName = filenameParam.Value;
				}
			}

			if (contentType != null)
			{
				var nameParam = ((IEnumerable)contentType)
					            .Cast<Microsoft.Exchange.Data.Mime.MimeParameter>()
					            .FirstOrDefault(param => param.Name == "name");

				if (nameParam != null)
				{
					sName = nameParam.Value;
				}
			}
        }

        public void GetMaxLenAttributes(ref bool bResult,
            ref int lNameLen,
            ref int lValueLen)
        {
            IEnumerable<Microsoft.Exchange.Data.Mime.Header> headers = thisPart.Headers;

            // Each maximum adds 32 characters to the longest name or single-line value; on a part
            // with no headers Max throws, and xPacker's wrapper catches that and reports false.
            lNameLen = headers.Max(header => header.Name.Length + 32);
            lValueLen = headers.Max(header => HeaderUtils.GetStringValue(header, true).Length + 32);
            bResult = true;
        }

        public void SetAttr(string sName,
            string sValue,
            bool bReplace,
            ref Boolean bResult,
            bool asFirst)
        {
            bResult = false;

            // An empty value removes every header with that name instead of setting one.
            if (sValue.Equals(""))
            {
                thisPart.Headers.RemoveAll(sName);
                bResult = true;
                return;
            }

            Microsoft.Exchange.Data.Mime.Header newHeader = HeaderUtils.Create(sName, sValue);

            if (newHeader == null)
            {
                return;
            }

            Microsoft.Exchange.Data.Mime.Header existing = thisPart.Headers.FindFirst(sName);
            if (existing != null)
            {
                // With bReplace only the first matching header is overwritten; without it the new
                // header is added beside any existing ones, so the name then appears twice.
                if (bReplace)
                {
                    newHeader.CopyTo(existing);
                    bResult = true;
                    return;
                }
            }

            if (asFirst)
            {
                thisPart.Headers.InsertBefore(newHeader, thisPart.Headers.FirstChild);
            }
            else
            {
                thisPart.Headers.AppendChild(newHeader);
            }

            bResult = true;
        }

        public Boolean GetAttr(string sName, out string sValue)
        {
            sValue = "";
            Microsoft.Exchange.Data.Mime.Header h = thisPart.Headers.FindFirst(sName);
            if (h == null)
            {
                return false;
            }

            sValue = HeaderUtils.GetStringValue(h);
            return true;
        }
    }
}
