/*
 * Runs as a command-line tool against an Exchange server: Main sets up logging, calls Run and, in
 * a finally block, tears down logging and Settings. Run parses the command line, opens or creates
 * the stop event that the waits share, and dispatches to the first matching action. The actions
 * are a permission script, an XML listing of mailboxes, organization configuration, transport
 * directories or accepted domains, or a scan configured from stdin or an XML file. Listings write
 * an indented XML document to standard output, and each action's integer result becomes the
 * process exit code, with 10 for an exception caught in Run and -2 when no action matched.
 */
using lanberex.Logging;
using lanberex.MailServers.Constants;
using lanberex.MailServers.Connectors;
using Product.OnDemand;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace lanberex.MailServers.OnDemand
{
    static class Program
    {
        /// <summary>
        /// Set by ConfigureStopEvent before any action runs. The listing helpers pass it to
        /// OrganizationStructure and OrganizationConfiguration, Scan hands it to the time limiter,
        /// and Run copies it into Settings.ExternalStopEvent for the PowerShell waits.
        /// </summary>
        private static EventWaitHandle externalStopEvent;

        /// <summary>
        /// Populates the organization structure, then serializes it under a servers root. The XML
        /// is printed even when Populate returns a non-zero code, and that code, not the write,
        /// becomes the exit code.
        /// </summary>
        static private int ListMailboxes()
        {
            OrganizationStructure os = new OrganizationStructure(externalStopEvent);
            int result = os.Populate();

            XmlDocument xmldoc = new XmlDocument();
            XmlDeclaration xmldecl;

            xmldecl = xmldoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmldoc.AppendChild(xmldecl);

            XmlElement configuration = xmldoc.CreateElement("servers");

            os.AddToXml(configuration);

            // add the root last
            xmldoc.AppendChild(configuration);

            // WriteContentTo emits the declaration and then the root element, indented, directly
            // to standard output.
            XmlTextWriter xmloutput = new XmlTextWriter(Console.Out);
            xmloutput.Formatting = Formatting.Indented;
            xmldoc.WriteContentTo(xmloutput);

            return result;
        }

        /// <summary>
        /// Same shape as ListMailboxes, but it loads OrganizationConfiguration under a
        /// configuration root; Load's return code is passed through after the XML is printed.
        /// </summary>
        static private int ListOrganizationConfiguration()
        {
            OrganizationConfiguration orgConfig = new OrganizationConfiguration(externalStopEvent);
            int result = orgConfig.Load();

            XmlDocument xmldoc = new XmlDocument();
            XmlDeclaration xmldecl;

            xmldecl = xmldoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmldoc.AppendChild(xmldecl);

            XmlElement configuration = xmldoc.CreateElement("configuration");

            orgConfig.AddToXml(configuration);

            // add the root last
            xmldoc.AppendChild(configuration);

            XmlTextWriter xmloutput = new XmlTextWriter(Console.Out);
            xmloutput.Formatting = Formatting.Indented;
            xmldoc.WriteContentTo(xmloutput);

            return result;
        }

        /// <summary>
        /// Runs Get-AcceptedDomain and emits one data element per returned domain, carrying
        /// DomainName, DomainType and Default as strings. Output appears only on the normal path: a
        /// stop signal returns 0 and an empty result returns -1, both before anything is printed.
        /// </summary>
        static private int GetAcceptedDomains()
        {
            XmlDocument xmldoc = new XmlDocument();
            XmlDeclaration xmldecl;

            xmldecl = xmldoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmldoc.AppendChild(xmldecl);

            // Unlike the other listings, the root is attached before it is filled; children
            // appended later still appear because the element is already part of the document.
            XmlElement configuration = xmldoc.CreateElement("configuration");
            xmldoc.AppendChild(configuration);


            // Error output from the PowerShell host goes to this trace-level log writer instead of
            // the host's own error writer.
            using (LogTextWriter logStream = new LogTextWriter("AcceptedDomains", Logger.LogLevel.TRACE))
            {
                using (ExchangePowerShell.Invoker xps = ExchangePowerShell.Create(true, true))
                {
                    xps.Host.UserInterface.Error = logStream;

                    Collection<PSObject> results = new Collection<PSObject>();
                    // The consumer only collects each object the command produces; results is read
                    // only after the wait below reports completion.
                    ExchangePowerShell.PSObjectConsumer del = delegate (PSObject item)
                    {
                        results.Add(item);
                        return true;
                    };

                    // The command runs asynchronously, so results fills in the background until
                    // the invoker's wait handle is signalled.
                    xps.InvokeScriptAsync("Get-AcceptedDomain", del);

                    // WaitAny returns the index of the signalled handle, and the lowest index when
                    // both are, so a stop request wins a tie. Stopping counts as success (0) and
                    // prints nothing.
                    if (WaitHandle.WaitAny(new WaitHandle[] { Settings.ExternalStopEvent, xps.GetWaitHandle() }) == 0)
                        return 0;

                    // An empty result is treated as a failure: -1 becomes the exit code and no XML
                    // is written.
                    if (results.Count == 0)
                        return -1;

                    // up to this point, everything else was just validations. 
                    foreach (PSObject obj in results)
                    {
                        // Properties returns null for a name the object lacks, so a missing
                        // property throws here and Run's catch turns that into exit code 10.
                        string DomainName = obj.Properties["DomainName"].Value.ToString();
                        string DomainType = obj.Properties["DomainType"].Value.ToString();
                        string Default = obj.Properties["Default"].Value.ToString();

                        XmlElement adElement = xmldoc.CreateElement("data");
                        adElement.SetAttribute("DomainName", DomainName);
                        adElement.SetAttribute("DomainType", DomainType);
                        adElement.SetAttribute("Default", Default);

                        configuration.AppendChild(adElement);

                    }
                }
            }

            XmlTextWriter xmloutput = new XmlTextWriter(Console.Out);
            xmloutput.Formatting = Formatting.Indented;
            xmldoc.WriteContentTo(xmloutput);

            return 0;

        }

        /// <summary>
        /// Queries the transport settings of the local machine and prints its replay and pickup
        /// directory paths. Only the first returned object is read, and a missing or null property
        /// leaves that path empty rather than failing.
        /// </summary>
        static private int GetTransportService()
        {
            string machinename = System.Environment.MachineName;
            string cmd = "Get-TransportService";

            // Exchange 2010 gets the older cmdlet name; every other detected version uses
            // Get-TransportService.
            if (ExchangeInfo.Info.version == ExchangeInfo.Version.Exchange2010)
                cmd = "Get-TransportServer";

            // On a machine named MAIL01 the command becomes Get-TransportService -Identity
            // "MAIL01".
            cmd = string.Format("{0} -Identity \"{1}\"", cmd, machinename);

            string sReplayDirPath = "";
            string sPickupDirPath = "";

            XmlDocument retDoc = new XmlDocument();
            XmlDeclaration xmldecl;

            xmldecl = retDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            retDoc.AppendChild(xmldecl);

            XmlElement configuration = retDoc.CreateElement("configuration");

            retDoc.AppendChild(configuration);

            using (LogTextWriter logStream = new LogTextWriter("AcceptedDomains", Logger.LogLevel.TRACE))
            {
                using (ExchangePowerShell.Invoker xps = ExchangePowerShell.Create(true, true))
                {
                    xps.Host.UserInterface.Error = logStream;

                    Collection<PSObject> results = new Collection<PSObject>();
                    ExchangePowerShell.PSObjectConsumer del = delegate (PSObject item)
                    {
                        results.Add(item);
                        return true;
                    };

                    xps.InvokeScriptAsync(cmd, del);

                    // A stop request returns 0 and an empty result returns -1; both return before
                    // the XML below is printed.
                    if (WaitHandle.WaitAny(new WaitHandle[] { Settings.ExternalStopEvent, xps.GetWaitHandle() }) == 0)
                        return 0;

                    if (results.Count == 0)
                        return -1;

                    // Both the property and its value are checked, because either can be null on
                    // the returned object.
                    PSPropertyInfo info = results[0].Properties["ReplayDirectoryPath"];
                    if (info != null && info.Value != null)
                        sReplayDirPath = info.Value.ToString();

                    info = results[0].Properties["PickupDirectoryPath"];
                    if (info != null && info.Value != null)
                        sPickupDirPath = info.Value.ToString();
                }
            }

            // Both elements are written even when a path stayed empty, so a reader gets path=""
            // rather than a missing element.
            XmlElement el = retDoc.CreateElement("replayDirectory");
            el.SetAttribute("path", sReplayDirPath);
            configuration.AppendChild(el);

            el = retDoc.CreateElement("pickupDirectory");
            el.SetAttribute("path", sPickupDirPath);
            configuration.AppendChild(el);

            XmlTextWriter xmloutput = new XmlTextWriter(Console.Out);
            xmloutput.Formatting = Formatting.Indented;
            retDoc.WriteContentTo(xmloutput);
            return 0;
        }
        
        /// <summary>
        /// A non-empty name opens an event owned by another process with only Synchronize rights,
        /// which permits waiting on it but not setting it. OpenExisting throws if no such event
        /// exists, and Run reports that as exit code 10. An empty name gets a local, unsignalled
        /// manual-reset event that nothing in this file sets, so waits on it end only through their
        /// other handle.
        /// </summary>
        static private void ConfigureStopEvent(string stopEventName)
        {
            if (stopEventName != "")
            {
                externalStopEvent = EventWaitHandle.OpenExisting(stopEventName, EventWaitHandleRights.Synchronize);
            }
            else
            {
                externalStopEvent = new ManualResetEvent(false);
            }
        }
        /// <summary>
        /// The first action option found, in the fixed order below, decides what runs. config and
        /// xconfig only record a configuration source, and the scan starts only after every listing
        /// option has been checked. Returns -2 when nothing matched, 10 when anything throws, and
        /// otherwise the action's own code.
        /// </summary>
        static int Run()
        {
            int result = -2;

            using (Context c = new Context("Program::Run"))
            {
                try
                {
                    // full xml configuration given by stdin
                    string configFilename = "";
                    bool readFromStdin = false;

                    // Main takes no parameters, so the arguments are read here; the first element
                    // is the executable path and is also traced.
                    string[] args = Environment.GetCommandLineArgs();

                    c.Trace("invoked: \"{0}\"", string.Join(" ", args));

                    var cmdLine = new CommandLine.Parser(args);

                    // The listing and scan branches wait on this event, so it is set up first.
                    // Copying it into Settings makes the same handle visible to the waits in
                    // GetAcceptedDomains and GetTransportService.
                    ConfigureStopEvent(cmdLine.Get("stopEventName"));
                    Settings.ExternalStopEvent = externalStopEvent;

                    // Add public folder
                    if (cmdLine.Exists("addPublicFolder"))
                    {
                        // Only the name is stored in Settings.userCredentials; an empty name
                        // raises an ArgumentException that the catch turns into exit code 10.
                        string userName = cmdLine.Get("user");
                        if (userName == "")
                            throw new ArgumentException("-addPublicFolder -user=-user=user_name");

                        Settings.userCredentials = new User();
                        Settings.userCredentials.name = userName;

                        return Scripts.AddPublicFoldersAccessToScanUser();
                    }

                    // Permissions before scan
                    if (cmdLine.Exists("permissionsBeforeScan"))
                    {
                        string userName = cmdLine.Get("user");
                        if (userName == "")
                            throw new ArgumentException("-permissionsBeforeScan -user=user_name");

                        Settings.userCredentials = new User();
                        Settings.userCredentials.name = userName;

                        return Scripts.GrantPermissionsBeforeScan();
                    }

                    // Add mailbox
                    if (cmdLine.Exists("setUser"))
                    {
                        // The new user needs a non-empty name, while old_user may be empty.
                        // Passwords are blanked for both, and only the new user gets a domain,
                        // which GrantPermissions uses to build name@domain for its status report.
                        User newUser = new User();
                        newUser.name = cmdLine.Get("user");
                        newUser.domain = cmdLine.Get("domain");
                        newUser.password = "";

                        User OldUser = new User();
                        OldUser.name = cmdLine.Get("old_user");
                        OldUser.password = "";

                        if (newUser.name.Length == 0)
                            throw new ArgumentException("empty or invalid user");

                        return GrantPermissions(newUser, OldUser);
                    }

                    // RemoveUser
                    if (cmdLine.Exists("removeUser"))
                    {
                        // Removal uses only the user name, and its result code is returned without
                        // the status report that setUser makes.
                        User userSettings = new User();
                        userSettings.name = cmdLine.Get("user");
                        userSettings.password = "";

                        if (userSettings.name.Length == 0)
                            throw new ArgumentException("Empty or invalid user");

                        return RevokePermissions(userSettings);
                    }

                    // Install
                    if (cmdLine.Exists("install"))
                    {
                        return 0;
                    }

                    // Uninstall
                    if (cmdLine.Exists("uninstall"))
                    {
                        return 0;
                    }

                    // Configure WAS
                    if (cmdLine.Exists("config"))
                    {
                        // A listing option on the same command line takes precedence over the
                        // scan, because those options are checked before the scan branch.
                        configFilename = cmdLine.Get("xml");
                    }

                    if (cmdLine.Exists("xconfig"))
                    {
                        readFromStdin = true;
                    }

                    // List mailboxes
                    if (cmdLine.Exists("listmb"))
                    {
                        return ListMailboxes();
                    }

                    // List organizational configuration
                    if (cmdLine.Exists("orgConfig"))
                    {
                        return ListOrganizationConfiguration();
                    }

                    if (cmdLine.Exists("getTransportService"))
                    {
                        return GetTransportService();
                    }

                    if (cmdLine.Exists("getAcceptedDomains"))
                    {
                        return GetAcceptedDomains();
                    }

                    // When both sources are given, stdin wins and the XML file is ignored; with
                    // neither, result keeps its -2.
                    if (readFromStdin || configFilename.Length > 0)
                    {
                        if (readFromStdin)
                        {
                            Settings.LoadFromStdin();
                        }
                        else if (configFilename.Length > 0)
                        {
                            Settings.LoadFromXml(configFilename);
                        }


                        // Scan reads Settings.Target and Settings.userCredentials, so the
                        // configuration must be loaded before it runs.
                        result = Scan();
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Any exception from an action, including one thrown in Scan's finally block,
                    // is logged as fatal and mapped to exit code 10.
                    c.Fatal("Exception: {0} / {1}", ex.Message, ex.ToString());
                    return 10;
                }
            }
        }

        /// <summary>
        /// Logging is initialized before Run. The finally block uninitializes it and then unloads
        /// Settings whether Run returns or throws. The forced collection followed by
        /// WaitForPendingFinalizers lets pending finalizers run before the process exits with Run's
        /// code.
        /// </summary>
        static int Main()
        {
            using (LoggerConfig loggerConfig = new LoggerConfig())
            {
                using (Context c = new Context("Program::Main"))
                {
                    try
                    {
                        loggerConfig.Init();

                        int result = Run();

                        // Zero is logged at trace level; any other code, including -2 for no
                        // matching action, is logged as an error.
                        if (result == 0)
                            c.Trace("Exit code: {0}", result);
                        else
                            c.Error("Exit code: {0}", result);

                        return result;
                    }
                    finally
                    {
                        loggerConfig.UnInit();

                        Settings.Unload();

                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
            }
        }

        /// <summary>
        /// Starts the scanning manager and the time limiter, grants the scan user its permissions
        /// and, when public folders are targeted, public folder access. It then sets progress
        /// totals and lets the parser run the scan. The manager, time limit and parser are created
        /// before the try so the finally block can stop them and release the connector library,
        /// even when InitConnectorInProc itself throws.
        /// </summary>
        static int Scan()
        {
            ScanningManager manager = new ScanningManager();
            TimeLimit timeLimit = new TimeLimit();
            Parser parser = new Parser(manager);

            using (Context c = new Context("Program::Scan"))
            {
                try
                {
                    InitConnectorInProcLibrary();

                    // The time limiter gets the manager and the external stop event, while the
                    // permission steps below are given the manager's StoppedEvent.
                    manager.Start();
                    timeLimit.Start(manager, externalStopEvent);

                    // The permission result is kept for the final exit code. Interruption and
                    // timeout skip the status report; success or any other error is reported under
                    // name@domain with a success flag and the code.
                    int result = ImpersonatedScripts.GrantPermissionsBeforeScan(manager.StoppedEvent);
                    if(result != Errors.ERROR_SUCCESS)
                        c.Error("GrantPermissionsBeforeScan failed, error: {0}", result);
                    if (result != Errors.ERROR_INTERRUPTED && result != Errors.ERROR_TIMEOUT)
                    {
                        using (IStatusReporter reporter = new IStatusReporter())
                        {
                            reporter.SetUserStatus(Settings.userCredentials.name + "@" + Settings.userCredentials.domain, (result == Errors.ERROR_SUCCESS), result);

                        }
                    }
                    
                    // Public folder steps run only when the configuration lists public folders.
                    // Their failure is logged and reported, but the mailbox scan still proceeds.
                    if (Settings.Target.PublicFolders.Count > 0)
                    {
                        c.Trace("Granting public folder scan permissions");
                        int folderResult = ImpersonatedScripts.AddPublicFoldersAccessToScanUser(manager.StoppedEvent);
                        if(folderResult != Errors.ERROR_SUCCESS)
                            c.Error("Public folder permissions failed, error {0}", folderResult);

                        if (folderResult != Errors.ERROR_INTERRUPTED && folderResult != Errors.ERROR_TIMEOUT)
                        {
                            using (IStatusReporter reporter = new IStatusReporter())
                            {
                                reporter.SetUserStatus(Settings.userCredentials.name + "@" + Settings.userCredentials.domain, (folderResult == Errors.ERROR_SUCCESS), folderResult);
                            }
                        }
                        if (result == Errors.ERROR_SUCCESS)
                            result = folderResult; // the first failure is the one the scan reports

                        using (ExchangePowerShell.Invoker xps = ExchangePowerShell.Create(true, true))
                        {
                            try
                            {
                                // Measure-Object returns one object whose Count is the number of
                                // folders found recursively. A null Count or any PowerShell
                                // failure lands in the catch and is only logged, and a non-numeric
                                // Count leaves the total unset.
                                Collection<PSObject> list = xps.InvokeScript("Get-PublicFolder -Recurse | measure");

                                if (list.Count > 0)
                                {
                                    PSPropertyInfo info = list[0].Properties["Count"];
                                    if (info != null && uint.TryParse(info.Value.ToString(), out var count))
                                        Settings.progress.SetTotalPublicFolders(count);
                                }
                            }
                            catch (System.Exception e)
                            {
                                c.Error("Exception {0} / Message: {1}", e.ToString(), e.Message);
                            }
                        }
                    }

                    // The mailbox total is the number of configured target mailboxes, set before
                    // parsing starts.
                    Settings.progress.SetTotalMailboxes((uint)Settings.Target.Mailboxes.Count);
                    int parseResult = parser.ParseAllAndWaitForScanCompletion();

                    // stop public folder scanning if still in progress. Not optimum here, but not sure how else to handle it for both error and success cases.
                    timeLimit.StopTimeLimiter();

                    manager.StopAllScanningThreads();

                    // Success, timeout and interruption are not failures here. Priority goes to
                    // the permission result, then the parse result, then the time limiter's
                    // status. For example, result = ERROR_TIMEOUT with parseResult = ERROR_SUCCESS
                    // falls through to timeLimit.ExitStatus, while a real error in result is
                    // returned even if parsing also failed.
                    Func<int, bool> isFailed = err => ((err != Errors.ERROR_SUCCESS) && (err != Errors.ERROR_TIMEOUT) && (err != Errors.ERROR_INTERRUPTED));

                    if (isFailed(result))
                    {
                        return result;
                    }

                    if (isFailed(parseResult))
                    {
                        return parseResult;
                    }

                    return timeLimit.ExitStatus;
                }
                finally
                {
                    // we don't want to wait more after the main scanning is done. Don't wait more for public folder.
                    timeLimit.StopTimeLimiter();
                    // Repeating the stop calls here means they also run when an exception skipped
                    // the ones in the try block.
                    manager.StopAllScanningThreads();

                    c.Trace("EndpointOnDemand - FINISHED!");

                    // Released last, after the scanning threads are stopped, pairing with
                    // InitConnectorInProcLibrary at the start of the try.
                    UninitConnectorInProcLibrary();
                }
            }
        }

        /// <summary>
        /// Runs the SetUser script for the new user and the user to revoke, then reports the
        /// outcome under name@domain; the script's code is returned unchanged.
        /// </summary>
        static int GrantPermissions(User usr, User toRevoke)
        {
            int result = Scripts.SetUser(usr, toRevoke);

            using (IStatusReporter reporter = new IStatusReporter())
            {
                reporter.SetUserStatus(usr.name + "@" + usr.domain, (result == Errors.ERROR_SUCCESS), result);
            }

            return result;
        }

        /// <summary>
        /// Unlike GrantPermissions, this reports no status; the script's code becomes the exit
        /// code.
        /// </summary>
        static int RevokePermissions(User usr)
        {
            return Scripts.RemoveUser(usr);
        }

        private static void InitConnectorInProcLibrary()
        {
            Connector.InitConnectorInProc();
        }

        private static void UninitConnectorInProcLibrary()
        {
            Connector.UninitConnectorInProc();
        }
    }


}
