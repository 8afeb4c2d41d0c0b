/*
 * Declares read and write access to a part's content as streams.
 */
using System.IO;

namespace lanberex.MailServers
{
    interface IPartStreamer
    {
        Stream GetReadStream();
        Stream GetWriteStream();
    }
}
