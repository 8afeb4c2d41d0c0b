// Stand-in for Exchange's transport host types (Microsoft.Exchange.Data.Transport, .Smtp, .Routing). Exchange's
// transport is a host program: these types only carry what a host hands to the agents and record what the agents
// answer. The Raise... methods are the stand-in's hooks for a host (examples/TransportHost) to fire the events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    public enum DeliveryMethod
    {
        Unknown = 0,
        Smtp,
        Mapi,
        File
    }

    public struct RoutingAddress
    {
        private string address;

        public RoutingAddress(string address_)
        {
            address = address_ ?? "";
        }

        public string LocalPart
        {
            get { int at = address.LastIndexOf('@'); return at < 0 ? address : address.Substring(0, at); }
        }

        public string DomainPart
        {
            get { int at = address.LastIndexOf('@'); return at < 0 ? null : address.Substring(at + 1); }
        }

        public override string ToString()
        {
            return address;
        }
    }

    public class EnvelopeRecipient
    {
        internal EnvelopeRecipient(RoutingAddress address)
        {
            Address = address;
        }

        public RoutingAddress Address { get; private set; }
    }

    public class EnvelopeRecipientCollection : IEnumerable<EnvelopeRecipient>
    {
        private List<EnvelopeRecipient> list = new List<EnvelopeRecipient>();

        public int Count
        {
            get { return list.Count; }
        }

        public EnvelopeRecipient this[int index]
        {
            get { return list[index]; }
        }

        public EnvelopeRecipient Add(RoutingAddress address)
        {
            EnvelopeRecipient recipient = new EnvelopeRecipient(address);
            list.Add(recipient);
            return recipient;
        }

        public void Clear()
        {
            list.Clear();
        }

        public IEnumerator<EnvelopeRecipient> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MailItem
    {
        public MailItem(Stream mime, RoutingAddress fromAddress, IEnumerable<string> recipients, DeliveryMethod deliveryMethod)
        {
            Message = EmailMessage.Create(mime);
            FromAddress = fromAddress;
            Recipients = new EnvelopeRecipientCollection();
            foreach (string recipient in recipients)
            {
                Recipients.Add(new RoutingAddress(recipient));
            }
            InboundDeliveryMethod = deliveryMethod;
            Properties = new Dictionary<string, object>();
        }

        public EmailMessage Message { get; private set; }

        public RoutingAddress FromAddress { get; set; }

        public EnvelopeRecipientCollection Recipients { get; private set; }

        public DeliveryMethod InboundDeliveryMethod { get; private set; }

        public IDictionary<string, object> Properties { get; private set; }

        /// <summary>A stream over the stored mail: like any stream, one Read may return fewer bytes than asked</summary>
        public Stream GetMimeReadStream()
        {
            MemoryStream stream = new BlockReadStream();
            Message.MimeDocument.WriteTo(stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>What is written replaces the whole mail when the stream is closed</summary>
        public Stream GetMimeWriteStream()
        {
            return new ClosingStream(written => Message = EmailMessage.Create(written));
        }
    }

    class BlockReadStream : MemoryStream
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            return base.Read(buffer, offset, Math.Min(count, 65536));
        }
    }

    public class AgentAsyncContext
    {
        public bool Completed { get; private set; }

        public void Resume()
        {
        }

        public void Complete()
        {
            Completed = true;
        }
    }

    public abstract class Agent
    {
        /// <summary>
        /// Each call returns a new context that the host never sees, so an event here counts as
        /// finished when the handler returns. In Exchange, taking this context holds the message
        /// until Complete is called.
        /// </summary>
        protected AgentAsyncContext GetAgentAsyncContext()
        {
            return new AgentAsyncContext();
        }
    }

    public class AcceptedDomain
    {
        public AcceptedDomain(string domain, bool isInCorporation)
        {
            Domain = domain;
            IsInCorporation = isInCorporation;
        }

        public string Domain { get; private set; }

        public bool IsInCorporation { get; private set; }
    }

    public class AcceptedDomainCollection : List<AcceptedDomain>
    {
        /// <summary>The accepted domain of an address: its domain, or a "*.domain" entry above it</summary>
        public AcceptedDomain Find(RoutingAddress address)
        {
            string domain = address.DomainPart ?? "";
            return this.FirstOrDefault(d => d.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)
                || (d.Domain.StartsWith("*.") && domain.EndsWith(d.Domain.Substring(1), StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class SmtpServer
    {
        public SmtpServer()
        {
            AcceptedDomains = new AcceptedDomainCollection();
        }

        public AcceptedDomainCollection AcceptedDomains { get; private set; }
    }

    public struct SmtpResponse
    {
        public SmtpResponse(string statusCode, string enhancedStatusCode, string statusText)
        {
            StatusCode = statusCode;
            EnhancedStatusCode = enhancedStatusCode;
            StatusText = statusText;
        }

        public string StatusCode { get; private set; }

        public string EnhancedStatusCode { get; private set; }

        public string StatusText { get; private set; }

        public override string ToString()
        {
            return StatusCode + " " + EnhancedStatusCode + " " + StatusText;
        }
    }

    /// <summary>What an agent answered to an event; null while nothing was rejected</summary>
    public abstract class EventSource
    {
        public SmtpResponse? Rejected { get; protected set; }
    }
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public enum AuthenticationSource
    {
        Anonymous = 0,
        Internal,
        Partner
    }

    public class SmtpSession
    {
        public SmtpSession(long sessionId, IPAddress lastExternalIPAddress)
        {
            SessionId = sessionId;
            LastExternalIPAddress = lastExternalIPAddress;
            AuthenticationSource = AuthenticationSource.Anonymous;
        }

        public long SessionId { get; private set; }

        public IPAddress LastExternalIPAddress { get; private set; }

        public bool AntispamBypass { get; set; }

        public AuthenticationSource AuthenticationSource { get; set; }
    }

    public class ConnectEventSource : EventSource
    {
        public void RejectConnection(SmtpResponse response)
        {
            Rejected = response;
        }
    }

    public class ReceiveCommandEventSource : EventSource
    {
        public void RejectCommand(SmtpResponse response)
        {
            Rejected = response;
        }
    }

    public class ReceiveMessageEventSource : EventSource
    {
        public void RejectMessage(SmtpResponse response)
        {
            Rejected = response;
        }
    }

    public class EndOfAuthenticationEventSource : EventSource
    {
    }

    public class ReceiveEventArgs : EventArgs
    {
        public ReceiveEventArgs(SmtpSession smtpSession)
        {
            SmtpSession = smtpSession;
        }

        public SmtpSession SmtpSession { get; private set; }
    }

    public class ConnectEventArgs : ReceiveEventArgs
    {
        public ConnectEventArgs(SmtpSession smtpSession) : base(smtpSession)
        {
        }
    }

    public class MailCommandEventArgs : ReceiveEventArgs
    {
        public MailCommandEventArgs(SmtpSession smtpSession, RoutingAddress fromAddress) : base(smtpSession)
        {
            FromAddress = fromAddress;
        }

        public RoutingAddress FromAddress { get; private set; }
    }

    public class EndOfAuthenticationEventArgs : ReceiveEventArgs
    {
        public EndOfAuthenticationEventArgs(SmtpSession smtpSession, string remoteIdentityName, string authenticationMechanism) : base(smtpSession)
        {
            RemoteIdentityName = remoteIdentityName;
            AuthenticationMechanism = authenticationMechanism;
        }

        public string RemoteIdentityName { get; private set; }

        public string AuthenticationMechanism { get; private set; }
    }

    public class EndOfHeadersEventArgs : ReceiveEventArgs
    {
        public EndOfHeadersEventArgs(SmtpSession smtpSession, MailItem mailItem) : base(smtpSession)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }

        public HeaderList Headers
        {
            get { return MailItem.Message.MimeDocument.RootPart.Headers; }
        }
    }

    public class EndOfDataEventArgs : ReceiveEventArgs
    {
        public EndOfDataEventArgs(SmtpSession smtpSession, MailItem mailItem) : base(smtpSession)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }
    }

    public delegate void ConnectEventHandler(ConnectEventSource source, ConnectEventArgs e);
    public delegate void MailCommandEventHandler(ReceiveCommandEventSource source, MailCommandEventArgs e);
    public delegate void EndOfAuthenticationEventHandler(EndOfAuthenticationEventSource source, EndOfAuthenticationEventArgs e);
    public delegate void EndOfHeadersEventHandler(ReceiveMessageEventSource source, EndOfHeadersEventArgs e);
    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    public abstract class SmtpReceiveAgent : Agent
    {
        protected event ConnectEventHandler OnConnect;
        protected event MailCommandEventHandler OnMailCommand;
        protected event EndOfAuthenticationEventHandler OnEndOfAuthentication;
        protected event EndOfHeadersEventHandler OnEndOfHeaders;
        protected event EndOfDataEventHandler OnEndOfData;

        public void RaiseConnect(ConnectEventSource source, ConnectEventArgs e)
        {
            OnConnect?.Invoke(source, e);
        }

        public void RaiseMailCommand(ReceiveCommandEventSource source, MailCommandEventArgs e)
        {
            OnMailCommand?.Invoke(source, e);
        }

        public void RaiseEndOfAuthentication(EndOfAuthenticationEventSource source, EndOfAuthenticationEventArgs e)
        {
            OnEndOfAuthentication?.Invoke(source, e);
        }

        public void RaiseEndOfHeaders(ReceiveMessageEventSource source, EndOfHeadersEventArgs e)
        {
            OnEndOfHeaders?.Invoke(source, e);
        }

        public void RaiseEndOfData(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            OnEndOfData?.Invoke(source, e);
        }
    }

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);

        public virtual void Close()
        {
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public class SubmittedMessageEventSource : EventSource
    {
        public bool Deleted { get; private set; }

        public TimeSpan? Deferred { get; private set; }

        /// <summary>
        /// In this stub, Delete and Defer only record the request for the host to read. Exchange's
        /// Delete removes the message, and its Defer holds the message back for the given wait.
        /// </summary>
        public void Delete()
        {
            Deleted = true;
        }

        public void Defer(TimeSpan waitTime)
        {
            Deferred = waitTime;
        }
    }

    public class QueuedMessageEventArgs : EventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }
    }

    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgent : Agent
    {
        protected event SubmittedMessageEventHandler OnSubmittedMessage;

        public void RaiseSubmittedMessage(SubmittedMessageEventSource source, QueuedMessageEventArgs e)
        {
            OnSubmittedMessage?.Invoke(source, e);
        }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);

        public virtual void Close()
        {
        }
    }
}
