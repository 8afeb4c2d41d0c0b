/*
 * Scans every message that Exchange submits to routing. Routing subscribes to OnSubmittedMessage
 * and, for each event, takes the agent's async context, runs a fresh Session, then resumes and
 * completes that context. The Session gathers the sender, recipients, subject, SMTP session id,
 * last external IP, authentication state and email type, and hands the raw MIME bytes to a
 * Connector scan session. It then acts on the result: the message passes, is rewritten through the
 * IComCallback methods the Connector calls back, is deleted, or is deferred five minutes when
 * anything throws. A Connector session, once created, is destroyed in the finally.
 */
using System;
using System.IO;
using System.Diagnostics;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Mime;

using IComCallbackDefinition;

using lanberex.Logging;

using Constants = lanberex.MailServers.Constants;
    
namespace lanberex.MailServers
{
    public class Routing : RoutingAgent
    {
        // Caching the SmtpServer ref, we expect the FactoryOwner to be singleton and valid for the full instance live time
        private SmtpServer smtpServer;
        /// <summary>
        /// Set only between LockExchange and ReleaseExchange and held by the agent instance, so it
        /// refers to the context of the message being handled.
        /// </summary>
        private AgentAsyncContext agentAsyncContext;
        private Logger logger = new Logger();

        /// <summary>
        /// One Session is built per submitted message, so mailItem, the open write stream and the
        /// session values never carry over between messages. The Session is also the callback
        /// object the Connector uses during ProcessDataEXCHANGE and
        /// ReloadRawExchangeAgentMailFromFile.
        /// </summary>
        class Session : IComCallback
        {
            private MailItem mailItem;
            private string sEncoding;
            /// <summary>
            /// Opened lazily by AddRawContentToStream, kept open across its calls, and closed in
            /// the SCANRESULT_VIRCLEANED branch.
            /// </summary>
            private Stream streamWriteEmail;
            protected string smtpSession;
            protected string lastExternalIp;
            protected TransportSDK.EmailType emailType;
            private Context logOnSubmittedMessage;
            private SmtpServer smtpServer;
            private Logger logger = new Logger();
            /// <summary>
            /// Retry delay given to Defer whenever scanning fails.
            /// </summary>
            private static readonly TimeSpan DeferOnError = TimeSpan.FromMinutes( 5 );

            public Session( SmtpServer _smtpServer )
            {
                smtpServer = _smtpServer;
                logOnSubmittedMessage = new Context( logger, "Routing::Session::OnSubmittedMessage" );
            }

            // Recover the session ID from:
            // 1 - MailItem.PropertyCollection - should give the id only for local generated emails, the property not set from the remote server feed
            // 2 - header - for remote content 
            private void RestoreSMTPSessionInfo()
            {
                object		sessionId = null;

                // stored property is not available for remote content
                if ( mailItem.Properties.TryGetValue( "Microsoft.Exchange.Transport.SmtpInSessionId", out sessionId ) ) 
                    smtpSession = sessionId.ToString();

                // stored content should preserve the original MIME structure, so it can be accessed as an ordinary header
                // the session header is appended last, so the last occurrence is the one in use
                Header header = null;
                Header next;
                // Each pass takes and removes the first remaining occurrence. When the loop ends,
                // header holds the last occurrence and none are left in the message; with two
                // occurrences, the second one wins.
                while ( ( next = mailItem.Message.MimeDocument.RootPart.Headers.FindFirst("X-EndpointSecurity-0xde81-SSN") ) != null )
                {
                    header = next;
                    header.RemoveFromParent(); // drop the additional header else it will be visable to the end system
                }
                if ( header == null)
                {
                    logger.Trace( "Routing::Session::RestoreSMTPSessionInfo", "cannot find smtp session info" );
                    return;
                }

                string headerValue = header.Value;

                // split the header into session Id and LastExternalIP
                string[] values = headerValue.Split( new char[] { '~' } );
                if ( values.Length != 2 )
                {
                    logger.Error( "Routing::Session::RestoreSMTPSessionInfo", "cannot recover smtp session info" );
                    return;
                }

                smtpSession = values[ 0 ];
                lastExternalIp = values[ 1 ];
                logger.Trace( "Routing::Session::RestoreSMTPSessionInfo", "smtpSession: {0}, lastExternalIp: {1}", smtpSession, lastExternalIp );
            }

            // If no header then this probably is local connection and we fallback to the old X-Originating-IP
            // lastExternalIP format is [ssss.ssss.ssss.ssss] and we need to strip the braces
            private string GetXOriginatingIP()
            {
                Header header = mailItem.Message.MimeDocument.RootPart.Headers.FindFirst( "X-Originating-IP" );
                if ( header != null )
                {
                    string value = header.Value;
                    return value.TrimStart( new char[] { ' ', '\t', '[' } ).TrimEnd( new char[] { ' ', '\t', ']' } );
                }
                return null;
            }

            public void OnSubmittedMessage( SubmittedMessageEventSource source, QueuedMessageEventArgs args )
            {
                // Stays zero until CreateSession succeeds; sessionCreated, not this value, decides
                // whether the finally destroys it.
                IntPtr pSession = new IntPtr();
                logger.Trace( "Routing::Session::OnSubmittedMessage", "Function enter" );
                bool sessionCreated = false;
                try
                {
                    mailItem = args.MailItem;
                    logger.Trace( "Routing::Session::OnSubmittedMessage", "Entered OnSubmittedMessage for {0}", mailItem.Message.MessageId );
                    logger.Trace( "Routing::Session::OnSubmittedMessage", "Message delivered via {0}", mailItem.InboundDeliveryMethod.ToString() );
                    
                    // Computed before the probe check because that check takes the email type.
                    emailType = TransportSDK.GetEmailType( smtpServer, mailItem ); 
                    sEncoding = mailItem.Message.Body.CharsetName;
                    logger.Trace( "Routing::Session::OnSubmittedMessage", "Email is {0}", emailType.ToString() );

                    // Agent will not scan authentication test messages from the Exchange management pack
                    if ( ProbeEmailChecker.IsExchangeProbeEmail( mailItem, emailType, smtpServer ) )
                    {
                        // Returning here still runs the finally with sessionCreated false, so no
                        // Connector session is touched and the message goes on unscanned.
                        logOnSubmittedMessage.Trace( "Skipped probe email \"{0}\"", mailItem.Message.Subject );
                        return;
                    }

                    RestoreSMTPSessionInfo();
                    // X-Originating-IP is consulted only when the session header gave no IP.
                    if ( lastExternalIp == null )
                        lastExternalIp = GetXOriginatingIP();

                    AuthInfo authInfo = new AuthInfo();
                    authInfo.LoadFrom( args.MailItem );

                    logger.Trace( "Routing::Session::OnSubmittedMessage", "Creating scan session..." );
                    // From here on any exception still reaches the finally, which destroys this
                    // session.
                    pSession = Connector.CreateSession();
                    sessionCreated = true;
                    logger.Trace( "Routing::Session::OnSubmittedMessage", "Calling Connector::WriteRawData" );
                    // The full MIME bytes are the object scanned; the properties and context set
                    // below only describe it.
                    byte[] rawData = TransportSDK.ReadMime( mailItem );
                    Connector.SetRequestObject( pSession, rawData, rawData.Length );
                    string sSubject = mailItem.Message.Subject;
                    // Builds "local@domain", or just the local part when the domain is null or
                    // empty.
                    string sFrom = mailItem.FromAddress.LocalPart;
                    if ( mailItem.FromAddress.DomainPart != null )
                    {
                        if ( mailItem.FromAddress.DomainPart.Length > 0 )
                        {
                            sFrom += "@" + mailItem.FromAddress.DomainPart;
                        }
                    }
                    string sTo = "";
                    for ( int i = 0; i < mailItem.Recipients.Count; i++ )
                    {
                        if ( i > 0 )
                        {
                            sTo += "; ";
                        }
                        sTo += mailItem.Recipients[i].Address.ToString();
                    }
                    logger.Trace( "Routing::Session::OnSubmittedMessage", "Setting mail properties..." );
                    Connector.SetEmailProperties( pSession, (mailItem.Message.MessageId).ToString(), sSubject, sFrom, sTo, "");

                    // Authentication is passed as 1 or 0 and the email type as its integer value.
                    Connector.SetTransportContext( pSession, smtpSession, lastExternalIp, authInfo.IsAuthenticated ? 1 : 0, (int) emailType );
                    // Caps the scan at the timeout from agents.config, between 60000 and 180000
                    // ms.
                    Connector.SetScanMaxDuration( pSession, ExchangeInfo.Info.agentsTimeout );
                    logger.Trace( "Routing::Session::OnSubmittedMessage", "Calling Connector::ProcessDataEXCHANGE" );
                    Constants.ScanResultConstants scanResult;
                    long avScannerResult = 0;
                    logger.Trace( "Routing::Session::OnSubmittedMessage", "Calling ProcessDataEXCHANGE..." );
                    // During this call the Connector may call back into this Session through its
                    // IComCallback methods.
                    scanResult = (Constants.ScanResultConstants)Connector.ProcessDataEXCHANGE( pSession, this, out avScannerResult );

                    switch ( scanResult )
                    {
                        case Constants.ScanResultConstants.SCANRESULT_NOVIR:
                            logger.Trace( "Routing::Session::OnSubmittedMessage", "Connector::ProcessDataEXCHANGE returned SCANRESULT_NOVIR!" );
                            break;

                        case Constants.ScanResultConstants.SCANRESULT_VIRCLEANED:
                            logger.Trace( "Routing::Session::OnSubmittedMessage", "Connector::ProcessDataEXCHANGE returned SCANRESULT_VIRCLEANED!" );
                            logger.Trace( "Routing::Session::OnSubmittedMessage", "Calling Connector::ReloadRawExchangeAgentMailFromFile to replace the original mail with the disinfected version" );
                            logger.Trace( "Routing::Session::OnSubmittedMessage", "Reload Mail..." );
                            // The Connector writes the cleaned message back in chunks through
                            // AddRawContentToStream. The stream those chunks went into is flushed
                            // and closed only after the reload returns.
                            Connector.ReloadRawExchangeAgentMailFromFile( pSession, this );
                            if ( streamWriteEmail != null )
                            {
                                streamWriteEmail.Flush();
                                streamWriteEmail.Close();
                                streamWriteEmail = null;
                            }
                            break;

                        case Constants.ScanResultConstants.SCANRESULT_VIRPRESENT:
                        case Constants.ScanResultConstants.SCANRESULT_DELETEOBJECT:
                        case Constants.ScanResultConstants.SCANRESULT_QUAROBJECT:
                        case Constants.ScanResultConstants.SCANRESULT_REPLACEOBJECT:
                            logger.Trace( "Routing::Session::OnSubmittedMessage", "Connector::ProcessDataEXCHANGE returned SCANRESULT_VIRPRESENT | SCANRESULT_DELETEOBJECT | SCANRESULT_REPLACEOBJECT | SCANRESULT_QUAROBJECT !" );
                            // Each of these infected-object outcomes drops the whole message, the
                            // same as SCANRESULT_DELETEMAIL.
                            source.Delete();
                            break;
                        
                        case Constants.ScanResultConstants.SCANRESULT_DELETEMAIL:
                            logger.Trace( "Routing::Session::OnSubmittedMessage", "Connector::ProcessDataEXCHANGE returned SCANRESULT_DELETEMAIL!" );
                            source.Delete();
                            break;

                        default:
                            logger.Error( "Routing::Session::OnSubmittedMessage", "Connector::ProcessDataEXCHANGE returned unknown result {0}", scanResult );
                            // This throw is caught by the general catch below, so an unexpected
                            // result defers the message like any other failure.
                            throw new Exception( "Invalid scan result " + scanResult.ToString() + " returned by ExchangeConnector!" );
                    } // switch
                } // try
                catch ( System.Runtime.InteropServices.COMException E )
                {
                    logger.Fatal( "Routing::Session::OnSubmittedMessage", "Exception: " + E.ToString() );
                    source.Defer( DeferOnError ); // an unscanned mail is not delivered, it is tried again later
                }// catch
                catch ( Exception E )
                {
                    logger.Fatal( "Routing::Session::OnSubmittedMessage", "Exception: " + E.ToString() );
                    // Any other exception, including the one thrown for an unknown scan result,
                    // also defers the message rather than delivering it unscanned.
                    source.Defer( DeferOnError );
                } // catch
                finally
                {
                    // Guarded so that a probe email or a failure before CreateSession does not
                    // destroy a session that was never created.
                    if ( sessionCreated )
                    {
                        logger.Trace( "Routing::Session::OnSubmittedMessage", "Destroying scan session..." );
                        Connector.DestroySession( pSession );
                        logger.Trace( "Routing::Session::OnSubmittedMessage", "All DONE!" );
                    }
                } // finally

            } // OnSubmittedMessage
            
            #region Unused/unimplemented IComCallback

            /// <summary>
            /// Replaces the message content with a whole string. The string is encoded with the
            /// body charset read in OnSubmittedMessage, written to memory, then copied in one write
            /// into a fresh MIME write stream. Errors are logged and swallowed, so the Connector
            /// sees no failure.
            /// </summary>
            public void SetContentStream( string stream )
            {
                try
                {
                    logger.Trace( "Routing::SetContentStream", "Scope Enter ->" );
                    MemoryStream memoryStream = new MemoryStream();
                    StreamWriter streamWriter = null;
                    try
                    {
                        // GetEncoding throws for a charset name it does not know, which leads to
                        // the iso-8859-1 fallback below.
                        streamWriter = new StreamWriter( memoryStream, TransportSDK.WithoutPreamble( System.Text.Encoding.GetEncoding( sEncoding ) ) );
                    }
                    catch ( Exception )
                    {
                        streamWriter = null;
                        logger.Fatal( "Routing::SetContentStream", "Exception raised using encoding " + sEncoding + "!" );
                    }
                    if ( streamWriter == null )
                    {
                        logger.Warning( "Routing::SetContentStream", "Defaulting to iso-8859-1..." );
                        streamWriter = new StreamWriter( memoryStream, System.Text.Encoding.GetEncoding( "iso-8859-1" ) );
                    }
                    streamWriter.AutoFlush = true;
                    streamWriter.Write( stream );
                    // Taken after Write with AutoFlush on, so the buffer already holds every
                    // encoded byte before the writer is closed.
                    byte[] buffer = memoryStream.ToArray();
                    streamWriter.Close();
                    streamWriter.Dispose();
                    memoryStream.Dispose();
                    Stream streamMimeWriteEmail = mailItem.GetMimeWriteStream();
                    streamMimeWriteEmail.Write( buffer, 0, buffer.Length );
                    streamMimeWriteEmail.Flush();
                    streamMimeWriteEmail.Close();
                }
                catch ( Exception E )
                {
                    logger.Fatal("Routing::SetContentStream", E.ToString() );
                }
                finally
                {
                    logger.Trace("Routing::SetContentStream", " <- Scope exit" );
                }
            }

            public void AddMailRecipient( string sRecipient )
            {
                // Lets the Connector rebuild the envelope recipient list, together with
                // ClearRecipientsList.
                mailItem.Recipients.Add( new RoutingAddress( sRecipient ) );
            }

            public void ClearRecipientsList()
            {
                mailItem.Recipients.Clear();
            }

            public void SetEmailRejectMessage( string a_sStatusCode, string a_sEnhancedStatusCode, string a_sStatusText )
            {
            }

            /// <summary>
            /// Appends one chunk of the replacement message; the first call opens the MIME write
            /// stream and later calls reuse it. If no stream can be had, the chunk is dropped with
            /// a trace.
            /// </summary>
            public void AddRawContentToStream( byte[] buffer )
            {
                if ( streamWriteEmail == null )
                {
                    streamWriteEmail = mailItem.GetMimeWriteStream();
                    if ( streamWriteEmail == null )
                    {
                        logger.Trace( "Routing::AddRawContentToStream", "Cannot get MimeWriteStream" );
                        return;
                    }
                }
                streamWriteEmail.Write( buffer, 0, buffer.Length );
            }
            #endregion
        }

        public Routing( SmtpServer server )
        {
            logger.Trace( "Routing::Routing", "agent constructor" );
            // Subscribed once per agent instance; every submitted message reaches
            // SubmittedMessageHandler.
            OnSubmittedMessage += new SubmittedMessageEventHandler( SubmittedMessageHandler );
            smtpServer = server;
        }
        /// <summary>
        /// Obtains the agent's async context, which ReleaseExchange later resumes and completes.
        /// </summary>
        private void LockExchange()
        {
            agentAsyncContext = GetAgentAsyncContext();
        }

        /// <summary>
        /// Resume is called before Complete. A null context, as when GetAgentAsyncContext threw, is
        /// skipped, and the field is cleared either way for the next message.
        /// </summary>
        private void ReleaseExchange()
        {
            if ( agentAsyncContext != null )
            {
                agentAsyncContext.Resume();
                agentAsyncContext.Complete();
            }
            agentAsyncContext = null;

        }

        /// <summary>
        ///  Scan an outgoing mail
        /// </summary>
        private void SubmittedMessageHandler( SubmittedMessageEventSource source, QueuedMessageEventArgs args )
        {
            // Ixrotix Connector::SetupScanner has some timeout related checks causing a warning
            // Also since we need to access these info within the EXCH process we may find ourselves lock there
            try
            {
                // Kept inside try so that ReleaseExchange always follows, even if the Session
                // throws.
                LockExchange(); 
                new Session( smtpServer ).OnSubmittedMessage( source, args );
            }
            finally
            {
                ReleaseExchange();
            }
        } // OnSubmittedMessage
    }
}
