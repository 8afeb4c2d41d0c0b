/*
 * Holds the integer status codes, in named groups. Zero means success, small positive values and
 * -1 are generic codes, values from -1001 to -1003 cover mail-server discovery, connection and
 * mailbox lookup, and values from -2000 down cover a PowerShell path, ending with an impersonation
 * code at -3001.
 */
using System;

namespace lanberex.MailServers.Constants
{
    static class Errors
    {
        // generic
        public static Int32 ERROR_SUCCESS = 0;
        public static Int32 ERROR_BAD_USER = 1326;
        public static Int32 ERROR_INTERRUPTED = 1;
        public static Int32 ERROR_TIMEOUT = 2;
        public static Int32 ERROR_UNKNOWN = -1;

        // Exchange Server/whatever generic
        public static Int32 ERROR_AUTODISCOVER_FAILED = -1001;
        public static Int32 ERROR_USER_HAS_NO_MAILBOX = -1002;
        public static Int32 ERROR_EXCHANGE_NOT_CONNECTED = -1003;

        // Powershell API
        public static Int32 ERROR_UNKNOWN_POWERSHELL_EXCEPTION = -2000;
        public static Int32 ERROR_USER_NOT_FOUND = -2001;
        public static Int32 ERROR_MANAGEMENT_SCOPE_NOT_CREATED = -2002;
        public static Int32 ERROR_MANAGEMENT_ROLE_NOT_CREATED = -2003;
        public static Int32 ERROR_AGENT_CANNOT_IMPERSONATE = -3001;

    }
}
