/*
 * Base class for Exchange SMTP receive agent factories that ties the native connector's lifetime
 * to the factory. The constructor sets up logging configuration and then loads the in-process
 * connector. Close unloads the connector and then the logging configuration. The finalizer unloads
 * the connector only while the flag still shows it loaded. CreateAgent hands each request to the
 * subclass's CreateSmtpAgent.
 */
using System.Diagnostics;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

using lanberex.Logging;

namespace lanberex.MailServers
{
    public abstract class SmtpReceiveFactory : SmtpReceiveAgentFactory
    {
        /// <summary>
        /// Close clears this flag, so the finalizer of a closed factory does not uninitialize the
        /// connector a second time.
        /// </summary>
        protected bool connectorLoaded = false;
        abstract protected SmtpReceiveAgent CreateSmtpAgent(SmtpServer smtpServer);
        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return CreateSmtpAgent(server);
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
        /// Logging configuration is set up before the trace and before the connector is loaded.
        /// </summary>
        public SmtpReceiveFactory() : base()
        {
            loggerConfig.Init();
            logger.Trace("SmtpReceiveFactory::SmtpReceiveFactory", "constructor");
            InitConnectorInProcLibrary();
        }
        public override void Close()
        {
            logger.Trace("SmtpReceiveFactory::Close", "Closing factory");
            UninitConnectorInProcLibrary();
            loggerConfig.UnInit();
        } // Close
        ~SmtpReceiveFactory()
        {
            if (connectorLoaded)
                UninitConnectorInProcLibrary();
        }
    }
}
