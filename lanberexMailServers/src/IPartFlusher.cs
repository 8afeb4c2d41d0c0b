/*
 * Offers a single Flush call that either does nothing or, in SignedPartFlusher, writes the full
 * MIME document of an EmailMessage into an attachment's content. Callers can flush without knowing
 * which case they hold.
 */
using System.IO;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

namespace lanberex.MailServers
{
    interface IPartFlusher
    {
        void Flush();
    }

    internal class DummyPartFlusher : IPartFlusher
    {
        public void Flush()
        {
        }
    }

    internal class SignedPartFlusher : IPartFlusher
    {
        private Microsoft.Exchange.Data.Transport.Email.Attachment parentAtt;
        private EmailMessage fromAtt;

        public SignedPartFlusher(Microsoft.Exchange.Data.Transport.Email.Attachment att, EmailMessage em)
        {
            parentAtt  = att;
            fromAtt = em;
        }

        public void Flush()
        {
            using (Stream s = parentAtt.GetContentWriteStream())
            {
                fromAtt.MimeDocument.WriteTo(s);
            }
        }
    }
}
