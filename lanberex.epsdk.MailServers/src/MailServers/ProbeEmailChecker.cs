/*
 * Recognises Exchange health-probe messages, so the agents can tell them apart from ordinary mail.
 * The static entry point builds a checker for one mail item. The checker answers false unless the
 * server is Exchange 2013 or newer with the hub role; otherwise it tests three probe shapes: a
 * MAPI LAM probe message class, a client submission probe and an inbound proxy probe. Each shape
 * requires its recipients, and for two shapes also the sender, to be health mailboxes that are
 * local to this server. The health mailbox set is looked up in Active Directory and cached in one
 * static instance for an hour.
 */
using System;
using System.DirectoryServices;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

using lanberex.Logging;

namespace lanberex.MailServers
{
    class ProbeEmailChecker
    {
        class ProbeMailboxes
        {
            Logger logger = new Logger();

            /// <summary>
            /// Seconds since the Unix epoch; used only to age the mailbox cache.
            /// </summary>
            long UnixTimeNow()
            {
                TimeSpan t = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0));
                return (long)t.TotalSeconds;
            }

            string GetDomain()
            {
                return IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }

            string extractSMTPAddress(string email)
            {
                string[] parts = email.Split(':');
                if (1 == parts.Length)
                {
                    return parts[0];
                }
                else if (2 == parts.Length)
                {
                    if (false == String.Equals(parts[0], "smtp", StringComparison.OrdinalIgnoreCase))
                    {
                        return "";
                    }
                    return parts[1];
                }
                else
                {
                    return "";
                }
            }

            /// <summary>
            /// Absent attributes are skipped. Each listed value is normalised and added, so one
            /// mailbox contributes its mail value and all its SMTP proxy addresses.
            /// </summary>
            void ProcessProperty(ResultPropertyCollection propertyCollection, string key, HashSet<string> mailboxes)
            {
                if (propertyCollection.Contains(key))
                {
                    foreach (string address in propertyCollection[key])
                    {
                        String smtpAddress = extractSMTPAddress(address);
                        if ("" != smtpAddress)
                        {
                            mailboxes.Add(smtpAddress);
                        }
                    }
                }
            }

            /// <summary>
            /// Zero forces a directory lookup on the first call.
            /// </summary>
            long lastHealthMbUpdate = 0;
            /// <summary>
            /// Case-insensitive, so an address that differs only in letter case still matches.
            /// </summary>
            HashSet<string> healthMailboxes = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            public HashSet<string> GetHealthMailboxes()
            {
                long timeNow = UnixTimeNow();
                // Example: after a lookup at 10000, cached results are served through 13599, and
                // at 13600 the directory is queried again.
                if (timeNow - lastHealthMbUpdate < 3600)
                {
                    return healthMailboxes;
                }

                try
                {
                    HashSet<string> tempHealthMailboxes = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                    DirectoryEntry root = new DirectoryEntry("LDAP://" + GetDomain());
                    DirectorySearcher searcher = new DirectorySearcher(root);
                    // Limits the search to objects that have a homeMDB value and one specific
                    // recipient type detail value.
                    searcher.Filter = "(&(homeMDB=*)(msExchRecipientTypeDetails=549755813888))";
                    searcher.PropertiesToLoad.Add("mail");
                    searcher.PropertiesToLoad.Add("proxyAddresses");
                    SearchResultCollection users = searcher.FindAll();

                    if (null != users)
                    {
                        for (int i = 0; i < users.Count; i++)
                        {
                            SearchResult entry = users[i];
                            ProcessProperty(entry.Properties, "mail", tempHealthMailboxes);
                            ProcessProperty(entry.Properties, "proxyAddresses", tempHealthMailboxes);
                        }

                        // The set and timestamp are replaced only after a search that returns
                        // results, so a failed lookup keeps the previous set and the lookup is
                        // retried on the next call.
                        healthMailboxes = tempHealthMailboxes;
                        lastHealthMbUpdate = timeNow;
                    }
                }
                catch (Exception e)
                {
                    logger.Error("ProbeEmailChecker::GetHealthMailboxes", "{0}", e.Message);
                }
                // After an early failure this is still the empty initial set, and then no address
                // counts as a health mailbox.
                return healthMailboxes;
            }
        }

        private Logger logger = new Logger();

        private ProbeEmailChecker(MailItem mail, TransportSDK.EmailType type, SmtpServer server)
        {
            mailItem = mail;
            mailType = type;
            smtpServer = server;
        }

        /// <summary>
        /// Static, so the hourly cache is shared by every checker built for each message.
        /// </summary>
        static ProbeMailboxes probeMailboxes = new ProbeMailboxes();
        static ExchangeInfo exchangeInfo = ExchangeInfo.Info;
        private MailItem mailItem;
        private TransportSDK.EmailType mailType;
        private SmtpServer smtpServer;

        private bool IsHealthMailbox(RoutingAddress address)
        {
            if (false == probeMailboxes.GetHealthMailboxes().Contains(address.ToString()))
            {
                return false;
            }

            // The address must also be local to this server; a listed address that is not local
            // does not count.
            if (false == TransportSDK.IsLocalAddress(smtpServer, address))
            {
                return false;
            }

            return true;
        }

        private bool IsEmptyRootBody()
        {
            try
            {
                // Only the length of the root part's content stream is examined; any byte makes
                // the body count as non-empty.
                using (System.IO.Stream content = mailItem.Message.RootPart.GetContentReadStream())
                if (content.Length > 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Fatal("ProbeEmailChecker::IsEmptyRootBody", "Exception: " + e.ToString());
            }

            // An exception yields false, so a body that cannot be read never qualifies as a probe.
            return false;
        }

        private bool AreAllRecipientsHealthMailboxes()
        {
            // With no recipients the loop does not run, and the result is true.
            foreach (EnvelopeRecipient recipient in mailItem.Recipients)
            {
                if (false == IsHealthMailbox(recipient.Address))
                {
                    return false;
                }
            }

            return true;
        }

        private bool AreSenderAndAllRecipientsHealthMailboxes()
        {
            return IsHealthMailbox(mailItem.FromAddress) && AreAllRecipientsHealthMailboxes();
        }

        private bool IsClientSubmissionProbe()
        {
            if (mailItem.Message.RootPart.ContentType != "text/plain")
            {
                return false;
            }

            if (mailItem.Message.Subject != "Client submission probe")
            {
                return false;
            }

            if (TransportSDK.EmailType.Internal != mailType)
            {
                return false;
            }

            // The cheap content type, subject and direction checks run first; the directory-backed
            // mailbox check and the body read run only when all three match.
            return AreSenderAndAllRecipientsHealthMailboxes() && IsEmptyRootBody();
        }

        private bool IsInboundProxySender()
        {
            String sender = mailItem.FromAddress.ToString();
            if (sender == "inboundproxy@inboundproxy.com") { return true; }
            if (sender == "inboundproxy@contoso.com") { return true; }
            // '<>' is the SMTP null reverse-path.
            if (sender == "<>") { return true; }
            return false;
        }

        private bool IsInboundProxyProbe()
        {
            if (mailItem.Message.RootPart.ContentType != "text/plain")
            {
                return false;
            }

            if (mailItem.Message.Subject != "Inbound proxy probe")
            {
                return false;
            }

            if (TransportSDK.EmailType.Incoming != mailType)
            {
                return false;
            }

            if (false == IsInboundProxySender())
            {
                return false;
            }

            return AreAllRecipientsHealthMailboxes() && IsEmptyRootBody();
        }

        private bool IsMapiSubmitLAMProbe()
        {
            return mailItem.Message.MapiMessageClass == "IPM.Note.MapiSubmitLAMProbe"
                && AreSenderAndAllRecipientsHealthMailboxes();
        }
        
        private bool CheckEmail()
        {
            //HealthMailbox, exchange 2013 and newer
            if(exchangeInfo.version < ExchangeInfo.Version.Exchange2013)
            {
                return false;
            }

            if(false == exchangeInfo.hub)
            {
                return false;
            }

            // Short-circuits in this order, so the first shape that matches decides.
            return IsMapiSubmitLAMProbe() || IsClientSubmissionProbe() || IsInboundProxyProbe();
        }

        /// <summary>
        /// A new instance for each call holds the message, its direction and the server for the
        /// private checks.
        /// </summary>
        public static bool IsExchangeProbeEmail(MailItem mail, TransportSDK.EmailType type, SmtpServer server)
        { 
            ProbeEmailChecker pec = new ProbeEmailChecker(mail, type, server);
            return pec.CheckEmail();
        }
    }
}
