/*
 * Removes one attachment from a message through the enumerator that produced it, so the enumerator
 * can keep its position in step.
 */
using Microsoft.Exchange.Data.Transport.Email;
using System.Linq;

namespace lanberex.MailServers
{
    class AttachmentDeleter : IPartDeleter
    {
        AttachmentEnumerator it;
        Attachment attachment;
        EmailMessage message;

        public AttachmentDeleter(EmailMessage message_, AttachmentEnumerator it_)
        {
            message = message_;
            it = it_;
            // Resolved at construction, before the enumerator advances, so this is the attachment
            // that was just handed out.
            attachment = message.Attachments.ElementAt(it.GetIteratorPosition());
        }

        public void Delete() {
            it.RemoveAttachment(attachment);
        }
    }
}
