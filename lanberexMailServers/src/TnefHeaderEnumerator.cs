/*
 * Presents the headers of a TNEF-carrying message's MIME part, reported as the message body. Reads
 * and length queries go to a MimeHeaderEnumerator on that part. The exception is Content-Type,
 * whose value is swapped for the content type of the message body. Writes of the type and
 * transfer-encoding headers are refused and logged, and a From write also updates the sender
 * address.
 */
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using System;

namespace lanberex.MailServers
{
    class TnefHeaderEnumerator : IHeaderEnumerator
    {
        MimePart part;
        EmailMessage message;
        MimeHeaderEnumerator mimeHeaders;

        public TnefHeaderEnumerator(EmailMessage message_, MimePart part_)
        {
            message = message_;
            part = part_;
            mimeHeaders = new MimeHeaderEnumerator(message, part);
        }

        public void GetFirstAttr(ref bool bResult)
        {
            mimeHeaders.GetFirstAttr(ref bResult);
        }

        public void GetNextAttr(ref bool bResult, ref string sName, ref string sValue)
        {
            mimeHeaders.GetNextAttr(ref bResult, ref sName, ref sValue);
            // Replaced so that callers see the body's content type rather than the header stored
            // on the TNEF part.
            if (sName != null && sName.Equals("Content-Type", StringComparison.InvariantCultureIgnoreCase))
            {
                sValue = EmailUtils.GetBodyContentType(message.Body);
            }
        }

        public void GetRealFileName(ref string sName)
        {
            sName = "body";
        }

        public void GetMaxLenAttributes(ref bool bResult, ref int lNameLen, ref int lValueLen)
        {
            mimeHeaders.GetMaxLenAttributes(ref bResult, ref lNameLen, ref lValueLen);
        }

        public void SetAttr(string sName, string sValue, bool bReplace, ref bool bResult, bool asFirst)
        {
            // There is no return here, so the sender address is changed and the From header is
            // then also written below.
            if (sName.Equals("From", StringComparison.InvariantCultureIgnoreCase))
            {
                message.From.SmtpAddress = sValue;
            }
            if(sName.Equals("Content-Type", StringComparison.InvariantCultureIgnoreCase) || 
                sName.Equals("Content-Transfer-Encoding", StringComparison.InvariantCultureIgnoreCase))
            {
                LoggerInstance.Get().Trace("PartHeaderEnumerator::SetAttr", "Cannot set header {0}", sName);
                // Refused without setting bResult.
                return;
            }
            mimeHeaders.SetAttr(sName, sValue, bReplace, ref bResult, asFirst);
        }
    }
}
