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
    }
}
