/*
 * Walks a message's attachments in order and wraps each one as a child part whose deleter can
 * remove it again. An inner cursor holds an index into the live attachment collection.
 * GetFirstMimePart creates that cursor, so it must run before GetNextMimePart. Deletion goes back
 * through RemoveAttachment, which steps the cursor back so the walk neither skips nor repeats
 * items.
 */
using Microsoft.Exchange.Data.Transport.Email;
using System.Linq;

namespace lanberex.MailServers
{
    class AttachmentEnumerator : IPartEnumerator
    {
        EmailMessage message;
        Iterator attachmentIterator;
        IPart thisPart;

        class Iterator
        {
            private int position;
            private AttachmentCollection collection;

            public Iterator(AttachmentCollection collection)
            {
                this.position = 0;
                this.collection = collection;
            }

            public void Reset()
            {
                position = 0;
            }

            public bool IsValid()
            {
                return position < collection.Count;
            }

            public int GetPosition()
            {
                return position;
            }

            /// <summary>
            /// Stops at Count, so the index never moves past the end and IsValid stays false there.
            /// </summary>
            public void Next()
            {
                if (position >= collection.Count)
                    return;
                ++position;
            }

            public void Prev()
            {
                --position;
                if (position < 0)
                    position = 0;
            }
        }

        public AttachmentEnumerator(EmailMessage message_, IPart thisPart_)
        {
            message = message_;
            thisPart = thisPart_;
        }

        public void GetFirstMimePart(ref bool bResult)
        {
            attachmentIterator = new Iterator(message.Attachments);
            bResult = message.Attachments.Any();
        }

        public void GetNextMimePart(ref IPart pIChild)
        {
            pIChild = null;
            if (!attachmentIterator.IsValid())
                return;
            if (message.Attachments.Count == 0)
                return;
            // The deleter is built before Next below, so it captures the index of the attachment
            // being returned.
            pIChild = PartFactory.Create(message, new AttachmentDeleter(message, this), message.Attachments.ElementAt(attachmentIterator.GetPosition()), thisPart);
            attachmentIterator.Next();
        }

        public int GetIteratorPosition()
        {
            return attachmentIterator.GetPosition();
        }

        public void RemoveAttachment(Attachment at)
        {
            message.Attachments.Remove(at);
            // An attachment reaches this method only after being returned, so it sat before the
            // cursor, and removing it shifts later items down by one. Example: with A, B, C,
            // returning A leaves the cursor at 1. Deleting A and stepping back to 0 makes the next
            // call return B.
            attachmentIterator.Prev();
        }
    }
}
