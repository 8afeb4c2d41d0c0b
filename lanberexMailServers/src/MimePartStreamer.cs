/*
 * Gives stream access to the content of a single leaf MIME part.
 */
using Microsoft.Exchange.Data.Mime;
using System.IO;

namespace lanberex.MailServers
{
    class MimePartStreamer : IPartStreamer
    {
        MimePart thisPart;

        public MimePartStreamer(MimePart part_)
        {
            thisPart = part_;
        }

        public Stream GetReadStream()
        {
            // Multipart containers and embedded messages hold child parts rather than one body, so
            // no stream is offered for them.
            if (thisPart.IsMultipart)
                return null;
            if (thisPart.ContentType == "message/rfc822")
                return null;

            Stream ourStream;
            // Decoded content is preferred. When no decoded stream is available, the raw,
            // still-encoded bytes are returned instead.
            thisPart.TryGetContentReadStream(out ourStream);
            if (ourStream == null)
                return thisPart.GetRawContentReadStream();
            return ourStream;
        }

        public Stream GetWriteStream()
        {
            if (thisPart.IsMultipart)
                return null;
            if (thisPart.ContentType == "message/rfc822")
                return null;
            var contentTransferEncoding = thisPart.ContentTransferEncoding;
            // Content with an unknown transfer encoding is written as binary.
            if (contentTransferEncoding == ContentTransferEncoding.Unknown)
                contentTransferEncoding = ContentTransferEncoding.Binary;
            return thisPart.GetContentWriteStream(contentTransferEncoding);
        }
    }
}
