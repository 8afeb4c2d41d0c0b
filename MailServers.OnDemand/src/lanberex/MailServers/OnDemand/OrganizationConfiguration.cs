/*
 * Queries an Exchange organization through PowerShell for its mailbox count and its identity, name
 * and guid, then writes these values into XML. Load runs two scripts in turn on one invoker, and
 * each wait returns early if the external stop event fires. The second query runs only when the
 * first finished without interruption. AddToXml reads the stored fields, so it should follow a
 * successful Load; before that the strings are null and come out as empty value attributes, and
 * the count comes out as 0.
 */
using lanberex.Logging;
using lanberex.MailServers.Connectors;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Threading;
using System.Xml;

namespace lanberex.MailServers.OnDemand
{
    class OrganizationConfiguration : WatchForParent
    {
        private EventWaitHandle externalStopEvent;
        protected int mailboxCount;
        protected string identity;
        protected string name;
        protected string guid;

        public OrganizationConfiguration(EventWaitHandle externalStopEvent)
        {
            this.externalStopEvent = externalStopEvent;
        }

        /// <summary>
        /// Writes a child element carrying a single value attribute, for example name "count" and
        /// 42 give &lt;count value="42"/&gt;; a null property gives an empty value.
        /// </summary>
        public static void AddXmlProperty(XmlElement element, string name, object property)
        {
            XmlElement propertyElement = element.OwnerDocument.CreateElement(name);

            if (property != null)
                propertyElement.SetAttribute("value", property.ToString());
            else
                propertyElement.SetAttribute("value", "");

            element.AppendChild(propertyElement);
        }

        /// <summary>
        /// Returns an empty string for a null object, a missing property or a null value, so
        /// callers never have to check for null.
        /// </summary>
        protected static string safeString(PSObject obj, string valueName)
        {
            if (obj == null)
                return "";

            PSPropertyInfo info = obj.Properties[valueName];
            if (info == null)
                return "";

            object val = info.Value;
            if (val == null)
                return "";

            return val.ToString();
        }

        public string Name { get => name; }
        public string Identity { get => identity; }
        public string Guid { get => guid; }
        public int MailboxCount { get => mailboxCount; }


        /// <summary>
        /// Index 0 is the invoker's handle; any other index means the stop event won, so the script
        /// is forced to stop and the interruption code is returned.
        /// </summary>
        private int WaitForXps(ExchangePowerShell.Invoker xps)
        {
            if (WaitAny(new List<WaitHandle>() { xps.GetWaitHandle(), externalStopEvent }) != 0)
            {
                xps.ForceStop();
                return Constants.Errors.ERROR_INTERRUPTED;
            }

            return Constants.Errors.ERROR_SUCCESS;
        }
        /// <summary>
        /// Execute the powershell commands to get the mailbox count and the organization configuration from exchange.
        /// </summary>
        public int Load()
        {
            int result = Constants.Errors.ERROR_SUCCESS;

            using (LogTextWriter logStream = new LogTextWriter("OrgConfig", Logger.LogLevel.TRACE))
            {
                using (ExchangePowerShell.Invoker xps = ExchangePowerShell.Create(true, true))
                {
                    // Errors written by the PowerShell host go to the OrgConfig trace log.
                    xps.Host.UserInterface.Error = logStream;

                    {    // how many mailboxes total do we have. Be sure to ignore the discovery mailbox.
                        Collection<PSObject> results = new Collection<PSObject>();
                        ExchangePowerShell.PSObjectConsumer del = delegate (PSObject item)
                        {
                            results.Add(item);
                            return true;
                        };

                        // resultSize unlimited will show legacy mailboxes.
                        xps.InvokeScriptAsync("Get-Mailbox -IgnoreDefaultScope -resultSize unlimited| Where-Object { $_.RecipientTypeDetails -ne \"DiscoveryMailbox\" } | measure", del);

                        result = WaitForXps(xps);

                        // The first result whose Count parses sets mailboxCount and ends the loop;
                        // if there are no results the count keeps its earlier value. Results
                        // collected before an interruption are still parsed.
                        foreach (PSObject obj in results)
                        {
                            if (int.TryParse(safeString(obj, "Count"), out this.mailboxCount))
                                break;
                            else
                                this.mailboxCount = 0;
                        }
                    }


                    // When the first query was interrupted, this block is skipped and the
                    // interruption code is returned.
                    if (result == Constants.Errors.ERROR_SUCCESS)
                    {    // Organizational configuration.
                        Collection<PSObject> results = new Collection<PSObject>();
                        ExchangePowerShell.PSObjectConsumer del = delegate (PSObject item)
                        {
                            results.Add(item);
                            return true;
                        };
                        xps.InvokeCommandAsync("Get-OrganizationConfig", del);

                        result = WaitForXps(xps);

                        // Only the first returned object is used; any later ones are ignored.
                        foreach (PSObject org in results)
                        {
                            this.identity = safeString(org, "Identity");
                            this.name = safeString(org, "Name");
                            this.guid = safeString(org, "Guid");
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Appends two sibling elements to parent: organization, holding identity, name and guid,
        /// and mailboxes, holding count.
        /// </summary>
        public void AddToXml(XmlElement parent)
        {
            XmlElement organizationElement = parent.OwnerDocument.CreateElement("organization");
            AddXmlProperty(organizationElement, "identity", this.Identity);
            AddXmlProperty(organizationElement, "name", this.Name);
            AddXmlProperty(organizationElement, "guid", this.Guid);
            parent.AppendChild(organizationElement);

            XmlElement mailboxesElement = parent.OwnerDocument.CreateElement("mailboxes");
            AddXmlProperty(mailboxesElement, "count", this.MailboxCount);
            parent.AppendChild(mailboxesElement);
        }
    }
}
