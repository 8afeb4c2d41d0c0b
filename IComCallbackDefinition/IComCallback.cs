/*
 * Declares the COM interface, derived from IUnknown, through which the scan engine calls back into
 * the managed caller. The engine can set the content stream, add or clear mail recipients, set an
 * SMTP reject reply, and append raw content bytes. Strings cross as BSTRs and bytes as a SAFEARRAY
 * of unsigned bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace IComCallbackDefinition
{
    /// <summary>
    /// Callback that the agents and the on-demand scanner hand to the scan engine (MailServers.Connector.dll)
    /// </summary>
    [ComVisible(true)]
    [Guid("6E3A7C51-2B0D-4F38-9C1E-5A4D8B7F0E21")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComCallback
    {
        void SetContentStream([MarshalAs(UnmanagedType.BStr)] string stream);
        void AddMailRecipient([MarshalAs(UnmanagedType.BStr)] string sRecipient);
        void ClearRecipientsList();
        /// <summary>
        /// The three parts of the SMTP reject reply: the basic status code, the enhanced status
        /// code and the reply text, each passed as its own BSTR.
        /// </summary>
        void SetEmailRejectMessage([MarshalAs(UnmanagedType.BStr)] string a_sStatusCode, [MarshalAs(UnmanagedType.BStr)] string a_sEnhancedStatusCode, [MarshalAs(UnmanagedType.BStr)] string a_sStatusText);
        void AddRawContentToStream([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] buffer);
    }
}
