// Stand-in for the EWS Managed API's items: each item is a MIME file *.eml of the mail store (see Service.cs); its
// class comes from the header X-Item-Class (none: IPM.Note), its read state from X-Is-Read. MIME through MimeKit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum DeleteMode
    {
        HardDelete,
        SoftDelete,
        MoveToDeletedItems
    }

    public enum ConflictResolutionMode
    {
        NeverOverwrite,
        AutoResolve,
        AlwaysOverwrite
    }

    public enum DefaultExtendedPropertySet
    {
        PublicStrings,
        InternetHeaders
    }

    public enum MapiPropertyType
    {
        String
    }

    public class ExtendedPropertyDefinition
    {
        /// <summary>
        /// This stub drops the type argument, while EWS keeps it as the property's MAPI type.
        /// </summary>
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, string name, MapiPropertyType type)
        {
            PropertySet = propertySet;
            Name = name;
        }

        internal DefaultExtendedPropertySet PropertySet { get; private set; }

        internal string Name { get; private set; }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject", i => i.Subject);
        public static readonly PropertyDefinition ItemClass = new PropertyDefinition("ItemClass", i => i.ItemClass);
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition("DateTimeReceived", i => i.DateTimeReceived);
        public static readonly PropertyDefinition Size = new PropertyDefinition("Size", i => i.Size);
        public static readonly PropertyDefinition HasAttachments = new PropertyDefinition("HasAttachments", i => i.HasAttachments);
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent", i => null);
    }

    public static class EmailMessageSchema
    {
        public static readonly PropertyDefinition IsRead = new PropertyDefinition("IsRead", i => i.IsReadHeader);
        public static readonly PropertyDefinition From = new PropertyDefinition("From", i => null);
        public static readonly PropertyDefinition ToRecipients = new PropertyDefinition("ToRecipients", i => null);
        public static readonly PropertyDefinition CcRecipients = new PropertyDefinition("CcRecipients", i => null);
    }

    public class ItemId
    {
        internal ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; private set; }

        public override string ToString()
        {
            return UniqueId;
        }
    }

    public class MimeContent
    {
        public MimeContent()
        {
        }

        internal MimeContent(byte[] content)
        {
            Content = content;
        }

        public byte[] Content { get; set; }
    }

    public class MessageBody
    {
        private Item owner;
        private string text;

        internal MessageBody(Item owner_)
        {
            owner = owner_;
        }

        public static implicit operator MessageBody(string text)
        {
            return new MessageBody(null) { text = text };
        }

        public string Text
        {
            get { return owner == null ? text : owner.Message.HtmlBody ?? owner.Message.TextBody ?? ""; }
            set
            {
                if (owner == null)
                {
                    text = value;
                }
                else
                {
                    owner.SetBodyText(value ?? "");
                }
            }
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public class EmailAddress
    {
        internal EmailAddress(MimeKit.MailboxAddress mailbox)
        {
            Address = mailbox.Address;
        }

        public string Address { get; private set; }

        public override string ToString()
        {
            return Address;
        }
    }

    public class EmailAddressCollection : IEnumerable<EmailAddress>
    {
        private MimeKit.InternetAddressList list;

        internal EmailAddressCollection(MimeKit.InternetAddressList list_)
        {
            list = list_;
        }

        public int Count
        {
            get { return list.Mailboxes.Count(); }
        }

        public EmailAddress this[int index]
        {
            get { return new EmailAddress(list.Mailboxes.ElementAt(index)); }
        }

        public EmailAddress Add(string smtpAddress)
        {
            MimeKit.MailboxAddress mailbox = MimeKit.MailboxAddress.Parse(smtpAddress);
            list.Add(mailbox);
            return new EmailAddress(mailbox);
        }

        public IEnumerator<EmailAddress> GetEnumerator()
        {
            return list.Mailboxes.Select(m => new EmailAddress(m)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class Attachment
    {
        internal MimeKit.MimeEntity entity;

        public string Name { get; set; }
    }

    public class FileAttachment : Attachment
    {
        internal FileAttachment(string name, MimeKit.MimeEntity entity_)
        {
            Name = name;
            entity = entity_;
        }

        /// <summary>Writes the decoded content to a file</summary>
        public void Load(string fileName)
        {
            using (FileStream file = File.Create(fileName))
            {
                ((MimeKit.MimePart)entity).Content.DecodeTo(file);
            }
        }
    }

    public class ItemAttachment : Attachment
    {
        internal Item item;

        public Item Item
        {
            get { return item; }
        }
    }

    public class ItemAttachment<TItem> : ItemAttachment where TItem : Item
    {
        public new TItem Item
        {
            get { return (TItem)item; }
        }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private Item owner;
        private List<Attachment> list = new List<Attachment>();

        internal AttachmentCollection(Item owner_)
        {
            owner = owner_;
            foreach (MimeKit.MimeEntity entity in Item.Leaves(owner.Message.Body))
            {
                MimeKit.MessagePart embedded = entity as MimeKit.MessagePart;
                if (embedded != null)
                {
                    ItemAttachment attachment = new ItemAttachment { Name = Item.NameOf(entity), item = new EmailMessage(null) };
                    attachment.entity = entity;
                    attachment.item.Message = embedded.Message;
                    list.Add(attachment);
                }
                else if (entity.IsAttachment || (entity is MimeKit.MimePart && ((MimeKit.MimePart)entity).FileName != null))
                {
                    list.Add(new FileAttachment(Item.NameOf(entity), entity));
                }
            }
        }

        public int Count
        {
            get { return list.Count; }
        }

        public FileAttachment AddFileAttachment(string fileName)
        {
            return AddFileAttachment(Path.GetFileName(fileName), fileName);
        }

        /// <summary>Reads the file at once: a file that cannot be read throws here</summary>
        public FileAttachment AddFileAttachment(string name, string fileName)
        {
            return AddFileAttachment(name, File.ReadAllBytes(fileName));
        }

        public FileAttachment AddFileAttachment(string name, byte[] content)
        {
            MimeKit.MimePart part = new MimeKit.MimePart(MimeKit.MimeTypes.GetMimeType(name))
            {
                Content = new MimeKit.MimeContent(new MemoryStream(content)),
                ContentDisposition = new MimeKit.ContentDisposition(MimeKit.ContentDisposition.Attachment),
                ContentTransferEncoding = MimeKit.ContentEncoding.Base64,
                FileName = name
            };
            owner.AddEntity(part);
            FileAttachment attachment = new FileAttachment(name, part);
            list.Add(attachment);
            return attachment;
        }

        /// <summary>The item is added to the mail when the mail is saved, once its MIME content is set</summary>
        public ItemAttachment<TItem> AddItemAttachment<TItem>() where TItem : Item
        {
            ItemAttachment<TItem> attachment = new ItemAttachment<TItem>();
            attachment.item = (TItem)Activator.CreateInstance(typeof(TItem), BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new object[] { null }, null);
            list.Add(attachment);
            return attachment;
        }

        public bool Remove(Attachment attachment)
        {
            owner.RemoveEntity(attachment.entity);
            return list.Remove(attachment);
        }

        /// <summary>Adds the item attachments whose content was set since</summary>
        internal void AddPendingItems()
        {
            foreach (ItemAttachment attachment in list.OfType<ItemAttachment>().Where(a => a.entity == null && a.item.mimeContent != null))
            {
                MimeKit.MessagePart part = new MimeKit.MessagePart
                {
                    Message = MimeKit.MimeMessage.Load(new MemoryStream(attachment.item.mimeContent.Content)),
                    ContentDisposition = new MimeKit.ContentDisposition(MimeKit.ContentDisposition.Attachment) { FileName = attachment.Name }
                };
                attachment.entity = part;
                owner.AddEntity(part);
            }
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

    public class Item
    {
        internal ExchangeService service;
        internal string path;
        internal MimeKit.MimeMessage Message;
        internal MimeContent mimeContent;
        private byte[] loadedContent;
        private AttachmentCollection attachments;

        internal Item(ExchangeService service_)
        {
            service = service_;
            Message = new MimeKit.MimeMessage();
        }

        /// <summary>An item of the store, of the type its class names</summary>
        internal static Item FromFile(ExchangeService service, string path)
        {
            Item item = new Item(service) { path = path };
            item.Load();
            string itemClass = item.ItemClass;
            Item typed = itemClass.StartsWith("IPM.Contact") ? new Contact(service)
                : itemClass.StartsWith("IPM.Task") ? new Task(service)
                : itemClass.StartsWith("IPM.Appointment") ? new Appointment(service)
                : itemClass.StartsWith("IPM.Post") ? new PostItem(service)
                : itemClass.StartsWith("IPM.Note") ? new EmailMessage(service)
                : item;
            typed.path = path;
            typed.Message = item.Message;
            return typed;
        }

        internal static IEnumerable<MimeKit.MimeEntity> Leaves(MimeKit.MimeEntity entity)
        {
            MimeKit.Multipart multipart = entity as MimeKit.Multipart;
            if (entity == null)
            {
                return Enumerable.Empty<MimeKit.MimeEntity>();
            }
            return multipart == null ? new[] { entity } : multipart.SelectMany(Leaves);
        }

        internal static string NameOf(MimeKit.MimeEntity entity)
        {
            string name = entity.ContentDisposition != null ? entity.ContentDisposition.FileName : null;
            return name ?? entity.ContentType.Name ?? "";
        }

        public ItemId Id
        {
            get { return new ItemId(path == null ? "" : path.Substring(service.Store.Length).TrimStart('/')); }
        }

        public string Subject
        {
            get { return Message.Subject; }
            set { Message.Subject = value; }
        }

        public string ItemClass
        {
            get { return Message.Headers["X-Item-Class"] ?? "IPM.Note"; }
        }

        public DateTime DateTimeReceived
        {
            get { return Message.Date == DateTimeOffset.MinValue && path != null ? File.GetLastWriteTime(path) : Message.Date.LocalDateTime; }
        }

        public int Size
        {
            get { return path == null ? 0 : (int)new FileInfo(path).Length; }
        }

        /// <summary>The display names of the To recipients, separated by "; "</summary>
        public string DisplayTo
        {
            get { return string.Join("; ", Message.To.Mailboxes.Select(m => string.IsNullOrEmpty(m.Name) ? m.Address : m.Name)); }
        }

        public string DisplayCc
        {
            get { return string.Join("; ", Message.Cc.Mailboxes.Select(m => string.IsNullOrEmpty(m.Name) ? m.Address : m.Name)); }
        }

        public bool HasAttachments
        {
            get { return Attachments.Count > 0; }
        }

        internal EmailAddress Sender
        {
            get
            {
                MimeKit.MailboxAddress from = Message.From.Mailboxes.FirstOrDefault();
                return from == null ? null : new EmailAddress(from);
            }
        }

        internal bool IsReadHeader
        {
            get { return string.Equals(Message.Headers["X-Is-Read"], "true", StringComparison.OrdinalIgnoreCase); }
        }

        public MessageBody Body
        {
            get { return new MessageBody(this); }
            set { SetBodyText(value.Text); }
        }

        public AttachmentCollection Attachments
        {
            get { return attachments ?? (attachments = new AttachmentCollection(this)); }
        }

        public MimeContent MimeContent
        {
            get
            {
                if (mimeContent == null)
                {
                    MemoryStream content = new MemoryStream();
                    Message.WriteTo(content);
                    loadedContent = content.ToArray();
                    mimeContent = new MimeContent(loadedContent);
                }
                return mimeContent;
            }
            set { mimeContent = value; }
        }

        internal void SetBodyText(string text)
        {
            MimeKit.TextPart body = Message.BodyParts.OfType<MimeKit.TextPart>().FirstOrDefault(t => !t.IsAttachment);
            if (body == null)
            {
                body = new MimeKit.TextPart("html");
                AddEntity(body);
            }
            body.Text = text;
        }

        internal void AddEntity(MimeKit.MimeEntity entity)
        {
            MimeKit.Multipart mixed = Message.Body as MimeKit.Multipart;
            if (Message.Body == null)
            {
                Message.Body = entity;
                return;
            }
            if (mixed == null || !mixed.ContentType.IsMimeType("multipart", "mixed"))
            {
                mixed = new MimeKit.Multipart("mixed") { Message.Body };
                Message.Body = mixed;
            }
            if (entity is MimeKit.TextPart)
            {
                mixed.Insert(0, entity);
            }
            else
            {
                mixed.Add(entity);
            }
        }

        internal void RemoveEntity(MimeKit.MimeEntity entity)
        {
            foreach (MimeKit.Multipart multipart in Multiparts(Message.Body))
            {
                if (multipart.Remove(entity))
                {
                    return;
                }
            }
        }

        private static IEnumerable<MimeKit.Multipart> Multiparts(MimeKit.MimeEntity entity)
        {
            MimeKit.Multipart multipart = entity as MimeKit.Multipart;
            return multipart == null ? Enumerable.Empty<MimeKit.Multipart>() : new[] { multipart }.Concat(multipart.SelectMany(Multiparts));
        }

        public void Load()
        {
            if (path == null || !File.Exists(path))
            {
                throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
            }
            Message = MimeKit.MimeMessage.Load(path);
            mimeContent = null;
            attachments = null;
        }

        /// <summary>
        /// This stub ignores the property set and reloads the whole item. EWS loads only the
        /// requested properties.
        /// </summary>
        public void Load(PropertySet propertySet)
        {
            Load();
        }

        public void Delete(DeleteMode deleteMode)
        {
            // The delete mode is never read, so the file is always removed for good. In EWS,
            // MoveToDeletedItems moves the item into Deleted Items and SoftDelete keeps it
            // recoverable.
            if (path == null || !File.Exists(path))
            {
                throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
            }
            File.Delete(path);
        }

        /// <summary>Saves the item: its MIME content when that was replaced, else the item as changed</summary>
        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            // The conflict resolution mode is never read, so the stored file is always
            // overwritten. In EWS, NeverOverwrite fails when the item has changed since it was
            // loaded.
            if (path == null || !File.Exists(path))
            {
                throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
            }
            if (mimeContent != null && mimeContent.Content != loadedContent)
            {
                File.WriteAllBytes(path, mimeContent.Content);
            }
            else
            {
                Attachments.AddPendingItems();
                Message.WriteTo(path);
            }
            Load();
        }

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            // Only headers of the InternetHeaders set that have a name are written. Any other
            // definition, such as one in PublicStrings, is dropped without error, whereas EWS
            // stores every extended property on the item.
            if (extendedPropertyDefinition.PropertySet == DefaultExtendedPropertySet.InternetHeaders && !string.IsNullOrEmpty(extendedPropertyDefinition.Name))
            {
                Message.Headers[extendedPropertyDefinition.Name] = value == null ? "" : value.ToString();
            }
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service)
        {
        }

        public EmailAddress From
        {
            get { return Sender; }
        }

        public EmailAddressCollection ToRecipients
        {
            get { return new EmailAddressCollection(Message.To); }
        }

        public EmailAddressCollection CcRecipients
        {
            get { return new EmailAddressCollection(Message.Cc); }
        }

        /// <summary>
        /// This property is read-only in this stub. In EWS, IsRead can be set and then saved with
        /// Update.
        /// </summary>
        public bool IsRead
        {
            get { return IsReadHeader; }
        }

        /// <summary>Delivers the mail into each recipient mailbox's Inbox and keeps a copy in the sender's Sent Items</summary>
        public void SendAndSaveCopy()
        {
            if (Message.To.Count + Message.Cc.Count == 0)
            {
                throw new ServiceResponseException(ServiceError.ErrorInvalidRecipients, "At least one recipient is required, but none were found.");
            }
            string sender = service.MailboxPath(null);
            Attachments.AddPendingItems();
            Message.From.Clear();
            Message.From.Add(new MimeKit.MailboxAddress("", Path.GetFileName(sender)));
            Message.Date = DateTimeOffset.Now;
            Message.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId();
            string file = Guid.NewGuid().ToString("N") + ".eml";
            // Only recipients whose address names a mailbox folder of the store get a copy. Other
            // addresses, which EWS would send on, are skipped without error, and this stub has no
            // Bcc recipients.
            foreach (MimeKit.MailboxAddress recipient in Message.To.Mailboxes.Concat(Message.Cc.Mailboxes))
            {
                string mailbox = Path.Combine(service.Store, recipient.Address);
                if (Directory.Exists(mailbox))
                {
                    Directory.CreateDirectory(Path.Combine(mailbox, "Inbox"));
                    Message.WriteTo(Path.Combine(mailbox, "Inbox", file));
                }
            }
            Message.Headers["X-Is-Read"] = "true";
            Directory.CreateDirectory(Path.Combine(sender, "Sent Items"));
            Message.WriteTo(Path.Combine(sender, "Sent Items", file));
        }
    }

    /// <summary>
    /// In this stub, Contact, Task and Appointment have only a constructor, while their EWS
    /// counterparts expose their own properties.
    /// </summary>
    public class Contact : Item
    {
        public Contact(ExchangeService service) : base(service)
        {
        }
    }

    public class Task : Item
    {
        public Task(ExchangeService service) : base(service)
        {
        }
    }

    public class Appointment : Item
    {
        public Appointment(ExchangeService service) : base(service)
        {
        }
    }

    public class PostItem : Item
    {
        public PostItem(ExchangeService service) : base(service)
        {
        }

        public EmailAddress From
        {
            get { return Sender; }
        }
    }
}
