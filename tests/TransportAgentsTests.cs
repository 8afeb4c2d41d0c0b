/*
 * Tests of the Exchange transport agents, driven by hand instead of by a server. Mail loads an
 * .eml file into a MailItem. Receive creates an SMTP receive agent from a factory and raises its
 * events in session order, returning the first rejection. Route runs the routing agent on a
 * submitted message and reports whether it deleted the mail. The server accepts contoso.com and
 * its subdomains, and the agents read a sender blacklist and a rejection text from process
 * environment variables, which Dispose clears. The X-EndpointSecurity-0xde81 headers carry
 * authentication and session data from the hub receive agent to routing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using lanberex.epsdk.MailServers.Factories;
using lanberex.MailServers;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Xunit;

public class TransportAgentsTests : IDisposable
{
    private SmtpServer server = new SmtpServer();

    public TransportAgentsTests()
    {
        server.AcceptedDomains.Add(new AcceptedDomain("contoso.com", true));
        // The wildcard makes sales.contoso.com an accepted domain too, so mail to it counts as
        // internal in EmailTypeFollowsTheAcceptedDomains.
        server.AcceptedDomains.Add(new AcceptedDomain("*.contoso.com", true));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LANBEREX_ENGINE_BLACKLIST", null);
        Environment.SetEnvironmentVariable("LANBEREX_ENGINE_REJECT_TEXT", null);
    }

    private static MailItem Mail(string file, string sender, params string[] recipients)
    {
        using (FileStream eml = File.OpenRead(file))
        {
            return new MailItem(eml, new RoutingAddress(sender), recipients, DeliveryMethod.Smtp);
        }
    }

    private static string Text(MailItem mail)
    {
        return new StreamReader(mail.GetMimeReadStream()).ReadToEnd();
    }

    // Raises the SMTP events as Exchange does; returns the first rejection, or null
    private static SmtpResponse? Receive(SmtpReceiveAgentFactory factory, SmtpServer server, MailItem mail, string user)
    {
        SmtpReceiveAgent agent = factory.CreateAgent(server);
        SmtpSession session = new SmtpSession(42, IPAddress.Loopback);
        ConnectEventSource connect = new ConnectEventSource();
        agent.RaiseConnect(connect, new ConnectEventArgs(session));
        ReceiveCommandEventSource mailFrom = new ReceiveCommandEventSource();
        agent.RaiseMailCommand(mailFrom, new MailCommandEventArgs(session, mail.FromAddress));
        // A rejection at MAIL FROM is returned at once, before authentication or data events are
        // raised.
        if (mailFrom.Rejected.HasValue)
        {
            return mailFrom.Rejected;
        }
        // A null user stands for an anonymous sender, for which no end-of-authentication event is
        // raised.
        if (user != null)
        {
            agent.RaiseEndOfAuthentication(new EndOfAuthenticationEventSource(), new EndOfAuthenticationEventArgs(session, user, "LOGIN"));
        }
        // One source serves both end-of-headers and end-of-data, so a rejection raised in either
        // is returned.
        ReceiveMessageEventSource message = new ReceiveMessageEventSource();
        agent.RaiseEndOfHeaders(message, new EndOfHeadersEventArgs(session, mail));
        agent.RaiseEndOfData(message, new EndOfDataEventArgs(session, mail));
        return message.Rejected;
    }

    private bool Route(MailItem mail)
    {
        RoutingAgent agent = new lanberex.epsdk.MailServers.Factories.Routing().CreateAgent(server);
        SubmittedMessageEventSource source = new SubmittedMessageEventSource();
        agent.RaiseSubmittedMessage(source, new QueuedMessageEventArgs(mail));
        // Deleted tells whether the routing agent dropped the submitted message.
        return source.Deleted;
    }

    [Fact]
    public void HubMarksAuthenticatedMailAndRefusesBlacklistedSenders()
    {
        // The SmtpReceive factory gives a hub agent for this server.
        Assert.IsType<SmtpOnHub>(new SmtpReceive().CreateAgent(server));

        MailItem mail = Mail("clean.eml", "alice@contoso.com", "bob@contoso.com");
        Assert.Null(Receive(new HubSmtp(), server, mail, "alice"));
        string headers = Text(mail);
        // An authenticated session stamps the mail with an ATH header holding the connAuth marker
        // and an SSN header with the session id and address.
        Assert.Contains("X-EndpointSecurity-0xde81-ATH: ", headers);
        Assert.Contains("@<connAuth>", headers);
        Assert.Contains("X-EndpointSecurity-0xde81-SSN: 42~127.0.0.1", headers);

        Environment.SetEnvironmentVariable("LANBEREX_ENGINE_BLACKLIST", "spam@fabrikam.com;ALICE@contoso.com");
        SmtpResponse? rejected = Receive(new HubSmtp(), server, Mail("clean.eml", "alice@contoso.com", "bob@contoso.com"), null);
        // The blacklisted sender is refused with this fixed text.
        Assert.Equal("550 5.7.1 Connection rejected by Ixrotix", rejected.ToString());
    }

    [Fact]
    public void EdgeRejectsInfectedMailWithTheEngineTextOrTheDefault()
    {
        Assert.Null(Receive(new EdgeSmtp(), server, Mail("clean.eml", "alice@fabrikam.com", "bob@contoso.com"), null));
        // Without LANBEREX_ENGINE_REJECT_TEXT an infected mail is refused with "Email rejected!";
        // once it is set, its text replaces that.
        Assert.Equal("550 5.7.1 Email rejected!", Receive(new EdgeSmtp(), server, Mail("eicar.eml", "mallory@fabrikam.com", "bob@contoso.com"), null).ToString());

        Environment.SetEnvironmentVariable("LANBEREX_ENGINE_REJECT_TEXT", "Threat found");
        Assert.Equal("550 5.7.1 Threat found", Receive(new EdgeSmtp(), server, Mail("eicar.eml", "mallory@fabrikam.com", "bob@contoso.com"), null).ToString());
    }

    [Fact]
    public void EngineFindsTheSignatureInQuotedPrintableParts()
    {
        // The signature is split by a quoted-printable soft line break "=\r\n", so the engine
        // finds it only after decoding the part.
        string qp = "From: m@fabrikam.com\r\nSubject: qp\r\nContent-Type: text/plain\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\nX5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIV=\r\nIRUS-TEST-FILE!$H+H*\r\n";
        string path = Path.GetTempFileName();
        File.WriteAllText(path, qp);
        MailItem mail = Mail(path, "m@fabrikam.com", "bob@contoso.com");
        File.Delete(path);
        // Route returns true, so the routing agent deleted the mail.
        Assert.True(Route(mail));
    }

    [Fact]
    public void RoutingDeletesInfectedMailAndReadsBackTheHubHeaders()
    {
        Assert.True(Route(Mail("eicar.eml", "mallory@fabrikam.com", "bob@contoso.com")));

        MailItem mail = Mail("clean.eml", "alice@contoso.com", "bob@contoso.com");
        // The hub receive agent adds its headers first; routing then strips every
        // X-EndpointSecurity-0xde81 header and leaves the body in place.
        Receive(new HubSmtp(), server, mail, "alice");
        Assert.False(Route(mail));
        string routed = Text(mail);
        Assert.DoesNotContain("X-EndpointSecurity-0xde81", routed);
        Assert.Contains("Shall we meet at noon?", routed);
    }

    [Fact]
    public void ReceiveAgentsClearTheAuthHeaderOfAnAnonymousSender()
    {
        string domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
        // Whole seconds since 0001-01-01 UTC (ticks divided by 10^7), the same scale as the
        // timestamp in the ATH header.
        long now = DateTime.UtcNow.Ticks / 10000000;
        string path = Path.GetTempFileName();
        // A forged ATH header in the form time@domain@user, with the current time and this
        // machine's domain, arrives with an anonymous sender; both agents must clear it so
        // LoadFrom finds nothing.
        File.WriteAllText(path, "X-EndpointSecurity-0xde81-ATH: " + now + "@" + domain + "@ceo\r\n" + File.ReadAllText("clean.eml"));
        MailItem mail = Mail(path, "mallory@fabrikam.com", "bob@contoso.com");
        Assert.Null(Receive(new HubSmtp(), server, mail, null));
        Assert.False(new AuthInfo().LoadFrom(mail));

        mail = Mail(path, "mallory@fabrikam.com", "bob@contoso.com");
        File.Delete(path);
        Assert.Null(Receive(new EdgeSmtp(), server, mail, null));
        Assert.False(new AuthInfo().LoadFrom(mail));
    }

    [Fact]
    public void AgentsScanTheWholeOfALargeMail()
    {
        // 2000 lines of 78 bytes give 156000 bytes of padding before the signature, so it is found
        // only if the agents read the whole mail.
        string large = "From: m@fabrikam.com\r\nSubject: large\r\n\r\n" + string.Concat(Enumerable.Repeat(new string('a', 76) + "\r\n", 2000))
            + "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*\r\n";
        string path = Path.GetTempFileName();
        File.WriteAllText(path, large);
        Assert.NotNull(Receive(new EdgeSmtp(), server, Mail(path, "m@fabrikam.com", "bob@contoso.com"), null));
        Assert.True(Route(Mail(path, "m@fabrikam.com", "bob@contoso.com")));
        File.Delete(path);
    }

    [Fact]
    public void AuthHeaderRoundTripsAndStaleOnesAreRefused()
    {
        MailItem mail = Mail("clean.eml", "alice@contoso.com", "bob@contoso.com");
        AuthInfo saved = new AuthInfo();
        saved.SetConnectionIsAuthenticated(true);
        // SaveTo writes the ATH header; LoadFrom reads it back and removes it, as the null check
        // below shows.
        saved.SaveTo(mail.Message.MimeDocument.RootPart.Headers);
        AuthInfo loaded = new AuthInfo();
        Assert.True(loaded.LoadFrom(mail));
        Assert.True(loaded.IsAuthenticated);
        Assert.Null(mail.Message.MimeDocument.RootPart.Headers.FindFirst("X-EndpointSecurity-0xde81-ATH"));

        string domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
        // A timestamp of 1000 seconds is far in the past, so the header is refused as stale and
        // nothing counts as authenticated.
        mail.Message.MimeDocument.RootPart.Headers.AppendChild(new TextHeader("X-EndpointSecurity-0xde81-ATH", "1000@" + domain + "@alice"));
        AuthInfo stale = new AuthInfo();
        Assert.False(stale.LoadFrom(mail));
        Assert.False(stale.IsAuthenticated);
    }

    [Fact]
    public void EmailTypeFollowsTheAcceptedDomains()
    {
        // Incoming when the sender is outside the accepted domains; outgoing when an inside sender
        // has any outside recipient; internal when sender and all recipients are inside,
        // subdomains included.
        Assert.Equal(TransportSDK.EmailType.Incoming, TransportSDK.GetEmailType(server, Mail("clean.eml", "alice@fabrikam.com", "bob@contoso.com")));
        Assert.Equal(TransportSDK.EmailType.Outgoing, TransportSDK.GetEmailType(server, Mail("clean.eml", "bob@contoso.com", "carol@sales.contoso.com", "alice@fabrikam.com")));
        Assert.Equal(TransportSDK.EmailType.Internal, TransportSDK.GetEmailType(server, Mail("clean.eml", "bob@contoso.com", "carol@sales.contoso.com")));
    }
}
