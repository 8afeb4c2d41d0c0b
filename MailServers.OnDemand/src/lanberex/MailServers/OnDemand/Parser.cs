/*
 * Walks Exchange mailboxes, then the selected public folders, over EWS and offers each matching
 * item to a ScanningManager. That manager scans the items on other threads. For each target
 * mailbox it impersonates the address, recurses from the message-folder root and waits for that
 * user's items to finish. The public folder tree gets the same treatment afterwards, and then
 * parsing is marked complete. Folders are listed in pages of 1000. Items are paged through one
 * shared ParseSession, whose offset DeleteItem moves back when a scanned item is deleted from the
 * folder currently being paged. Failure codes from folders are combined into one result, and a
 * stop request ends the walk early.
 */
using Microsoft.Exchange.WebServices.Data;
using lanberex.Logging;
using lanberex.MailServers.OnDemand.Utils;
using Product.OnDemand;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;

namespace lanberex.MailServers.OnDemand
{
    /// <summary>
    /// A Parser holds a single ParseSession, so it pages only one folder's items at a time. A
    /// folder's items are all listed before its subfolders are visited.
    /// </summary>
    public class Parser
    {
        #region fields

        private ScanningManager scanningManager;
        private Logger logger = new Logger();

        /// <summary>
        /// Paging state shared by the folder walk and DeleteItem, which may run on scanning
        /// threads. After construction it is read and written only under lock(parseSession).
        /// </summary>
        private class ParseSession
        {
            public ScanningManager.ScanContext scanContext;
            /// <summary>
            /// Each page holds up to 1000 items, loaded with only their id, subject and item class.
            /// </summary>
            public ItemView itemView = new ItemView(1000);

            public ParseSession()
            {
                itemView.PropertySet = new PropertySet(BasePropertySet.IdOnly, new[] { ItemSchema.Subject, ItemSchema.ItemClass });
            }
        }

        private ParseSession parseSession = new ParseSession();

        #endregion

        #region constructor

        public Parser(ScanningManager _scanningManager)
        {
            scanningManager = _scanningManager;
        }

        #endregion

        public int ParseAllAndWaitForScanCompletion()
        {
            // Keeps the first failure. (SUCCESS, X) gives X, (X, Y) gives X, and (X, SUCCESS)
            // stays X.
            Func<int /*old*/, int /*new*/, int> accumulateError = (int oldErr, int newErr) => (oldErr == Constants.Errors.ERROR_SUCCESS ? (newErr != Constants.Errors.ERROR_SUCCESS ? newErr : oldErr) : oldErr);
            int eRes = Constants.Errors.ERROR_SUCCESS;
            try
            {
                ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                // The service is passed by ref, so the connect call may replace it. Any failure
                // ends the run before any mailbox is touched.
                eRes = Utilities.ConnectExchangeService(ref service);
                if (eRes != Constants.Errors.ERROR_SUCCESS)
                {
                    logger.Error("Parse::ParseAllAndWaitForScanCompletion", "Connecting to exchange service failed with error {0}. Will exit!", eRes);
                    return eRes;
                }

                logger.Trace("Parse::ParseAllAndWaitForScanCompletion", "Enumerating mailboxes [{0}]...", Settings.Target.Mailboxes.Count);
                Settings.progress.AdvertiseProgress();
                // Starts at -1 because the counter is incremented at the top of each pass, so the
                // first mailbox is logged as 0.
                int nProcessedMailboxCount = -1;
                foreach (string mailbox in Settings.Target.Mailboxes)
                {
                    try
                    {
                        ++nProcessedMailboxCount;
                        // Sanity check. This can happen when the AD looks up users without an email.
                        if (mailbox == null || mailbox == "")
                        {
                            // Empty entries still advance the scanned-mailbox count, so the count
                            // moves for every entry in the list.
                            Settings.progress.IncrementScannedMailboxes();
                            continue;
                        }

                        // Impersonation and the X-AnchorMailbox header direct every following EWS
                        // request to this mailbox. The finally block removes the header so the
                        // next mailbox can add it again.
                        service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailbox);
                        service.HttpHeaders.Add("X-AnchorMailbox", mailbox);

                        logger.Trace("Parse::ParseAllAndWaitForScanCompletion", "Current mailbox: {0}. Enumerating folder: {1}/{2}", mailbox, nProcessedMailboxCount, Settings.Target.Mailboxes.Count);
                        // Declared inside the loop, so the logged total covers only the current
                        // mailbox.
                        int nNumTotalItems = 0, nNumItemsInFolder = 0;
                        WellKnownFolderName folderName = WellKnownFolderName.MsgFolderRoot;
                        // A failing mailbox is folded into eRes and logged, and the loop moves on
                        // to the next mailbox.
                        int retValue = ScanFolder(service, folderName, mailbox, out nNumItemsInFolder);
                        if (retValue != Constants.Errors.ERROR_SUCCESS)
                        {
                            eRes = accumulateError(eRes, retValue);
                            logger.Error("Parse::ParseAllAndWaitForScanCompletion", "ScanFolder returned {0} while scanning user {1}", retValue, mailbox);
                        }
                        else
                        {
                            nNumTotalItems += nNumItemsInFolder;
                            logger.Trace("Parse::ParseAllAndWaitForScanCompletion", "{0} items found in folder {1} of mailbox {2}. Total item count: {3}", nNumItemsInFolder, folderName.ToString(), mailbox, nNumTotalItems);
                        }

                        // Waits for this user's queued items before impersonating the next one. On
                        // a stop request the method returns ERROR_TIMEOUT: public folders are not
                        // scanned and ParsingComplete is not set.
                        scanningManager.WaitForAllThreadsToFinishUser();
                        if (scanningManager.ShouldStop())
                        {
                            return Constants.Errors.ERROR_TIMEOUT;
                        }
                        Settings.progress.IncrementScannedMailboxes();
                    }
                    finally
                    {
                        // Runs on continue and return as well, so a stale anchor header never
                        // carries over to another mailbox.
                        if (service.HttpHeaders.ContainsKey("X-AnchorMailbox"))
                        {
                            service.HttpHeaders.Remove("X-AnchorMailbox");
                        }
                    }
                }

                Settings.progress.FinishScanningMailboxes();

                if (Settings.Target.PublicFolders.Count > 0)
                {
                    try
                    {
                        int retValue = Constants.Errors.ERROR_SUCCESS;
                        logger.Trace("Parse::ParseAllAndWaitForScanCompletion", "Enumerating public folders");
                        // Public folders are read by impersonating the configured account's email
                        // address, with the matching X-PublicFolderMailbox header.
                        service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, Settings.userCredentials.email);
                        service.HttpHeaders.Add("X-PublicFolderMailbox", Settings.userCredentials.email);

                        int pNumberOfItems = 0;
                        retValue = ScanPublicFolders(service, out pNumberOfItems);
                        if (retValue != Constants.Errors.ERROR_SUCCESS)
                        {
                            logger.Fatal("Parse::ParseAllAndWaitForScanCompletion", "ScanPublicFolders returned {0}", retValue);
                            eRes = accumulateError(eRes, retValue);

                            // A public folder failure is also reported as a failed status for the
                            // configured name@domain account.
                            using (IStatusReporter scanReporter = new IStatusReporter())
                            {
                                scanReporter.SetUserStatus(Settings.userCredentials.name + "@" + Settings.userCredentials.domain, false, eRes);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions here are only logged and are not folded into eRes, so the
                        // overall result can still be success.
                        logger.Fatal("Parse::ParseAllAndWaitForScanCompletion", "Exception: [ {0} ], [ {1} ]", e.Message, e.ToString());
                    }
                    finally
                    {
                        if (service.HttpHeaders.ContainsKey("X-PublicFolderMailbox"))
                        {
                            service.HttpHeaders.Remove("X-PublicFolderMailbox");
                        }
                    }

                    // Both steps run even after a public folder failure.
                    scanningManager.WaitForAllThreadsToFinishUser();
                    Settings.progress.FinishScanningPublicFolders();
                }
                else
                {
                    logger.Trace("Parse::ParseAllAndWaitForScanCompletion", "No public folder to scan");
                }
                // Set before the final wait, and reached only when no stop was requested during
                // the mailbox loop.
                scanningManager.ParsingComplete = true;
                scanningManager.WaitForAllScanningThreadsToFinish();
                return eRes;

            }
            catch (Exception e)
            {
                // Any exception that escapes marks both progress phases finished and turns the
                // whole run into ERROR_UNKNOWN.
                Settings.progress.FinishScanningMailboxes(false);
                Settings.progress.FinishScanningPublicFolders(true);
                logger.Fatal("Parse::ParseAllAndWaitForScanCompletion", "Unknown Exception: {0} {1}", e.Message, e.ToString());
                return Constants.Errors.ERROR_UNKNOWN;
            }
        }

        /// <summary>
        /// Hard-deletes a scanned item on the server, using the context's handler. If the item
        /// belongs to the folder currently being paged, the session offset is pulled back by one so
        /// the next page skips nothing.
        /// </summary>
        public void DeleteItem(ScanningManager.ScanContext context)
        {
            // Two contexts count as the same folder when both the mailbox and the folder path are
            // equal.
            Func<ScanningManager.ScanContext /*first*/, ScanningManager.ScanContext /*second*/, bool> equalScanContexts = (ScanningManager.ScanContext first, ScanningManager.ScanContext second) =>
                        first.mailbox.Equals(second.mailbox) && first.folderPath.Equals(second.folderPath);

            lock (parseSession)
            {
                // Delete from server
                context.ewsActionHandler.Do(() =>
                {
                    context.item.Delete(DeleteMode.HardDelete);
                });

                // Decrease session offset to keep sync with items on server (since offset now will be off by 1 post deletion)
                if (parseSession.scanContext != null &&
                    equalScanContexts(parseSession.scanContext, context) &&
                     parseSession.itemView.Offset > 0)
                {
                    // Example: after the first page the offset is 1000. Deleting one of those
                    // items moves the item at position 1000 to position 999, so the offset becomes
                    // 999. A context from a folder no longer being paged fails the match and
                    // leaves the offset alone.
                    parseSession.itemView.Offset = parseSession.itemView.Offset - 1;
                }
            }
        }

        #region scanning

        /// <summary>
        /// Lists the top-level public folders in pages of 1000 and recursively scans those the
        /// target settings accept. The item count includes only folders that succeeded, and the
        /// return value is the last failing code.
        /// </summary>
        private int ScanPublicFolders(ExchangeService a_service, out int a_nNumTotalItems)
        {
            a_nNumTotalItems = 0;
            int retValue = Constants.Errors.ERROR_SUCCESS;

            FolderView folderView = new FolderView(1000);
            FindFoldersResults findFolders = null;
            do
            {
                try
                {
                    new EWSActionHandler(3).Do(() =>
                        {
                            return findFolders = a_service.FindFolders(WellKnownFolderName.PublicFoldersRoot, folderView);
                        });
                }
                catch (ServiceResponseException serviceEx)
                {
                    logger.Fatal("Parse::ScanPublicFolders", "Exception: [ {0} ], [ {1} ]", serviceEx.ErrorCode, serviceEx.ToString());
                    // Impersonation refusals map to ERROR_AGENT_CANNOT_IMPERSONATE and any other
                    // service error maps to ERROR_UNKNOWN. Either one abandons the remaining
                    // public folders.
                    if (serviceEx.ErrorCode == ServiceError.ErrorImpersonateUserDenied ||
                        serviceEx.ErrorCode == ServiceError.ErrorImpersonationDenied ||
                        serviceEx.ErrorCode == ServiceError.ErrorImpersonationFailed ||
                        (int)serviceEx.ErrorCode == 143)
                    {
                        // User doesn't have enough access
                        return Constants.Errors.ERROR_AGENT_CANNOT_IMPERSONATE;
                    }
                    else
                    {
                        return Constants.Errors.ERROR_UNKNOWN;
                    }
                }
                catch (Exception e)
                {
                    logger.Fatal("Parse::ScanPublicFolders", "Exception: [ {0} ], [ {1} ]", e.Message, e.ToString());
                    return Constants.Errors.ERROR_UNKNOWN;
                }

                foreach (Folder f in findFolders.Folders)
                {
                    // Target settings see a top-level public folder as a backslash followed by its
                    // display name, for example "\Projects".
                    string folder = @"\" + f.DisplayName;
                    if (!Settings.Target.ShouldParsePublicFolder(folder))
                    {
                        // Folders that are skipped still advance the public-folder progress.
                        Settings.progress.IncrementScannedPublicFolders();
                        logger.Trace("Parse::ScanPublicFolders", "Skipping folder {0}", f.DisplayName);
                        continue;
                    }

                    logger.Trace("Parse::ScanPublicFolders", "Scanning folder {0}", folder);
                    int nNumTotalItems = 0;
                    int nRet = ScanFolder(f, out nNumTotalItems, new ScanningManager.ScanContext(null, @"\", "", this));
                    if (nRet != Constants.Errors.ERROR_SUCCESS)
                    {
                        // Each failure overwrites retValue, so the last failing code is kept. The
                        // caller's accumulateError keeps the first one instead.
                        retValue = nRet;
                    }
                    else
                    {
                        a_nNumTotalItems += nNumTotalItems;
                    }
                }
                // The offset advances one page per pass until the server reports no more folders.
                folderView.Offset += folderView.PageSize;
            } while (findFolders.MoreAvailable);
            return retValue;
        }

        /// <summary>
        /// Binds the well-known folder in the given mailbox, mapping bind errors the same way
        /// ScanPublicFolders does. It then recurses through the Folder overload with a context that
        /// carries the SMTP address and the well-known folder's name.
        /// </summary>
        private int ScanFolder(ExchangeService a_service, Microsoft.Exchange.WebServices.Data.WellKnownFolderName a_folderName, string a_sUserSMTPAddress, out int a_nNumTotalItems)
        {
            a_nNumTotalItems = 0;

            Folder folder = null;
            try
            {
                new EWSActionHandler(3).Do(() =>
                    {
                        return folder = Folder.Bind(a_service, new FolderId(a_folderName, new Mailbox(a_sUserSMTPAddress)));
                    });
            }
            catch (ServiceResponseException serviceEx)
            {
                logger.Fatal("Parse::ScanFolder", "Exception: [ {0} ], [ {1} ]", serviceEx.ErrorCode, serviceEx.ToString());
                if (serviceEx.ErrorCode == ServiceError.ErrorImpersonateUserDenied ||
                    serviceEx.ErrorCode == ServiceError.ErrorImpersonationDenied ||
                    serviceEx.ErrorCode == ServiceError.ErrorImpersonationFailed ||
                    (int)serviceEx.ErrorCode == 143)
                {
                    // User doesn't have enough access
                    return Constants.Errors.ERROR_AGENT_CANNOT_IMPERSONATE;
                }
                else
                {
                    return Constants.Errors.ERROR_UNKNOWN;
                }
            }
            catch (Exception e)
            {
                logger.Fatal("Parse::ScanFolder", "Exception [{0}], [{1}]", e.Message, e.ToString());
                return Constants.Errors.ERROR_UNKNOWN;
            }
                
            try
            {
                // Catches anything the recursive overload lets escape, and reports zero items in
                // that case.
                return ScanFolder(folder, out a_nNumTotalItems, new ScanningManager.ScanContext(null, a_sUserSMTPAddress, a_folderName.ToString(), this));
            }
            catch (Exception e)
            {
                logger.Fatal("Parse::ScanFolder", "Exception [{0}], [{1}]", e.Message, e.ToString());
                a_nNumTotalItems = 0;
                return Constants.Errors.ERROR_UNKNOWN;
            }
        }

        /// <summary>
        /// Creates an AND collection on first use, so filters added later are all required
        /// together.
        /// </summary>
        void AddFilter(ref SearchFilter.SearchFilterCollection filters, SearchFilter filter)
        {
            if (filters == null)
            {
                filters = new SearchFilter.SearchFilterCollection(LogicalOperator.And);
            }
            filters.Add(filter);
        }

        /// <summary>
        /// Builds the item filter from Settings. Every enabled condition is ANDed, and the result
        /// stays null when none is enabled.
        /// </summary>
        void SetupFilter(out SearchFilter filter, ScanningManager.ScanContext scanContext)
        {
            filter = null;
            SearchFilter.SearchFilterCollection firstFilters = null;

            // unread filtering is only working for personal messages:
            if (!scanContext.IsPublicFolder && Settings.UnreadOnly)
            {
                // Items that are not IPM.Note always pass, and notes pass only while unread.
                // Example: a read note is excluded, while a read calendar item is kept.
                SearchFilter.SearchFilterCollection orFilters = new SearchFilter.SearchFilterCollection(LogicalOperator.Or);
                orFilters.Add(new SearchFilter.IsNotEqualTo(ItemSchema.ItemClass, "IPM.Note"));
                orFilters.Add(new SearchFilter.IsEqualTo(EmailMessageSchema.IsRead, false));

                AddFilter(ref firstFilters, orFilters);
            }

            // min-received date filtering
            if (Settings.RestrictReceivedAfter)
            {
                AddFilter(ref firstFilters, new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeReceived, Settings.ReceivedAfter));
            }

            // max-received date filtering
            if (Settings.RestrictReceivedBefore)
            {
                AddFilter(ref firstFilters, new SearchFilter.IsLessThanOrEqualTo(ItemSchema.DateTimeReceived, Settings.ReceivedBefore));
            }

            // A limit of zero or less applies no size restriction.
            if (Settings.EmailMaxSizeBytes > 0)
            {
                AddFilter(ref firstFilters, new SearchFilter.IsLessThanOrEqualTo(ItemSchema.Size, Settings.EmailMaxSizeBytes));
            }

            // find only emails with attachments
            if (Settings.RestrictWithAttachmentsOnly)
            {
                // Contacts always pass. Any other item passes only when it has attachments.
                SearchFilter.SearchFilterCollection attachmentFilters = new SearchFilter.SearchFilterCollection(LogicalOperator.Or);
                attachmentFilters.Add(new SearchFilter.IsEqualTo(ItemSchema.ItemClass, "IPM.Contact"));
                attachmentFilters.Add(new SearchFilter.IsEqualTo(ItemSchema.HasAttachments, true));

                AddFilter(ref firstFilters, attachmentFilters);
            }


            // A null filter makes ScanItemsInFolder call FindItems without a filter.
            if (firstFilters != null)
            {
                filter = firstFilters;
            }
        }

        /// <summary>
        /// Pages through the folder's matching items using the shared session and offers each one
        /// to the scanning manager. Every path returns true. FindItems exceptions propagate to
        /// ScanFolder.
        /// </summary>
        private bool ScanItemsInFolder(Folder a_folder, ref int a_nNumTotalItems, ScanningManager.ScanContext parentContext)
        {
            lock (parseSession)
            {
                // Points the session at this folder and restarts at offset 0, so that DeleteItem
                // can recognise items from this folder.
                parseSession.itemView.Offset = 0;
                parseSession.scanContext = parentContext;
            }

            SearchFilter filter;
            SetupFilter(out filter, parentContext);

            FindItemsResults<Item> findResults = null;
            do
            {
                lock (parseSession)
                {
                    // The lock covers both the fetch and the offset advance, so a DeleteItem
                    // decrement cannot land between them.
                    new EWSActionHandler(3).Do(() =>
                        {
                            return findResults = (filter == null) ? a_folder.FindItems(parseSession.itemView) : a_folder.FindItems(filter, parseSession.itemView);
                        });

                    parseSession.itemView.Offset += parseSession.itemView.PageSize;
                }
                // The count includes items that AddItemToList then refuses.
                a_nNumTotalItems += findResults.Items.Count;

                foreach (var item in findResults.Items)
                {
                    var itemContext = new ScanningManager.ScanContext(parentContext);
                    itemContext.item = item;
                    // A false result ends the walk only when ShouldStop also reports true.
                    // Otherwise the next item is offered.
                    if (!scanningManager.AddItemToList(itemContext))
                    {
                        if (scanningManager.ShouldStop())
                        {
                            logger.Warning("Parse::ScanItemsInFolder", "Stop event was set, aborting...");
                            return true;
                        }
                    }
                }
            } while (findResults.MoreAvailable);
            return true;
        }

        /// <summary>
        /// Decides whether to descend into a subfolder. Mailbox folders are always descended into,
        /// and public folders depend on the target settings.
        /// </summary>
        private bool ShouldParse(ScanningManager.ScanContext parentContext, string folder)
        {
            if (!parentContext.IsPublicFolder)
            {
                return true;
            }

            return Settings.Target.ShouldParsePublicFolder(folder);
        }

        /// <summary>
        /// Decides whether this folder's own items are scanned, judged by its full folder path.
        /// </summary>
        private bool ShouldScan(ScanningManager.ScanContext scanContext)
        {
            if (!scanContext.IsPublicFolder)
            {
                return true;
            }

            return Settings.Target.ShouldScanPublicFolder(scanContext.folderPath);
        }

        /// <summary>
        /// Scans a folder's items if allowed, then recurses into each accepted subfolder. Item
        /// counts from the whole subtree are summed, and the last failing code is returned.
        /// </summary>
        private int ScanFolder(Folder a_folder, out int a_nNumTotalItems, ScanningManager.ScanContext _parentContext)
        {
            var scanContext = new ScanningManager.ScanContext(_parentContext);
            // The path grows by one segment per level. Example: a mailbox root context named
            // "MsgFolderRoot" and a folder "Inbox" give "MsgFolderRoot\Inbox".
            scanContext.folderPath = scanContext.folderPath + @"\" + a_folder.DisplayName;
            scanContext.ewsActionHandler = new EWSActionHandler(3);

            logger.Trace("Parse::ScanFolder", "Parsing folder {0}", scanContext.folderPath);

            a_nNumTotalItems = 0;
            int retValue = Constants.Errors.ERROR_SUCCESS;

            // A pending stop returns success with zero items, so stopping is not reported as a
            // folder failure.
            if (scanningManager.ShouldStop())
            {
                return Constants.Errors.ERROR_SUCCESS;
            }

            try
            {
                if (ShouldScan(scanContext))
                {
                    ScanItemsInFolder(a_folder, ref a_nNumTotalItems, scanContext);
                    if (scanContext.IsPublicFolder)
                    {
                        // A public folder counts in the progress only once its items have been
                        // scanned. A folder rejected by ShouldScan is not counted here.
                        Settings.progress.IncrementScannedPublicFolders();
                    }
                }

                FolderView folderView = new FolderView(1000);
                FindFoldersResults findFolders = null;
                do
                {
                    new EWSActionHandler(3).Do(() =>
                    {
                        return findFolders = a_folder.FindFolders(folderView);
                    });
                    
                    foreach (Folder sub in findFolders.Folders)
                    {
                        var folder = scanContext.folderPath + @"\" + sub.DisplayName;
                        // The test uses the prospective child path, which is the same string the
                        // recursive call will store in the child context.
                        if (!ShouldParse(scanContext, folder))
                        {
                            if (scanContext.IsPublicFolder)
                            {
                                Settings.progress.IncrementScannedPublicFolders();
                            }
                            logger.Trace("Parse::ScanFolder", "Skipping folder {0}", folder);
                            continue;
                        }

                        int nNumTotalItems = 0;
                        logger.Trace("Parse::ScanFolder", "Processing folder \"{0}\", subFolderCount: {1}, class: {2}",
                            folder, sub.ChildFolderCount, sub.FolderClass != null ? sub.FolderClass.ToString() : "<null>");

                        // The child's count is added even when it fails. A failing child sets its
                        // count to 0 when an exception occurs.
                        int nRet = ScanFolder(sub, out nNumTotalItems, scanContext);
                        a_nNumTotalItems += nNumTotalItems;
                        if (nRet != Constants.Errors.ERROR_SUCCESS)
                        {
                            retValue = nRet;
                        }
                    }
                    folderView.Offset += folderView.PageSize;
                } while (findFolders.MoreAvailable);

                return retValue;
            }
            catch (Exception e)
            {
                // Any exception in this subtree discards its item count and yields ERROR_UNKNOWN.
                logger.Fatal("Parse::ScanFolder", "Exception: [{0}], [{1}]", e.Message, e.ToString());
                a_nNumTotalItems = 0;
                return Constants.Errors.ERROR_UNKNOWN;
            }
        }

        #endregion

    }
}
