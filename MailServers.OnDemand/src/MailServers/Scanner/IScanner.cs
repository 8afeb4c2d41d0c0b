/*
 * Scanning contract with one Scan overload per request kind, mail or connection, each returning an
 * int.
 */
using lanberex.MailServers.OnDemand;

namespace MailServers.Scanner
{
    /// <summary>
    /// Represents the scanner interface
    /// </summary>
    public interface IScanner
    {
        int Scan(MailScan.Request req, MailScan.Response resp);
        int Scan(ConnectionScan.Request req, ConnectionScan.Response resp);
    }
}
