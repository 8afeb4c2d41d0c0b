/*
 * Child enumerator for leaf parts: it reports no first child and returns null for every request.
 */
namespace lanberex.MailServers
{
    class DummyPartEnumerator : IPartEnumerator
    {
        public void GetFirstMimePart(ref bool bResult) {
            bResult = false;
        }

        public void GetNextMimePart(ref IPart pIChild) {
            pIChild = null;
        }
    }
}
