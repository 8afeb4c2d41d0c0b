// Stand-in for Exchange's mail model (Microsoft.Exchange.Data.Transport.Email): a view over a MimeDocument.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public enum BodyFormat
    {
        None = 0,
        Text,
        Rtf,
        Html
    }

    public class EmailMessage
    {
        private MimeDocument document;
        private MimeKit.MimeEntity tnefEntity;
        private MimeKit.MimeMessage content;
        private AttachmentCollection attachments;
        private bool tnefChanged;

        internal EmailMessage(MimeDocument document_)
        {
            document = document_;
            content = document.message;
            tnefEntity = Leaves(content.Body, true).FirstOrDefault(e => e is MimeKit.Tnef.TnefPart);
            if (tnefEntity != null)
            {
                content = ((MimeKit.Tnef.TnefPart)tnefEntity).ConvertToMessage();
            }
        }

        public static EmailMessage Create(Stream stream)
        {
            MimeDocument document = new MimeDocument();
            document.Load(stream);
            return new EmailMessage(document);
        }

        /// <summary>The leaf parts below an entity, embedded messages not entered; multipart/signed below the root is one leaf</summary>
        internal static IEnumerable<MimeKit.MimeEntity> Leaves(MimeKit.MimeEntity entity, bool isRoot)
        {
            MimeKit.Multipart multipart = entity as MimeKit.Multipart;
            if (entity == null)
            {
                return Enumerable.Empty<MimeKit.MimeEntity>();
            }
            if (multipart == null || (!isRoot && multipart.ContentType.IsMimeType("multipart", "signed")))
            {
                return new[] { entity };
            }
            return multipart.SelectMany(child => Leaves(child, false));
        }

        internal static bool IsBodyPart(MimeKit.MimeEntity entity)
        {
            MimeKit.TextPart text = entity as MimeKit.TextPart;
            return text != null && !text.IsAttachment && text.FileName == null && (text.IsPlain || text.IsHtml || text.IsRichText);
        }

        /// <summary>Replaces an entity of a message with another one</summary>
        internal static void Replace(MimeKit.MimeMessage message, MimeKit.MimeEntity old, MimeKit.MimeEntity replacement)
        {
            if (message.Body == old)
            {
                message.Body = replacement;
                return;
            }
            foreach (MimeKit.Multipart multipart in AllMultiparts(message.Body))
            {
                int index = multipart.IndexOf(old);
                if (index >= 0)
                {
                    multipart[index] = replacement;
                    return;
                }
            }
        }

        internal static IEnumerable<MimeKit.Multipart> AllMultiparts(MimeKit.MimeEntity entity)
        {
            MimeKit.Multipart multipart = entity as MimeKit.Multipart;
            if (multipart == null)
            {
                return Enumerable.Empty<MimeKit.Multipart>();
            }
            return new[] { multipart }.Concat(multipart.SelectMany(AllMultiparts));
        }

        /// <summary>A change inside a TNEF part: the TNEF part is written in its MIME form</summary>
        internal void Changed()
        {
            if (tnefEntity == null || tnefChanged)
            {
                return;
            }
            tnefChanged = true;
            document.beforeWrite.Add(() =>
            {
                MimeKit.MimeEntity converted = content.Body;
                Replace(document.message, tnefEntity, converted);
                tnefEntity = converted;
            });
        }

        internal MimeKit.MimeMessage Content
        {
            get { return content; }
        }

        public MimeDocument MimeDocument
        {
            get { return document; }
        }

        public MimePart RootPart
        {
            get { return document.RootPart; }
        }

        public MimePart TnefPart
        {
            get { return tnefEntity == null || tnefChanged ? null : new MimePart(document, tnefEntity, null); }
        }

        public Body Body
        {
            get { return new Body(this, Leaves(content.Body, true).FirstOrDefault(IsBodyPart) as MimeKit.MimePart); }
        }

        public AttachmentCollection Attachments
        {
            get
            {
                if (attachments == null)
                {
                    attachments = new AttachmentCollection(this, Leaves(content.Body, true).Where(e => !IsBodyPart(e)));
                }
                return attachments;
            }
        }

        public EmailRecipient From
        {
            get
            {
                MimeKit.MailboxAddress from = document.message.From.Mailboxes.FirstOrDefault();
                return from == null ? null : new EmailRecipient(from);
            }
        }

        public EmailRecipientCollection To
        {
            get { return new EmailRecipientCollection(document.message.To); }
        }

        public EmailRecipientCollection Cc
        {
            get { return new EmailRecipientCollection(document.message.Cc); }
        }

        public string Subject
        {
            get { return document.message.Subject ?? ""; }
        }

        public string MessageId
        {
            get { return document.message.MessageId == null ? "" : "<" + document.message.MessageId + ">"; }
        }

        public string MapiMessageClass
        {
            get { return document.message.Headers["X-MS-Exchange-Organization-MessageClass"] ?? "IPM.Note"; }
        }
    }

    public class Body
    {
        private EmailMessage message;
        private MimeKit.MimePart part;

        internal Body(EmailMessage message_, MimeKit.MimePart part_)
        {
            message = message_;
            part = part_;
        }

        public BodyFormat BodyFormat
        {
            get
            {
                MimeKit.TextPart text = part as MimeKit.TextPart;
                if (text == null)
                {
                    return BodyFormat.None;
                }
                return text.IsHtml ? BodyFormat.Html : text.IsRichText ? BodyFormat.Rtf : BodyFormat.Text;
            }
        }

        public string CharsetName
        {
            get { return part == null ? "" : part.ContentType.Charset ?? ""; }
        }

        public Stream GetContentReadStream()
        {
            return MimePart.DecodedContent(part);
        }

        public Stream GetContentWriteStream()
        {
            if (part == null)
            {
                part = new MimeKit.TextPart("plain");
                message.Content.Body = part;
            }
            message.Changed();
            return MimePart.ContentWriter(part, part.ContentTransferEncoding);
        }
    }

    public class Attachment
    {
        private EmailMessage message;
        internal MimeKit.MimeEntity entity;
        private EmailMessage embedded;

        internal Attachment(EmailMessage message_, MimeKit.MimeEntity entity_)
        {
            message = message_;
            entity = entity_;
        }

        public string ContentType
        {
            get { return entity.ContentType.MimeType.ToLowerInvariant(); }
        }

        public string FileName
        {
            get
            {
                string name = entity.ContentDisposition == null ? null : entity.ContentDisposition.FileName;
                return name ?? entity.ContentType.Name ?? "";
            }
            set
            {
                if (entity.ContentDisposition != null)
                {
                    entity.ContentDisposition.FileName = value;
                }
                entity.ContentType.Name = value;
                message.Changed();
            }
        }

        public EmailMessage EmbeddedMessage
        {
            get
            {
                MimeKit.MessagePart part = entity as MimeKit.MessagePart;
                if (embedded == null && part != null && part.Message != null)
                {
                    embedded = new EmailMessage(new MimeDocument(part.Message));
                }
                return embedded;
            }
        }

        /// <summary>The decoded content; a multipart attachment as a whole entity, headers included</summary>
        public Stream GetContentReadStream()
        {
            return MimePart.DecodedContent(entity);
        }

        public Stream GetContentWriteStream()
        {
            message.Changed();
            MimeKit.MimePart leaf = entity as MimeKit.MimePart;
            if (leaf != null)
            {
                return MimePart.ContentWriter(leaf, leaf.ContentTransferEncoding);
            }
            return new ClosingStream(written =>
            {
                MimeKit.MimeEntity replacement = MimeKit.MimeEntity.Load(written);
                EmailMessage.Replace(message.Content, entity, replacement);
                entity = replacement;
            });
        }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private EmailMessage message;
        private List<Attachment> list;

        internal AttachmentCollection(EmailMessage message_, IEnumerable<MimeKit.MimeEntity> entities)
        {
            message = message_;
            list = entities.Select(e => new Attachment(message, e)).ToList();
        }

        public int Count
        {
            get { return list.Count; }
        }

        public bool Remove(Attachment attachment)
        {
            if (!list.Remove(attachment))
            {
                return false;
            }
            message.Changed();
            foreach (MimeKit.Multipart multipart in EmailMessage.AllMultiparts(message.Content.Body))
            {
                if (multipart.Remove(attachment.entity))
                {
                    break;
                }
            }
            return true;
        }

        public IEnumerator<Attachment> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class EmailRecipient
    {
        private MimeKit.MailboxAddress address;

        internal EmailRecipient(MimeKit.MailboxAddress address_)
        {
            address = address_;
        }

        public string SmtpAddress
        {
            get { return address.Address; }
            set { address.Address = value; }
        }
    }

    public class EmailRecipientCollection : IEnumerable<EmailRecipient>
    {
        private List<EmailRecipient> list;

        internal EmailRecipientCollection(MimeKit.InternetAddressList addresses)
        {
            list = addresses.Mailboxes.Select(m => new EmailRecipient(m)).ToList();
        }

        public int Count
        {
            get { return list.Count; }
        }

        public IEnumerator<EmailRecipient> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
