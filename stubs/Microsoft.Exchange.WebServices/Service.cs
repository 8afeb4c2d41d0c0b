// Stand-in for the EWS Managed API's service: Exchange is a host program, so the "server" is a mail store folder.
// The service URL is a file:// URL of the store. Layout: <store>/<smtp address>/ is a mailbox's root, folders are
// directories, items are MIME files *.eml; <store>/Public Folders/ holds the public folders. Autodiscovery takes
// the store from the setting LANBEREX_EWS_STORE (a folder or a file:// URL).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public class AutodiscoverError
    {
        internal AutodiscoverError(int errorCode, string message)
        {
            ErrorCode = errorCode;
            Message = message;
        }

        public int ErrorCode { get; private set; }

        public string Message { get; private set; }
    }

    public class AutodiscoverRemoteException : Exception
    {
        internal AutodiscoverRemoteException(AutodiscoverError error) : base(error.Message)
        {
            Error = error;
        }

        public AutodiscoverError Error { get; private set; }
    }
}

namespace Microsoft.Exchange.WebServices.Data
{
    using Microsoft.Exchange.WebServices.Autodiscover;

    public enum ExchangeVersion
    {
        Exchange2007_SP1,
        Exchange2010,
        Exchange2010_SP1,
        Exchange2010_SP2,
        Exchange2013
    }

    public enum ConnectingIdType
    {
        PrincipalName,
        SID,
        SmtpAddress
    }

    public enum ServiceError
    {
        NoError = 0,
        ErrorAccessDenied,
        ErrorFolderNotFound,
        ErrorImpersonateUserDenied,
        ErrorImpersonationDenied,
        ErrorImpersonationFailed,
        ErrorInvalidRecipients,
        ErrorItemNotFound,
        ErrorNonExistentMailbox
    }

    public class ServiceRequestException : Exception
    {
        internal ServiceRequestException(string message) : base(message)
        {
        }
    }

    public class ServiceResponseException : Exception
    {
        internal ServiceResponseException(ServiceError errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ServiceError ErrorCode { get; private set; }
    }

    public abstract class ExchangeCredentials
    {
    }

    public class WebCredentials : ExchangeCredentials
    {
        /// <summary>
        /// This stub keeps only the user name, with null made empty, and drops the password and
        /// domain, whereas the real WebCredentials holds all three for authentication.
        /// </summary>
        public WebCredentials(string username, string password, string domain)
        {
            Username = username ?? "";
        }

        internal string Username { get; private set; }
    }

    public class ImpersonatedUserId
    {
        /// <summary>
        /// The id type is ignored here, unlike the real ImpersonatedUserId, which keeps it as
        /// IdType; MailboxPath uses Id as a folder name.
        /// </summary>
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            Id = id;
        }

        public string Id { get; set; }
    }

    public class Mailbox
    {
        public Mailbox(string smtpAddress)
        {
            Address = smtpAddress;
        }

        public string Address { get; set; }
    }

    public class ExchangeService
    {
        /// <summary>
        /// The requested server version is dropped in this stub; the real service keeps it as
        /// RequestedServerVersion.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            HttpHeaders = new Dictionary<string, string>();
        }

        public Uri Url { get; set; }

        public ExchangeCredentials Credentials { get; set; }

        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        public IDictionary<string, string> HttpHeaders { get; private set; }

        internal static string StoreFromSetting()
        {
            string store = Environment.GetEnvironmentVariable("LANBEREX_EWS_STORE") ?? "";
            return store.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(store).LocalPath : store;
        }

        /// <summary>
        /// The redirection callback is never called here, where the lookup is a folder check in the
        /// store; the real call asks the callback before it follows an Autodiscover redirection.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            string store = StoreFromSetting();
            if (store == "" || string.IsNullOrEmpty(emailAddress) || !Directory.Exists(Path.Combine(store, emailAddress)))
            {
                throw new AutodiscoverRemoteException(new AutodiscoverError(500, "The email address can't be found."));
            }
            Url = new Uri(Path.GetFullPath(store));
        }

        /// <summary>The store folder; throws as an unreachable server would</summary>
        internal string Store
        {
            get
            {
                if (Url == null || !Url.IsFile || !Directory.Exists(Url.LocalPath))
                {
                    throw new ServiceRequestException("The request failed. Unable to connect to the remote server " + Url);
                }
                return Url.LocalPath;
            }
        }

        /// <summary>The folder of a mailbox: the impersonated one, else the one of the credentials' user</summary>
        internal string MailboxPath(string smtpAddress)
        {
            string store = Store;
            if (smtpAddress == null && ImpersonatedUserId != null)
            {
                smtpAddress = ImpersonatedUserId.Id;
            }
            if (smtpAddress == null)
            {
                string user = Credentials is WebCredentials ? ((WebCredentials)Credentials).Username : "";
                smtpAddress = Directory.GetDirectories(store).Select(Path.GetFileName)
                    .FirstOrDefault(name => name.Equals(user, StringComparison.OrdinalIgnoreCase) || name.StartsWith(user + "@", StringComparison.OrdinalIgnoreCase)) ?? user;
            }
            string path = Path.Combine(store, smtpAddress);
            if (!Directory.Exists(path) || smtpAddress == "")
            {
                throw new ServiceResponseException(ServiceError.ErrorNonExistentMailbox, "The SMTP address has no mailbox associated with it: " + smtpAddress);
            }
            return path;
        }

        internal string FolderPath(WellKnownFolderName name, string smtpAddress)
        {
            if (name == WellKnownFolderName.PublicFoldersRoot)
            {
                string root = Path.Combine(Store, "Public Folders");
                if (!Directory.Exists(root))
                {
                    throw new ServiceResponseException(ServiceError.ErrorFolderNotFound, "There are no public folders.");
                }
                return root;
            }
            string mailbox = MailboxPath(smtpAddress);
            switch (name)
            {
                case WellKnownFolderName.Inbox: return Path.Combine(mailbox, "Inbox");
                case WellKnownFolderName.SentItems: return Path.Combine(mailbox, "Sent Items");
                default: return mailbox;
            }
        }

        public FindFoldersResults FindFolders(WellKnownFolderName parentFolderName, FolderView view)
        {
            return Folder.Bind(this, parentFolderName).FindFolders(view);
        }
    }
}
