/*
 * Implements a tree node whose behaviour is assembled from separate strategy objects: header
 * enumerator, child enumerator, deleter, content streamer and flusher, plus the owning message and
 * the parent node. Each call is forwarded to the matching strategy. One class thus covers plain
 * bodies, TNEF bodies, MIME parts, attachments and signed attachments, depending on what
 * PartFactory plugs in. Flushing walks up the parent chain so that changes reach every enclosing
 * container.
 */
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using System.IO;

namespace lanberex.MailServers
{
    class Part : IPart
    {
        protected EmailMessage message;
        protected IPartDeleter deleter;
        protected IHeaderEnumerator headerEnumerator;
        protected IPartEnumerator partEnumerator;
        protected IPartStreamer partStreamer;
        protected IPartFlusher partFlusher;
        protected IPart parent;

        /// <summary>
        /// Fields stay null until SetPartData runs. The factory constructs the part first so that
        /// the child enumerator can be given this part as the parent of its children.
        /// </summary>
        public Part() { }

        public void SetPartData(EmailMessage message_, IPartDeleter deleter_, IHeaderEnumerator headerEnumerator_, IPartEnumerator partEnumerator_, IPartStreamer partStreamer_, IPartFlusher partFlusher_, IPart parent_)
        {
            message = message_;
            deleter = deleter_;
            headerEnumerator = headerEnumerator_;
            partEnumerator = partEnumerator_;
            partStreamer = partStreamer_;
            partFlusher = partFlusher_;
            parent = parent_;
        }

        public virtual void GetFirstAttr(ref bool bResult)
        {
            headerEnumerator.GetFirstAttr(ref bResult);
        }

        public virtual void GetNextAttr(ref bool bResult, ref string sName, ref string sValue)
        {
            headerEnumerator.GetNextAttr(ref bResult, ref sName, ref sValue);
        }

        public virtual void GetRealFileName(ref string sName)
        {
            headerEnumerator.GetRealFileName(ref sName);
        }

        public virtual void GetMaxLenAttributes(ref bool bResult, ref int lNameLen, ref int lValueLen)
        {
            headerEnumerator.GetMaxLenAttributes(ref bResult, ref lNameLen, ref lValueLen);
        }

        public virtual void GetFirstMimePart(ref bool bResult)
        {
            partEnumerator.GetFirstMimePart(ref bResult);
        }

        public virtual void GetNextMimePart(ref IPart pIChild)
        {
            partEnumerator.GetNextMimePart(ref pIChild);
        }

        public void SetAttr(string sName, string sValue, bool bReplace, ref bool bResult, bool asFirst)
        {
            headerEnumerator.SetAttr(sName, sValue, bReplace, ref bResult, asFirst);
        }

        public void Delete()
        {
            deleter.Delete();
        }

        public Stream GetReadStream()
        {
            return partStreamer.GetReadStream();
        }

        public Stream GetWriteStream()
        {
            return partStreamer.GetWriteStream();
        }

        public void Flush()
        {
            // This part's own flusher runs first, then each ancestor's in turn, until a part with
            // no parent is reached. Example: a signed attachment part runs its signed flusher,
            // then the flusher of the part that contains it.
            partFlusher.Flush();
            if(parent != null)
                parent.Flush();
        }
    }
}
