/*
 * Request holds only the nested Type enum, whose three kinds take the implicit values 0, 1 and 2
 * in declaration order.
 */
namespace MailServers.Scanner.ConnectionScan
{
    public struct Request
    {
        /// <summary>
        /// The connection scan request type
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// Request to scan connection status for an IP that does not match the reject default blog
            /// </summary>
            IPMatchReject,

            /// <summary>
            /// Request to scan connection status for a banned IP
            /// </summary>
            IPBanned,

            /// <summary>
            /// Request to scan connection status for a blacklisted sender email
            /// </summary>
            SenderBlacklisted
        }
    }
}
