/*
 * Declares the P/Invoke entry points of the native MailServers.Connector.dll that performs
 * scanning, and guards its process-wide initialisation. A caller creates a session handle, feeds
 * it the raw MIME bytes, the email properties and the transport context, runs ProcessDataEXCHANGE
 * with a callback object, and destroys the session afterwards. The native side can call back
 * through IComCallback while it works. One flag held under one lock turns repeated init or uninit
 * calls into no-ops.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using IComCallbackDefinition;

namespace lanberex.MailServers
{
    public class Connector
    {
        /// <summary>
        /// EntryPoint maps the native export to an Impl-prefixed managed name, so the public
        /// wrapper below can use the InitConnectorInProc name itself.
        /// </summary>
        [DllImport("MailServers.Connector.dll", EntryPoint = "InitConnectorInProc", CharSet = CharSet.Unicode)]
        protected static extern void ImplInitConnectorInProc();
        [DllImport("MailServers.Connector.dll", EntryPoint = "UninitConnectorInProc", CharSet = CharSet.Unicode)]
        protected static extern void ImplUninitConnectorInProc();

        [DllImport("MailServers.Connector.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateSession();
        [DllImport("MailServers.Connector.dll", CharSet = CharSet.Unicode)]
        public static extern void DestroySession(IntPtr session);

        [DllImport("MailServers.Connector.dll", CharSet = CharSet.Unicode)]
        public static extern int SetRequestObject(IntPtr session, byte[] buffer, Int64 a_ulSize);
        [DllImport("MailServers.Connector.dll", CharSet = CharSet.Unicode)]
        public static extern void ReloadRawExchangeAgentMailFromFile(IntPtr session, IComCallbackDefinition.IComCallback a_pAgentCallback);

        [DllImport("MailServers.Connector.dll", CharSet = CharSet.Unicode)]
        public static extern void SetEmailProperties(IntPtr session, string id, string a_sSubject, string a_sFrom, string a_sTo, string a_sCC);
        [DllImport("MailServers.Connector.dll", CharSet = CharSet.Unicode)]
        public static extern void SetTransportContext(IntPtr session, string SMTPSession, string lastExternalIP, int a_bAuthenticated, int traficType);
        [DllImport("MailServers.Connector.dll", CharSet = CharSet.Unicode)]
        public static extern void SetOnDemandContext(IntPtr sessionstring, string taskId, string mailboxName, string folderPath);

        [DllImport("MailServers.Connector.dll", CharSet = CharSet.Unicode)]
        public static extern Int64 ProcessDataEXCHANGE(IntPtr session, IComCallback a_pAgentCallback, out Int64 a_lAVScannerResult);

        [DllImport("MailServers.Connector.dll", CharSet = CharSet.Unicode)]
        public static extern void IsEmailAddressBlackListed(UInt64 a_ulSize, StringBuilder a_szEmailAddress, out Int32 a_bBlackListed, IComCallback    a_pAgentCallback);

        [DllImport("MailServers.Connector.dll", CharSet = CharSet.Unicode)]
        public static extern void SetScanMaxDuration(IntPtr session, int maxDuration);

        [DllImport("MailServers.Connector.dll", CharSet = CharSet.Unicode)]
        public static extern Int64 ScanFile(string taskId, string sFilePath, string sRealFileName, string sFrom, string sTo, string sSubject, 
            string sMailbox, string sFolderPath, int objectType, out int bQuarantined, out int bVirusIgnored, [MarshalAs(UnmanagedType.BStr)] out String sRemoveInfo, [MarshalAs(UnmanagedType.BStr)] out String actionText, [MarshalAs(UnmanagedType.BStr)] out String moreInformationText);

        /// <summary>
        /// Shared by both wrappers, and read or written only while lockObject is held.
        /// </summary>
        protected static bool bInitialized = false;
        protected static object lockObject = new object();

        public static void InitConnectorInProc()
        {
            lock (lockObject)
            {
                if(bInitialized == true)
                {
                    return;
                }

                try
                {
                    // bInitialized is set only after the native call returns, so an exception
                    // leaves it false and a later call tries initialisation again.
                    ImplInitConnectorInProc();
                    bInitialized = true;
                }
                catch(Exception e)
                {
                    new lanberex.Logging.Logger().Error("Connector::InitConnectorInProc", "Exception: {0}", e);
                    return;
                }
            }
        }

        public static void UninitConnectorInProc()
        {
            lock (lockObject)
            {
                if(bInitialized == false)
                {
                    return;
                }
                // Unlike init, an exception here propagates and leaves bInitialized true.
                ImplUninitConnectorInProc();
                bInitialized = false;
            }
        }
        
    }
}
