/*
 * Base receive agent that records each session's id and last external IP and checks the MAIL FROM
 * sender against the native connector's blacklist. The connect handler marks the connection as
 * scanned and records the session. The MAIL handler records it again, resets the scanned flag, and
 * passes the sender to Connector.IsEmailAddressBlackListed with itself as the IComCallback. A
 * reply set through SetEmailRejectMessage is used by the next rejection only; after that, the
 * default 550 5.7.1 reply applies again. Both handlers log exceptions and then call
 * ReleaseExchange.
 */
using System;
using System.Text;
using System.Diagnostics;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Routing;

using IComCallbackDefinition;

using lanberex.Logging;

namespace lanberex.MailServers
{
    public abstract class SmtpReceiveBase : SmtpReceiveAgent, IComCallback
    {   // Cached ref to the SmtpServer, expect the FactoryOwner to be singleton and valid for the full instance live time
        /// <summary>
        /// Held between LockExchange and ReleaseExchange, and null when no context is taken.
        /// </summary>
        private AgentAsyncContext agentAsyncContext;
        /// <summary>
        /// Custom reject reply. Each reject method clears the flag below after using it.
        /// </summary>
        protected SmtpResponse smtpDenyResponse;
        protected bool bSmtpDenyResponseInitialized = false;
        /// <summary>
        /// Overwritten by StoreSession. Derived agents read these two fields when they write
        /// headers.
        /// </summary>
        protected string smtpSession;
        protected string lastExternalIp;
        /// <summary>
        /// True from the connect event until the next MAIL command. The first MAIL after a connect
        /// only stores the session, and later MAIL commands on the same connection scan again.
        /// </summary>
        protected bool connectionScanned = false;
        protected Logger logger;
        protected Context logMailCommand;
        protected Context logConnect;
        protected Context logScanConnection;
        protected SmtpServer smtpServer;

        public SmtpReceiveBase( SmtpServer smtpServer_ )
        {
            logger = new Logger();
            logMailCommand = new Context( logger, "SmtpReceiveBase::MailToCommand" );
            logConnect = new Context( logger, "SmtpReceiveBase::ConnectHandler" );
            logScanConnection = new Context( logger, "SmtpReceiveBase::ScanConnection" );
            new Context( logger, "SmtpReceiveBase::SmtpReceiveBase" ).Trace( "Agent constructor invoked" );
            OnConnect += new ConnectEventHandler( ConnectHandler );
            OnMailCommand += new MailCommandEventHandler( MailToCommand );
            smtpServer = smtpServer_;
            bSmtpDenyResponseInitialized = false;
        } // SmtpCommandProcessingAgent

        protected void MailToCommand( ReceiveCommandEventSource source, MailCommandEventArgs e )
        {
            logMailCommand.Trace( "Entered for session {0}", e.SmtpSession.SessionId );
            try
            {
                if ( !connectionScanned )
                {
                    logMailCommand.Trace( "Connection not yet scanned, scanning now" );
                    bool bBlackListed = false;
                    // The scan also stores the session, so both branches leave the session id and
                    // IP current.
                    ScanOnConnect( e.SmtpSession, out bBlackListed );
                    if ( bBlackListed )
                    {
                        logMailCommand.Info( "IP address banned! Rejecting connection!" );
                        RejectCommand( source ); //clean up
                        return;
                    }
                }
                else
                {
                    StoreSession( e.SmtpSession );
                }
                // Reset so the next MAIL command on this connection is treated as not yet scanned.
                connectionScanned = false;
                logMailCommand.Trace( "Checking address {0}", e.FromAddress );
                int iIsBlackListed = 0;
                
                Connector.IsEmailAddressBlackListed( (uint) e.FromAddress.ToString().Length, new StringBuilder( e.FromAddress.ToString() ), out iIsBlackListed, this );
                if ( iIsBlackListed != 0 )
                {
                    logMailCommand.Info( "Email address {0} black-listed! Dropping connection!", e.FromAddress );

                    RejectCommand( source );
                    return;
                }
                logMailCommand.Trace( "Email address accepted on session {0}", e.SmtpSession.LastExternalIPAddress );
            } // try
            catch ( System.Runtime.InteropServices.COMException E )
            {
                logMailCommand.Fatal( "Exception: " + E.ToString() );

                // Resumes and completes any held async context, so the event does not stay
                // suspended after a failure.
                ReleaseExchange();
            }//catch
            catch ( Exception E )
            {
                logMailCommand.Fatal( "Exception : " + E.ToString() );

                ReleaseExchange();
            } // catch
        } // MailToCommand

        protected void StoreSession( Microsoft.Exchange.Data.Transport.Smtp.SmtpSession smtpSession )
        {
            string remoteIp =  smtpSession.LastExternalIPAddress != null ? smtpSession.LastExternalIPAddress.ToString() : "";
            if (lastExternalIp != null && lastExternalIp != "" && lastExternalIp != remoteIp )
            {
                logger.Trace( "SmtpReceiveBase::StoreSession", "LastExternalIP change {0} -> {1}", lastExternalIp, remoteIp );
            }
            lastExternalIp = remoteIp;
            this.smtpSession = smtpSession.SessionId.ToString();
        }

        protected void ScanOnConnect( SmtpSession smtpSession, out bool drop )
        {
            drop = false;
            StoreSession( smtpSession );
            // StoreSession has just assigned a string, so lastExternalIp is not null here.
            logScanConnection.Trace( "IP {0}", lastExternalIp.ToString() );
        }

        protected void RejectConnection( ConnectEventSource source )
        {
            // Uses the custom reply when one is set, and otherwise the default 550 5.7.1 reply. It
            // then clears the flag so a later rejection falls back to the default.
            if ( bSmtpDenyResponseInitialized )
            {
                source.RejectConnection( smtpDenyResponse );
            }
            else
            {
                source.RejectConnection( new SmtpResponse( "550", "5.7.1", "Connection rejected by Ixrotix" ) );
            }
            bSmtpDenyResponseInitialized = false;
        }

        protected void RejectCommand( ReceiveCommandEventSource source )
        {
            if ( bSmtpDenyResponseInitialized )
            {
                source.RejectCommand( smtpDenyResponse );
            }
            else
            {
                source.RejectCommand( new SmtpResponse( "550", "5.7.1", "Connection rejected by Ixrotix" ) );
            }
            bSmtpDenyResponseInitialized = false;
        }

        /// <summary>
        /// Handle agent started connection (SMTP SRC or SMTP FE with Anonymous Relay enabled)
        /// </summary>
        protected void ConnectHandler( ConnectEventSource source, ConnectEventArgs e )
        {
            logConnect.Trace( "Entered ConnectHandler for {0}", e.SmtpSession.SessionId );
            try
            {
                // Set before scanning, so the next MAIL command knows this connection has already
                // been recorded.
                connectionScanned = true;
                bool drop = false;
                // Exchange may block until we leave this, increasing the time we obstruct it may lead to fatal exception
                ScanOnConnect( e.SmtpSession, out drop );
                if ( drop == true )
                {
                    if ( drop )
                    {
                        logConnect.Info( "IP address {0} banned, rejecting connection", e.SmtpSession.LastExternalIPAddress );
                        RejectConnection( source );
                    }

                    logConnect.Trace( "Exit ConnectHandler" );
                    return;
                }
                return;
            } // try
            catch ( System.Runtime.InteropServices.COMException E )
            {
                logConnect.Fatal( "Exception:" + E.ToString() );

                ReleaseExchange();
                return;
            }// catch
            catch ( Exception E )
            {
                logConnect.Fatal( "Exception:" + E.ToString() );

                ReleaseExchange();
                return;
            } // catch
        } // ConnectHandler

        /// <summary>
        ///  Excessive thread creation/destruction to be cut short off
        /// </summary>
        protected void LockExchange()
        {
            agentAsyncContext = GetAgentAsyncContext();
        }

        /// <summary>
        ///  release Exchange
        /// </summary>
        protected void ReleaseExchange()
        {
            if ( agentAsyncContext != null )
            {
                // Resume comes before Complete. The field is then nulled, so a second call does
                // nothing.
                agentAsyncContext.Resume();
                agentAsyncContext.Complete();
            }
            agentAsyncContext = null;

        } // ReleaseExchange

        #region IComCallback

        /// <summary>
        /// Set SMTP Command Rejection Message
        /// </summary>
        public void SetEmailRejectMessage( string a_sStatusCode, string a_sEnhancedStatusCode, string a_sStatusText )
        {
            // Kept until the next RejectConnection or RejectCommand uses and clears it. If no
            // rejection follows, it stays set for a later one.
            smtpDenyResponse = new SmtpResponse( a_sStatusCode, a_sEnhancedStatusCode, a_sStatusText );
            bSmtpDenyResponseInitialized = true;
        }
        public abstract void SetContentStream(string stream);
        public abstract void AddMailRecipient(string sRecipient);
        public abstract void ClearRecipientsList();
        public abstract void AddRawContentToStream(byte[] buffer);
        #endregion
    }
}
