/*
 * Declares the header side of a part: a reset-then-advance walk, the reported file name, the
 * longest name and value lengths, and editing.
 */
namespace lanberex.MailServers
{
    interface IHeaderEnumerator
    {
        void GetFirstAttr(ref bool bResult);
        void GetNextAttr(ref bool bResult, ref string sName, ref string sValue);
        void GetRealFileName(ref string sName);
        void GetMaxLenAttributes(ref bool bResult, ref int lNameLen, ref int lValueLen);
        void SetAttr(string sName, string sValue, bool bReplace, ref bool bResult, bool asFirst);
    }
}
