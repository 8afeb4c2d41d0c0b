/*
 * Declares a child-part walk: call GetFirstMimePart first, then repeat GetNextMimePart.
 */
namespace lanberex.MailServers
{
    interface IPartEnumerator
    {
        void GetFirstMimePart(ref bool bResult);
        void GetNextMimePart(ref IPart pIChild);
    }
}
