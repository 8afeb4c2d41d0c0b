/*
 * Builds and sends Exchange Web Services messages from the flat strings that the COM layer
 * receives. EmailInfo splits the recipient and attachment lists and, when asked, deletes the
 * attachment files afterwards. EmailUtility keeps static credentials, the mailbox address and one
 * shared ExchangeService. Init stores the settings and drops the service when any of them changes.
 * The first send after that builds the service, probes the cached URL or autodiscovers one,
 * attaches files and saved messages, adds a custom internet header and sends. Exceptions raised
 * during a send are turned into an Errors code and a short message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Mime;

using Microsoft.Exchange.WebServices;
using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;

using lanberex.Logging;
using System.Threading;

using SendEmail;

namespace SendEmailWebServices.Utility
{
    /// <summary>
    /// Holds one message's data. The constructors always create all four lists, so SendEmailUtility
    /// can iterate them without null checks.
    /// </summary>
    class EmailInfo
    {
        public string subject;
        public string body;
        public List<string> listRecipients;
        public List<string> listAttachments;
        public List<string> listAttachmentDisplayNames;
        public List<string> listAttachmentEmails;
        public bool deleteAttachmentsWhenDone;
        public string headerName;
        public string headerValue;
        public string messageID;

        /// <summary>
        /// Builds an empty message with deletion turned off; subject, body and the header fields
        /// stay null.
        /// </summary>
        public EmailInfo()
        {
            listRecipients = new List<string>(); 
            listAttachments = new List<string>();
            listAttachmentDisplayNames = new List<string>();
            listAttachmentEmails = new List<string>();
            deleteAttachmentsWhenDone = false;
        }

        /// <summary>
        /// A null list string leaves its list empty instead of throwing.
        /// </summary>
        public EmailInfo(string sSubject, string sBody, string sRecipients, string sAttachments, string sAttachmentDisplayNames, string sAttachmentEmails, bool bDeleteAttachmentsWhenDone)
        {
            listRecipients = new List<string>();
            listAttachments = new List<string>();
            listAttachmentDisplayNames = new List<string>();
            listAttachmentEmails = new List<string>();
            deleteAttachmentsWhenDone = bDeleteAttachmentsWhenDone;

            subject = sSubject;
            body = sBody;
            
            var separators = new char[] { ';', ' ' };

            if (sRecipients != null)
            {
                string[] recipients= sRecipients.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                // Spaces are already separators, so Trim only strips other whitespace, such as
                // tabs.
                foreach (string recipient in recipients) listRecipients.Add(recipient.Trim());
            }

            if (sAttachments != null)
            {
                string[] attachments = sAttachments.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                foreach (string attachment in attachments) listAttachments.Add(attachment.Trim());
            }

            // Display names pair with listAttachments by position. Empty entries are dropped, so
            // "A;;B" yields two names, and a blank slot cannot be kept to skip a file.
            if (sAttachmentDisplayNames != null)
            {
                string[] attachments = sAttachmentDisplayNames.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                foreach (string attachment in attachments) listAttachmentDisplayNames.Add(attachment.Trim());
            }

            // Paths of files whose bytes are attached as whole mail items rather than as plain
            // file attachments.
            if (sAttachmentEmails != null)
            {
                string[] attachments = sAttachmentEmails.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                foreach (string attachment in attachments) listAttachmentEmails.Add(attachment.Trim());
            }
        }

        /// <summary>
        /// Runs Cleanup again when the object is finalized. Any File.Delete error there is caught
        /// and ignored, as in the explicit call.
        /// </summary>
        ~EmailInfo()
        {
            Cleanup();

            listRecipients = null;
            listAttachments = null;
            listAttachmentDisplayNames = null;
            listAttachmentEmails = null;
        }

        /// <summary>
        /// Deletes files only when deleteAttachmentsWhenDone is set. Both plain attachments and
        /// attachment-email files are deleted. Each file gets its own try block, so one failed
        /// delete does not stop the rest.
        /// </summary>
        public void Cleanup()
        {
            if (deleteAttachmentsWhenDone)
            {
                if (listAttachments != null)
                {
                    foreach (var attachment in listAttachments)
                    {
                        try
                        {
                            File.Delete(attachment);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                if (listAttachmentEmails != null)
                {
                    foreach (var attachment in listAttachmentEmails)
                    {
                        try
                        {
                            File.Delete(attachment);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Static state shared by every caller in the process. Init must store credentials before a
    /// send, because connecting builds WebCredentials from these fields.
    /// </summary>
    class EmailUtility
    {
        /// <summary>
        /// Mailbox address used only for autodiscovery; it plays no part when the cached URL passes
        /// its probe.
        /// </summary>
        private static string email = "";
        public static void SetEmail(string mail)
        {
            email = mail;
        }

        static string sUsername = "";
        static string sPassword = "";
        static string sDomain = "";
       
        /// <summary>
        /// Version used for the next ExchangeService that is built. A service that already exists
        /// keeps the version it was created with, even if Init changes this field.
        /// </summary>
        static ExchangeVersion exchangeVersion = ExchangeVersion.Exchange2007_SP1;
        /// <summary>
        /// Null means not connected yet or reset by Init. CreateAndConnectExchangeService fills it
        /// under lockExchangeService.
        /// </summary>
        static ExchangeService exchangeService = null;
        static object lockExchangeService = new object();
        
        static lanberex.Logging.Logger logger = new lanberex.Logging.Logger();

        /// <summary>
        /// An empty username or password is logged and ignored, and the previous settings stay in
        /// place. Otherwise any change to user, password, domain or URL discards the current
        /// service so the next send reconnects.
        /// </summary>
        public static void Init(string username, string password, string domain, string ewsURL, ExchangeVersion exchVersion)
        {
            if (username.Length == 0 || password.Length == 0)
            {
                logger.Error("EmailUtility::Init", "EmailUtility::Init - Invalid parameters");
                return;
            }
               

            bool bUninitFirst = false;

            if (sUsername.CompareTo(username) != 0)
                bUninitFirst = true;
            if (sPassword.CompareTo(password) != 0)
                bUninitFirst = true;
            // The comparison is against the stored domain, which may have been resolved from the
            // machine. If an empty domain became "corp.local" last time, passing empty again still
            // differs and forces a reconnect.
            if (sDomain.CompareTo(domain) != 0)
                bUninitFirst = true;
            if (ewsURL.CompareTo(Settings.EWSURLCache) != 0)
                bUninitFirst = true;

            if (bUninitFirst)
            {
                // Only the reference is dropped; the next send builds a fresh service.
                exchangeService = null;
            }
           
            sUsername = username;
            sPassword = password;
            exchangeVersion = exchVersion;

            // The caller's URL becomes the first one tried on connect; an empty URL sends the
            // connect straight to autodiscovery.
            Settings.EWSURLCache = ewsURL;

            // A null or empty domain falls back to the machine's DNS domain name from its network
            // configuration.
            if (domain == null || domain.Length == 0)
            {
                sDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                logger.Trace("EmailUtility::Init", "EmailUtility::Init - Using domain [" + sDomain + "]");
            }
            else
                sDomain = domain;
        }

        /// <summary>
        /// Returns Ok at once if a service exists, so the probe and discovery run only on the first
        /// send after Init or after a failed connect. The lock stops concurrent sends from building
        /// two services.
        /// </summary>
        private static Errors CreateAndConnectExchangeService(out string sErrorMessage)
        {
            sErrorMessage = "";

            lock (lockExchangeService)
            {
                if (exchangeService != null)
                    return Errors.Error_Ok;

                // The callback is set process-wide on ServicePointManager and accepts a server
                // certificate only when there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                            delegate(Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                            {
                                return (errors == SslPolicyErrors.None);
                            });

                exchangeService = new ExchangeService(exchangeVersion);

                // Connect
                Errors e = ConnectExchangeService(out sErrorMessage);

                // Clearing the service on failure makes the next send retry the whole connection.
                if (e != Errors.Error_Ok)
                    exchangeService = null;

                return e;
            }
        }


        /// <summary>
        /// Last guard: any exception escaping SendEmailUtility becomes Error_UnknownException with
        /// a generic message.
        /// </summary>
        public static Errors SendEmail(ref EmailInfo emailInfo, out string sErrorMessage)
        {
            try
            {
                return SendEmailUtility(emailInfo, out sErrorMessage);
            }

            catch (Exception ex)
            {
                logger.Error("EmailUtility::SendEmail", "Exception: [" + ex.Message + "], [" + ex.ToString() + "]");
                sErrorMessage = "Unknown exception";
                return Errors.Error_UnknownException;
            }
        }

        /// <summary>
        /// Expects exchangeService to be set already. Tries the cached URL first and falls back to
        /// autodiscovery when the cache is empty or the probe fails. Success means the service ends
        /// up with a non-empty URL.
        /// </summary>
        private static Errors ConnectExchangeService(out string sErrorMessage)
        {
            try
            {
                sErrorMessage = "";

                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                            delegate(Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                            {
                                return (errors == SslPolicyErrors.None);
                            });


                // Credentials come from the user, password and domain stored by Init.
                exchangeService.Credentials = new WebCredentials(sUsername, sPassword, sDomain);

                if (Settings.EWSURLCache.Length > 0)
                {
                    logger.Trace("Using cached URL {0}", Settings.EWSURLCache);

                    exchangeService.Url = new Uri(Settings.EWSURLCache);

                    // A one-folder FindFolders call on the root checks both the credentials and
                    // the URL in one request.
                    try
                    {
                        // Test password and url
                        exchangeService.FindFolders(WellKnownFolderName.Root, new FolderView(1));
                    }
                    catch (Exception ex)
                    {
                        // Clearing the cache here lets the next block run autodiscovery in this
                        // same call.
                        Settings.EWSURLCache = "";
                        exchangeService.Url = null;

                        logger.Error("EmailUtility::ConnectExchangeService",
                            "Test operation failed for cached URL! Exception: [" + ex.Message + "], [" + ex.ToString() + "]");
                    }
                }

                if (Settings.EWSURLCache.Length == 0) // only reauto-discover if there is no cached URL
                {
                    try
                    {
                        // Autodiscover
                        Microsoft.Exchange.WebServices.Autodiscover.AutodiscoverRedirectionUrlValidationCallback redirectionUrlValidationCallback =
                                                           new Microsoft.Exchange.WebServices.Autodiscover.AutodiscoverRedirectionUrlValidationCallback(
                                                           delegate
                                                           (String redirectionURL)
                                                           {
                                                               // Redirects are followed only to absolute https
                                                               // URLs; any other target is refused.
                                                               Uri redirectionUri;
                                                               return Uri.TryCreate(redirectionURL, UriKind.Absolute, out redirectionUri)
                                                                   && redirectionUri.Scheme == Uri.UriSchemeHttps;
                                                           });

                        logger.Trace("EmailUtility::ConnectExchangeService", "Performing auto-discovery ...");
                        // Discovery uses the address set through SetEmail, not the username.
                        exchangeService.AutodiscoverUrl(email, redirectionUrlValidationCallback);
                        logger.Trace("EmailUtility::ConnectExchangeService", "Exchange service discovered, url = " + exchangeService.Url.ToString());

                        // Caching the discovered URL means a later reconnect probes it first
                        // instead of discovering again.
                        Settings.EWSURLCache = exchangeService.Url.ToString();
                    }
                    catch (Exception ex)
                    {
                        logger.Error("EmailUtility::ConnectExchangeService",
                            "Exception: [" + ex.Message + "], [" + ex.ToString() + "]");
                        sErrorMessage = "Autodiscovery failed";
                        return Errors.Error_AutodiscoverFailed;
                    }
                }

                // Both paths end here; a service left without a URL is reported as
                // Error_CannotConnect.
                if (exchangeService.Url != null && exchangeService.Url.ToString().Length > 0)
                    return Errors.Error_Ok;
                else
                {
                    sErrorMessage = "Cannot connect to Exchange service";
                    return Errors.Error_CannotConnect;
                }
            }
            catch (Exception ex)
            {
                logger.Error("EmailUtility::ConnectExchangeService", "Exception: [" + ex.Message + "], [" + ex.ToString() + "]");
                sErrorMessage = "Unknown exception";
                return Errors.Error_UnknownException;
            }
        }

        /// <summary>
        /// Connects if needed, then builds the message in order: subject and body, email
        /// attachments, file attachments, recipients, custom header. If an attachment step throws,
        /// Error_InvalidParameters is returned and SendAndSaveCopy is never reached.
        /// </summary>
        private static Errors SendEmailUtility(EmailInfo emailInfo,  out string sErrorMessage)
        {
            try
            {
                // Init service
                Errors connectResult = CreateAndConnectExchangeService(out sErrorMessage);
                if (connectResult != Errors.Error_Ok)
                {
                    logger.Error("EmailUtility::SendEmailUtility", "CreateAndConnectExchangeService failed with error {0}", connectResult);
                    return connectResult;
                }

                sErrorMessage = "";

                ///* Now send the email *////////////////////////////

                var email = new EmailMessage(exchangeService);
                email.Subject = emailInfo.subject;
                email.Body = emailInfo.body;

                // Attach emails
                foreach (var attachment in emailInfo.listAttachmentEmails)
                {
                    // Each file becomes a nested EmailMessage named "Email", and the file's raw
                    // bytes become that item's MIME content.
                    ItemAttachment emailAttachment = email.Attachments.AddItemAttachment<EmailMessage>();
                    emailAttachment.Name = "Email";
                    try
                    {
                        using (FileStream stream = File.OpenRead(attachment))
                        {
                            MemoryStream emailStream = new MemoryStream();
                            // SetLength pre-sizes the buffer. CopyTo writes from position 0, so
                            // the final length equals the file size.
                            emailStream.SetLength(stream.Length);
                            stream.CopyTo(emailStream);
                            emailAttachment.Item.MimeContent = new MimeContent();
                            emailAttachment.Item.MimeContent.Content = emailStream.ToArray();
                            emailStream.Close();

                            emailStream = null;  

                        }
                    }
                    catch (Exception ex)
                    {
                        sErrorMessage = "Error reading file [" + attachment + "]";
                        return Errors.Error_InvalidParameters;
                    }
                }

                // Names are matched by index. With "a.pdf;b.pdf" and "Report", a.pdf is shown as
                // Report and b.pdf is added with only its path.
                for (int i = 0; i < emailInfo.listAttachments.Count; i++)
                {
                    try
                    {
                        string displayName = "";
                        if (i < emailInfo.listAttachmentDisplayNames.Count)
                            displayName = emailInfo.listAttachmentDisplayNames[i];

                        if (displayName.Length > 0 )
                            email.Attachments.AddFileAttachment(displayName, emailInfo.listAttachments[i]);
                        else
                            email.Attachments.AddFileAttachment(emailInfo.listAttachments[i]);
                    }
                    catch (Exception ex)
                    {
                        sErrorMessage = "Error attaching file [" + emailInfo.listAttachments[i] + "]";
                        return Errors.Error_InvalidParameters;
                    }
                }

                // Every recipient goes on the To line.
                foreach (string recipient in emailInfo.listRecipients)
                    email.ToRecipients.Add(recipient);

                // Adds one custom internet header, named by headerName and set to headerValue.
                ExtendedPropertyDefinition headerLookupEpd =
                    new ExtendedPropertyDefinition(DefaultExtendedPropertySet.InternetHeaders, emailInfo.headerName,
                                                        MapiPropertyType.String);

                email.SetExtendedProperty(headerLookupEpd, emailInfo.headerValue);

                logger.Trace("EmailUtility::SendEmailUtility",
                    "Sending email with subject [" + email.Subject + "] on thread [" + Thread.CurrentThread.ManagedThreadId.ToString() + "]...");


                try
                {
                    // Sends the message and keeps a copy in the sender's Sent Items folder.
                    email.SendAndSaveCopy();
                    logger.Trace("EmailUtility::SendEmailUtility",
                    "Sent OK on thread [" + Thread.CurrentThread.ManagedThreadId.ToString() + "]!");

                    email = null;


                    return Errors.Error_Ok;
                }
                catch (Exception ex)
                {
                    logger.Error("EmailUtility::SendEmailUtility",
                        "Exception: [" + ex.Message + "], [" + ex.ToString() + "]");
                    sErrorMessage = "Cannot send email";
                    return Errors.Error_CannotSend;
                }
            }
            catch (Exception ex)
            {
                logger.Error("EmailUtility::SendEmailUtility", "Exception: [" + ex.Message + "], [" + ex.ToString() + "]");
                sErrorMessage = "Unknown exception";
                return Errors.Error_UnknownException;
            }
        }

    }
}
