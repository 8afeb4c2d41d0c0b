/*
 * Reads the local Exchange Server installation once per process. The registry gives the installed
 * version, which of the mailbox, hub transport and edge transport roles are present, and the
 * install path. That path leads to agents.config, whose agent time limit is clamped into a 60000
 * to 180000 ms range. The private constructor runs Get before GetAgentsTimeout because the timeout
 * lookup needs installPath. Info builds the one instance under a lock on first use and returns it
 * afterwards, so later registry or config changes are not seen.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Win32;
using System.IO;

namespace lanberex.MailServers
{
    public class ExchangeInfo
    {
        public enum Version
        {
            none            = 0,
            Exchange2007    = 8,
            Exchange2010    = 14,
            Exchange2013    = 15
        };

        public bool mailbox;
        public bool hub;
        public bool edge;
        /// <summary>
        /// Stays none, the enum default, when none of the three registry keys exists.
        /// </summary>
        public Version version;
        public string installPath;
        /// <summary>
        /// Milliseconds; after construction it is always between 60000 and 180000, as set by
        /// GetAgentsTimeout.
        /// </summary>
        public int agentsTimeout;

        //singleton class
        protected static object singletonLock = new Object();
        protected static ExchangeInfo singletonCache;

        private ExchangeInfo()
        {
            Get();
            GetAgentsTimeout();
        }


        /// <summary>
        /// Probes the keys newest first and stops at the first one present, so a machine carrying
        /// both the v15 and v14 keys reports Exchange2013 with the roles found under v15. It
        /// returns false with every field untouched when no key exists, and the constructor does
        /// not look at the result.
        /// </summary>
        private bool Get()
        {
            /*
            * Look for keys (2013 --> 2010 --> 2007)
            * if one exists, get the roles and break
            */
            string[] keys = new string[]{
                "ExchangeServer\\v15",
                "ExchangeServer\\v14",
                "Exchange\\v8.0",
            };
            Version[] versions = new Version[] {
                Version.Exchange2013,
                Version.Exchange2010,
                Version.Exchange2007
            };

            for (int i = 0; i < keys.Length; i++)
            {
                string sRegKey = "SOFTWARE\\Microsoft\\" + keys[i];
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(sRegKey, false))
                if (null != regKey)
                {
                    // A role counts as installed when its subkey exists; no values under it are
                    // read.
                    using (RegistryKey roleKey = regKey.OpenSubKey("MailboxRole", false)) mailbox = (null != roleKey);
                    using (RegistryKey roleKey = regKey.OpenSubKey("HubTransportRole", false)) hub = (null != roleKey);
                    using (RegistryKey roleKey = regKey.OpenSubKey("EdgeTransportRole", false)) edge = (null != roleKey);
                    version = versions[i];

                    using (RegistryKey setupKey = regKey.OpenSubKey("Setup"))
                    if (null != setupKey)
                    {
                        // Set only when a Setup subkey exists; otherwise installPath stays null.
                        installPath = setupKey.GetValue("MsiInstallPath").ToString();
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts from the 60000 ms default, so every early return or exception leaves that value.
        /// A null installPath makes Path.Combine throw into the catch, and a missing file returns
        /// early.
        /// </summary>
        private void GetAgentsTimeout()
        {
            try
            {
                agentsTimeout = 60000;
                string agentsConfigFile = Path.Combine(installPath, @"TransportRoles\Shared\agents.config");
                if (!File.Exists(agentsConfigFile))
                {
                    return;
                }

                XPathDocument xDoc;
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // DTDs are ignored and no resolver is set, so the reader fetches nothing that
                // agents.config refers to.
                readerSettings.DtdProcessing = DtdProcessing.Ignore;
                readerSettings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(agentsConfigFile, readerSettings))
                {
                    xDoc = new XPathDocument(reader);
                }
                XPathNodeIterator nodeIter = xDoc.CreateNavigator().Select(@"/configuration/mexRuntime/monitoring/agentExecution");
                nodeIter.MoveNext();
                string strTimeout = nodeIter.Current.GetAttribute("timeLimitInMilliseconds", "");
                // Parse throws on a missing or non-numeric attribute, and the catch turns that
                // into 60000.
                agentsTimeout = Int32.Parse(strTimeout);
                //various adjustments for timeout
                if(agentsTimeout > 180000) //if more than 3 minutes, change to 3
                {
                    // For example, a limit of 300000 ends as 180000 and 30000 ends as 60000 below,
                    // while 90000 passes through unchanged.
                    agentsTimeout = 180000;
                }
                if (agentsTimeout < 60000) //if less than 1 minute, change to 1
                {
                    agentsTimeout = 60000;
                }
            }
            catch(Exception e)
            {
                agentsTimeout = 60000;
            }
        }

        public override string ToString()
        {
            return 
                "version:" + version.ToString() + ", " +
                "hub:" + hub.ToString() + ", " +
                "mailbox:" + mailbox.ToString() + ", " +
                "edge:" + edge.ToString();
        }

        //singleton class
        public static ExchangeInfo Info
        {
            get
            {
                // The lock makes concurrent first callers share one instance instead of each
                // reading the registry and config.
                lock (singletonLock)
                {
                    if (singletonCache == null)
                    {
                        singletonCache = new ExchangeInfo();
                    }
                    return singletonCache;
                }
            }
        }

    }
}
