// Stand-in for Exchange's MIME model (Microsoft.Exchange.Data.Mime): a live view over a MimeKit message.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Exchange.Data.Mime
{
    public enum MimeComplianceStatus
    {
        Compliant = 0,
        InvalidWrapping = 4,
        InvalidHeader = 32
    }

    public enum ContentTransferEncoding
    {
        Unknown = 0,
        SevenBit,
        EightBit,
        Binary,
        QuotedPrintable,
        Base64,
        UUEncode,
        BinHex
    }

    public enum HeaderId
    {
        Unknown = 0,
        ContentType,
        ContentDisposition
    }

    [Flags]
    public enum EncodingFlags
    {
        None = 0
    }

    public class EncodingOptions
    {
        /// <summary>
        /// The three arguments are dropped in this stub, whereas Exchange's EncodingOptions keeps
        /// the charset, culture and flags it is given so that later writes can use them.
        /// </summary>
        public EncodingOptions(string charsetName, string cultureName, EncodingFlags encodingFlags)
        {
        }
    }

    /// <summary>Calls back when a stream is closed: the content written to it is handed on.</summary>
    internal class ClosingStream : MemoryStream
    {
        private Action<MemoryStream> onClose;

        public ClosingStream(Action<MemoryStream> onClose_)
        {
            onClose = onClose_;
        }

        protected override void Dispose(bool disposing)
        {
            Action<MemoryStream> action = onClose;
            onClose = null;
            if (action != null)
            {
                Position = 0;
                action(this);
            }
            base.Dispose(disposing);
        }
    }

    public abstract class MimeNode
    {
        public virtual MimeNode FirstChild
        {
            get { return null; }
        }

        public virtual MimeNode NextSibling
        {
            get { return null; }
        }

        public abstract void RemoveFromParent();

        public struct Enumerator<T> : IEnumerator<T> where T : MimeNode
        {
            private IEnumerator<T> inner;

            internal Enumerator(IEnumerable<T> nodes)
            {
                inner = nodes.ToList().GetEnumerator();
            }

            public T Current
            {
                get { return inner.Current; }
            }

            object IEnumerator.Current
            {
                get { return inner.Current; }
            }

            public bool MoveNext()
            {
                return inner.MoveNext();
            }

            public void Reset()
            {
                inner.Reset();
            }

            public void Dispose()
            {
            }
        }
    }

    public class MimeParameter : MimeNode
    {
        internal MimeParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }

        /// <summary>
        /// Does nothing in this stub: the parameter is a fresh copy, and the header it came from
        /// keeps the original. In Exchange, RemoveFromParent takes the node out of its parent.
        /// </summary>
        public override void RemoveFromParent()
        {
        }
    }

    public class Header : MimeNode, IEnumerable<MimeNode>
    {
        internal MimeKit.Header inner;
        internal MimeKit.HeaderList owner;

        internal Header(MimeKit.Header inner_, MimeKit.HeaderList owner_)
        {
            inner = inner_;
            owner = owner_;
        }

        public string Name
        {
            get { return inner.Field; }
        }

        /// <summary>The decoded value</summary>
        public string Value
        {
            get { return inner.Value; }
        }

        public override void RemoveFromParent()
        {
            if (owner != null)
            {
                owner.Remove(inner);
                owner = null;
            }
        }

        public bool TryGetValue(out string value)
        {
            value = inner.Value;
            return true;
        }

        public void CopyTo(Header destination)
        {
            destination.inner.SetRawValue(inner.RawValue);
        }

        /// <summary>
        /// The options argument is not read in this stub, which writes the field name, a colon and
        /// the raw value bytes as they are; Exchange encodes the header by the options it is given.
        /// </summary>
        public void WriteTo(Stream stream, EncodingOptions options)
        {
            byte[] field = Encoding.ASCII.GetBytes(inner.Field + ":");
            stream.Write(field, 0, field.Length);
            stream.Write(inner.RawValue, 0, inner.RawValue.Length);
        }

        /// <summary>The parameters of a Content-Type or Content-Disposition header</summary>
        public IEnumerator<MimeNode> GetEnumerator()
        {
            MimeKit.ParameterList parameters = null;
            MimeKit.ContentType type;
            MimeKit.ContentDisposition disposition;
            if (inner.Id == MimeKit.HeaderId.ContentType && MimeKit.ContentType.TryParse(inner.RawValue, out type))
            {
                parameters = type.Parameters;
            }
            else if (inner.Id == MimeKit.HeaderId.ContentDisposition && MimeKit.ContentDisposition.TryParse(inner.RawValue, out disposition))
            {
                parameters = disposition.Parameters;
            }
            IEnumerable<MimeNode> nodes = parameters == null ? Enumerable.Empty<MimeNode>() : parameters.Select(p => (MimeNode)new MimeParameter(p.Name, p.Value));
            return nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class TextHeader : Header
    {
        public TextHeader(string name, string value) : base(new MimeKit.Header(Encoding.UTF8, name, value), null)
        {
        }
    }

    /// <summary>The headers of a part; a message's root part shows the message headers, then its content headers.</summary>
    public class HeaderList : MimeNode, IEnumerable<Header>
    {
        private MimeKit.HeaderList[] lists;

        internal HeaderList(params MimeKit.HeaderList[] lists_)
        {
            lists = lists_;
        }

        private IEnumerable<Header> All()
        {
            return lists.SelectMany(list => list.Select(h => new Header(h, list)));
        }

        public override MimeNode FirstChild
        {
            get { return All().FirstOrDefault(); }
        }

        public override void RemoveFromParent()
        {
        }

        public Header FindFirst(string name)
        {
            return All().FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public Header FindFirst(HeaderId id)
        {
            return FindFirst(id == HeaderId.ContentType ? "Content-Type" : "Content-Disposition");
        }

        public MimeNode LastChild
        {
            get { return All().LastOrDefault(); }
        }

        public IEnumerable<Header> FindAll(string name)
        {
            return All().Where(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public void RemoveAll(string name)
        {
            foreach (MimeKit.HeaderList list in lists)
            {
                list.RemoveAll(name);
            }
        }

        private MimeKit.HeaderList ListFor(Header header)
        {
            bool content = header.Name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase);
            return content ? lists[lists.Length - 1] : lists[0];
        }

        public MimeNode AppendChild(Header newChild)
        {
            newChild.RemoveFromParent();
            newChild.owner = ListFor(newChild);
            newChild.owner.Add(newChild.inner);
            return newChild;
        }

        public MimeNode InsertBefore(Header newChild, MimeNode refChild)
        {
            Header before = refChild as Header;
            if (before == null || before.owner != ListFor(newChild))
            {
                newChild.RemoveFromParent();
                newChild.owner = ListFor(newChild);
                newChild.owner.Insert(0, newChild.inner);
                return newChild;
            }
            newChild.RemoveFromParent();
            newChild.owner = before.owner;
            newChild.owner.Insert(before.owner.IndexOf(before.inner), newChild.inner);
            return newChild;
        }

        public MimeNode InsertAfter(Header newChild, MimeNode refChild)
        {
            Header after = refChild as Header;
            if (after == null || after.owner != ListFor(newChild))
            {
                return AppendChild(newChild);
            }
            newChild.RemoveFromParent();
            newChild.owner = after.owner;
            newChild.owner.Insert(after.owner.IndexOf(after.inner) + 1, newChild.inner);
            return newChild;
        }

        public MimeNode.Enumerator<Header> GetEnumerator()
        {
            return new MimeNode.Enumerator<Header>(All());
        }

        IEnumerator<Header> IEnumerable<Header>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MimePart : MimeNode
    {
        internal MimeDocument document;
        internal MimeKit.MimeEntity entity;
        internal MimeKit.MimeMessage message;
        private MimePart parent;

        /// <summary>The root part of a message (the document's or an embedded one)</summary>
        internal MimePart(MimeDocument document_, MimeKit.MimeMessage message_, MimePart parent_)
        {
            document = document_;
            message = message_;
            entity = message.Body;
            parent = parent_;
        }

        internal MimePart(MimeDocument document_, MimeKit.MimeEntity entity_, MimePart parent_)
        {
            document = document_;
            entity = entity_;
            parent = parent_;
        }

        public HeaderList Headers
        {
            get
            {
                if (message == null)
                {
                    return new HeaderList(entity.Headers);
                }
                return entity == null ? new HeaderList(message.Headers) : new HeaderList(message.Headers, entity.Headers);
            }
        }

        public bool IsMultipart
        {
            get { return entity is MimeKit.Multipart; }
        }

        public string ContentType
        {
            get { return entity == null ? "text/plain" : entity.ContentType.MimeType.ToLowerInvariant(); }
        }

        public override MimeNode FirstChild
        {
            get
            {
                MimeKit.Multipart multipart = entity as MimeKit.Multipart;
                if (multipart != null)
                {
                    return multipart.Count == 0 ? null : new MimePart(document, multipart[0], this);
                }
                MimeKit.MessagePart embedded = entity as MimeKit.MessagePart;
                if (embedded != null && embedded.Message != null)
                {
                    return new MimePart(document, embedded.Message, this);
                }
                return null;
            }
        }

        public override MimeNode NextSibling
        {
            get
            {
                MimeKit.Multipart siblings = parent == null ? null : parent.entity as MimeKit.Multipart;
                if (siblings == null)
                {
                    return null;
                }
                int index = siblings.IndexOf(entity);
                return index < 0 || index + 1 >= siblings.Count ? null : new MimePart(document, siblings[index + 1], parent);
            }
        }

        public override void RemoveFromParent()
        {
            MimeKit.Multipart siblings = parent == null ? null : parent.entity as MimeKit.Multipart;
            if (siblings != null)
            {
                siblings.Remove(entity);
            }
            parent = null;
        }

        public ContentTransferEncoding ContentTransferEncoding
        {
            get
            {
                MimeKit.MimePart leaf = entity as MimeKit.MimePart;
                return leaf == null ? ContentTransferEncoding.Unknown : ToExchange(leaf.ContentTransferEncoding);
            }
        }

        internal static ContentTransferEncoding ToExchange(MimeKit.ContentEncoding encoding)
        {
            switch (encoding)
            {
                case MimeKit.ContentEncoding.SevenBit: return ContentTransferEncoding.SevenBit;
                case MimeKit.ContentEncoding.EightBit: return ContentTransferEncoding.EightBit;
                case MimeKit.ContentEncoding.Binary: return ContentTransferEncoding.Binary;
                case MimeKit.ContentEncoding.QuotedPrintable: return ContentTransferEncoding.QuotedPrintable;
                case MimeKit.ContentEncoding.Base64: return ContentTransferEncoding.Base64;
                case MimeKit.ContentEncoding.UUEncode: return ContentTransferEncoding.UUEncode;
                default: return ContentTransferEncoding.Unknown;
            }
        }

        internal static MimeKit.ContentEncoding ToMimeKit(ContentTransferEncoding encoding)
        {
            switch (encoding)
            {
                case ContentTransferEncoding.SevenBit: return MimeKit.ContentEncoding.SevenBit;
                case ContentTransferEncoding.EightBit: return MimeKit.ContentEncoding.EightBit;
                case ContentTransferEncoding.Binary: return MimeKit.ContentEncoding.Binary;
                case ContentTransferEncoding.QuotedPrintable: return MimeKit.ContentEncoding.QuotedPrintable;
                case ContentTransferEncoding.Base64: return MimeKit.ContentEncoding.Base64;
                case ContentTransferEncoding.UUEncode: return MimeKit.ContentEncoding.UUEncode;
                // BinHex and Unknown both fall to MimeKit's default encoding in this stub, because
                // MimeKit's ContentEncoding has no BinHex member; Exchange has its own BinHex
                // encoder for content written that way.
                default: return MimeKit.ContentEncoding.Default;
            }
        }

        /// <summary>The decoded content of a leaf part, as a seekable copy</summary>
        internal static Stream DecodedContent(MimeKit.MimeEntity entity)
        {
            MemoryStream copy = new MemoryStream();
            MimeKit.MimePart leaf = entity as MimeKit.MimePart;
            if (leaf != null && leaf.Content != null)
            {
                leaf.Content.DecodeTo(copy);
            }
            else if (entity != null && leaf == null)
            {
                entity.WriteTo(MimeDocument.Format, copy, true);
            }
            copy.Position = 0;
            return copy;
        }

        /// <summary>A stream whose content, when closed, becomes the decoded content of a leaf part</summary>
        internal static Stream ContentWriter(MimeKit.MimePart leaf, MimeKit.ContentEncoding encoding)
        {
            return new ClosingStream(written =>
            {
                leaf.Content = new MimeKit.MimeContent(new MemoryStream(written.ToArray()));
                leaf.ContentTransferEncoding = encoding;
            });
        }

        public bool TryGetContentReadStream(out Stream result)
        {
            result = entity is MimeKit.MimePart ? DecodedContent(entity) : null;
            return result != null;
        }

        public Stream GetContentReadStream()
        {
            return DecodedContent(entity);
        }

        public Stream GetRawContentReadStream()
        {
            MemoryStream copy = new MemoryStream();
            MimeKit.MimePart leaf = entity as MimeKit.MimePart;
            if (leaf != null && leaf.Content != null)
            {
                leaf.Content.Stream.Position = 0;
                leaf.Content.Stream.CopyTo(copy);
            }
            copy.Position = 0;
            return copy;
        }

        public Stream GetContentWriteStream(ContentTransferEncoding encoding)
        {
            MimeKit.MimePart leaf = entity as MimeKit.MimePart;
            return leaf == null ? null : ContentWriter(leaf, ToMimeKit(encoding));
        }
    }

    public class MimeDocument
    {
        /// <summary>Exchange writes MIME with CRLF line ends on every platform</summary>
        internal static readonly MimeKit.FormatOptions Format = new MimeKit.FormatOptions { NewLineFormat = MimeKit.NewLineFormat.Dos };

        internal MimeKit.MimeMessage message;
        internal List<Action> beforeWrite = new List<Action>();

        public MimeDocument()
        {
            ComplianceStatus = MimeComplianceStatus.Compliant;
        }

        internal MimeDocument(MimeKit.MimeMessage message_) : this()
        {
            message = message_;
        }

        public MimeComplianceStatus ComplianceStatus { get; private set; }

        /// <summary>The document is parsed from what is written to this stream when it is closed</summary>
        public Stream GetLoadStream()
        {
            return new ClosingStream(Load);
        }

        internal void Load(Stream stream)
        {
            try
            {
                message = MimeKit.MimeMessage.Load(stream);
                ComplianceStatus = MimeComplianceStatus.Compliant;
            }
            catch (FormatException)
            {
                message = new MimeKit.MimeMessage();
                ComplianceStatus = MimeComplianceStatus.InvalidHeader;
            }
        }

        public MimePart RootPart
        {
            get { return message == null ? null : new MimePart(this, message, null); }
        }

        public void WriteTo(Stream stream)
        {
            WriteTo(stream, null, null);
        }

        /// <summary>
        /// The encodingOptions and filter arguments are ignored in this stub, so the output is
        /// always MimeKit's CRLF form; Exchange applies both while it writes the document.
        /// </summary>
        public void WriteTo(Stream stream, EncodingOptions encodingOptions, object filter)
        {
            foreach (Action action in beforeWrite)
            {
                action();
            }
            message.WriteTo(Format, stream);
        }
    }
}
