namespace MailServers.Scanner.ConnectionScan
{
    /// <summary>
    /// The answer to a connection scan request
    /// </summary>
    public struct Response
    {
    }
}
