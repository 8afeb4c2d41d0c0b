/*
 * Chooses the receive agent by server role. A shared ExchangeInfo snapshot decides whether the
 * machine is a hub, and the factory returns a hub agent there and an edge agent everywhere else.
 * SystemInfo exposes that snapshot and the role test.
 */
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport;

using lanberex.MailServers;

namespace lanberex.epsdk.MailServers.Factories
{
    public class SystemInfo
    {
        /// <summary>
        /// Captured once, when SystemInfo is first used.
        /// </summary>
        private static ExchangeInfo exchangeInfo = ExchangeInfo.Info;

        public static ExchangeInfo ExchangeInfo
        {
            get { return SystemInfo.exchangeInfo; }
        }

        public static bool IsHub()
        { 
            if(ExchangeInfo.hub)
            {
                return true;
            }

            return false; 
        }
    }

    public class SmtpReceive : SmtpReceiveFactory
    {
        protected override SmtpReceiveAgent CreateSmtpAgent(SmtpServer smtpServer)
        {
            SmtpReceiveAgent smtpReceiveAgent = null;

            // Any server whose hub flag is false gets the edge agent.
            if(SystemInfo.IsHub())
            {
                smtpReceiveAgent = new SmtpOnHub(smtpServer);
            }
            else
            {
                smtpReceiveAgent = new SmtpOnEdge(smtpServer);
            }

            logger.Trace("SmptReceive-factory", "returning " + smtpReceiveAgent.ToString());
            return smtpReceiveAgent;
        }
    }
}
