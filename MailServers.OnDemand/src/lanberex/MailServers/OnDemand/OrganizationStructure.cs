/*
 * Builds an in-memory tree of Exchange servers, their mailbox databases and the mailboxes in each
 * from PowerShell cmdlet results, and writes that tree out as XML. Populate runs
 * Get-ExchangeServer, then Get-MailboxDatabase, then a mailbox script run asynchronously whose
 * rows arrive one at a time through the private AddMailbox callback. Because servers and databases
 * are loaded first, mailboxes usually find their database already present; missing parents are
 * created on demand. Every collection is a case-insensitive sorted dictionary, so the XML lists
 * entries in key order. The stop event passed to the constructor lets another thread abort the
 * wait for the mailbox script.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.ObjectModel;
using System.Management.Automation;

using lanberex.Logging;
using lanberex.MailServers.Constants;
using lanberex.MailServers.Connectors;
using lanberex.MailServers.OnDemand;
using System.Xml;

namespace lanberex.MailServers.OnDemand
{
	/// <summary>
	/// Owns the server dictionary and inherits WaitAny from WatchForParent, which WaitForXps uses
	/// to wait on two handles at once.
	/// </summary>
	class OrganizationStructure : WatchForParent
	{
		private Logger logger = new Logger();
		/// <summary>
		/// When signalled during WaitForXps, the running PowerShell invocation is force-stopped.
		/// </summary>
		private EventWaitHandle externalStopEvent = null;

		public OrganizationStructure(EventWaitHandle externalStopEvent)
		{
			this.externalStopEvent = externalStopEvent;
		}

		/// <summary>
		/// Appends a child element named name carrying a value attribute: a null property gives
		/// value="", anything else uses ToString, so a bool true becomes "True".
		/// </summary>
		static public void AddXmlProperty(XmlElement element, string name, Object property)
		{
			XmlElement e = element.OwnerDocument.CreateElement(name);
			e.SetAttribute("value", property != null ? property.ToString() : "");
			element.AppendChild(e);
		}

		/// <summary>
		/// Collapses a null object, a missing property or a null value to "" so callers never
		/// handle null; the boolean fields compare this result to "True".
		/// </summary>
		protected static string safeString(PSObject obj, string valueName)
		{
			if (obj == null) return "";
			PSPropertyInfo prop = obj.Properties[valueName];
			if (prop == null) return "";
			Object v = prop.Value;
			if (v == null) return "";
			return v.ToString();
		}

		public class Server
		{
			public string identity;
			public string name;
			public string dataPath;
			public string domain;
			public string edition;
			public string fqdn;
			public bool isHubTransport;
			public bool isClientAccess;
			public bool isEdge;
			public bool isMailbox;
			public string organizationalUnit;
			public string distinguishedName;

			/// <summary>
			/// Keyed by database identity ignoring case, so "DB01" and "db01" address the same
			/// entry.
			/// </summary>
			public SortedDictionary<string, Database> databases = new SortedDictionary<string, Database>(StringComparer.InvariantCultureIgnoreCase);
			public SortedDictionary<string, Database>.ValueCollection Databases
			{
				get { return databases.Values; }
			}

			public void LoadFrom(PSObject psObject)
			{
				identity = safeString(psObject, "Identity");
				name = safeString(psObject, "Name");
				dataPath = safeString(psObject, "DataPath");
				domain = safeString(psObject, "Domain");
				edition = safeString(psObject, "Edition");
				fqdn = safeString(psObject, "Fqdn");
				// "True" or "TRUE" gives true; "False", an empty value or a missing property gives
				// false.
				isHubTransport = safeString(psObject, "IsHubTransportServer").Equals("True", StringComparison.CurrentCultureIgnoreCase);
				isClientAccess = safeString(psObject, "IsClientAccessServer").Equals("True", StringComparison.CurrentCultureIgnoreCase);
				isEdge = safeString(psObject, "IsEdgeServer").Equals("True", StringComparison.CurrentCultureIgnoreCase);
				isMailbox = safeString(psObject, "IsMailBoxServer").Equals("True", StringComparison.CurrentCultureIgnoreCase);
				organizationalUnit = safeString(psObject, "OrganizationalUnit");
				distinguishedName = safeString(psObject, "DistinguishedName");
			}

			/// <summary>
			/// Creates a database holding only its identity when absent; the TryGetValue after the
			/// branch fetches the entry in both cases.
			/// </summary>
			public Database AddOrGetDatabase(string databaseIdentity)
			{
				Database database = null;
				if (!databases.ContainsKey(databaseIdentity))
				{
					database = new Database();
					database.identity = databaseIdentity;
					databases.Add(databaseIdentity, database);
				}
				databases.TryGetValue(databaseIdentity, out database);
				return database;
			}

			public Database GetDatabase(string databaseIdentity)
			{
				Database database = null;
				if ( databases.TryGetValue(databaseIdentity, out database) ) return database;
				return null;
			}

			/// <summary>
			/// Emits a server element with one child per property, then a databases element filled
			/// in key order, and appends the finished server element to parent last.
			/// </summary>
			public void AddToXml( XmlElement parent ) 
			{
				XmlElement element = parent.OwnerDocument.CreateElement ( "server" );
				AddXmlProperty( element, "identity", this.identity);
				AddXmlProperty( element, "name", this.name);
				AddXmlProperty( element, "dataPath", this.dataPath);
				AddXmlProperty( element, "domain", this.domain);
				AddXmlProperty( element, "edition", this.edition);
				AddXmlProperty( element, "fqdn", this.fqdn);
				AddXmlProperty( element, "isHubTransport", this.isHubTransport.ToString());
				AddXmlProperty( element, "isEdge", this.isEdge.ToString());
				AddXmlProperty( element, "isMailbox", this.isMailbox.ToString());
				AddXmlProperty( element, "organizationalUnit", this.organizationalUnit);
				AddXmlProperty( element, "distinguishedName", this.distinguishedName);
				
				XmlElement databasesElement = parent.OwnerDocument.CreateElement ( "databases" );
				foreach ( Database database in this.databases.Values) 
				{
					database.AddToXml ( databasesElement );
				}
				element.AppendChild ( databasesElement );
				
				parent.AppendChild ( element );
			}

		}

		public class Database
		{
			public string identity;
			public string name;
			public string edbFilePath;
			public string organization;
			public string serverName;
			public string distinguishedName;

			public SortedDictionary<string, Mailbox> mailboxes = new SortedDictionary<string, Mailbox>(StringComparer.InvariantCultureIgnoreCase);
			public SortedDictionary<string, Mailbox>.ValueCollection Mailboxes
			{
				get { return mailboxes.Values; }
			}

			public void LoadFrom(PSObject psObject)
			{
				identity = safeString(psObject, "Identity");
				name = safeString(psObject, "Name");
				edbFilePath = safeString(psObject, "EdbFilePath");
				organization = safeString(psObject, "Organization");
				serverName = safeString(psObject, "ServerName");
				distinguishedName = safeString(psObject, "DistinguishedName");
			}

			/// <summary>
			/// Same layout as Server.AddToXml, one level down: properties, then a mailboxes element
			/// with each mailbox in key order.
			/// </summary>
			public void AddToXml( XmlElement parent ) 
			{
				XmlElement element = parent.OwnerDocument.CreateElement ( "database" );
				AddXmlProperty ( element, "identity", this.identity);
				AddXmlProperty ( element, "name", this.name);
				AddXmlProperty ( element, "edbFilePath", this.edbFilePath);
				AddXmlProperty ( element, "organization", this.organization);
				AddXmlProperty ( element, "serverName", this.serverName);
				AddXmlProperty ( element, "distinguishedName", this.distinguishedName);

				XmlElement mailboxesElement = parent.OwnerDocument.CreateElement ( "mailboxes" );
				foreach ( Mailbox mailbox in this.mailboxes.Values )
				{
					mailbox.AddToXml ( mailboxesElement );
				}
				element.AppendChild ( mailboxesElement );

				parent.AppendChild ( element );
			}
		}

		public class Mailbox
		{
			public string identity;
			public string displayName;
			public bool enabled;
			public string serverName;
			public string organizationalUnit;
			public string primarySmtpAddress;
			public string distinguishedName;
			/// <summary>
			/// Holds the database identity text that AddMailbox uses to find the parent database.
			/// </summary>
			public string database;

			public void LoadFrom(PSObject psObject)
			{
				identity = safeString(psObject, "identity");
				displayName = safeString(psObject, "DisplayName");
				enabled = safeString(psObject, "IsMailboxEnabled").Equals("True", StringComparison.CurrentCultureIgnoreCase);
				serverName = safeString(psObject, "ServerName");
				organizationalUnit = safeString(psObject, "OrganizationalUnit");
				primarySmtpAddress = safeString(psObject, "PrimarySmtpAddress");
				distinguishedName = safeString(psObject, "DistinguishedName");
				database = safeString(psObject, "Database");
			}

			public void AddToXml( XmlElement parent) 
			{
				XmlElement element = parent.OwnerDocument.CreateElement ( "mailbox" );
				AddXmlProperty ( element, "identity", this.identity);
				AddXmlProperty ( element, "displayName", this.displayName);
				// Passes the bool itself, which AddXmlProperty writes as "True" or "False".
				AddXmlProperty ( element, "enabled", this.enabled);
				AddXmlProperty ( element, "serverName", this.serverName);
				AddXmlProperty ( element, "organizationalUnit", this.organizationalUnit);
				AddXmlProperty ( element, "primarySmtpAddress", this.primarySmtpAddress);
				AddXmlProperty ( element, "distinguishedName", this.distinguishedName);
				AddXmlProperty ( element, "database", this.database);

				parent.AppendChild ( element ) ;
			}
		}

		/// <summary>
		/// AddServer keys entries by identity, while AddOrGetServer keys them by the name it is
		/// given.
		/// </summary>
		private SortedDictionary<string, Server> servers = new SortedDictionary<string, Server>(StringComparer.InvariantCultureIgnoreCase);
		public SortedDictionary<string, Server>.ValueCollection Servers
		{
			get { return servers.Values; }
		}

		/// <summary>
		/// Works like AddOrGetDatabase; a server created here has only its name set.
		/// </summary>
		protected Server AddOrGetServer(string serverName)
		{
			Server server = null;
			if (!servers.ContainsKey(serverName))
			{
				server = new Server();
				server.name = serverName;
				servers.Add(serverName, server);
			}
			servers.TryGetValue(serverName, out server);
			return server;
		}

		protected void AddServer(Server server)
		{
			// SortedDictionary.Add throws ArgumentException if this identity is already present.
			servers.Add(server.identity, server);
		}

		protected void AddDatabase(Database database)
		{
			// Throws if the server already holds a database with this identity.
			AddOrGetServer(database.serverName).databases.Add(database.identity, database);
		}

		/// <summary>
		/// Searches every server for the database first, and only if none matches creates it under
		/// the mailbox's own server. Mailboxes are keyed by primary SMTP address, so a second
		/// mailbox with the same address, including two with empty addresses, is logged and
		/// dropped.
		/// </summary>
		protected void AddMailbox(Mailbox mailbox)
		{
			Database database = FindDatabase(mailbox.database);
			if (database == null) database = AddOrGetServer(mailbox.serverName).AddOrGetDatabase(mailbox.database);
			if (!database.mailboxes.ContainsKey(mailbox.primarySmtpAddress))
			{
				database.mailboxes.Add(mailbox.primarySmtpAddress, mailbox);
			}
			else
			{
				logger.Warning("OrganizationStructure::AddMailbox", "Database {0} already has a mailbox with primarySmtpAddress {1}", database.identity, mailbox.primarySmtpAddress);
			}
		}
		/// <summary>
		/// Linear scan over servers in key order; the first server holding that identity wins, and
		/// null means no server has it.
		/// </summary>
		protected Database FindDatabase(string databaseIdentity)
		{
			foreach (Server s in servers.Values)
			{
				Database d = s.GetDatabase(databaseIdentity);
				if (d != null) return d;
			}
			return null;
		}
		/// <summary>
		/// Called once per result row of the asynchronous mailbox script; it always returns true.
		/// </summary>
		bool AddMailbox(PSObject obj)
		{
			Mailbox mailbox = new Mailbox();
			mailbox.LoadFrom(obj);
			this.AddMailbox(mailbox);
			return true;
		}

		/// <summary>
		/// Returns ERROR_SUCCESS, or ERROR_INTERRUPTED when the stop event ends the wait; the
		/// server and database steps run synchronously before the mailbox step starts.
		/// </summary>
		public int Populate()
		{
			int Rc = Errors.ERROR_SUCCESS;
			using (LogTextWriter errorsLogger = new LogTextWriter("OrgStructure", Logger.LogLevel.VERBOSE))
			{
			using (ExchangePowerShell.Invoker xps = ExchangePowerShell.Create(true, true))
			{
				// Sends PowerShell error output to the verbose log instead of the console.
				xps.Host.UserInterface.Error = errorsLogger;
				Collection<PSObject> coll = null;

				coll = xps.InvokeCommand("Get-ExchangeServer");
				foreach (PSObject obj in coll)
				{
					Server server = new Server();
					server.LoadFrom(obj);
					AddServer(server);
				}

				coll = xps.InvokeCommand("Get-MailboxDatabase");
				foreach(PSObject obj in coll)
				{
					Database database = new Database();
					database.LoadFrom(obj);
					// Adds directly, so a duplicate database identity on the same server throws
					// and ends Populate.
					this.AddOrGetServer(database.serverName).databases.Add(database.identity, database);
				}
				string tailCommand = "| select identity,DisplayName,IsMailboxEnabled,OrganizationalUnit,PrimarySmtpAddress,DistinguishedName,Database,ServerName";
				string scriptGetMailBox = "Get-MailBox -IgnoreDefaultScope -ResultSize unlimited | Where-Object { $_.RecipientTypeDetails -ne \"DiscoveryMailbox\" }" + tailCommand;

				// Returns before the script finishes; mailboxes keep arriving through AddMailbox
				// until WaitForXps sees completion or a stop.
				xps.InvokeScriptAsync(scriptGetMailBox + tailCommand, this.AddMailbox);
				Rc = WaitForXps(xps);
			}
			}
			return Rc;
		}

		/// <summary>
		/// Index 0 of the list is the invoker's handle; any other WaitAny result is treated as the
		/// external stop, so the invocation is force-stopped and the run reports interruption.
		/// </summary>
		private int WaitForXps(ExchangePowerShell.Invoker xps)
		{
			if (WaitAny(new List<WaitHandle>() { xps.GetWaitHandle(), externalStopEvent }) != 0)
			{
				xps.ForceStop();
				return Errors.ERROR_INTERRUPTED;
			}
			return Errors.ERROR_SUCCESS;
		}

		/// <summary>
		/// Appends each server directly under parent with no wrapper element, in case-insensitive
		/// key order.
		/// </summary>
		public void AddToXml( XmlElement parent) 
		{
			XmlElement element = parent;
			foreach (Server server in servers.Values)
			{
				server.AddToXml( element );
			}
		}
	}
}
