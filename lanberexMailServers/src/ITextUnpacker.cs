/*
 * Declares conversion of RTF or HTML input text into output strings.
 */
namespace lanberex.MailServers
{
    public interface ITextUnpacker
    {
        void UnpackRTF(string input, out string output);
        void UnpackHTML(string input, out string output);
    }
}
