/*
 * Handles each message at the end of SMTP DATA by passing it to the native scanner and acting on
 * the verdict. EndOfDataHandler calls LockExchange and fills a native session with the raw MIME,
 * the envelope details and the transport context. It then runs the scan with this agent as the
 * callback, and the overrides below are those callbacks, which let the native side rewrite the
 * message content or recipients during the scan. The current mail item, its charset and an open
 * write stream stay in fields between the handler and the callbacks, so one instance works on one
 * message at a time. Clean mail passes, cleaned mail is rewritten, infected mail is rejected with
 * 550 and a failure with 451.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport;

using lanberex.Logging;

namespace lanberex.MailServers
{
    public class SmtpOnEdge : SmtpReceiveBase
    {
        public SmtpOnEdge(SmtpServer smtpServer_) : base(smtpServer_)
        {
            // The handler runs for every message this agent receives.
            base.OnEndOfData += new EndOfDataEventHandler(EndOfDataHandler);
        }

        /// <summary>
        /// Set for each message by the handler and read by the callback overrides, which therefore
        /// act on the message currently being scanned.
        /// </summary>
        MailItem mailItem;
        string sEncoding;
        /// <summary>
        /// Opened lazily by AddRawContentToStream, and flushed, closed and reset in the
        /// cleaned-result branch.
        /// </summary>
        System.IO.Stream streamWriteEmail;
        void EndOfDataHandler(ReceiveMessageEventSource source, EndOfDataEventArgs args)
        {
            Context log = new Context(logger, "SmtpOnEdge::EndOfDataHandler");

            mailItem = args.MailItem;

            log.Trace("Entered EndOfDataHandler for {0}", mailItem.Message.MessageId);
            log.Trace("Message delivered via " + mailItem.InboundDeliveryMethod.ToString());

            IntPtr pSession;
            // A zero handle until CreateSession succeeds; bSessionCreated, not the handle, decides
            // whether finally destroys it.
            pSession = new IntPtr();

            bool bSessionCreated = false;
            try
            {
                //SCAN
                LockExchange();

                // the auth header is the hub's own; one that comes from outside is cleared, not passed on
                new AuthInfo().SaveTo(mailItem.Message.MimeDocument.RootPart.Headers);

                log.Trace("Creating scan session...");
                pSession = Connector.CreateSession();
                bSessionCreated = true;

                // Kept for SetContentStream, which encodes replacement text in the body's charset.
                sEncoding = mailItem.Message.Body.CharsetName;

                log.Trace("Calling Connector::WriteRawData");

                byte[] rawData = TransportSDK.ReadMime(mailItem);

                // The native session receives the message's full MIME bytes.
                Connector.SetRequestObject(pSession, rawData, rawData.Length);


                string sSubject = mailItem.Message.Subject;
                string sFrom = mailItem.FromAddress.LocalPart;
                if (null != mailItem.FromAddress.DomainPart)
                {
                    if (mailItem.FromAddress.DomainPart.Length > 0)
                    {
                        sFrom += "@" + mailItem.FromAddress.DomainPart;
                    }
                }

                string sTo = "";
                for (int i = 0; i < mailItem.Recipients.Count; i++)
                {
                    if (i > 0)
                    {
                        sTo += "; ";
                    }
                    sTo += mailItem.Recipients[i].Address.ToString();
                }

                bool bAuthenticated = false;
                if (args.SmtpSession.AntispamBypass //this is always true according to msft on connection authentication, and inexplicably accompanied by ASender:NOTSET - e.g. for SCL -1. cf http://blogs.technet.com/exchange/archive/2008/06/23/3406237.aspx
                    && args.SmtpSession.AuthenticationSource != AuthenticationSource.Anonymous)  //thus added this to compare with AuthStatus - http://msdn.microsoft.com/en-us/library/microsoft.exchange.data.transport.smtp.authenticationsource.aspx
                {
                    bAuthenticated = true;
                }

                TransportSDK.EmailType traficType = TransportSDK.GetEmailType(smtpServer, mailItem);
                log.Trace("Email is {0}", traficType.ToString());

                log.Trace("Setting mail properties...");
                // CC is passed empty.
                Connector.SetEmailProperties(pSession, mailItem.Message.MessageId.ToString(), sSubject, sFrom, sTo, "");
                Connector.SetTransportContext(pSession, smtpSession, lastExternalIp, bAuthenticated ? 1 : 0, (int)traficType);
                // The native scan is limited to the configured agents timeout.
                Connector.SetScanMaxDuration(pSession, ExchangeInfo.Info.agentsTimeout);

                log.Trace("Calling Connector::ProcessDataEXCHANGE");
                Int64 AVScannerResult = 0;
                // The native return value is cast straight to the verdict enum, and any value
                // outside the handled cases reaches the default branch.
                Constants.ScanResultConstants Result = (Constants.ScanResultConstants)(Connector.ProcessDataEXCHANGE(pSession, this, out AVScannerResult));

                //*****SCAN RESULTS*****
                switch (Result)
                {
                    case Constants.ScanResultConstants.SCANRESULT_NOVIR:     //no virus
                        {
                            log.Trace("Connector::ProcessDataEXCHANGE returned SCANRESULT_NOVIR!");
                            // Returns at once; finally still destroys the session.
                            ReleaseExchange();
                            return;
                        }
                    case Constants.ScanResultConstants.SCANRESULT_VIRCLEANED:      //virus found and disinfected / treated
                        {
                            log.Trace("Connector::ProcessDataEXCHANGE returned SCANRESULT_VIRCLEANED!");
                            log.Trace("Calling Connector::ReloadRawExchangeAgentMailFromFile to replace the original mail with the disinfected version");

                            //overwrite the original message file with the disinfected message
                            log.Trace("Reload Mail...");
                            // During this call the native side can drive the callback overrides,
                            // which write the cleaned MIME into streamWriteEmail.
                            Connector.ReloadRawExchangeAgentMailFromFile(pSession, this);

                            // Null here means AddRawContentToStream never opened a stream.
                            // Resetting the field lets the next message open a fresh one.
                            if (streamWriteEmail != null)
                            {
                                streamWriteEmail.Flush();
                                streamWriteEmail.Close();
                                streamWriteEmail = null;
                            }

                            ReleaseExchange();
                        }
                        break;

                    case Constants.ScanResultConstants.SCANRESULT_VIRPRESENT:     //a virus was found with policy neither cure nor delete
                    case Constants.ScanResultConstants.SCANRESULT_DELETEOBJECT:       //user selected delete for the treatment of a virus
                    case Constants.ScanResultConstants.SCANRESULT_REPLACEOBJECT:             //user selected replace for the treatment of a virus
                    case Constants.ScanResultConstants.SCANRESULT_QUAROBJECT:      //user selected quarantine for the treatment of a virus
                        {
                            log.Trace("Connector::ProcessDataEXCHANGE returned SCANRESULT_VIRPRESENT | SCANRESULT_DELETEOBJECT | SCANRESULT_REPLACEOBJECT | SCANRESULT_QUAROBJECT !");

                            // A custom deny response, if its flag is set, is used once and the
                            // flag is cleared; otherwise a generic 550 5.7.1 rejection is sent.
                            if (true == bSmtpDenyResponseInitialized)
                            {
                                source.RejectMessage(smtpDenyResponse);
                                bSmtpDenyResponseInitialized = false;
                            }
                            else
                            {
                                SmtpResponse response = new SmtpResponse("550", "5.7.1", "Email rejected!");
                                source.RejectMessage(response);
                            }

                            ReleaseExchange();
                        }
                        break;

                    case Constants.ScanResultConstants.SCANRESULT_DELETEMAIL:     //an threat was found and user selected cancel mail for processing it
                        {
                            log.Trace("Connector::ProcessDataEXCHANGE returned SCANRESULT_DELETEMAIL!");

                            if (true == bSmtpDenyResponseInitialized)
                            {
                                source.RejectMessage(smtpDenyResponse);
                                bSmtpDenyResponseInitialized = false;
                            }
                            else
                            {
                                SmtpResponse response = new SmtpResponse("550", "5.7.1", "Email rejected!");
                                source.RejectMessage(response);
                            }

                            ReleaseExchange();
                        }
                        break;

                    default:
                        {
                            log.Error("Connector::ProcessDataEXCHANGE returned unknown result " + Result.ToString() + "!");
                            // The throw is caught below, so an unknown verdict ends as a temporary
                            // 451 rejection rather than letting the mail pass.
                            throw new System.Exception("Invalid scan result " + Result.ToString() + " returned by ExchangeConnector!") ;
                        }
                }      //*****END OF SCAN RESULTS*****
            }
            catch (System.Exception e)
            {
                // Any exception in the try lands here, including one from LockExchange, from the
                // native calls, or from the unknown-verdict throw.
                log.Fatal("Exception: " + e.ToString());
                source.RejectMessage(new SmtpResponse("451", "4.3.0", "Email could not be scanned!")); // the sender tries again later
                ReleaseExchange();
                return;
            }
            finally
            {
                // Runs after every return in the try and catch, so each native session that was
                // created gets destroyed.
                if (bSessionCreated)
                {
                    log.Trace("Destroying scan session...");
                    Connector.DestroySession(pSession);
                    log.Trace("Exit");
                }
            }
        }

        /// <summary>
        /// Called with consecutive chunks of content. The first call opens the item's MIME write
        /// stream, and later calls append to the same stream.
        /// </summary>
        public override void AddRawContentToStream(byte[] buffer)
        {
            if (null == streamWriteEmail)
            {
                streamWriteEmail = mailItem.GetMimeWriteStream();
                if (null == streamWriteEmail)
                {
                    // When no stream can be opened, this chunk is dropped and the next call tries
                    // to open one again.
                    logger.Error("SmtpOnEdge::AddRawContentStream", "cannont get MimeWriteStream");
                    return;
                }
            }

            streamWriteEmail.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Replaces the whole message with the given text in one write, unlike the chunked
        /// AddRawContentToStream.
        /// </summary>
        public override void SetContentStream(string stream)
        {
            logger.Trace("SmtpOnEdge::SetContentStream", System.Threading.Thread.CurrentThread.ManagedThreadId + " Enter SetContentStream");

            try
            {
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();

                System.IO.StreamWriter streamWriter = null;
                try
                {
                    streamWriter = new System.IO.StreamWriter(memoryStream, TransportSDK.WithoutPreamble(System.Text.Encoding.GetEncoding(sEncoding)));
                }
                catch (System.Exception e)
                {
                    streamWriter = null;
                    logger.Error("SmtpOnEdge::SetContentStream", "Exception raised using encoding " + sEncoding + ": " + e.ToString());
                }

                if (null == streamWriter)
                {
                    logger.Warning("SmtpOnEdge::SetContentStream", "Defaulting to iso-8859-1...");
                    // GetEncoding throws for an unknown or null charset name; ISO-8859-1 is the
                    // fallback in that case.
                    streamWriter = new System.IO.StreamWriter(memoryStream, System.Text.Encoding.GetEncoding("iso-8859-1"));
                }

                // AutoFlush pushes each write into memoryStream before ToArray reads it.
                streamWriter.AutoFlush = true;
                streamWriter.Write(stream);
                byte[] newMail = memoryStream.ToArray();
                streamWriter.Close();
                streamWriter.Dispose();
                memoryStream.Dispose();

                System.IO.Stream outStream;
                outStream = mailItem.GetMimeWriteStream();

                outStream.Write(newMail, 0, newMail.Length);
                outStream.Flush();
                outStream.Close();
            }
            catch(System.Exception e)
            {
                // Errors are logged and swallowed, so the caller is not told that the rewrite
                // failed.
                logger.Fatal("SmtpOnEdge::SetContentStream", "Exception: " + e.ToString());
            }

            logger.Trace("SmtpOnEdge::SetContentStream", "Exiting");
        }

        public override void AddMailRecipient(string sRecipient)
        {
            // Adds to the live envelope of the message being scanned.
            mailItem.Recipients.Add(new RoutingAddress(sRecipient));
        }

        public override void ClearRecipientsList()
        {
            mailItem.Recipients.Clear();
        }
    }
}
