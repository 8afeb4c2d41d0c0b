/*
 * Exchange calls CreateSmtpAgent on this factory, and each call returns a new SmtpOnHub bound to
 * the given server.
 */
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport;

using lanberex.MailServers;

namespace lanberex.epsdk.MailServers.Factories
{
    public class HubSmtp : SmtpReceiveFactory
    {
        protected override SmtpReceiveAgent CreateSmtpAgent(SmtpServer smtpServer)
        {
            return new SmtpOnHub(smtpServer);
        }
    }
}
