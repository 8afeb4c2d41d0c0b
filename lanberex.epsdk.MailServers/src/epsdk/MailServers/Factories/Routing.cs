/*
 * Exchange calls CreateRoutingAgent for routing agents; each call builds a new
 * lanberex.MailServers.Routing bound to the given SmtpServer, logs it and returns it.
 */
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport;
 
using lanberex.MailServers;

namespace lanberex.epsdk.MailServers.Factories
{
    public class Routing : RoutingFactory
    {
        protected override RoutingAgent CreateRoutingAgent(SmtpServer server)
        {
            RoutingAgent routingAgent = new lanberex.MailServers.Routing(server);

            logger.Trace("Routing-factory", "returning " + routingAgent.ToString());
            return routingAgent;
        }
    }
}
