/*
 * Turns the scan element's target and except selections into the final mailbox list and answers
 * public-folder questions while the scan runs. Load builds two ScanTargets, fetches the
 * organization structure only when either one names servers, databases or an alias, expands both,
 * then keeps the target mailboxes that are not excepted. Folder checks compare backslash paths by
 * prefix, ignoring case, against the paths the ScanTargets normalized on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanberex.Logging;
using System.Xml;
using System.Threading;

namespace lanberex.MailServers.OnDemand
{
    public class TargetManager
    {
        /// <summary>
        /// The stop event is passed on to OrganizationStructure when Load needs one.
        /// </summary>
        public TargetManager(EventWaitHandle externalStopEvent)
        {
            this.externalStopEvent = externalStopEvent;
        }

        /// <summary>
        /// Filled only by Load; a second Load on the same instance appends to the existing list.
        /// </summary>
        public List<string> Mailboxes { get {return mailboxes; } }

        public HashSet<string> PublicFolders { get { return target.PublicFolders; } }

        public void Load(XmlNode node)
        {
            target = new ScanTarget();
            except = new ScanTarget();
            target.Load(node.SelectSingleNode("target"));
            except.Load(node.SelectSingleNode("except"));
            if (target.IsExpandable() || except.IsExpandable())
            {
                OrganizationStructure os = new OrganizationStructure(externalStopEvent);
                os.Populate();
                target.ExpandAll(os);
                except.ExpandAll(os);
            }
            // except.Mailboxes is a case-insensitive set, so an exception matches a target address
            // whatever its case.
            foreach (string mbx in target.Mailboxes)
            {
                if(!except.Mailboxes.Contains(mbx))
                    mailboxes.Add(mbx);
            }
        }

        /// <summary>
        /// Prefix test on path boundaries: the root \ contains every path; otherwise subFolder must
        /// equal folder or continue with a backslash right after it. Example: \A\B is under \A, but
        /// \AB is not.
        /// </summary>
        static private bool IsFolderSubfolderOf(string subFolder, string folder)
        {
            if (folder == @"\")
                return true;
            if (!subFolder.StartsWith(folder, StringComparison.InvariantCultureIgnoreCase))
                return false;
            if (subFolder.Equals(folder, StringComparison.InvariantCultureIgnoreCase))
                return true;
            return (subFolder[folder.Length] == '\\');
        }

        public bool IsPublicFolderExcepted(string folderPath)
        {
            foreach (string efolder in except.PublicFolders)
            {
                if (IsFolderSubfolderOf(folderPath, efolder))
                {
                    logger.Trace("IsPublicFolderExcepted", " true for {0}", folderPath);
                    return true;
                }
            }
            logger.Trace("IsPublicFolderExcepted", " false for {0}", folderPath);
            return false;
        }

        /// <summary>
        /// True when the path is inside a target folder or is an ancestor of one, so traversal can
        /// descend toward it, and the path itself is not excepted. The loop stops at the first
        /// related target folder.
        /// </summary>
        public bool ShouldParsePublicFolder(string folderPath)
        {
            bool decision = false;
            foreach (string etfolder in target.PublicFolders)
            {
                if (IsFolderSubfolderOf(folderPath, etfolder) || IsFolderSubfolderOf(etfolder, folderPath))
                {
                    decision = !IsPublicFolderExcepted(folderPath);
                    break;
                }
            }
            logger.Trace("ShouldParsePublicFolder", " {0} for {1}", decision,folderPath);
            return decision;
        }

        /// <summary>
        /// Reads the targets loaded into Settings.Target rather than this instance's. Unlike
        /// ShouldParsePublicFolder, an ancestor of a target folder returns false and exceptions are
        /// not checked.
        /// </summary>
        public bool ShouldScanPublicFolder(string folderPath)
        {
            foreach (string sfolder in Settings.Target.PublicFolders)
            {
                if (IsFolderSubfolderOf(folderPath, sfolder))
                {
                    logger.Trace("ShouldScanPublicFolder", " true for {0}", folderPath);
                    return true;
                }
            }
            logger.Trace("ShouldScanPublicFolder", " false for {0}", folderPath);
            return false;
        }

        private static Logger logger = new Logger();
        List<string> mailboxes = new List<string>();
        ScanTarget target;
        ScanTarget except;
        EventWaitHandle externalStopEvent;
    }
}
