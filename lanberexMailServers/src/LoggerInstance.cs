/*
 * Holds one shared Logger, created once, and hands it out through Get.
 */
namespace lanberex.MailServers
{
    public static class LoggerInstance {
        private static lanberex.Logging.Logger logger = new lanberex.Logging.Logger();

        public static lanberex.Logging.Logger Get()
        {
            return logger;
        }
    }
}
