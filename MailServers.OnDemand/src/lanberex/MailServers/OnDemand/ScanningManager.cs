/*
 * Scans Exchange Web Services items on a pool of worker threads fed by a bounded producer/consumer
 * queue. A producer calls Start, then AddItemToList for each item, then sets ParsingComplete. Each
 * worker loops on GetItemFromList and hands every item to a new ScanningLogic. A worker stops when
 * parsing is complete and a one-second get comes back empty, or when the shared stop event is set.
 * ScanningLogic picks a path by item type: whole emails go through a Connector session, with
 * disinfected MIME returned through the IComCallback methods. Contacts, tasks, appointments and
 * post items have their body or attachments scanned as files and edited through a black-box
 * wrapper.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using Microsoft.Exchange.WebServices.Data;
using MailServers.Scanner.MailScan;
using IComCallbackDefinition;
using lanberex.Logging;
using lanberex.MailServers.Constants;
using lanberex.MailServers.OnDemand.Utils;

namespace lanberex.MailServers.OnDemand
{
    public class ScanningManager : IDisposable
    {
        /// <summary>
        /// These arrays are sized to Settings.MaxNumThreads, but only the first Settings.NumThreads
        /// slots are filled and read. If NumThreads exceeds MaxNumThreads, Start hits an index
        /// error, logs it as fatal and returns false.
        /// </summary>
        private Thread[] threads = new Thread[Settings.MaxNumThreads];
        /// <summary>
        /// Holds one flag per worker, written by that worker and read without locking by
        /// WaitForAllThreadsToFinishUser. A flag is true when the worker's last get returned
        /// nothing, or when the worker ended on an exception.
        /// </summary>
        private bool[] threadIdle = new bool[Settings.MaxNumThreads];
        /// <summary>
        /// Manual-reset event, so once set it stays signalled for every worker, queue wait and wait
        /// loop. It is shared with ScanningQueue and exposed through StoppedEvent.
        /// </summary>
        private ManualResetEvent stopEvent = new ManualResetEvent(false);
        private ScanningQueue scanningQueue;
        /// <summary>
        /// The producer writes this through ParsingComplete, and every worker reads it without
        /// locking on each loop pass.
        /// </summary>
        private bool bParsingComplete;
        protected bool disposed = false;

        private static Logger logger = new Logger();
        /// <summary>
        /// Write-only. Setting it to true means no more items will arrive, so each worker exits
        /// after its next empty get. Start resets it to false.
        /// </summary>
        public bool ParsingComplete
        {
            set { bParsingComplete = value; }
        }
       
        /// <summary>
        /// Unit of work carried through the queue: the EWS item, the mailbox and folder it lives
        /// in, the parser used to delete it, and the handler that wraps EWS calls.
        /// ScanningLogic.ScanItem fills in scanType. The first constructor leaves ewsActionHandler
        /// null. The email path calls it directly, so it must be assigned before the context is
        /// queued.
        /// </summary>
        public class ScanContext
        {
            public Request.Type scanType;
            public Item item;
            public Parser parser;
            public EWSActionHandler ewsActionHandler;
            /// <summary>
            /// A mailbox of a single backslash marks a public folder. For these, ScanEmailMessage
            /// also scans messages that are already read.
            /// </summary>
            public bool IsPublicFolder { get { return mailbox == "\\"; } }
            public string mailbox = "";
            public string folderPath = "";
            public ScanContext(Item item, string mailbox, string folderPath, Parser parser)
            {
                this.mailbox = mailbox;
                this.folderPath = folderPath;
                this.item = item;
                this.parser = parser;
            }
            /// <summary>
            /// Shallow copy: the new context shares the same item, parser and handler references as
            /// the original.
            /// </summary>
            public ScanContext(ScanContext that) {
                scanType = that.scanType;
                mailbox = that.mailbox;
                folderPath = that.folderPath;
                item = that.item;
                parser = that.parser;
                ewsActionHandler = that.ewsActionHandler;
            }
        };

        /**************************************************************
         * StartScanningManager
         * Starts ALL scanning and decoding threads
         **************************************************************/
        public Boolean Start()
        {
            // The queue is created on each Start with 1000 slots and shares stopEvent, so a wait
            // for a slot or an item can also end on stop.
            scanningQueue = new ScanningQueue(1000, stopEvent);
            
            try
            {
                // Reset before any thread starts, so a worker never sees a true left over from an
                // earlier run and quits early.
                ParsingComplete = false;
                for (int i = 0; i < Settings.NumThreads; ++i)
                {
                    // Each worker starts out marked busy until its first empty get. This keeps a
                    // wait started right after Start from seeing every worker idle at once.
                    threadIdle[i] = false;
                    threads[i] = new Thread(ThreadWorker);
                    threads[i].Name = "StartScanningManager::ThreadWorker " + i;
                    // The loop index is passed as the thread parameter; the worker uses it to
                    // address its own threadIdle slot.
                    threads[i].Start(i);
                }
                // True only means every thread was started, not that any scanning has happened.
                return true;
            }
            catch (Exception ex)
            {
                logger.Fatal("ScanningManager::StartScanningManager", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                return false;
            }
        }


        /************************************************************** 
         * StopAllScanningThreads
         * Stops ALL scanning and decoding threads
         **************************************************************/
        public void StopAllScanningThreads()
        {
            try
            {
                // The event is set before joining. Every worker leaves its loop at the next
                // ShouldStop check, and a worker in the middle of ScanItem first finishes that
                // item. Without setting it, the joins below would wait until parsing completes and
                // the queue drains.
                stopEvent.Set();
                WaitForAllScanningThreadsToFinish();
            }
            catch (Exception ex)
            {
                logger.Fatal("ScanningManager::StopAllScanningThreads", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
            }

            return;
        }

        /**************************************************************
         * IsStopEventSet
         * Checks if the manager stop event is set
         **************************************************************/
        public Boolean ShouldStop()
        {
            try
            {
                // WaitAny on one handle with a 1 ms timeout returns 0 if the event is set and
                // WaitTimeout otherwise. This makes it a poll costing at most about 1 ms. If the
                // handle has been closed, the exception is logged and false is returned.
                return EventWaitHandle.WaitAny(new WaitHandle[] { stopEvent }, 1) == 0;
            }
            catch (Exception ex)
            {
                logger.Fatal("ScanningManager::IsStopEventSet", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                return false;
            }
        }

        /**************************************************************
         * StoppedEvent
		 * Retrieves the stop event
		 **************************************************************/
        public WaitHandle StoppedEvent
        {
            // Nothing in this code resets the event. After StopAllScanningThreads, workers from a
            // later Start leave their loop after the first pass.
            get { return stopEvent; }
        }
        /**************************************************************
        * AddItemToList
        * Add a new item to the scanning queue
        **************************************************************/
        public Boolean AddItemToList(ScanContext a_newItem)
        {
            // Blocks while all 1000 slots are taken. Returns false only if the stop event ends
            // that wait or an exception is logged, and then the item is not queued. Start must
            // have run first, because scanningQueue is only created there.
            return scanningQueue.Insert(a_newItem);
        }

        /**************************************************************
        * GetItemFromList
        * Gets new item from the scanning queue
        **************************************************************/
        public Boolean GetItemFromList(out ScanContext item)
        {
            // Waits up to one second. False means the wait timed out, the stop event ended it
            // while the queue was empty, or it failed; in each case item is null.
            return scanningQueue.Get(out item);
        }

        /**************************************************************
        * ThreadWorker
        * Takes items from the queue and scans them
        **************************************************************/
        private void ThreadWorker(object parameter) {
            // This is the index Start passed when it started the thread.
            int THREAD_INDEX = (int) parameter;
            try
            {
                // The do-while runs at least one get before the first stop check.
                do {
                    ScanContext item;
                    
                    /* 1. Get the new item from the queue list */
                    Boolean bItemFound = GetItemFromList(out item);

                    /* 2. if item found, scan it */
                    if (bItemFound) {
                        // Get returns true only after a dequeue, so null here means a null context
                        // was inserted; Insert accepts null.
                        if (item != null)
                        {
                            threadIdle[THREAD_INDEX] = false;
                            logger.Trace("ScanningManager::ThreadWorker", "ScanItem: {0}", item.item.Subject);
                            // A new ScanningLogic per item means its streamWriteEmail buffer is
                            // never shared between threads.
                            ScanningLogic sLogic = new ScanningLogic(this);
                            sLogic.ScanItem(item);
                        }
                        else
                        {
                            logger.Error("ScanningManager::ThreadWorker", "GetItemFromList returned null!!!");
                        }
                    } else {
                        // The one-second wait ended without an item, so the worker reports itself
                        // idle.
                        threadIdle[THREAD_INDEX] = true;
                    }

                    // Both conditions are needed to exit. For example, if ParsingComplete is set
                    // while 3 items are still queued, workers keep dequeuing. Each worker leaves
                    // only when its own one-second get finds the queue empty.
                    if (bParsingComplete && !bItemFound) {
                        // 3. parsing is complete and no items were found, so all items were handled
                        break;
                    }

                } while (!ShouldStop());

                logger.Trace("ScanningManager::ThreadWorker", "ThreadWorker exit!");
            }
            catch (Exception ex)
            {
                // Any exception ends this worker for good. Marking it idle keeps
                // WaitForAllThreadsToFinishUser from waiting on it forever.
                logger.Fatal("ScanningManager::ThreadWorker", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                threadIdle[THREAD_INDEX] = true;
            }
        }

        /**************************************************************
         * WaitForAllThreadsToFinishUser
         * The thread will block until all the working threads are Idle
         **************************************************************/
        public void WaitForAllThreadsToFinishUser()
        {
            try
            {
                logger.Trace("ScanningManager::WaitForAllThreadsToFinishUser", "WaitForAllThreadsToFinishUser - ENTERED");
                // Idle here means each worker's last get came back empty, not that the thread has
                // ended. An idle worker can still pick up items queued later.
                WaitHandle[] waitHandles = new WaitHandle[] { stopEvent };
                // The 1 ms wait returns WaitTimeout while the stop event is unset. Once it is set,
                // the loop ends whether or not the workers are idle.
                while (EventWaitHandle.WaitAny(waitHandles, 1) == WaitHandle.WaitTimeout)
                {
                    Boolean Idle = true;
                    // Only the first NumThreads slots are checked, matching what Start filled.
                    for (int i = 0; i < Settings.NumThreads; ++i)
                    {
                        if (!threadIdle[i])
                        {
                            Idle = false;
                            break;
                        }
                    }
                    if (Idle)
                        break;
                    
                    // The idle check repeats about every half second, so a return can lag the last
                    // worker going idle by up to that much.
                    Thread.Sleep(500);
                }
                return;
            }
            catch (Exception ex)
            {
                logger.Fatal("ScanningManager::WaitForAllThreadsToFinishUser", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                return;
            }
            finally
            {
                logger.Trace("ScanningManager::WaitForAllThreadsToFinishUser", "WaitForAllThreadsToFinishUser - EXIT");
            }
        }

        /**************************************************************
         * WaitForAllScanningThreadsToFinish
         * The thread will block until all the scanning threads are terminated properably
         **************************************************************/
        public void WaitForAllScanningThreadsToFinish()
        {
            try
            {
                logger.Trace("ScanningManager::WaitForAllScanningThreadsToFinish", "WaitForAllScanningThreadsToFinish - ENTERED");
                // Joins the workers in start order and blocks without a timeout. Unless the stop
                // event is set or ParsingComplete is true with an empty queue, the workers keep
                // polling and this never returns. If Start failed partway, a null slot throws, and
                // the exception is logged.
                for (int i = 0; i < Settings.NumThreads; ++i)
                {
                    threads[i].Join();
                }
                return;
            }
            catch (Exception ex)
            {
                logger.Fatal("ScanningManager::WaitForAllScanningThreadsToFinish", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                return;
            }
            finally
            {
                logger.Trace("ScanningManager::WaitForAllScanningThreadsToFinish", "WaitForAllScanningThreadsToFinish - EXIT");
            }
        }

        /******************************************************
         * IDisposable functions
         ******************************************************/
        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the stop event is closed here; threads are neither stopped nor joined.
        /// StopAllScanningThreads should therefore run before Dispose, while the workers can still
        /// wait on the event.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            if (disposing)
            {
                stopEvent.Close();
            }

            disposed = true;
        }
        #endregion IDisposable Members
    }

   /// <summary>
   /// Scans a single queued item. It implements IComCallback so the connector can hand back
   /// rewritten MIME through AddRawContentToStream while this object is passed as the callback.
   /// </summary>
   public class ScanningLogic : IComCallback, IDisposable
    {
        private static Logger logger = new Logger();
        /// <summary>
        /// These log contexts are static, so all instances and worker threads share them.
        /// </summary>
        private static Context logScanItem = new Context(logger, "ScanningLogic::ScanItem");
        private static Context logScanItemGeneric = new Context(logger, "ScanningLogic::ScanItem<>");
        private static Context logScanEmail = new Context(logger, "ScanningLogic::ScanEmailMessage");
        private static Context logScanPost = new Context(logger, "ScanningLogic::ScanPostItem");

        private ScanningManager scanningManager;
        /// <summary>
        /// Collects MIME bytes written back through AddRawContentToStream. It is created on the
        /// first write, then consumed and reset to null by ReplaceEmailContent.
        /// </summary>
        private MemoryStream streamWriteEmail;
        protected bool disposed = false;

        public ScanningLogic(ScanningManager scanningManager_) {
            scanningManager = scanningManager_;
        }
        public class SAttachmentToAdd
        {
            public string sTempFileName;
            public string sFileName;
            public SAttachmentToAdd(string a_sTempFileName, string a_sFileName)
            {
                sTempFileName = a_sTempFileName;
                sFileName = a_sFileName;
            }
        }

        /// <summary>
        /// Accumulates the results of an attachment scan for one item. knownToBeClean starts true
        /// and is only ever set to false. replacementContent gathers the text for the notice
        /// attachment.
        /// </summary>
        private class ScanItemContext
        {
            public bool wasItemModified;
            public ScanningManager.ScanContext scanContext;
            public ReplacementContent replacementContent = new ReplacementContent();
            public bool knownToBeClean = true;

            /// <summary>
            /// action grows by one line for each quarantined or replaced attachment. moreInfo keeps
            /// only the last non-empty value. Content joins the two, action first.
            /// </summary>
            public class ReplacementContent
            {
                public string action = "";
                public string moreInfo = "";
                public string Content { get { return action + moreInfo; } }
                public void Clear()
                {
                    action = "";
                    moreInfo = "";
                }
            }
        }

        /// <summary>
        /// Chooses a path by the item's runtime type, in the order shown. EWS subclasses of
        /// EmailMessage, such as meeting messages, take the email branch. A known type whose scan
        /// setting is off returns false without scanning or logging, while an unknown type is
        /// logged as an error.
        /// </summary>
        public bool ScanItem(ScanningManager.ScanContext scanItem) {
            
            // NOTE: read out item class - may be exchange messages
            try
            {
                bool success = false;
                Item item = scanItem.item;

                if (item is EmailMessage) {   
                    if (Settings.ScanEmails) {
                        scanItem.scanType = Request.Type.Email;
                        logScanItem.Trace("Scanning email \"{0}\"...", (item as EmailMessage).Subject);
                        success = ScanEmailMessage(scanItem);
                        logScanItem.Trace("Done scanning email \"{0}\"", (item as EmailMessage).Subject);
                    }
                } else if (item is Contact) {
                    if (Settings.ScanContacts) {
                        scanItem.scanType = Request.Type.Contact;
                        logScanItem.Trace("Scanning contact \"{0}\"...", (item as Contact).Subject);
                        success = ScanItem<Contact>(item as Contact, scanItem); 
                        logScanItem.Trace("Done scanning contact \"{0}\", result {1}", (item as Contact).Subject, success);
                    }
                } else if (item is Task) {
                    if (Settings.ScanTasks) {
                        scanItem.scanType = Request.Type.Task;
                        logScanItem.Trace("Scanning task \"{0}\"...", (item as Task).Subject);
                        success = ScanItem<Task>(item as Task, scanItem); 
                        logScanItem.Trace("Done scanning task \"{0}\", result {1}", (item as Task).Subject, success);
                    }
                } else if (item is Appointment) {
                    if (Settings.ScanAppointments) {
                        scanItem.scanType = Request.Type.Appointment;
                        logScanItem.Trace("Scanning appointment \"{0}\"...", (item as Appointment).Subject);
                        success = ScanItem<Appointment>(item as Appointment, scanItem);
                        logScanItem.Trace("Done scanning appointment \"{0}\", result {1}", (item as Appointment).Subject, success);
                    }
                } else if (item is PostItem) {
                    if (Settings.ScanPostItems) {
                        scanItem.scanType = Request.Type.PostItem;
                        logScanItem.Trace("Scanning post item \"{0}\"...", (item as PostItem).Subject);
                        success = ScanPostItem(item as PostItem, scanItem);
                        logScanItem.Trace("Done scanning post item \"{0}\", result {1}", (item as PostItem).Subject, success);
                    }
                } else {
                    // ItemClass is logged because the runtime type matched none of the five
                    // branches.
                    logScanItem.Error("Un-identified item type {0}", item.ItemClass);
                    success = false;
                }
                return success;
            }
            catch (Exception ex)
            {
                logScanItem.Fatal("Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Scans each attachment's temp file through Connector.ScanFile, passing empty sender and
        /// recipients, and records changes on the black box. Results also go into the context. A
        /// delete-mail result deletes the whole item and stops the loop. Any quarantine or replace
        /// text collected is then added as one UTF-16 text attachment.
        /// </summary>
        private void ScanAttachments(ItemBlackBox itembb, ScanItemContext context)
        {      
            string virusName;
            int quarantined;
            int virusIgnored;

            bool itemRemoved = false;
            
            foreach (ItemBlackBox.AttachmentInfo attachment in itembb.attachments) {
                // A null subject is passed to the connector as an empty string.
                string itemSubject = itembb.subject != null ? itembb.subject : "";
                string virusAction;
                string virusMoreInfo;

                ScanResultConstants scanResult = (ScanResultConstants)Connector.ScanFile(
                                                                        Settings.TaskId,
                                                                        attachment.TempFileLocation,
                                                                        attachment.Name,
                                                                        "",
                                                                        "",
                                                                        itemSubject,
                                                                        context.scanContext.mailbox,
                                                                        context.scanContext.folderPath,
                                                                        (int)context.scanContext.scanType,
                                                                        out quarantined,
                                                                        out virusIgnored,
                                                                        out virusName,
                                                                        out virusAction,
                                                                        out virusMoreInfo);

                switch (scanResult)
                {
                    // Unlike the removal cases, a cleaned attachment adds no notice line, does not
                    // clear knownToBeClean and does not set wasItemModified.
                    case ScanResultConstants.SCANRESULT_VIRCLEANED:
                        // file was disinfected - replace the attachment with disinfected attachment
                        itembb.ToRemove(attachment);
                        itembb.ToAdd(attachment);
                        break;
                    case ScanResultConstants.SCANRESULT_QUAROBJECT:
                    case ScanResultConstants.SCANRESULT_REPLACEOBJECT:
                        // remove infected attachment, get TURN message and set notification for removal
                        itembb.ToRemove(attachment);

                        // Fills in the $FILENAME and $VIRUS placeholders. For example, an action
                        // of "Removed $FILENAME ($VIRUS)" for a.exe with virus name V adds the
                        // line "Removed a.exe (V)".
                        context.replacementContent.action += virusAction.Replace("$FILENAME", attachment.Name).Replace("$VIRUS", virusName);
                        context.replacementContent.action += "\r\n";
                        // Only a non-empty value overwrites moreInfo, so the last non-empty one
                        // across attachments wins.
                        if ("" != virusMoreInfo) {
                            context.replacementContent.moreInfo = virusMoreInfo;
                        }
                        context.wasItemModified = true;
                        context.knownToBeClean = false;
                        break;
                    // These results remove the attachment without adding a notice line. If they
                    // are the only removals, no text attachment is added.
                    case ScanResultConstants.SCANRESULT_VIRPRESENT:
                    case ScanResultConstants.SCANRESULT_DELETEOBJECT:
                        // remove infected attachment
                        itembb.ToRemove(attachment);
                        context.wasItemModified = true;
                        context.knownToBeClean = false;
                        break;
                    // The whole item is deleted through the parser. Clearing the collected text
                    // stops a notice attachment being added to an item that is gone.
                    case ScanResultConstants.SCANRESULT_DELETEMAIL:
                        // remove email 
                        context.scanContext.parser.DeleteItem(context.scanContext);
                        itemRemoved = true;
                        context.replacementContent.Clear();
                        context.knownToBeClean = false;
                        break;
                    case ScanResultConstants.SCANRESULT_NOVIR:
                        // no virus in attachment, do nothing
                        break;
                    default:
                        logScanItemGeneric.Error("Unknown scan result [ {0} ] for file [ {1} ] ", scanResult, attachment.Name);
                        break;
                }

                // Attachments after the one that caused the deletion are not scanned.
                if (itemRemoved)
                    break; // stop scanning item as it was removed
            }

            // if something was removed, insert text attachment
            if (context.replacementContent.action.Length > 0)
            {
                // Encoding.Unicode is UTF-16 little-endian, whose two-byte preamble FF FE is
                // copied in front of the text. For example, the content "A" becomes the bytes FF
                // FE 41 00.
                byte[] preamble = Encoding.Unicode.GetPreamble();
                byte[] data = Encoding.Unicode.GetBytes(context.replacementContent.Content.ToCharArray());
                byte[] allData = new byte[data.Length + 2];

                allData[0] = preamble[0];
                allData[1] = preamble[1];
                for (int i = 0; i < data.Length; ++i)
                    allData[i + 2] = data[i];
                
                // The file name of the notice attachment comes from Settings.attachmentName.
                itembb.ToAdd(Settings.attachmentName, allData);
            }
        }

        /**************************************************************
         * ScanItem (Task/Contact/Appointment)
         * Scans a task, contact or appointment
         **************************************************************/
        private bool ScanItem<ItemType>(ItemType item, ScanningManager.ScanContext scanContext) where ItemType : Item
        {
            // Only the attachments of contacts, tasks and appointments are scanned. The method
            // returns true whatever the scan results were, and false only after a logged
            // exception. The using disposes the black box on every exit, including the early
            // return.
            try
            {
                using (ItemBlackBox itembb = new ItemBlackBox(item, scanContext.ewsActionHandler)) {
                // if we don't need to scan it, just don't do it
                if(Settings.RestrictWithAttachmentsOnly && itembb.attachments.Count() == 0) {
                    logScanItem.Trace("Skipping object \"{0}\" ({1}) for not having attachments", item.Subject, item.ItemClass);
                    return true;
                }

                ScanItemContext context = new ScanItemContext();
                context.scanContext = scanContext;
                ScanAttachments(itembb, context);

                return true;
                }
            }
            catch (Exception ex)
            {
                logScanItemGeneric.Fatal("Exception [ {0} ], [ {1} ]", ex.Message, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Copies the whole MIME content into a new array of the same length and hands it to the
        /// connector session as the request object.
        /// </summary>
        private void StreamContentToConnector(IntPtr scanSession, MimeContent content)
        {
            logger.Trace("ScanningLogic::StreamContentToConnector", "Calling SetRawData");

            MemoryStream memoryStream = new MemoryStream(content.Content, false);
            byte[] mailbytes = new byte[memoryStream.Length];
            memoryStream.Read(mailbytes, 0, mailbytes.Length);
            Connector.SetRequestObject(scanSession, mailbytes, mailbytes.Length);
        }

        /**************************************************************
         * ReplaceEmailContent (private)
         * replace email: set MIME with file
         **************************************************************/
        private void ReplaceEmailContent(EmailMessage email, IntPtr scanSession, ScanningManager.ScanContext context)
        {
            logger.Trace("ScanningLogic::ReplaceEmailContent", "Calling Connector::ReloadRawExchangeAgentMailFromFile to replace the original mail with the disinfected version");

            logger.Trace("ScanningLogic::ReplaceEmailContent", "Reload Mail...");

            Connector.ReloadRawExchangeAgentMailFromFile(scanSession, this);
            if (streamWriteEmail != null)
            {
				email.MimeContent.Content = streamWriteEmail.ToArray();
                // AlwaysOverwrite saves over the server copy even if it changed after the load.
                context.ewsActionHandler.Do(() => email.Update(ConflictResolutionMode.AlwaysOverwrite));
                // Reset so that the next reload starts a new buffer instead of appending to this
                // one.
                streamWriteEmail = null;
            }
        }

        /// <summary>
        /// Joins addresses with ";" and no trailing separator. For example, a@x and b@y become
        /// "a@x;b@y". A null or empty collection gives "".
        /// </summary>
        private string RecipientsToString(EmailAddressCollection emailCollection) {
            string recipientString = "";
            if (emailCollection != null)
            {
                foreach (EmailAddress ea in emailCollection)
                {
                    if (recipientString.Length > 0)
                    {
                        recipientString += ";";
                    }
                    recipientString += ea.Address;
                }
            }
            return recipientString;
        }

        /// <summary>
        /// MimeContent, sender and recipients must already be loaded, which ScanEmailMessage does
        /// just before. The caller owns the returned session and must destroy it.
        /// </summary>
        private IntPtr SetupScanSession(ScanningManager.ScanContext context) {
            EmailMessage message = context.item as EmailMessage;
            IntPtr scanSession = Connector.CreateSession();

            // 2.1 set email properties in connector - raw, msg id and subject
            StreamContentToConnector(scanSession, message.MimeContent);

            // A missing From is sent to the connector as an empty sender.
            String senderAddress = message.From != null ? Utilities.SafeToString(message.From.Address) : "";
            Connector.SetEmailProperties(scanSession,
                                       message.Id.ToString(),
                                       Utilities.SafeToString(message.Subject),
                                       senderAddress,
                                       RecipientsToString(message.ToRecipients),
                                       RecipientsToString(message.CcRecipients));

            // 2.2 set scan context properties in connector
            Connector.SetOnDemandContext(scanSession, Settings.TaskId, context.mailbox, context.folderPath);

            return scanSession;
        }

        /**************************************************************
         * ScanEmailMessage (private)
         * Scans an email msg (msg/eml)
         **************************************************************/
        private Boolean ScanEmailMessage(ScanningManager.ScanContext context)
        {
            // Loads the needed properties, skips read mail where configured, sets up a connector
            // session, processes it and acts on the result. Any handled result returns true,
            // including deletion and the read-mail skip. A logged exception returns false.
            EmailMessage email = context.item as EmailMessage;

            // Zero means no session was created; the finally block relies on this to decide
            // whether to destroy one.
            IntPtr scanSession = new IntPtr(0);
            bool success = false;
            
            try
            {
                // All properties the later steps read are loaded in one EWS call: MimeContent for
                // the session, IsRead for the skip, and sender and recipients for the connector.
                PropertySet itemPropSet = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, EmailMessageSchema.From, EmailMessageSchema.ToRecipients, EmailMessageSchema.CcRecipients, EmailMessageSchema.IsRead, ItemSchema.ItemClass);
                context.ewsActionHandler.Do(() => email.Load(itemPropSet));
                // only scan unread messages...
                if (!context.IsPublicFolder && Settings.UnreadOnly && email.IsRead)
                {
                    logScanEmail.Trace("Skipping read email {0} : \"{1}\"", email.ItemClass, email.Subject);
                    return true; // succedded
                }

                itemPropSet = null;


                // 2. setup a scan session with the Connectors
                scanSession = SetupScanSession(context);


                // 3. send to the connector the Process request
                ScanResultConstants eRes = ScanResultConstants.SCANRESULT_NOVIR;
                long processTime = 0;
                eRes = (ScanResultConstants)Connector.ProcessDataEXCHANGE(scanSession, this, out processTime);

                // 4. act upon the result
                switch (eRes)
                {
                    case ScanResultConstants.SCANRESULT_NOVIR:
                        logScanEmail.Trace("SCANRESULT_NOVIR : \"{0}\"", email.Subject);
                        // do nothing - pass
                        break;
                    case ScanResultConstants.SCANRESULT_VIRCLEANED:
                        logScanEmail.Trace("SCANRESULT_VIRCLEANED : \"{0}\"", email.Subject);
                        // disinfect, replace content
                        ReplaceEmailContent(email, scanSession, context);
                        break;
                    // Every infected result deletes the whole message. Attachment scanning
                    // differs: there, quarantine and replace remove only the attachment and add a
                    // notice.
                    case ScanResultConstants.SCANRESULT_VIRPRESENT:
                    case ScanResultConstants.SCANRESULT_DELETEMAIL:
                    case ScanResultConstants.SCANRESULT_DELETEOBJECT:
                    case ScanResultConstants.SCANRESULT_QUAROBJECT:
                    case ScanResultConstants.SCANRESULT_REPLACEOBJECT:
                        logScanEmail.Trace("{0} : \"{1}\"", eRes.ToString(), email.Subject);
                        context.parser.DeleteItem(context);
                        break;
                    // The exception sends an unknown result to the catch, so it is logged as fatal
                    // and the method returns false. The session is still destroyed in finally.
                    default:
                        logScanEmail.Trace("Unexpected scan result {0} for \"{1}\"", eRes, email.Subject);
                        throw new Exception("Invalid scan result " + eRes.ToString() + " returned by ExchangeConnector!");
                }
                success = true;
            }
            catch (Exception ex)
            {
                logScanEmail.Fatal("Exception [{0}], [{1}]", ex.Message, ex.ToString());
            }
            finally
            {
                // The session is destroyed on every exit once it exists, including after an
                // exception in processing or replacement.
                if (scanSession.ToInt64() != 0) {
                    logScanEmail.Trace("Destroying scan session...");
                    Connector.DestroySession(scanSession);
                }
            }

            return success;
        }

        /**************************************************************
         * ScanPostItem (private)
         * Scans a post item
         **************************************************************/
        private bool ScanPostItem(PostItem item, ScanningManager.ScanContext contextOfScan)
        {
            using (PostItemBlackBox bb = new PostItemBlackBox(item, contextOfScan.ewsActionHandler)) {
                // we ALWAYS need to load the post item body, so blackbox use in the using is correct.
                try
                {
                    // using file for body instead of memory buffer for disinfection, in order to preserve encoding
                    logScanPost.Trace("Creating scan session...");

                    ScanItemContext context = new ScanItemContext();
                    context.scanContext = contextOfScan;
                    string virusName;
                    int quarantined;
                    int virusIgnored;
                    string virusAction;
                    string virusMoreInfo;

                    // The connector receives the PostItem request type directly; scanType on the
                    // context is not used here.
                    ScanResultConstants scanResult = (ScanResultConstants)Connector.ScanFile(
                                                                            Settings.TaskId,
                                                                            bb.BodyTempFile,
                                                                            "body",
                                                                            bb.From,
                                                                            bb.Recipients,
                                                                            bb.subject != null ? bb.subject : "",
                                                                            contextOfScan.mailbox,
                                                                            context.scanContext.folderPath,
                                                                            (int)Request.Type.PostItem,
                                                                            out quarantined,
                                                                            out virusIgnored,
                                                                            out virusName,
                                                                            out virusAction,
                                                                            out virusMoreInfo);

                    switch (scanResult)
                    {
                        case ScanResultConstants.SCANRESULT_NOVIR:
                            // A clean result whose virusIgnored count is non-zero still clears
                            // knownToBeClean.
                            if (virusIgnored != 0) {
                                context.knownToBeClean = false;
                            }
                            break;
                        // After disinfection the body is reloaded through the black box.
                        case ScanResultConstants.SCANRESULT_VIRCLEANED:
                            bb.ReloadBody();
                            break;
                        // The body is deleted but the item is kept, and its attachments are still
                        // scanned below. No notice text is added for the body.
                        case ScanResultConstants.SCANRESULT_VIRPRESENT:
                        case ScanResultConstants.SCANRESULT_DELETEOBJECT:
                        case ScanResultConstants.SCANRESULT_QUAROBJECT:
                        case ScanResultConstants.SCANRESULT_REPLACEOBJECT:
                            // if one of the above conditions is reached, then the error
                            // in the body didn't have a meaningful associated virusAction.
                            bb.DeleteBody();
                            break;
                        // Returning here skips the attachment scan, since the whole item has been
                        // deleted.
                        case ScanResultConstants.SCANRESULT_DELETEMAIL:
                            // remove email 
                            contextOfScan.parser.DeleteItem(context.scanContext);
                            context.knownToBeClean = false;
                            return true; // the item is gone, and its attachments with it
                        // An unknown body result is only logged, and the attachments are still
                        // scanned.
                        default:
                            logScanPost.Error("Unknown scan result [" + scanResult.ToString() + "] when scanning body!");
                            break;
                    }


                    // The same context carries over, so a knownToBeClean cleared by the body scan
                    // stays cleared.
                    ScanAttachments(bb, context);

                    return true;
                }
                catch (Exception ex)
                {
                    logScanPost.Fatal("Exception [{0}], [{1}]", ex.Message, ex.ToString());
                    return false;
                }
            }
        }

        /******************************************************
         * IComCallback functions
         ******************************************************/
        #region IComCallback Members
        public void SetContentStream(String stream)
        {
        }

        public void AddMailRecipient(String sRecipient)
        {
            // NOT SUPPORTED FOR THIS COMPONENT
        }

        public void ClearRecipientsList()
        {
            // NOT SUPPORTED FOR THIS COMPONENT
        }

        public void SetEmailRejectMessage(String a_sStatusCode, String a_sEnhancedStatusCode, String a_sStatusText)
        {
            // NOT SUPPORTED FOR THIS COMPONENT
        }

        /// <summary>
        /// Appends each chunk to the buffer, creating it on the first call. Chunks are kept in
        /// arrival order until ReplaceEmailContent takes the whole buffer.
        /// </summary>
        public void AddRawContentToStream(byte[] buffer)
        {

            if (streamWriteEmail == null) {
                streamWriteEmail = new MemoryStream();
                if (streamWriteEmail == null) {
                    logger.Error("ScanningLogic::AddRawContentToStream", "AddRawContentToStream: cannot get MemoryStream");
                    return;
                }
            }
            
            streamWriteEmail.Write(buffer, 0, buffer.Length);
        }
        #endregion IComCallback Members

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the buffer only if ReplaceEmailContent has not already taken it and set it to
        /// null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            if (disposing) {
                if (streamWriteEmail != null) {
                    streamWriteEmail.Dispose();
                }
            }

            disposed = true;
        }
        #endregion IDisposable Members
    }

    /// <summary>
    /// Bounded blocking FIFO. notEmpty counts queued items and notFull counts free slots. The lock
    /// guards the Queue itself. Between operations, the two semaphore counts add up to the slot
    /// count.
    /// </summary>
    class ScanningQueue {
        private static Logger logger = new Logger();
        /// <summary>
        /// A Get waits at most this many milliseconds for an item.
        /// </summary>
        private const int TIMEOUT = 1000;

        private object criticalSection = new object();
        private Semaphore notEmpty;
        private Semaphore notFull;
        private Queue<ScanningManager.ScanContext> queuedItems = new Queue<ScanningManager.ScanContext>();
        private EventWaitHandle externalStopEvent;

        /// <summary>
        /// slots sets the capacity: notEmpty starts at 0 and notFull at slots, both capped at
        /// slots.
        /// </summary>
        public ScanningQueue(int slots, EventWaitHandle stopEvent) {
            // semaphores
            externalStopEvent = stopEvent;
            notEmpty = new Semaphore(0, slots);
            notFull = new Semaphore(slots, slots);
        }

        /// <summary>
        /// Returns true only if the internal semaphore was acquired. When it and the stop event are
        /// both signalled, WaitAny reports the lower index, so a free slot or queued item wins. The
        /// stop event only ends a wait that would otherwise block.
        /// </summary>
        private bool WaitFor(WaitHandle internalEvent, int timeout) {
            return WaitHandle.WaitAny(new WaitHandle[] { internalEvent, externalStopEvent }, timeout) == 0;
        }

        public bool Insert(ScanningManager.ScanContext item) {
            try
            {
                // With an infinite timeout, only a free slot or the stop event ends this wait.
                bool insertOK = WaitFor(notFull, Timeout.Infinite);
                if (insertOK) {
                    lock (criticalSection)
                    {
                        queuedItems.Enqueue(item);
                        // Released inside the lock after the enqueue, so a getter woken by it
                        // always finds the item there.
                        notEmpty.Release();
                    }
                }
                return insertOK;
            }
            catch(Exception ex)
            {
                logger.Fatal("ScanningQueue::Insert", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                return false;
            }
        }

        public bool Get(out ScanningManager.ScanContext item) {
            item = null;
            try
            {
                // A false result means the one-second wait timed out, or the stop event ended it
                // while no item was available.
                bool success = WaitFor(notEmpty, TIMEOUT);
                if (success) {
                    lock (criticalSection)
                    {
                        // The acquired notEmpty count guarantees at least one item, so the Dequeue
                        // cannot find the queue empty. Releasing notFull afterwards frees the slot
                        // for a waiting Insert.
                        item = queuedItems.Dequeue();
                        notFull.Release();
                    }
                }
                return success;
            }
            catch (Exception ex)
            {
                logger.Fatal("ScanningQueue::Get", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                return false;
            }
        }
    }
}
