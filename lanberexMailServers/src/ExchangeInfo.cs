/*
 * Reads the installed Exchange version, its mailbox, hub transport and edge transport roles, and
 * its install path from the registry. It then reads the agent time limit from agents.config under
 * that path, clamped to 60000 to 180000 ms. Info builds the single instance under a lock on first
 * use. Both lookups run once in its constructor, Get first because GetAgentsTimeout needs
 * installPath.
 */
using System;
using System.IO;
using System.Xml.XPath;
using Microsoft.Win32;

namespace lanberex.MailServers
{
	public class ExchangeInfo
	{
		public enum Version
		{
			none = 0, 
			Exchange2007 = 8, 
			Exchange2010 = 14, 
			Exchange2013 = 15
		}

		public bool mailbox;
		public bool hub;
		public bool edge;
		public Version version;
		public string installPath;
		public int agentsTimeout;

		protected static ExchangeInfo singletonCache = null;
		protected static object singletonLock = new object();
	    
		private ExchangeInfo()
		{
			Get();
			GetAgentsTimeout();
		}

		private bool Get()
		{
			string[] storeNames = {
				  @"ExchangeServer\v15" 
				, @"ExchangeServer\v14" 
				, @"Exchange\v8.0" 
			};
			Version[] storeIds = {
				  Version.Exchange2013 
				, Version.Exchange2010 
				, Version.Exchange2007 
			};

			// Newest key first: the first existing key sets all fields and ends the search, and
			// with none found version stays none.
			for (int i = 0; i < storeNames.Length; i++)
			{
				string sREGPATH = @"SOFTWARE\Microsoft\" + storeNames[i];
				using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(sREGPATH, false))
				if (subKey != null)
				{
					using (RegistryKey roleKey = subKey.OpenSubKey("MailboxRole", false)) mailbox = roleKey != null;
					using (RegistryKey roleKey = subKey.OpenSubKey("HubTransportRole", false)) hub = roleKey != null;
					using (RegistryKey roleKey = subKey.OpenSubKey("EdgeTransportRole", false)) edge = roleKey != null;
					version = storeIds[i];

					using (RegistryKey setupSub = subKey.OpenSubKey("Setup"))
					if (setupSub != null)
					{
						installPath = setupSub.GetValue("MsiInstallPath").ToString();
					}
					return true;
				}
			}
			
			return false;
		}

		private void GetAgentsTimeout()
		{
			try
			{
				agentsTimeout = 60000;

                // A null installPath makes Path.Combine throw, and the catch keeps the 60000
                // default.
                string file = Path.Combine(installPath, @"TransportRoles\Shared\agents.config");

				if (!File.Exists(file))
				{
					return;
				}

				var xpathdoc = new XPathDocument(file);
				XPathNavigator nav = xpathdoc.CreateNavigator();
                XPathNodeIterator i = nav.Select("/configuration/mexRuntime/monitoring/agentExecution");
				i.MoveNext();
				string val = i.Current.GetAttribute("timeLimitInMilliseconds", "");

				agentsTimeout = Int32.Parse(val);
				// A limit of 250000 becomes 180000 and 45000 becomes 60000, while 120000 is kept.
				if (agentsTimeout > 180000)
				{
					agentsTimeout = 180000;
				}
				if (agentsTimeout < 60000)
				{
					agentsTimeout = 60000;
				}
			}
			catch (Exception)
			{
				agentsTimeout = 60000;
			}
		}

		public override string ToString()
		{
			return "version:" + version.ToString() + ", hub:" + hub.ToString() + ", mailbox:" + mailbox.ToString() + ", edge:" + edge.ToString();
		}

		public static ExchangeInfo Info
		{
			get
			{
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
