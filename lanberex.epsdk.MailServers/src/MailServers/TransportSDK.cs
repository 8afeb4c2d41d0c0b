using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace lanberex.MailServers
{
    class TransportSDK
    {
        /************* Is a given address accepted in Exchange? ************/
        public static bool IsLocalAddress(SmtpServer smtpServer, RoutingAddress address )
        {
            AcceptedDomain acceptedDomain = smtpServer.AcceptedDomains.Find(address);
            return acceptedDomain == null ? false : acceptedDomain.IsInCorporation == true;
        }

        /************* Get the type of the email: Incoming, Outgoing, Internal ************/
        public enum EmailType
        {
            Incoming = 1,
            Outgoing = 2,
            Internal = 4
        }
        public static EmailType GetEmailType( SmtpServer smtpServer, MailItem mailItem )
        {
            if ( !IsLocalAddress(smtpServer, mailItem.FromAddress)  )
                return EmailType.Incoming;

            foreach ( EnvelopeRecipient recipient in mailItem.Recipients )
            {
                if ( !IsLocalAddress(smtpServer, recipient.Address) )
                    return EmailType.Outgoing;
            }
            return EmailType.Internal;
        }

        /************* The whole MIME content of a mail: one Read may give fewer bytes than asked ************/
        public static byte[] ReadMime( MailItem mailItem )
        {
            using ( System.IO.Stream stream = mailItem.GetMimeReadStream() )
            {
                byte[] rawData = new byte[ stream.Length ];
                int read, offset = 0;
                while ( offset < rawData.Length && ( read = stream.Read( rawData, offset, rawData.Length - offset ) ) > 0 )
                    offset += read;
                return rawData;
            }
        }

        /************* UTF-8 without a byte-order mark, so a rewritten mail starts with its headers ************/
        public static System.Text.Encoding WithoutPreamble( System.Text.Encoding encoding )
        {
            return encoding is System.Text.UTF8Encoding ? new System.Text.UTF8Encoding( false ) : encoding;
        }
    }
}
