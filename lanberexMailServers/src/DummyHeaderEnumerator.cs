/*
 * Supplies a synthetic header list for parts that have no MIME headers of their own: a plain
 * message body or a single attachment. Headers are built up front into a list, with each value
 * passed through HeaderUtils.EncodeQP. They are walked with a stored list enumerator that
 * GetFirstAttr resets and GetNextAttr advances. SetAttr edits the list and restarts that
 * enumerator, and a Content-Type carrying a name parameter also renames the attachment.
 */
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lanberex.MailServers
{
    class DummyHeaderEnumerator : IHeaderEnumerator
    {
        string realName;
        List<DummyHeader> headers;
        Attachment attachment;
        List<DummyHeader>.Enumerator headersEnumerator;

        class DummyHeader
        {
            public string Name;
            public string Value;

            public DummyHeader(string name_, string value_)
            {
                Name = name_;
                Value = HeaderUtils.EncodeQP(value_, true);
            }
        }

        /// <summary>
        /// Message form: From, To and Cc appear only when present, while Subject and Content-Type
        /// are always added, so this list is never empty.
        /// </summary>
        public DummyHeaderEnumerator(EmailMessage message) : this()
        {
            realName = "body";
            if (message.From != null && message.From.SmtpAddress != null)
            {
                headers.Add(new DummyHeader("From", message.From.SmtpAddress));
            }
            if(message.To.Count > 0)
            {
                headers.Add(new DummyHeader("To", EmailUtils.RecipientsToString(message.To)));
            }
            if(message.Cc.Count > 0)
            {
                headers.Add(new DummyHeader("Cc", EmailUtils.RecipientsToString(message.Cc)));
            }
            headers.Add(new DummyHeader("Subject", message.Subject));
            headers.Add(new DummyHeader("Content-Type", EmailUtils.GetBodyContentType(message.Body)));
        }

        /// <summary>
        /// Attachment form: realName is copied here, so later renames through SetAttr change
        /// neither GetRealFileName nor the Content-Disposition value.
        /// </summary>
        public DummyHeaderEnumerator(Attachment attachment_) : this()
        {
            attachment = attachment_;
            realName = attachment.FileName;
            headers.Add(new DummyHeader("Content-Type", attachment.ContentType));
            headers.Add(new DummyHeader("Content-Disposition", string.Format("attachment; filename={0}", realName)));
        }

        public DummyHeaderEnumerator()
        {
            attachment = null;
            realName = "";
            headers = new List<DummyHeader>();
        }

        public void GetFirstAttr(ref bool bResult)
        {
            bResult = headers.Any();
            // A new enumerator starts before the first header, so the following GetNextAttr yields
            // headers[0].
            headersEnumerator = headers.GetEnumerator();
        }

        public void GetNextAttr(ref bool bResult, ref string sName, ref string sValue)
        {
            bResult = false;
            // Past the last header, bResult stays false and sName and sValue keep what they held.
            if (!headersEnumerator.MoveNext()) return;
            sName = headersEnumerator.Current.Name;
            sValue = headersEnumerator.Current.Value;
            bResult = true;
        }

        public void GetRealFileName(ref string sName)
        {
            sName = realName;
        }

        public void GetMaxLenAttributes(ref bool bResult, ref int lNameLen, ref int lValueLen)
        {
            // Lengths are measured on the stored, encoded values. The message and attachment
            // constructors each add at least two headers, so Max has something to measure there.
            lNameLen = headers.Max((header) => { return header.Name.Length; });
            lValueLen = headers.Max((header) => { return header.Value.Length; });
            bResult = true;
        }

        public void SetAttr(string sName, string sValue, bool bReplace, ref bool bResult, bool asFirst)
        {
            // The header is parsed only to read its name parameter. If parsing yields null,
            // nothing is stored and bResult is false.
            if(sName.Equals("Content-Type", StringComparison.InvariantCultureIgnoreCase))
            {
                Header head = HeaderUtils.Create(sName, sValue);
                if(head == null)
                {
                    bResult = false;
                    return;
                }
                // The parameter name must match exactly, and the rename applies only when this
                // list belongs to an attachment.
                MimeParameter param = head.Cast<MimeParameter>().FirstOrDefault((param_) => { return param_.Name == "name"; });
                if (param != null && attachment != null)
                    attachment.FileName = param.Value;
            }

            // Only the first header with a case-insensitively matching name is replaced. Without
            // bReplace, a second header with the same name is added.
            int index = headers.FindIndex((header) => { return header.Name.Equals(sName, StringComparison.InvariantCultureIgnoreCase); });
            if (bReplace && index >= 0)
                headers.RemoveAt(index);

            if(asFirst)
                headers.Insert(0, new DummyHeader(sName, sValue));
            else
                headers.Add(new DummyHeader(sName, sValue));
            // Editing the list invalidates the old enumerator, so a fresh one is taken. The next
            // GetNextAttr therefore starts again at the first header.
            headersEnumerator = headers.GetEnumerator();
        }

        public bool GetAttr(string sName, ref string sValue)
        {
            // The name comparison ignores case, and the first match is returned with its value in
            // encoded form.
            DummyHeader header = headers.Find((header_) => { return header_.Name.Equals(sName, StringComparison.InvariantCultureIgnoreCase); });
            if (header == null)
                return false;
            sValue = header.Value;
            return true;
        }
    }
}
