/*
 * Declares the public part interface exposed across COM interop. It covers header reading and
 * editing with optional QP decoding or encoding, child walking, deletion, and body access through
 * raw memory. It also covers loading or saving whole content from files or memory.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace lanberex.MailServers
{
    public interface IExchangePart
    {
        void GetFirstAttr(ref bool bResult);
        void GetNextAttr(ref bool bResult, ref string sName, ref string sValue, bool decodeQP);
        void GetRealFileName(ref string sName);
        void GetMaxLenAttributes(ref bool bResult, ref int lNameLen, ref int lValueLen);
        void GetFirstMimePart(ref bool bResult);
        /// <summary>
        /// The child travels as an untyped object marshalled as an interface pointer, since IPart
        /// is internal.
        /// </summary>
        void GetNextMimePart([MarshalAs(UnmanagedType.Interface)] ref object pNextMimePart);
        void SetAttr(string sName, string sValue, bool bReplace, ref bool bResult, bool encodeQP, bool asFirst);
        void SetAttrToRootPart(string sName, string sValue, ref bool bResult, bool asFirst);
        void Delete();
        void GetBodySize(ref long nFileSize, ref bool bResult);
        void GetBody(IntPtr data, int size, int offset, out int bytesWritten);
        void SetBody(IntPtr data, int size);
        void Flush();
        void CreateFromFile(string sFileName, ref bool bResult);
        void CreateFromMemory(byte[] buffer, ref bool bResult);
        void DestroyToFile(string sFileName);
        void DestroyToMemory(out IntPtr buffer, out int buffer_size);
    }
}
