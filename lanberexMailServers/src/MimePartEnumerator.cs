/*
 * Walks the direct children of one MIME part, from its first child along the sibling links,
 * wrapping each as a child part whose deleter detaches it. Library exceptions are logged as fatal
 * and treated as the end of the walk.
 */
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using System;

namespace lanberex.MailServers
{
    class MimePartEnumerator : IPartEnumerator
    {
        EmailMessage message;
        IPart thisIPart;

        MimePart thisPart;
        MimePart childPart;

        public MimePartEnumerator(EmailMessage message_, MimePart part_, IPart thisIPart_)
        {
            message = message_;
            thisPart = part_;
            thisIPart = thisIPart_;
            childPart = null;
        }

        public void GetFirstMimePart(ref bool bResult)
        {
            try
            {
                // The cast yields null for a child that is not a MimePart, which ends the walk at
                // once.
                childPart = thisPart.FirstChild as MimePart;
                bResult = childPart != null;
            }
            catch (Exception e)
            {
                bResult = false;
                LoggerInstance.Get().Fatal("MimePartEnumerator::GetFirstMimePart", "Exception: [{0}], Message: [{1}]", e.ToString(), e.Message);
            }
        }

        public void GetNextMimePart(ref IPart pIChild)
        {
            if(childPart == null)
            {
                pIChild = null;
                return;
            }

            // The part is wrapped before advancing, and the next sibling is read before returning.
            // Deleting the returned part afterwards therefore cannot cut the walk.
            pIChild = PartFactory.Create(message, new MimePartDeleter(childPart), childPart, thisIPart);

            try
            {
                childPart = childPart.NextSibling as MimePart;
            }
            catch (Exception e)
            {
                // On failure, the part just built is dropped and the caller sees the end.
                pIChild = null;
                LoggerInstance.Get().Fatal("MimePartEnumerator::GetNextMimePart", "Exception: [{0}], Message: [{1}]", e.ToString(), e.Message);
            }
        }
    }
}
