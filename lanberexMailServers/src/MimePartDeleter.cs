/*
 * Deletes a MIME part by detaching it from its parent node in the document tree.
 */
using Microsoft.Exchange.Data.Mime;

namespace lanberex.MailServers
{
    class MimePartDeleter : IPartDeleter
    {
        MimePart part;

        public MimePartDeleter(MimePart part_)
        {
            part = part_;
        }

        public void Delete() {
            part.RemoveFromParent();
        }
    }
}
