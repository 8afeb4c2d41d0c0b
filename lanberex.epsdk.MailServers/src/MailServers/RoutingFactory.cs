/*
 * Base class for Exchange routing agent factories that ties the native connector's lifetime to the
 * factory. The constructor sets up logging configuration and then loads the in-process connector.
 * Close unloads the connector and then the logging configuration. The finalizer unloads the
 * connector only if it is still marked as loaded. Subclasses build the agent in
 * CreateRoutingAgent, which CreateAgent calls after a trace.
 */
using System.Diagnostics;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

using lanberex.Logging;

namespace lanberex.MailServers
{
    public abstract class RoutingFactory : RoutingAgentFactory
    {
        /// <summary>
        /// Set by the init helper and cleared by the uninit helper, so after Close the finalizer
        /// skips a second uninit of the connector.
        /// </summary>
        protected bool connectorLoaded = false;
        abstract protected RoutingAgent CreateRoutingAgent(SmtpServer server);
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            logger.Trace("RoutingFactory::CreateAgent", "CreateAgent");
            return CreateRoutingAgent(server);
        }
        protected void InitConnectorInProcLibrary()
        {
            Connector.InitConnectorInProc();
            connectorLoaded = true;
        }
        protected void UninitConnectorInProcLibrary()
        {
            Connector.UninitConnectorInProc();
            connectorLoaded = false;
        }
        protected Logger logger = new Logger();
        protected LoggerConfig loggerConfig = new LoggerConfig();
        /// <summary>
        /// Logging configuration is set up before the constructor's trace and before the connector
        /// is loaded.
        /// </summary>
        public RoutingFactory() : base()
        {
            loggerConfig.Init();
            logger.Trace("RoutingFactory::Construct", "constructor");
            InitConnectorInProcLibrary();
        }
        public override void Close() 
        {
            logger.Trace("RoutingFactory::Close", "Closing factory");
            UninitConnectorInProcLibrary();
            loggerConfig.UnInit();
        } 
        ~RoutingFactory()
        {
            if (connectorLoaded)
                UninitConnectorInProcLibrary();
        }
    }
}
