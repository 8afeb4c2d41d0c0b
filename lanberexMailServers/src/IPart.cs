/*
 * Declares one node in the part tree, combining headers, child walking, deletion, flushing and
 * content streams. Part implements it by delegating each call to a separate strategy object.
 */
using System.IO;

namespace lanberex.MailServers
{
    interface IPart
    {
        void GetFirstAttr(ref bool bResult);
        void GetNextAttr(ref bool bResult, ref string sName, ref string sValue);
        void GetRealFileName(ref string sName);
        void GetMaxLenAttributes(ref bool bResult, ref int lNameLen, ref int lValueLen);
        void GetFirstMimePart(ref bool bResult);
        void GetNextMimePart(ref IPart pNextMimePart);
        void SetAttr(string sName, string sValue, bool bReplace, ref bool bResult, bool asFirst);
        void Delete();
        void Flush();
        Stream GetReadStream();
        Stream GetWriteStream();
    }
}
