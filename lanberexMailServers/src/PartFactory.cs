/*
 * Chooses and wires the strategies for each kind of part. A message becomes a synthetic-header
 * body with attachment children, a TNEF body with attachment children, or its MIME root. An
 * attachment becomes an embedded message, a re-parsed signed message, or a leaf. Enumerators call
 * back into this factory for each child they return, so the tree is built lazily as it is walked.
 */
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

namespace lanberex.MailServers
{
    class PartFactory
    {
        /// <summary>
        /// A top-level message has nothing to be removed from, hence the no-op deleter.
        /// </summary>
        public static IPart Create(EmailMessage message, IPart parent)
        {
            return PartFactory.Create(message, new DummyPartDeleter(), parent);
        }

        public static IPart Create(EmailMessage message, IPartDeleter deleter, IPart parent)
        {
            // With neither TNEF nor MIME structure, headers are synthesised from the message
            // fields and children come from its attachment list.
            if (message.TnefPart == null && message.RootPart == null)
            {
                Part thePart = new Part();
                thePart.SetPartData(message, deleter, new DummyHeaderEnumerator(message), new AttachmentEnumerator(message, thePart), new MailStreamer(message), new DummyPartFlusher(), parent);
                return thePart;
            }

            if (message.TnefPart != null)
            {
                Part thePart = new Part();
                // Headers come from the TNEF part, but children are still the message's
                // attachments rather than MIME children.
                thePart.SetPartData(message, deleter, new TnefHeaderEnumerator(message, message.TnefPart), new AttachmentEnumerator(message, thePart), new MailStreamer(message), new DummyPartFlusher(), parent);
                return thePart;
            }

            if (message.RootPart != null)
            {
                return Create(message, deleter, message.RootPart, parent);
            }
            return null;
        }

        public static IPart Create(EmailMessage message, IPartDeleter deleter, MimePart part, IPart parent)
        {
            Part thePart = new Part();
            thePart.SetPartData(message, deleter, new MimeHeaderEnumerator(message, part), new MimePartEnumerator(message, part, thePart), new MimePartStreamer(part), new DummyPartFlusher(), parent);
            return thePart;
        }

        public static IPart Create(EmailMessage message, IPartDeleter deleter, Attachment att, IPart parent)
        {
            if (att.EmbeddedMessage != null)
            {
                // An embedded message is treated like a message of its own. The deleter still
                // belongs to the outer attachment, so deleting this part removes the whole
                // attachment.
                return Create(att.EmbeddedMessage, deleter, parent);
            }

            if (att.ContentType.Equals("multipart/signed", System.StringComparison.InvariantCultureIgnoreCase))
            {
                // The signed content is parsed into a separate message.
                // SignedMailStreamer.GetWriteStream is what writes it back into the attachment.
                EmailMessage theMessage = EmailMessage.Create(att.GetContentReadStream());
                Part thePart = new Part();
                thePart.SetPartData(theMessage, deleter, new MimeHeaderEnumerator(message, theMessage.RootPart), new MimePartEnumerator(message, theMessage.RootPart, thePart), new SignedMailStreamer(theMessage, att), new SignedPartFlusher(att, theMessage), parent);
                return thePart;
            }

            // Any other attachment becomes a leaf with synthetic headers and no children.
            Part theChild = new Part();
            theChild.SetPartData(message, deleter, new DummyHeaderEnumerator(att), new DummyPartEnumerator(), new AttachmentStreamer(att), new DummyPartFlusher(), parent);
            return theChild;
        }
    }
}
