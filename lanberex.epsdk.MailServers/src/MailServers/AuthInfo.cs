/*
 * Tracks whether a mail item came from an authenticated source, and carries that verdict between
 * transport agents in a custom MIME header. LoadFrom decides for each item: MAPI-submitted mail is
 * marked authenticated and any header is stripped. Other mail counts as authenticated only through
 * a header whose value is 'seconds@local-domain@identity' and whose timestamp is at most 300
 * seconds old; that header is then removed. SaveTo writes the verdict back: for an authenticated
 * instance it keeps a valid existing header or appends a fresh one, and for an unauthenticated
 * instance it strips every copy. The header name and local domain are read once in the static
 * constructor and shared by all instances.
 */
using System;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Mime;

using lanberex.Logging;

namespace lanberex.MailServers
{
    class AuthInfo
    {
        //constant
        private static readonly string LocalDomain;
        private static readonly string authHeaderName;

        //init static value
        static AuthInfo()
        {
            authHeaderName = "X-EndpointSecurity-0xde81-ATH";
            // The DNS domain of this machine. ProcessHeaders accepts a header only when its middle
            // field equals this exactly, and SaveTo writes it into new headers.
            LocalDomain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }

        private Logger logger = new Logger();

        //content
        private bool isMapi;
        private bool isConnectionAuthenticated;
        private string remoteIdentityName;
        /// <summary>
        /// True when any of three sources holds: MAPI submission, an authenticated connection, or a
        /// non-null, non-empty identity name. The empty string set by ClearRemoteIdentityName
        /// therefore counts as not authenticated.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                return isMapi || isConnectionAuthenticated || (null != remoteIdentityName && "" != remoteIdentityName);
            }
        }


        //C'tors external events
        public AuthInfo()
        {
        }

        public void SetConnectionIsAuthenticated(bool connectionAuthenticated)
        {
            isConnectionAuthenticated = connectionAuthenticated;
            // Re-reading the identity through GetRemoteIdentityName replaces the stored name with
            // the '<connAuth>' marker when the connection is authenticated. When neither flag is
            // set, the stored name is written back unchanged.
            SetRemoteIdentityName(GetRemoteIdentityName());
        }

        public void SetRemoteIdentityName(string remoteIdentityName_)
        {
            //Don't check for empty. Unknown/anonymous SMTP senders will have no certificate chained identity.
            remoteIdentityName = remoteIdentityName_;
        }

        public void ClearRemoteIdentityName()
        {
            remoteIdentityName = "";
        }


        //set/get internal
        protected bool SetIsMapi()
        {
            logger.Trace("AuthInfo::SetIsMapi", "Mail received via MAPI, marking as authenticated!");

            isMapi = true;
            // Overwrites the identity with the '<mapi>' marker, which SaveTo later writes into the
            // header's third field.
            SetRemoteIdentityName(GetRemoteIdentityName());
            return true;
        }

        /// <summary>
        /// The markers take precedence in a fixed order: MAPI first, then connection
        /// authentication, and only then the name read from a header or set by the caller.
        /// </summary>
        protected string GetRemoteIdentityName()
        {
            if (isMapi)
            {
                return "<mapi>";
            }
            else if (isConnectionAuthenticated)
            {
                return "<connAuth>";
            }
            return remoteIdentityName;
        }

        protected void Clear()
        {
            isMapi = false;
            isConnectionAuthenticated = false;
            remoteIdentityName = null;
        }

        /// <summary>
        /// Returns false without touching the list when no auth header exists; otherwise it removes
        /// every copy, not just the first.
        /// </summary>
        protected bool ClearHeaders(HeaderList headerList)
        {
            const string dbgPrefix = "AuthInfo::ProcessHeaders";
            Header header;

            header = headerList.FindFirst(authHeaderName);
            if (null == header)
            {
                return false;
            }

            headerList.RemoveAll(authHeaderName);
            logger.Trace(dbgPrefix, "Cleared auth header(s)");
            return true;
        }

        protected bool ProcessHeaders(HeaderList headerList, bool removeHeaderAtExit)
        {
            const string dbgPrefix = "AuthInfo::ProcessHeaders";
            String headerValueStr;
            bool returnValue = false;

            // Resets all three sources first, so the result reflects only the headers in this list
            // and not any earlier MAPI or connection state.
            Clear();

            foreach (Header header in headerList.FindAll(authHeaderName))
            {
                header.TryGetValue(out headerValueStr);
                logger.Trace(dbgPrefix, "Found {0}, checking value {1}", authHeaderName, headerValueStr);

                string[] headerFields = headerValueStr.Split('@');

                if (headerFields.Length >= 3 && headerFields[1] == LocalDomain)
                {
                    long timeStamp;
                    // If the first field is not a number, TryParse leaves timeStamp at 0, so the
                    // computed age is the whole current second count and the header fails the
                    // window check.
                    long.TryParse(headerFields[0], out timeStamp);
                    // Both sides count whole seconds since DateTime's year-one origin, the same
                    // unit SaveTo writes. A header stamped 1000 is accepted while the clock reads
                    // 1000 through 1300, and rejected before or after that.
                    long timeDiff = (System.DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond) - timeStamp;
                    if (timeDiff >= 0 && timeDiff <= 300)
                    {
                        remoteIdentityName = headerFields[2];
                        returnValue = true;
                        logger.Trace(dbgPrefix, "Email is authenticated as '{0}'", remoteIdentityName);
                        // Stops at the first valid header; later copies are not examined, but they
                        // are still removed below when removeHeaderAtExit is set.
                        break;
                    }
                    else
                    {
                        logger.Warning(dbgPrefix, "Invalid auth header found: '{0}'", headerValueStr);
                    }
                }
            }

            if (removeHeaderAtExit)
            {
                ClearHeaders(headerList);
            }
            return returnValue;
        }

        private static bool IsMapi(MailItem mailItem)
        {
            //Exchange 2013 does not adjust InboundDeliveryMethod for client submitted emails
            return mailItem.InboundDeliveryMethod == DeliveryMethod.Mapi
                || null != mailItem.Message.TnefPart;
        }

        //C'tors external events
        public bool LoadFrom(MailItem mailItem)
        {
            const string dbgPrefix = "AuthInfo::LoadFrom";
            bool mapi = IsMapi(mailItem);
            logger.Trace(dbgPrefix, "InboundDeliveryMethod: {0}, isMapi: {1}", mailItem.InboundDeliveryMethod.ToString(), mapi);

            if (mapi)
            {
                // Any auth header already present is discarded, so for MAPI mail only the MAPI
                // marker decides.
                ClearHeaders(mailItem.Message.MimeDocument.RootPart.Headers);
                return SetIsMapi();
            }
            else
            {
                // On this path the true argument removes every copy of the header, whether or not
                // one was valid.
                return ProcessHeaders(mailItem.Message.MimeDocument.RootPart.Headers, true);
            }
        }


        public bool SaveTo(HeaderList headerList)
        {
            const string dbgPrefix = "AuthInfo::SaveTo";
            Header authHeader;

            authHeader = headerList.FindFirst(authHeaderName);
            // a header is passed through only from an authenticated sender; any other sender's is cleared below
            if (null != authHeader && IsAuthenticated)
            {
                logger.Trace(dbgPrefix, "Found auth-header: {0}", authHeader.Value);

                // A separate instance validates the existing header, so ProcessHeaders' Clear does
                // not reset this instance's state. Passing false keeps the header in the list for
                // pass-through.
                AuthInfo ai = new AuthInfo();
                if (ai.ProcessHeaders(headerList, false))
                {
                    logger.Trace(dbgPrefix, "Valid authentication information present in headers, passing through");
                    return true;
                }
            }

            if (IsAuthenticated)
            {
                // Uses the same seconds unit that ProcessHeaders compares against.
                long timestamp = System.DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
                string headerStr = timestamp.ToString() + "@" + LocalDomain + "@" + GetRemoteIdentityName();

                TextHeader header = new TextHeader(authHeaderName, headerStr);
                headerList.InsertAfter(header, headerList.LastChild);
                logger.Trace(dbgPrefix, "Added auth-header: {0}", headerStr);
            }
            else
            {
                logger.Trace(dbgPrefix, "No authentication, clearing headers");
                ClearHeaders(headerList);
            }
            // Every path returns true, so callers cannot tell from the result whether a header was
            // passed through, added or cleared.
            return true;
        }
    }
}
