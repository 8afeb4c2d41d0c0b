/*
 * Implements the COM interface as a thin adapter over the static EmailUtility, so every instance
 * shares the same credentials, mailbox address and Exchange connection. SendEmail packs its
 * arguments into an EmailInfo and hands it to EmailUtility. It then runs Cleanup, whatever the
 * result, so attachment files can be deleted after the attempt. Settings holds the process-wide
 * cached service URL that EmailUtility reads and rewrites.
 */
using System;
using System.Runtime.InteropServices;
using lanberex.Logging;

using SendEmailWebServices.Utility;

using EmailUtility = SendEmailWebServices.Utility.EmailUtility;

namespace SendEmail
{
    [Guid("7BA2DBCF-3190-4B14-960E-86E2CC87251C")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class SendEmailWebServices : ISendEmailWebServices
    {
        Logger logger;

        public SendEmailWebServices()
        {
            logger = new Logger();
        }
        ~SendEmailWebServices()
        {
        }

        public void SetUserMail(string mail)
        {
            EmailUtility.SetEmail(mail);
        }

        public void Init(string sUsername, string sPassword, string sDomain, string ewsURL)
        {
            logger.Trace("SendEmailWebServices::Init", "SendEmailWebServices::Init called");
            // Null becomes empty so that the later comparison with the cached URL has a string to
            // work on. An empty URL leads to autodiscovery on the next connect.
            if (ewsURL == null)
                ewsURL = "";

            logger.Trace("SendEmailWebServices::Init", "Initialized parameters: ");
            logger.Trace("SendEmailWebServices::Init", "userName: {0}, password: (not shown), domain: {1}, autodiscovery URL: {2}", sUsername, sDomain, ewsURL);

            // The protocol version is always Exchange 2007 SP1 here, whatever the caller passes.
            Microsoft.Exchange.WebServices.Data.ExchangeVersion ver = Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2007_SP1;
            EmailUtility.Init(sUsername, sPassword, sDomain, ewsURL, ver);
        }

        public int SendEmail(string sSubject, // In
                             string sBody, // In
                             string sRecipients, // In
                             string sAttachments, // In
                             string sAttachmentDisplayNames, // In
                             string sAttachmentEmails,
                             bool bDeleteAttachmentFilesWhenDone, // In
                             string headerName,
                             string headerValue,
                             string messageID)
                             

        {
            string sErrorMessage = "";

            // Init
            var emailInfo = new EmailInfo(sSubject, sBody, sRecipients, sAttachments, sAttachmentDisplayNames, sAttachmentEmails, bDeleteAttachmentFilesWhenDone);
            emailInfo.headerName = headerName;
            emailInfo.headerValue = headerValue;
            emailInfo.messageID = messageID;

            // Only the numeric code reaches the COM caller; the error text filled in by
            // EmailUtility stays here.
            int retVal = (int)EmailUtility.SendEmail(ref emailInfo, out sErrorMessage);

            
            
            // Runs after both success and failure, so with the delete flag set the attachment
            // files are removed even when sending failed.
            emailInfo.Cleanup();
            emailInfo = null;

            return retVal;
        }
    }

    public class Settings
    {
        /// <summary>
        /// Static, so one URL is shared by all instances and kept across calls until Init replaces
        /// it or a failed probe clears it.
        /// </summary>
        private static string sEWSURLCache = "";
        public static string EWSURLCache
        {
            get { return sEWSURLCache; }
            set { sEWSURLCache = value; }
        }
    }
}
