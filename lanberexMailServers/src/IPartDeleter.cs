/*
 * Declares how a part removes itself from its container.
 */
namespace lanberex.MailServers
{
    interface IPartDeleter
    {
        void Delete();
    }
}
