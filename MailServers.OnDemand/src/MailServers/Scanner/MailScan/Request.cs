/*
 * Request holds only the nested Type enum, which names six scan targets from Email (0) to PostItem
 * (5) in declaration order. Inserting a member shifts the values of all members after it.
 */
namespace MailServers.Scanner.MailScan
{
    public struct Request 
    {
        /// <summary>
        /// The mail scan request type
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// Request to scan the current email object
            /// </summary>
            Email,

            /// <summary>
            /// Request to scan a file
            /// </summary>
            File,

            /// <summary>
            /// Request to scan a contact object
            /// </summary>
            Contact,

            /// <summary>
            /// Request to scan a task object
            /// </summary>
            Task,

            /// <summary>
            /// Request to scan an appointment object
            /// </summary>
            Appointment,

            /// <summary>
            /// Request to scan a post item object
            /// </summary>
            PostItem
        }
    }
}
