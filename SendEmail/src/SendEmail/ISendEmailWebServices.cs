/*
 * Declares the COM contract for sending mail through Exchange Web Services, plus the integer error
 * codes that the send call returns. A client stores credentials with Init and a mailbox address
 * with SetUserMail, then calls SendEmail. SendEmail returns one of the Errors values cast to int,
 * and 0 means success.
 */
using System;
using System.Runtime.InteropServices;

namespace SendEmail
{
    [Guid("FBE8B2F5-B3C9-41EA-A0A1-91796CC7756F")]
    [ComVisible(true)]
    public interface ISendEmailWebServices
    {
        // Methods
        void Init(
                   string sUsername, string sPassword, string sDomain,
            string sAutoDiscoveryURL // Empty means default
                  );


        // Methods
        void SetUserMail(string mail);
        
        /// <summary>
        /// Each list argument is a single string that the implementation splits on semicolons and
        /// spaces. The result is an Errors member cast to int.
        /// </summary>
        int SendEmail(string sSubject, // In
                      string sBody, // In
                      string sRecipients, // In
                      string sAttachments, // In
                      string sAttachmentDisplayNames, // In
                      string sAttachmentEmails, // In
                      bool bDeleteAttachmentFilesWhenDone, // In
                      string headerName,
                      string headerValue,
                      string messageID);
    }

    /// <summary>
    /// The values are written out explicitly, so the integers a COM client sees stay fixed even if
    /// members are reordered.
    /// </summary>
    enum Errors : int
    {
        Error_Ok = 0,
        Error_NotInitialised = 1,
        Error_CannotInit = 2,
        Error_CannotUninitSendingInProgress = 3,
        Error_ComFailure = 4,
        Error_InvalidSession = 5,
        Error_CannotConnect = 6,
        Error_UnknownException = 7,
        Error_AutodiscoverFailed = 8,
        Error_CannotSend = 9,
        Error_UninitInProgress = 10,
        Error_InvalidParameters = 11,
        Error_InternalError = 12,
        Error_Cancelled = 13,
        Error_MemoryError = 14,
        Error_UnknownProductID = 15,
        Error_AuthError = 16,
        Error_ReadError = 17,
        Error_SMTPError = 18,
        Error_SocketError = 19,
        Error_NotSupported = 20,
        Error_DuplicateID = 21
    };
}
