/*
 * Receive agent that adds authentication and session details to each message's headers when the
 * headers end. The end-of-authentication handler marks the shared AuthInfo as authenticated when
 * the remote identity passes IsValidAuthentication. The end-of-headers handler traces the
 * Message-ID and falls back to Exchange's AuthAs header when no accepted authentication was
 * recorded. It then saves AuthInfo into the headers and replaces any session header with one built
 * from the session id and IP stored by the base class. Both handlers log exceptions instead of
 * rethrowing them.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;
using System.Diagnostics;

using IComCallbackDefinition;

using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Routing;

using lanberex.Logging;

namespace lanberex.MailServers
{
    public class SmtpOnHub : SmtpReceiveBase
    {
        private Context	logEndOfHeaders;
        private Context	logEndOfAuthentication;
        /// <summary>
        /// Shared by both handlers for the agent's lifetime, so an authentication recorded during
        /// AUTH is still visible when a later message's headers are processed.
        /// </summary>
        private AuthInfo authInfo = new AuthInfo();

        public SmtpOnHub( SmtpServer smtpServer_ )
            : base( smtpServer_ )
        {
            // Subscribed once per agent. In SMTP, AUTH comes before the message data, so any flag
            // set by EndOfAuthentication is in place by the time EndOfHeaders runs.
            OnEndOfHeaders += new EndOfHeadersEventHandler( EndOfHeaders );
            OnEndOfAuthentication += new EndOfAuthenticationEventHandler( EndOfAuthentication );
            logEndOfHeaders = new Context( logger, "SmtpOnHub::EndOfHeaders" );
            logEndOfAuthentication = new Context( logger, "SmtpOnHub::EndOfAuthentication" );
        } // public constructor

        private void EndOfHeaders( ReceiveMessageEventSource source, EndOfHeadersEventArgs e )
        {
            logEndOfHeaders.Trace( "Entering" );
            try
            {
                HeaderList headers  = e.Headers;
                Header		headerItem	= headers.FindFirst( "Message-ID" );
                string		sMessageId = "";
                if ( headerItem != null)
                {
                    sMessageId = headerItem.Value;
                }
                // Drops the identity name left by an earlier message, so a fallback name from one
                // message is not carried into the next.
                authInfo.ClearRemoteIdentityName();
                
                logEndOfHeaders.Trace( "Session {0}, messageId {1}", e.SmtpSession.SessionId, sMessageId );
                // For example, an AuthAs value of Anonymous leaves AuthInfo unchanged, while a
                // user name with IsAuthenticated still false becomes the remote identity name.
                headerItem = headers.FindFirst( "X-MS-Exchange-Organization-AuthAs" );
                if ( headerItem != null )
                {
                    string authAs = headerItem.Value;
                    logEndOfHeaders.Trace( "X-MS-Exchange-Organization-AuthAs: {0}", authAs );
                    // If the agent EndOfAuthentication wasn't called, then
                    if ( authAs != "Anonymous" && !authInfo.IsAuthenticated )
                    {   // try the older X- authenticated-as header
                        logEndOfHeaders.Trace( "No auth callback, falling back to xchg headers, authAs={0}", authAs );
                        authInfo.SetRemoteIdentityName( authAs );
                    }
                }
                
                authInfo.SaveTo( headers );
                Header sessionHeader;
                // Removes every existing copy, whatever its source, so exactly one session header
                // remains after the insert below.
                while ( ( sessionHeader = headers.FindFirst( "X-EndpointSecurity-0xde81-SSN" ) ) != null )
                {
                    sessionHeader.RemoveFromParent();
                }
                headers.InsertAfter( new TextHeader("X-EndpointSecurity-0xde81-SSN", smtpSession + "~" + lastExternalIp), headers.LastChild );
            }
            catch ( Exception E )
            {
                // Errors are logged at fatal level and not rethrown, so the event returns normally
                // to Exchange.
                logEndOfHeaders.Fatal( "Exception: " + E );
            }
            finally
            {
                logEndOfHeaders.Trace( "Exiting" );
            }
        } // private EndOfHeaders(ReceiveMessageEventSource source, EndOfHeadersEventArgs e)

        private bool IsValidAuthentication( string remoteIdentityName )
        {
            // To ensure the authentication is done through a user account we discard:
            // 1 local system account callbacks ( kerberos and auth mechs )
            // 2 active directory computer callbacks

            if ( remoteIdentityName == @"NT AUTHORITY\SYSTEM" )
                return false;

            // If the lookup fails, the error is only logged and the check goes on to the
            // computer-account test.
            try // can throw if bad format or name doesn't exist
            {   // If one translate the SID for local system we get current server name_$
                SecurityIdentifier sidLocalSystem = new SecurityIdentifier( "S-1-5-18" );
                string localSystemNameFromSID = sidLocalSystem.Translate( typeof( System.Security.Principal.NTAccount ) ).ToString();
                if ( localSystemNameFromSID == remoteIdentityName )
                    return false;
            }
            catch ( Exception e )
            {
                logger.Fatal( "IsValidAuthentication", "Exception: {0}", e );
            }

            // discard computer accounts, the name ends with $ sign
            if ( remoteIdentityName.EndsWith( "$" ) )
                return false;

            return true;
        } // IsValidAuthentication()

        /// <summary>
        /// An identity that fails the check returns early and leaves AuthInfo as it was, including
        /// any flag set by an earlier authentication.
        /// </summary>
        private void EndOfAuthentication( EndOfAuthenticationEventSource source, EndOfAuthenticationEventArgs e )
        {
            // store the authInfo in one location, overwritting the existing, for all headers (Instance Variable)
            try
            {
                logEndOfAuthentication.Trace( "Session: {0}, remoteIdentity name: {1}, authMechanism: {2}", e.SmtpSession.SessionId, e.RemoteIdentityName, e.AuthenticationMechanism );

                if ( !IsValidAuthentication( e.RemoteIdentityName ) )
                {
                    logEndOfAuthentication.Trace( "Skipped auth-info for {0}", e.RemoteIdentityName );
                    return;
                }

                // Only the flag is set here. Because EndOfHeaders sees it as true, it skips the
                // AuthAs fallback.
                authInfo.SetConnectionIsAuthenticated( true );
            }
            catch ( Exception E )
            {
                logEndOfAuthentication.Fatal( "Exception: " + E.ToString() );
            }
        } // void EndOfAuthentication

        #region Unused/unimplemented IComCallback
        public override void SetContentStream( string stream )
        {
        }

        public override void AddMailRecipient( string sRecipient )
        {
        }

        public override void ClearRecipientsList()
        {
        }

        public override void AddRawContentToStream(byte[] buffer)
        {
        }
        #endregion
    }
}
