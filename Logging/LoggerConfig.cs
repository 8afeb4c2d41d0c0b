using System;

namespace lanberex.Logging
{
    /// <summary>
    /// Starts and stops the logging of a program or a plug-in
    /// </summary>
    public class LoggerConfig : IDisposable
    {
        public void Init()
        {
            Logger.Level = Logger.ReadLevel();
        }

        public void UnInit()
        {
            Console.Error.Flush();
        }

        public void Dispose()
        {
            UnInit();
        }
    }
}
