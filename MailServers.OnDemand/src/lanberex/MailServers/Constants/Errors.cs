/*
 * Shared integer result codes: 0 for success, small positive values for general outcomes, the
 * -1000s for agent connection errors, the -2000s for scanner errors and -3001 for impersonation.
 */
namespace lanberex.MailServers.Constants
{
    static class Errors
    {
        //
        // Success
        //
        public static int ERROR_SUCCESS = 0;

        //
        // Some well known and shared errors
        //
        public static int ERROR_BAD_USER = 1326;    // user does not exist!
        public static int ERROR_INTERRUPTED = 1;      // interrupted by user
        public static int ERROR_TIMEOUT = 2;      // Time out error
        public static int ERROR_UNKNOWN = -1;  // Unknown error

        //
        // Specific AGENT errors
        //
        public static int ERROR_AUTODISCOVER_FAILED = -1001;  // Self-explainatory
        /// <summary>
        /// ConnectExchangeService returns this both for an empty configured email and for remote
        /// autodiscover error code 500.
        /// </summary>
        public static int ERROR_USER_HAS_NO_MAILBOX = -1002;  // Self-explainatory
        /// <summary>
        /// Returned when the final EWS test call fails or when connecting throws any unexpected
        /// exception.
        /// </summary>
        public static int ERROR_EXCHANGE_NOT_CONNECTED = -1003; // Can't find exchange service

        //
        // Specific SCANNER errors
        public static int ERROR_UNKNOWN_POWERSHELL_EXCEPTION = -2000; // Unknown PowerShell exception
        public static int ERROR_USER_NOT_FOUND = -2001; // Bad user
        public static int ERROR_MANAGEMENT_SCOPE_NOT_CREATED = -2002; // Management Scope was not created. Check other versions of mangement console. Otherwise, Admin misconfigured.
        public static int ERROR_MANAGEMENT_ROLE_NOT_CREATED = -2003; // Management Role was not created. Check Exchange RBAC best practices. Otherwise Setup misconfigured.

        public static int ERROR_AGENT_CANNOT_IMPERSONATE = -3001; // Agent is not running in the context of an exchange user!
    }
}
