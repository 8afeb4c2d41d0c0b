/*
 * Builds a mail item from an .eml file and a session from the client IP, then creates the named
 * factory type from the agents assembly and drives one agent. An SMTP receive factory gets
 * connect, MAIL FROM, end of authentication, end of headers and end of data, each raised only
 * while no earlier reported step was rejected. Any other factory is cast to a routing factory and
 * gets a single submitted-message event. Exit code is 0 when accepted, 1 when rejected and 2 on a
 * usage error, and the mail is saved only when accepted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;

// Plays the part of Exchange's transport: loads an agent factory from the agents' assembly, creates its agent and
// raises its events in SMTP order on one mail, then prints what the agents did and the resulting headers.
//   TransportHost.exe FACTORY MAIL.eml SENDER RECIPIENT[;RECIPIENT...] CLIENT_IP [AUTH_USER] [OUT.eml]
// The accepted domains come from LANBEREX_ACCEPTED_DOMAINS (comma separated, default contoso.com).
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.Error.WriteLine("usage: TransportHost.exe FACTORY MAIL.eml SENDER RECIPIENT[;RECIPIENT...] CLIENT_IP [AUTH_USER] [OUT.eml]");
            return 2;
        }
        string user = args.Length > 5 ? args[5] : "";

        Assembly agents = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lanberex.epsdk.MailServers.dll"));
        // GetType with throwOnError true throws for an unknown type name, and the type needs a
        // public parameterless constructor.
        object factory = Activator.CreateInstance(agents.GetType(args[0], true));

        SmtpServer server = new SmtpServer();
        // Each comma-separated entry from the environment variable is trimmed and added as an
        // accepted domain; with the variable unset, a single default domain is used.
        foreach (string domain in (Environment.GetEnvironmentVariable("LANBEREX_ACCEPTED_DOMAINS") ?? "contoso.com").Split(','))
        {
            server.AcceptedDomains.Add(new AcceptedDomain(domain.Trim(), true));
        }
        MailItem mail;
        using (FileStream eml = File.OpenRead(args[1]))
        {
            mail = new MailItem(eml, new RoutingAddress(args[2]), args[3].Split(';'), DeliveryMethod.Smtp);
        }
        // The session id is the tick count modulo 100000, so it falls in 0..99999; IPAddress.Parse
        // throws on a malformed CLIENT_IP.
        SmtpSession session = new SmtpSession(DateTime.Now.Ticks % 100000, IPAddress.Parse(args[4]));
        // Any authentication user marks the session as internally authenticated and bypassing
        // antispam before the first event is raised.
        if (user != "")
        {
            session.AntispamBypass = true;
            session.AuthenticationSource = AuthenticationSource.Internal;
        }

        bool accepted = true;
        SmtpReceiveAgentFactory smtpFactory = factory as SmtpReceiveAgentFactory;
        if (smtpFactory != null)
        {
            SmtpReceiveAgent agent = smtpFactory.CreateAgent(server);
            ConnectEventSource connect = new ConnectEventSource();
            agent.RaiseConnect(connect, new ConnectEventArgs(session));
            accepted = Report("connect", connect);
            ReceiveCommandEventSource mailFrom = new ReceiveCommandEventSource();
            if (accepted)
            {
                agent.RaiseMailCommand(mailFrom, new MailCommandEventArgs(session, mail.FromAddress));
                accepted = Report("MAIL FROM", mailFrom);
            }
            if (accepted && user != "")
            {
                // End of authentication runs only for an authenticated user and is not passed to
                // Report, so its outcome never changes accepted.
                agent.RaiseEndOfAuthentication(new EndOfAuthenticationEventSource(), new EndOfAuthenticationEventArgs(session, user, "LOGIN"));
                Console.WriteLine("end of authentication: " + user);
            }
            ReceiveMessageEventSource message = new ReceiveMessageEventSource();
            if (accepted)
            {
                agent.RaiseEndOfHeaders(message, new EndOfHeadersEventArgs(session, mail));
                accepted = Report("end of headers", message);
            }
            if (accepted)
            {
                agent.RaiseEndOfData(message, new EndOfDataEventArgs(session, mail));
                accepted = Report("end of data", message);
            }
            smtpFactory.Close();
        }
        else
        {
            // A factory of neither kind fails this cast with an InvalidCastException, which is not
            // caught.
            RoutingAgentFactory routingFactory = (RoutingAgentFactory)factory;
            RoutingAgent agent = routingFactory.CreateAgent(server);
            SubmittedMessageEventSource submitted = new SubmittedMessageEventSource();
            agent.RaiseSubmittedMessage(submitted, new QueuedMessageEventArgs(mail));
            // A routing agent rejects by deleting or deferring the message, and either one makes
            // the run count as rejected.
            accepted = !submitted.Deleted && !submitted.Deferred.HasValue;
            Console.WriteLine("submitted message: " + (submitted.Deleted ? "deleted" : submitted.Deferred.HasValue ? "deferred " + submitted.Deferred.Value : "accepted"));
            routingFactory.Close();
        }

        // Recipients and headers are printed whether or not the mail was accepted, so changes an
        // agent made before rejecting stay visible.
        Console.WriteLine("recipients: " + string.Join("; ", mail.Recipients.Select(r => r.Address.ToString())));
        Console.WriteLine("--- resulting headers ---");
        foreach (Header header in mail.Message.MimeDocument.RootPart.Headers)
        {
            Console.WriteLine(header.Name + ": " + header.Value);
        }
        // OUT.eml is written only when every reported step accepted and the seventh argument is
        // present.
        if (accepted && args.Length > 6)
        {
            using (FileStream output = File.Create(args[6]))
            {
                mail.Message.MimeDocument.WriteTo(output);
            }
        }
        return accepted ? 0 : 1;
    }

    /// <summary>
    /// Prints the step and its rejection value, if any, and returns true only when the source was
    /// not rejected; Main chains on this to skip later steps.
    /// </summary>
    static bool Report(string step, EventSource source)
    {
        Console.WriteLine(step + ": " + (source.Rejected.HasValue ? "rejected " + source.Rejected.Value : "accepted"));
        return !source.Rejected.HasValue;
    }
}
