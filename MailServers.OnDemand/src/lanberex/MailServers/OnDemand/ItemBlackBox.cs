/*
 * Wraps one Exchange Web Services item so its file attachments can be edited through local
 * temporary files and written back in one update. The constructor reloads the item, copies its
 * subject and downloads each file attachment to its own temp file. ToAdd, ToRemove and the body
 * methods only queue changes and raise the modified flag. Dispose then flushes any queued changes
 * to the server and deletes the temp files. PostItemBlackBox adds the message body, recipients and
 * sender, with the body held in a temp file that is written back by ReloadBody.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using System.IO;
using lanberex.MailServers.OnDemand.Utils;
using lanberex.MailServers.OnDemand;

namespace lanberex.MailServers.OnDemand
{
    class ItemBlackBox : IDisposable
    {
        public class AttachmentInfo
        {
            public string Name;
            public string TempFileLocation;
            public AttachmentInfo(string name, string tempFileLocation)
            {
                this.Name = name;
                this.TempFileLocation = tempFileLocation;
            }
        }

        public string subject { get; private set; }
        /// <summary>
        /// Exposes only the attachments downloaded at construction; queued additions and removals
        /// never change this list.
        /// </summary>
        public IEnumerable<AttachmentInfo> attachments
        { 
            get 
            {
                return this.listAttachments.AsEnumerable();
            }
        }

        public Microsoft.Exchange.WebServices.Data.Item item { get; private set; }
        public EWSActionHandler ewsActionHandler { get; private set; }

        /// <summary>
        /// Set by every queueing method; Dispose calls Flush only when it is true, so an untouched
        /// item is never updated.
        /// </summary>
        protected bool wasModified;
        protected bool disposed = false;
        protected IList<AttachmentInfo> listAttachments = new List<AttachmentInfo>();
        /// <summary>
        /// Keys are the AttachmentInfo instances built in BuildAttachments, and AttachmentInfo does
        /// not override Equals, so lookups match by reference; only instances taken from
        /// attachments can be removed.
        /// </summary>
        protected Dictionary<AttachmentInfo, Attachment> mapAttachments = new Dictionary<AttachmentInfo, Attachment>();
        protected List<AttachmentInfo> toAdd = new List<AttachmentInfo>();
        protected List<KeyValuePair<string, byte[]>> toAddBuffer = new List<KeyValuePair<string, byte[]>>();
        protected List<AttachmentInfo> toRemove = new List<AttachmentInfo>();

        public ItemBlackBox(Microsoft.Exchange.WebServices.Data.Item item, EWSActionHandler ewsActionHandler)
        {
            this.item = item;
            this.ewsActionHandler = ewsActionHandler;

            // This is still needed because OWA doesn't return everything back in the intial message returned from FindItems.
            this.ewsActionHandler.Do(() => { this.item.Load(); });
            this.subject = this.item.Subject;

            // build the list of attachments
            BuildAttachments();
        }

        /// <summary>
        /// The disposed flag is set before flushing, so a second call does nothing even if Flush
        /// throws.
        /// </summary>
        public virtual void Dispose()
        {
            if (disposed)
                return;

            disposed = true;

            if (wasModified)
                Flush();

            foreach (AttachmentInfo ai in this.listAttachments)
                File.Delete(ai.TempFileLocation);
        }

        public void ToRemove(AttachmentInfo attachment)
        {
            WasModified();
            this.toRemove.Add(attachment);
        }

        public void ToAdd(AttachmentInfo attachment)
        {
            WasModified();
            this.toAdd.Add(attachment);
        }

        public void ToAdd(string name, byte[] buffer)
        {
            WasModified();
            this.toAddBuffer.Add(new KeyValuePair<string, byte[]>(name, buffer));
        }
        public void Delete(DeleteMode mode)
        {
            this.ewsActionHandler.Do(() => { this.item.Delete(mode); });
        }

        public void WasModified()
        {
            this.wasModified = true;
        }

        /// <summary>
        /// Removals are applied before additions, so a removed attachment and a new one with the
        /// same name can both be queued; a queued entry missing from mapAttachments is skipped.
        /// </summary>
        protected void Flush()
        {
            foreach (AttachmentInfo ai in this.toRemove)
            {
                Attachment attachment;
                if (this.mapAttachments.TryGetValue(ai, out attachment))
                    this.item.Attachments.Remove(attachment);
            }

            foreach (AttachmentInfo ai in this.toAdd)
            {
                this.item.Attachments.AddFileAttachment(ai.Name, ai.TempFileLocation);
            }

            foreach (KeyValuePair<string, byte[]> data in this.toAddBuffer)
            {
                this.item.Attachments.AddFileAttachment(data.Key, data.Value);
            }

            // The attachment edits above are only local until this update sends the item;
            // AlwaysOverwrite replaces the server copy even if it changed after the constructor
            // loaded it.
            this.ewsActionHandler.Do(() => { this.item.Update(ConflictResolutionMode.AlwaysOverwrite); });
        }

        protected void BuildAttachments()
        {
            foreach (Microsoft.Exchange.WebServices.Data.Attachment attachment in this.item.Attachments)
            {
                // Only file attachments are downloaded; item attachments get no AttachmentInfo and
                // cannot be queued for removal.
                if (attachment is FileAttachment)
                {
                    FileAttachment file_attachment = attachment as FileAttachment;

                    string sAttTempFileName = Utilities.GetTemporaryFile(".tmp");
                    // Writes the attachment content into the temp file named just above, which
                    // Dispose deletes.
                    this.ewsActionHandler.Do(() => { file_attachment.Load(sAttTempFileName); });

                    AttachmentInfo ai = new AttachmentInfo(file_attachment.Name, sAttTempFileName);
                    this.listAttachments.Add(ai);
                    this.mapAttachments.Add(ai, attachment);
                }

            }
        }
    }

    class PostItemBlackBox : ItemBlackBox
	    {
	        public string BodyTempFile;
	        public string Recipients = "";
	        public string From = "";
	
	        public PostItemBlackBox(Microsoft.Exchange.WebServices.Data.PostItem item, EWSActionHandler ewsActionHandler)
	            : base(item, ewsActionHandler)
	        {
	
	            // Runs after the base constructor, so the item is already loaded when the body and
	            // recipients are read.
	            BuildBody();
	            BuildRecipients();
	            this.From = item.From.Address;
	        }
	
	        /// <summary>
	        /// Replaces the body with whatever is in BodyTempFile at this moment, so edits to that
	        /// file must be finished before this call.
	        /// </summary>
	        public void ReloadBody()
	        {
	            WasModified();
	            using (StreamReader sr = File.OpenText(this.BodyTempFile))
	            {
	                this.item.Body.Text = sr.ReadToEnd();
	            }
	        }
	
	        public void DeleteBody()
	        {
	            WasModified();
	            this.item.Body.Text = "";
	        }
	        /// <summary>
	        /// Puts all recipients into one string
	        /// </summary>
	        protected void BuildRecipients()
	        {
	            Recipients = "";
	            // For example DisplayTo "A; B" and DisplayCc "C" give "A; B;C;", trimmed to "A;
	            // B;C"; when both are null the result stays empty.
	            string[] rec = { item.DisplayTo, item.DisplayCc };
	            for (int j = 0; j < rec.Length; j++)
	            {
	                if (rec[j] == null)
	                    continue;
	                Recipients += rec[j] + ";";
	            }
	            // TrimEnd removes every trailing semicolon, not just the one appended last.
	            Recipients = Recipients.TrimEnd(";".ToCharArray());
	        }
	        /// <summary>
	        /// Writes the body of the email to a temp file
	        /// </summary>
	        protected void BuildBody()
	        {
	            this.BodyTempFile = Utilities.GetTemporaryFile(".tmp");
	            using (StreamWriter outfile = File.CreateText(this.BodyTempFile))
	            {
	                outfile.Write(this.item.Body.Text);
	            }
	        }
	
	        public override void Dispose()
	        {
	            // The check must come before base.Dispose, which sets disposed itself; the body
	            // file is deleted after the base flush.
	            if (this.disposed)
	                return;
	
	            base.Dispose();
	
	            File.Delete(this.BodyTempFile);
	        }
	    }
}
