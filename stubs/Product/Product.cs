// Stand-in for the product's framework wrappers (status reporting, scan progress, server configuration, machine
// identity): the product's service is not here, so these print what they are told to standard error and read
// their values from settings (environment variables).
using System;

namespace Framework
{
    public interface IPlugin
    {
        void GetPlugin();
        void FreePlugin();
    }
}

namespace Product
{
    public class Progress : IDisposable
    {
        private string taskId;
        private uint mailboxes;
        private uint publicFolders;
        private uint totalMailboxes;
        private uint totalPublicFolders;

        public Progress(string taskId_, bool report)
        {
            taskId = taskId_;
            Report("task started, reporting: " + report);
        }

        private void Report(string what)
        {
            Console.Error.WriteLine("progress [{0}]: {1}", taskId, what);
        }

        public void SetTotalMailboxes(uint count)
        {
            totalMailboxes = count;
            Report("mailboxes to scan: " + count);
        }

        public void SetTotalPublicFolders(uint count)
        {
            totalPublicFolders = count;
            Report("public folders to scan: " + count);
        }

        public void IncrementScannedMailboxes()
        {
            Report(string.Format("mailboxes scanned: {0} of {1}", ++mailboxes, totalMailboxes));
        }

        public void IncrementScannedPublicFolders()
        {
            Report(string.Format("public folders scanned: {0} of {1}", ++publicFolders, totalPublicFolders));
        }

        public void AdvertiseProgress()
        {
            Report(string.Format("mailboxes {0}/{1}, public folders {2}/{3}", mailboxes, totalMailboxes, publicFolders, totalPublicFolders));
        }

        public void FinishScanningMailboxes(bool success = true)
        {
            Report("mailboxes finished, success: " + success);
        }

        public void FinishScanningPublicFolders(bool success = true)
        {
            Report("public folders finished, success: " + success);
        }

        public void Dispose()
        {
            Report("task ended");
        }
    }

    public class ServConfig : Framework.IPlugin
    {
        void Framework.IPlugin.GetPlugin()
        {
        }

        void Framework.IPlugin.FreePlugin()
        {
        }

        public abstract class Getter
        {
            public abstract string Get(Enum selector);

            /// <summary>The mail servers' settings: LANBEREX_MESSAGES_DUMMY_NAME names the notice attached in place of an infected attachment</summary>
            public class MailServers : Getter
            {
                public enum Selector
                {
                    GET_MESSAGES_DUMMY_NAME
                }

                public MailServers(ServConfig config)
                {
                }

                public override string Get(Enum selector)
                {
                    return Environment.GetEnvironmentVariable("LANBEREX_MESSAGES_DUMMY_NAME") ?? "ScanNotice.txt";
                }
            }
        }
    }
}

namespace Product.NetWrappers
{
    public class WSUtil
    {
        /// <summary>This installation's identifier: LANBEREX_UID, else a number made from the machine's name</summary>
        public string GetUID2()
        {
            string uid = Environment.GetEnvironmentVariable("LANBEREX_UID");
            if (!string.IsNullOrEmpty(uid))
            {
                return uid;
            }
            uint hash = 2166136261;
            foreach (char c in Environment.MachineName.ToLowerInvariant())
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash.ToString("X8");
        }
    }
}

namespace Product.OnDemand
{
    public class IStatusReporter : IDisposable
    {
        public void SetUserStatus(string user, bool success, int code)
        {
            Console.Error.WriteLine("status: user {0}, success: {1}, code: {2}", user, success, code);
        }

        public void Dispose()
        {
        }
    }
}
