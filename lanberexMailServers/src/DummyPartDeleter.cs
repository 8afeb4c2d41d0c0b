/*
 * A deleter that does nothing, for parts with no container to leave.
 */
namespace lanberex.MailServers
{
    class DummyPartDeleter : IPartDeleter
    {
        public void Delete() {
        }
    }
}
