namespace MailServers.Scanner.MailScan
{
    /// <summary>
    /// The answer to a mail scan request
    /// </summary>
    public struct Response
    {
    }
}
