/*
 * Collects the mailbox, database, server and public-folder identities named in one XML selection
 * element and resolves them into a flat, case-insensitive set of mailbox addresses. Load reads the
 * element and passes each mailbox, database and server identity through the Add methods, where the
 * aliases <local> and <all> set flags instead of being stored. ExpandAll must run after Load: it
 * walks a populated OrganizationStructure and adds the primary SMTP address of every mailbox on
 * each selected server or database to that same mailbox set. Public folder paths are normalized on
 * load and only stored; ExpandAll does not touch them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace lanberex.MailServers.OnDemand
{
    internal class ScanTarget
    {
        /// <summary>
        /// Host name of this machine, read on first use and cached in localServer; ExpandAll
        /// compares it with server names when the &lt;local&gt; alias was given.
        /// </summary>
        protected string LocalServer
        {
            get
            {
                if (localServer == null)
                {
                    localServer = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().HostName;
                };
                return localServer;
            }
        }

        public HashSet<string> Mailboxes { get { return mailboxes; } }

        public HashSet<string> PublicFolders { get { return publicFolders; } }

        /// <summary>
        /// True when something was recorded that needs organization data to resolve: either alias
        /// flag, or at least one server or database name. Explicit mailboxes and public folders
        /// alone do not count, so ExpandAll returns early for them.
        /// </summary>
        public bool IsExpandable()
        {
            return all || allLocal || servers.Count() > 0 || databases.Count() > 0;
        }

        /// <summary>
        /// Returns true and sets the matching flag when the item is exactly &lt;local&gt; or
        /// &lt;all&gt;, compared case-sensitively, so the caller skips storing it; any other text
        /// returns false. An alias counts the same whichever Add method receives it, so &lt;all&gt;
        /// given as a mailbox still selects every server.
        /// </summary>
        protected bool CheckAlias(string item)
        {
            if (item == "<local>")
                allLocal = true;
            else if (item == "<all>")
                all = true;
            else
                return false;
            return true;
        }

        public void AddMailbox(string mbx)
        {
            if (CheckAlias(mbx))
                return;
            mailboxes.Add(mbx);
        }

        public void AddDatabase(string db)
        {
            if (CheckAlias(db))
                return;
            databases.Add(db);
        }

        public void AddServer(string srv)
        {
            if (CheckAlias(srv))
                return;
            servers.Add(srv);
        }

        /// <summary>
        /// The case-insensitive set drops duplicates, so a mailbox that is also listed explicitly,
        /// or is reached through both its server and its database, is added once.
        /// </summary>
        protected void ExpandDatabase(OrganizationStructure.Database database)
        {
            foreach (OrganizationStructure.Mailbox mailbox in database.Mailboxes)
                mailboxes.Add(mailbox.primarySmtpAddress);
        }

        protected void ExpandServer(OrganizationStructure.Server server)
        {
            foreach (OrganizationStructure.Database database in server.Databases)
                ExpandDatabase(database);
        }

        /// <summary>
        /// Decides per server. The whole server is expanded when &lt;all&gt; is set, when
        /// &lt;local&gt; is set and its name matches LocalServer ignoring case, or when its name
        /// was added as a server; otherwise only those of its databases whose identity was added
        /// are expanded. Example: with databases = {DB1} and no servers, a server holding DB1 and
        /// DB2 contributes only DB1's mailboxes.
        /// </summary>
        public void ExpandAll(OrganizationStructure organizationStructure)
        {
            if (!IsExpandable())
                return;
            foreach (OrganizationStructure.Server server in organizationStructure.Servers)
            {
                if (all || (allLocal && server.name.Equals(LocalServer, StringComparison.InvariantCultureIgnoreCase)) || servers.Contains(server.name))
                {
                    ExpandServer(server);
                }
                else
                {
                    foreach (OrganizationStructure.Database database in server.Databases)
                    {
                        if (databases.Contains(database.identity))
                            ExpandDatabase(database);
                    }
                }
            }
        }

        /// <summary>
        /// Alias flags set by CheckAlias; nothing resets them on this instance.
        /// </summary>
        bool all = false;
        bool allLocal = false;
        /// <summary>
        /// Null means LocalServer has not been read yet.
        /// </summary>
        string localServer = null;
        /// <summary>
        /// Every set compares with the invariant culture, ignoring case, so identities differing
        /// only in case are one entry.
        /// </summary>
        HashSet<string> mailboxes = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        HashSet<string> databases = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        HashSet<string> servers = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        HashSet<string> publicFolders = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Binds to the given LDAP path, takes the first search result and returns its first mail
        /// value. Any failure, including no result or no mail attribute, is written to standard
        /// error and yields an empty string.
        /// </summary>
        private static string getMailFromLDAP(string ldapUser)
        {
            string ret = "";
            try
            {
                using (System.DirectoryServices.DirectoryEntry de = new System.DirectoryServices.DirectoryEntry(ldapUser))
                using (System.DirectoryServices.DirectorySearcher ds = new System.DirectoryServices.DirectorySearcher(de))
                {
                    System.DirectoryServices.SearchResult sr = ds.FindOne();
                    ret = sr.Properties["mail"][0].ToString();
                }
            }

            catch (Exception e)
            {
                Console.Error.WriteLine("Exception in getMailFromLDAP(" + ldapUser + "): [" + e.Message + "], [" + e.ToString() + "]");
            }

            return ret;
        }

        /// <summary>
        /// Only descriptors starting with LDAP: (case-sensitive) are looked up. When the lookup
        /// gives an empty string the raw descriptor is kept, so Load still adds the LDAP path
        /// itself as the mailbox name.
        /// </summary>
        private static string convertMailboxDescriptor(string descriptor)
        {
            string ret = descriptor;
            if (descriptor.StartsWith("LDAP:"))
            {
                string res = getMailFromLDAP(descriptor);
                if(res!="")
                    ret = res;
            }
            return ret;
        }

        /// <summary>
        /// Empty for a null or non-element node; GetAttribute also gives empty for an absent
        /// attribute, so callers only need to test for empty.
        /// </summary>
        static private string GetXmlAttribute(XmlNode node, string attrName)
        {
            XmlElement el = node as XmlElement;
            if (el == null)
                return "";
            return el.GetAttribute(attrName);
        }

        static private string GetXmlAttribute(XmlNode node, string path, string attrName)
        {
            return GetXmlAttribute((node as XmlElement).SelectSingleNode(path), attrName);
        }

        /// <summary>
        /// A null node, meaning the settings have no such section, leaves this target empty.
        /// Entries whose identity attribute is empty are skipped.
        /// </summary>
        public void Load(XmlNode node)
        {
            if (node == null)
                return;
            foreach (XmlNode mnode in node.SelectNodes("mailboxes/mailbox"))
            {
                string mbx = GetXmlAttribute(mnode, "identity");
                string name = convertMailboxDescriptor(mbx);
                if (name != "")
                    AddMailbox(name);
            }
            foreach (XmlNode dnode in node.SelectNodes("databases/database"))
            {
                string db = GetXmlAttribute(dnode, "identity");
                if (db != "")
                    AddDatabase(db);
            }
            foreach (XmlNode snode in node.SelectNodes("servers/server"))
            {
                string sdb = GetXmlAttribute(snode, "identity");
                if (sdb != "")
                    AddServer(sdb);
            }
            foreach (XmlNode nodePf in node.SelectNodes("publicFolders/folder"))
            {
                string idpf = GetXmlAttribute(nodePf, "identity");

                if (idpf != "")
                {
                    // Collapses repeated backslashes, drops trailing ones and ensures one leading
                    // backslash. The loop is needed because one Replace pass turns three
                    // backslashes into two. Example: Top\\Sub\ becomes \Top\Sub; a lone \ trims to
                    // empty and becomes the root \, which TargetManager matches against every
                    // folder.
                    while (idpf.Contains(@"\\"))
                        idpf = idpf.Replace(@"\\", @"\");
                    idpf = idpf.TrimEnd('\\');
                    if(idpf.Length==0 || idpf[0]!='\\')
                        idpf = @"\" + idpf;
                    publicFolders.Add(idpf);
                }
            }
        }
    }
}
