/*
 * Holds the process-wide scan settings as static state, filled from one XML document read from a
 * file or from standard input, and runs the permission scripts that prepare the scanning account.
 * LoadFromStream parses the ondemand element into object-type flags, restrictions, a thread count
 * and the scanning user, then hands the scan element to the TargetManager and creates the Progress
 * object; other code reads these values through read-only properties. Scripts loads PowerShell
 * scripts embedded in the assembly for the detected Exchange version, replaces placeholder names
 * with the user's values and runs them. ImpersonatedScripts instead launches a native command
 * under the configured user and waits for it or for a stop event. Most of these read
 * userCredentials, which LoadFromStream, SetUser or RemoveUser must set first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.IO;
using Framework;
using Product;
using Product.NetWrappers;
using lanberex.Logging;
using Microsoft.Exchange.WebServices.Data;
using System.Threading;
using System.Security.Principal;
using System.Linq;

namespace lanberex.MailServers.OnDemand
{
    /// <summary>
    /// Plain credential and endpoint data; LoadFromStream fills each property from the user
    /// element, with an empty string for any absent attribute.
    /// </summary>
    public class User
    {
        public string name { get; set; }
        public string password { get; set; }
        public string domain { get; set; }
        public string email { get; set; }
        public string ewsURL { get; set; }
     }

    internal class Scripts
    {
        private static Logger logger = new Logger();

        /// <summary>
        /// Does nothing and reports success on Exchange 2007. Otherwise usr becomes the current
        /// credentials before the script is loaded, because GetResourceText fills the current-user
        /// placeholders from Settings.userCredentials; the revoked user's name and assignment then
        /// fill the Old placeholders. A positive value written by the script runner is negated so
        /// failures come back negative, and a script that cannot be loaded leaves the result 0.
        /// </summary>
        public static int SetUser (User usr, User userToRevoke)
        {
            if (ExchangeInfo.Info.version == ExchangeInfo.Version.Exchange2007)
                return Constants.Errors.ERROR_SUCCESS;
            Settings.userCredentials = usr;
            int result = 0;
            try
            {
                string cmdTemplate = "";
                if (GetResourceText("setUser.ps1", out cmdTemplate))
                {
                    List<KeyValuePair<string, string>> replacements = new List<KeyValuePair<string, string>>();
                    replacements.Add(new KeyValuePair<string, string>("IxrotixOldAgent", userToRevoke.name));
                    replacements.Add(new KeyValuePair<string, string>("EPSecurityOldAssignment", GetUniqueIdForUser(userToRevoke)));
                    cmdTemplate = ReplaceTemporaryVars(cmdTemplate, replacements);
                    Utilities.ExecutePowerShellScript(cmdTemplate, false, ref result);
                    if (result > 0)
                        result *= -1;
                }
            }
            catch (Exception ex)
            {
                logger.Fatal("Scripts::GrantPermissions", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                result = Constants.Errors.ERROR_UNKNOWN;
            }
            return result;
        }

        /// <summary>
        /// Same Exchange 2007 short-circuit and credential switch as SetUser, but the script gets
        /// only the current-user placeholders. A positive result is negated even when no script was
        /// loaded, in which case the result stays 0.
        /// </summary>
        public static int RemoveUser(User usr)
        {
            if (ExchangeInfo.Info.version == ExchangeInfo.Version.Exchange2007)
                return Constants.Errors.ERROR_SUCCESS;
            Settings.userCredentials = usr;
            int result = 0;
            try
            {
                string cmdTemplate = "";
                if (GetResourceText("removeUser.ps1", out cmdTemplate))
                {
                    Utilities.ExecutePowerShellScript(cmdTemplate, false, ref result);
                }
                    if (result > 0)
                        result *= -1;
                
            }
            catch (Exception ex)
            {
                logger.Fatal("Scripts::RevokePermissions", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                result = -Constants.Errors.ERROR_UNKNOWN;
            }
            return result;
        }

        /// <summary>
        /// Result starts at -1, so the caller gets -1 when the script cannot be loaded. This method
        /// does not change the credentials and does not negate a positive result.
        /// </summary>
        public static int AddPublicFoldersAccessToScanUser()
        {
            int result = -1;
            try
            {
                string cmdTemplate = "";
                if (GetResourceText("executeOnPublicFolders.ps1", out cmdTemplate))
                {
                    Utilities.ExecutePowerShellScript(cmdTemplate, false, ref result);
                }
            }
            catch (Exception ex)
            {
                logger.Fatal("Scripts::AddPublicFoldersAccessToScanUser", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                result = Constants.Errors.ERROR_UNKNOWN;
            }
            return result;
        }

        /// <summary>
        /// On Exchange 2007 runs the embedded permissions script filled with the current
        /// credentials; on every other version it delegates to SetUser with the current credentials
        /// as the user to set.
        /// </summary>
        public static int GrantPermissionsBeforeScan()
        {
            try
            {
                string cmdTemplate = "";
                if (ExchangeInfo.Info.version == ExchangeInfo.Version.Exchange2007)
                {
                    if (!GetResourceText("permissionsBeforeScan.ps1", out cmdTemplate))
                        return Constants.Errors.ERROR_UNKNOWN;
                }
                else
                {
                    // The empty User has a null name, and String.Replace with a null value removes
                    // the Old agent placeholder from the script.
                    return SetUser(Settings.userCredentials, new User());
                }
                if (cmdTemplate == "")
                    return Constants.Errors.ERROR_UNKNOWN;
                int result = 0;
                Utilities.ExecutePowerShellScript(cmdTemplate, false, ref result);
                if (result > 0)
                    result *= -1;
                return result;
            }
            catch (Exception ex)
            {
                logger.Fatal("Scripts::GrantPermissionsBeforeScan", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                return Constants.Errors.ERROR_UNKNOWN;
            }
        }

        /// <summary>
        /// Plain replacement in list order; each pass works on the output of the previous one.
        /// </summary>
        private static string ReplaceTemporaryVars(string input, List<KeyValuePair<string, string>> replacements)
        {
            foreach (var r in replacements)
            {
                input = input.Replace(r.Key, r.Value);
            }
            return input;
        }

        /// <summary>
        /// Concatenates EPS, the user name and the GetUID2 value, turns every @ and - in the
        /// combined text into an underscore, then cuts it to at most 64 characters. Example: the
        /// name a@b-c gives EPSa_b_c followed by that value.
        /// </summary>
        private static string GetUniqueIdForUser(User u)
        {
            WSUtil wsu = new WSUtil();
            string assignment = "EPS" + u.name + wsu.GetUID2();
            assignment = assignment.Replace('@', '_');
            assignment = assignment.Replace('-', '_');
            if (assignment.Length >= 64)
                assignment = assignment.Substring(0, 64);
            return assignment;
        }

        /// <summary>
        /// Reads Settings.userCredentials, so it throws when no credentials are set; the callers'
        /// catch blocks turn that into an error code. The #{EX2013_NO_SERVER} marker is deleted on
        /// every version except Exchange 2013, where it stays in the text.
        /// </summary>
        private static string ReplaceTemporaryVars(string input)
        {
            string oldAssignment = GetUniqueIdForUser(Settings.userCredentials);
            string[] varsToReplace = {"IxrotixAgent", "EPSecurityAssignment" };
            input = input.Replace(varsToReplace[0], Settings.userCredentials.name);
            input = input.Replace(varsToReplace[1], oldAssignment);
            if( ExchangeInfo.Info.version != ExchangeInfo.Version.Exchange2013)
            {
                input = input.Replace("#{EX2013_NO_SERVER}", "");
            }
            return input;
        }

        /// <summary>
        /// Maps the Exchange version to a resource folder, with 2007 going to v8 and both 2010 and
        /// 2013 to v14, and reads lanberex.MailServers.OnDemand.Scripts.&lt;folder&gt;.&lt;name&gt;
        /// from this assembly's embedded resources. Any other version, a missing resource or a read
        /// error returns false with an empty result. On success the placeholders are filled, and
        /// false is still returned if the final text is empty.
        /// </summary>
        private static bool GetResourceText(string resourceName, out string result)
        {
            result = "";
            string version;
            switch (ExchangeInfo.Info.version)
            {
                case ExchangeInfo.Version.Exchange2007:
                    version = "v8";
                    break;
                case ExchangeInfo.Version.Exchange2010:
                    version = "v14";
                    break;
                case ExchangeInfo.Version.Exchange2013:
                    version = "v14";
                    break;
                default:
                    result = "";
                    return false;
            }
            string fullName = "lanberex.MailServers.OnDemand.Scripts."+version+"."+resourceName;
            Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            try
            {
                System.IO.Stream file = thisExe.GetManifestResourceStream(fullName);
                if (file != null)
                {
                    System.IO.StreamReader text = new System.IO.StreamReader(file);
                    result = text.ReadToEnd();
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                result = "";
                return false;
            }
            result = ReplaceTemporaryVars(result);
            return result != "";
        }
    }

    /// <summary>
    /// Runs a command line under the configured user through the native RunOnDemandWithParams
    /// export, passing the stored user name, domain and password.
    /// </summary>
    internal class ImpersonatedScripts
    {
        private static Logger logger = new Logger();

        #region WinAPI
        [System.Runtime.InteropServices.DllImport("MailServers.OnDemand.AL.dll",
            EntryPoint = "RunOnDemandWithParams",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int RunOnDemandWithParams(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            string cmdLine,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            string user,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            string domain,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            string password,
            out IntPtr userHandle,
            int waitForIt
            );
        #endregion

        /// <summary>
        /// Needs userCredentials to be set; the user name goes into the command line as well as
        /// into the call.
        /// </summary>
        public static int AddPublicFoldersAccessToScanUser(WaitHandle stopEvent)
        {
            return RunExchangeOD(
                stopEvent,
                "-addPublicFolder",
                "-user=" + Settings.userCredentials.name
                );
        }

        public static int GrantPermissionsBeforeScan(WaitHandle stopEvent)
        {
            return RunExchangeOD(
                stopEvent,
                "-permissionsBeforeScan",
                "-user=" + Settings.userCredentials.name
                );
        }

        /// <summary>
        /// Each parameter is wrapped in double quotes and followed by a space, so
        /// -permissionsBeforeScan and -user=x become "-permissionsBeforeScan" "-user=x" . The
        /// native call gets waitForIt = 0; a non-success return code is passed straight back, and
        /// on success the handle it returns is waited on together with stopEvent.
        /// </summary>
        private static int RunExchangeOD(WaitHandle stopEvent, params string[] parameters)
        {
            string cmdLine = String.Empty;
            IntPtr userHandle;

            foreach (var param in parameters)
            {
                cmdLine += "\"" + param + "\" ";
            }

            int result = ImpersonatedScripts.RunOnDemandWithParams(
                cmdLine,
                Settings.userCredentials.name,
                Settings.userCredentials.domain,
                Settings.userCredentials.password,
                out userHandle,
                0);

            if (result != Constants.Errors.ERROR_SUCCESS)
                return result;

            // Order matters: WaitAny returns the lowest signaled index, so the command finishing
            // at index 0 wins over a simultaneous stop at index 1.
            WaitHandle[] waitHandles = new WaitHandle[2];
            waitHandles[1] = stopEvent;
            Microsoft.Win32.SafeHandles.SafeWaitHandle sh = new Microsoft.Win32.SafeHandles.SafeWaitHandle(userHandle, true);
            // The AutoResetEvent serves only as a WaitHandle shell; giving it the SafeWaitHandle
            // makes WaitAny wait on the handle from the native call.
            waitHandles[0] = new AutoResetEvent(false);
            ((AutoResetEvent)waitHandles[0]).SafeWaitHandle = sh;

            int waitresult = -1;
            try
            {
                waitresult = WaitHandle.WaitAny(waitHandles);
            }
            catch (Exception ex)
            {
                logger.Fatal("ImpersonatedScripts::RunExchangeOD", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
            }
            finally
            {
                waitHandles[0].Dispose(); // closes the process handle, which this wait owns
            }
            // WaitAny gets no timeout here, so WaitTimeout is not expected; the -1 left by an
            // exception falls to ERROR_UNKNOWN.
            switch (waitresult)
            {
                case 0:
                    return Constants.Errors.ERROR_SUCCESS;
                case 1:
                    return Constants.Errors.ERROR_INTERRUPTED;
                case WaitHandle.WaitTimeout:
                    return Constants.Errors.ERROR_TIMEOUT;
                default:
                    return Constants.Errors.ERROR_UNKNOWN;
            }
        }
    }

    /// <summary>
    /// Contains all the settings that affect the behaviour of the scanner.
    /// </summary>
    public static class Settings
    {
        static Context logger = new Context(new Logger(), "OnDemand::Settings");
        /// <summary>
        /// Starts unsignaled; it is shared with the TargetManager and checked by LoadFromStream
        /// when it creates Progress.
        /// </summary>
        static EventWaitHandle externalStopEvent = new ManualResetEvent(false);
        static TargetManager targetManager = new TargetManager(externalStopEvent);
        /// <summary>
        /// Setting a new stop event also replaces the TargetManager and discards any targets
        /// already loaded, so it has to be set before the settings are loaded.
        /// </summary>
        public static EventWaitHandle ExternalStopEvent
        {
            get { return externalStopEvent; }
            set {
                externalStopEvent=value;
                targetManager = new TargetManager(externalStopEvent);
            }
        }

        public static TargetManager Target { get { return targetManager; } }
        
        
        static string sDomain = "";
        /// <summary>
        /// Cached after the first lookup, but an empty value, as on a machine without a domain, is
        /// looked up again on the next read.
        /// </summary>
        public static string Domain 
        {
            get
            {
                if (sDomain == "")
                { 
                    sDomain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }
                return sDomain;
            }
        }
        
        
        /// <summary>
        /// Each object-type flag is true only when its element exists under scan/objects; its
        /// attributes and contents are not read.
        /// </summary>
        static bool bScanEmails = false;
        public static bool ScanEmails { get { return bScanEmails;} }

        static bool bScanPostItems = false;
        public static bool ScanPostItems { get { return bScanPostItems; } }

        static bool bScanContacts = false;
        public static bool ScanContacts { get { return bScanContacts;} }

        static bool bScanTasks = false;
        public static bool ScanTasks { get { return bScanTasks; } }

        static bool bScanAppointments = false;
        public static bool ScanAppointments { get { return bScanAppointments;} }

        /// <summary>
        /// Stays -1 when the restrict element has no size attribute.
        /// </summary>
        static int nEmailMaxSizeBytes = -1;
        public static int EmailMaxSizeBytes { get { return nEmailMaxSizeBytes; } }

        /// <summary>
        /// Stays -1 when no maxScanTime is given; TimeLimit treats zero or any negative value as no
        /// time limit.
        /// </summary>
        static long nStopTimeSeconds = -1;
        public static long StopTimeSeconds { get { return nStopTimeSeconds; } }

        static string sAttachmentName = "";
        /// <summary>
        /// Read once from the service configuration and cached; the finally block frees the plug-in
        /// even when the lookup throws. An empty result is not cached, so the next read queries
        /// again.
        /// </summary>
        public static string attachmentName { get {
	        if (sAttachmentName.Equals(""))
            {
                ServConfig conf = null;
                try
                {
                    conf = new ServConfig();
                    ((Framework.IPlugin)conf).GetPlugin();
                    sAttachmentName = ((ServConfig.Getter)new ServConfig.Getter.MailServers(conf)).Get(ServConfig.Getter.MailServers.Selector.GET_MESSAGES_DUMMY_NAME);
                }
                finally
                {
                    if (conf!=null)
                        ((Framework.IPlugin)conf).FreePlugin();
                }
            }
            
            return sAttachmentName; 
        } }

        /// <summary>
        /// Initialized from a constant declared below it, which still gives 4, because const values
        /// are fixed at compile time and do not depend on static initializer order.
        /// </summary>
        static int nNumThreads = DefaultNumThreads;
        public const int DefaultNumThreads = 4;
        public const int MinNumThreads = 1;
        public const int MaxNumThreads = 10;
        public static int NumThreads { get { return nNumThreads; } }



        static string sTaskId;
        public static string TaskId { get { return sTaskId; } }

        static bool unreadOnly = false;
        public static bool UnreadOnly { get { return unreadOnly; } }

        /// <summary>
        /// Marker for an unset date at the Unix epoch. A date counts as a restriction only when it
        /// is more than one day after the marker, so a timestamp of 0, or any within the first day
        /// after the epoch, leaves that bound unrestricted.
        /// </summary>
        static DateTime nullTime = new DateTime(1970, 1, 1);
        static DateTime receivedAfter = nullTime;
        public static DateTime ReceivedAfter { get { return receivedAfter; } }
        public static bool RestrictReceivedAfter { get { return receivedAfter > nullTime.AddDays(1); } }
        static DateTime receivedBefore = nullTime;
        public static DateTime ReceivedBefore { get { return receivedBefore; } }
        public static bool RestrictReceivedBefore { get { return receivedBefore > nullTime.AddDays(1); } }

        static bool withAttachmentsOnly = false;
        public static bool RestrictWithAttachmentsOnly { get { return withAttachmentsOnly; } }

        static Progress sProgress = null;
        public static Progress progress { get { return sProgress; } }

        /// <summary>
        /// Replaced by each LoadFromStream and by Scripts.SetUser and RemoveUser; Scripts and
        /// ImpersonatedScripts read it when building scripts and command lines.
        /// </summary>
        public static User userCredentials { get; internal set; }

        /// <summary>
        /// Gets the value for an attribute of a node in a XML node tree
        /// </summary>
        /// <param name="node">Reference node in the XML node tree</param>
        /// <param name="attrName">Attribute's name</param>
        /// <returns></returns>
        static private string GetXmlAttribute(XmlNode node, string attrName)
        {
            XmlElement el = node as XmlElement;
            if (el == null)
                return "";
            return el.GetAttribute(attrName);
        }

        /// <summary>
        /// Gets the value for an attribute of a node in a XML node tree
        /// </summary>
        /// <param name="node">Reference node in the XML node tree</param>
        /// <param name="path">Path to the attribute's owner from the reference node</param>
        /// <param name="attrName">Attribute's name</param>
        /// <returns></returns>
        static private string GetXmlAttribute(XmlNode node, string path, string attrName)
        {
            return GetXmlAttribute((node as XmlElement).SelectSingleNode(path), attrName);
        }

        /// <summary>
        /// True when the relative XPath matches at least one node.
        /// </summary>
        static private bool HasNode(XmlNode node, string path)
        {
            return node.SelectSingleNode(path) != null;
        }

        /// <summary>
        /// Reads the whole settings document from standard input; false on any parse or load error.
        /// </summary>
        public static bool LoadFromStdin()
        {
            StreamReader stream = new StreamReader(Console.OpenStandardInput());
            return LoadFromStream(stream);
        }

        /// <summary>
        /// The using block disposes the file reader after loading, whether it succeeds or fails.
        /// </summary>
        public static bool LoadFromXml(string xmlFileName)
        {
            using (StreamReader stream = new StreamReader(xmlFileName))
                return LoadFromStream(stream);
        }
        /// <summary>
        /// Counts the seconds from midnight at the epoch in the chosen kind, without time-zone
        /// conversion, so with considerLocal the count starts from local midnight. A value at or
        /// beyond the remaining span up to DateTime.MaxValue returns MaxValue instead of throwing.
        /// Example: 86400 gives the epoch plus one day.
        /// </summary>
        static DateTime unixTimeToDateTime(long unixTimeStamp, bool considerLocal = false)
        {
            // Unix timestamp is seconds past epoch
            System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, considerLocal?DateTimeKind.Local:DateTimeKind.Utc);
            double maxtime = DateTime.MaxValue.Subtract(dtDateTime).TotalSeconds - 1;
            if (unixTimeStamp >= maxtime)
                return DateTime.MaxValue;
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp);
            return dtDateTime;
        }
        /// <summary>
        /// Parses with XmlResolver set to null, so external resources are not resolved, and reads
        /// every value relative to the root ondemand element. Only non-empty attributes are
        /// applied, so absent ones keep the previous static values; the credentials are the
        /// exception and are rebuilt on each load. A number that fails to convert throws, and the
        /// method returns false with the fields read so far already updated.
        /// </summary>
        private static bool LoadFromStream(StreamReader streamReader)
        {
            try
            {
                XmlTextReader xtr = new XmlTextReader(streamReader);
                xtr.XmlResolver = null;
                XmlDocument doc = new XmlDocument();
                doc.Load(xtr);

                // Absolute XPath: when the root element is not ondemand, node is null, the next
                // lookup throws, and the load returns false.
                XmlNode node = doc.DocumentElement.SelectSingleNode("/ondemand");

                sTaskId = GetXmlAttribute(node, "task", "id");

                bScanEmails = HasNode(node, "scan/objects/emails");
                bScanPostItems = HasNode(node, "scan/objects/postItems");
                bScanAppointments = HasNode(node, "scan/objects/appointments");
                bScanContacts = HasNode(node, "scan/objects/contacts");
                bScanTasks = HasNode(node, "scan/objects/tasks");

                string tmp = GetXmlAttribute(node, "restrict", "size");
                if (tmp.Length > 0)
                    nEmailMaxSizeBytes = Convert.ToInt32(tmp);

                tmp = GetXmlAttribute(node, "restrict", "maxScanTime");
                if (tmp.Length > 0)
                    nStopTimeSeconds = Convert.ToInt64(tmp);

                tmp = GetXmlAttribute(node, "restrict", "receivedAfter");
                if (tmp.Length > 0)
                    receivedAfter = unixTimeToDateTime(Convert.ToInt64(tmp),true);

                tmp = GetXmlAttribute(node, "restrict", "receivedBefore");
                if (tmp.Length > 0)
                    receivedBefore = unixTimeToDateTime(Convert.ToInt64(tmp),true);

                // Case-insensitive: true or TRUE turns it on, and any other non-empty text turns
                // it off.
                tmp = GetXmlAttribute(node, "restrict", "unreadOnly");
                if (tmp.Length > 0)
                    unreadOnly = String.Compare(tmp, "true", true) == 0;

                tmp = GetXmlAttribute(node, "restrict", "withAttachmentsOnly");
                if (tmp.Length > 0)
                    withAttachmentsOnly = String.Compare(tmp, "true", true) == 0;

                // A count outside 1 to 10 falls back to 4 instead of being clamped. Example: 12
                // becomes 4, not 10.
                tmp = GetXmlAttribute(node, "threads", "count");
                if (tmp.Length > 0)
                {
                    nNumThreads = Convert.ToInt32(tmp);
                    if (nNumThreads < MinNumThreads || nNumThreads > MaxNumThreads)
                        nNumThreads = DefaultNumThreads;
                }

                // A missing user element gives an empty string for every property, because
                // GetXmlAttribute returns empty for a null node; this keeps the ewsURL length test
                // below from failing.
                Settings.userCredentials = new User();
                tmp = GetXmlAttribute(node, "user", "name");
                Settings.userCredentials.name = tmp;
                tmp = GetXmlAttribute(node, "user", "domain");
                Settings.userCredentials.domain = tmp;
                tmp = GetXmlAttribute(node, "user", "password");
                Settings.userCredentials.password = tmp;
                tmp = GetXmlAttribute(node, "user", "email");
                Settings.userCredentials.email = tmp;
                tmp = GetXmlAttribute(node, "user", "ewsURL");
                Settings.userCredentials.ewsURL = tmp;
                    
                logger.Trace("User for credentials is: {0}@{1} with email {2}",
                    Settings.userCredentials.name,
                    Settings.userCredentials.domain,
                    Settings.userCredentials.email);
                
                logger.Trace("Using EWS url: {0}",Settings.userCredentials.ewsURL.Length>0 ? 
                    Settings.userCredentials.ewsURL : "<empty -- will be discovered>");

                // A missing scan element passes null, which makes TargetManager.Load throw and the
                // whole load return false.
                Settings.Target.Load(node.SelectSingleNode("scan"));

                logger.Trace("Settings successfully loaded!");

                // WaitOne(0) tests the stop event without blocking; Progress gets true only when
                // no stop has been requested yet.
                if (!ExternalStopEvent.WaitOne(0))
                    sProgress = new Progress(TaskId, true);
                else
                    sProgress = new Progress(TaskId, false);

                return true;
            }
            catch (Exception ex)
            {
                logger.Fatal("Exception: [{0}],[{1}]", ex.Message, ex.ToString());
                return false;
            }
            finally
            {
                // Runs after both success and failure.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
        /// <summary>
        /// Disposes Progress and the logger context and clears both; a second call finds them null
        /// and does nothing.
        /// </summary>
        public static void Unload()
        {
            if (sProgress != null)
            {
                sProgress.Dispose();
                sProgress = null;
            }

            if (logger != null)
            {
                logger.Dispose();
                logger = null;
            }
        }
    }
}
