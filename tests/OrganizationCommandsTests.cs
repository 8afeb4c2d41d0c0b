/*
 * Runs the scanner's organization commands (-listmb, -orgConfig, -getAcceptedDomains,
 * -getTransportService, -install, -uninstall) against the example organization file named by
 * LANBEREX_EXCHANGE_ORG and checks the XML each prints, and tests the command-line parser
 * directly. Discovery mailboxes are expected to be left out of both the mailbox list and the
 * count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class OrganizationCommandsTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the changes the Exchange 2010 test makes to
    /// this dictionary reach no other test.
    /// </summary>
    private Dictionary<string, string> environment = new Dictionary<string, string>
    {
        { "LANBEREX_EXCHANGE_ORG", Path.Combine(OnDemandProgram.Root, "examples", "OnDemand", "organization.json") }
    };

    private XElement Run(string command)
    {
        string output;
        Assert.Equal(0, OnDemandProgram.Run(environment, null, out output, command));
        // Every command must exit with 0 and print one XML document, which is parsed whole.
        return XElement.Parse(output);
    }

    private static string Value(XElement element, string name)
    {
        // Each property is a child element whose value attribute holds the text; a missing element
        // throws.
        return element.Element(name).Attribute("value").Value;
    }

    [Fact]
    public void ListMailboxesGivesServersDatabasesAndMailboxesWithoutDiscoveryMailboxes()
    {
        XElement servers = Run("-listmb");
        Assert.Equal(new[] { "MBX1", "MBX2" }, servers.Elements("server").Select(s => Value(s, "identity")));
        XElement mbx2 = servers.Elements("server").Last();
        XElement[] databases = mbx2.Element("databases").Elements("database").ToArray();
        Assert.Equal(new[] { "Archive", "Recovery" }, databases.Select(d => Value(d, "identity")));
        Assert.Equal("scan@fabrikam.com", Value(databases[1].Descendants("mailbox").Single(), "primarySmtpAddress"));
        Assert.Equal("True", Value(databases[1].Descendants("mailbox").Single(), "enabled"));
        // Four mailboxes over both servers once discovery mailboxes are dropped; -orgConfig is
        // expected to report the same 4.
        Assert.Equal(4, servers.Descendants("mailbox").Count());
        Assert.DoesNotContain(servers.Descendants("primarySmtpAddress"), a => a.Attribute("value").Value.StartsWith("Discovery"));
    }

    [Fact]
    public void OrganizationConfigurationCountsMailboxesWithoutDiscoveryMailboxes()
    {
        XElement configuration = Run("-orgConfig");
        Assert.Equal("Fabrikam", Value(configuration.Element("organization"), "name"));
        Assert.Equal("0d6a1c4e-8b2f-4c1d-9e3a-5b7c9d1e2f30", Value(configuration.Element("organization"), "guid"));
        Assert.Equal("4", Value(configuration.Element("mailboxes"), "count"));
    }

    [Fact]
    public void AcceptedDomainsAreListedWithTypeAndDefault()
    {
        XElement[] domains = Run("-getAcceptedDomains").Elements("data").ToArray();
        // The attribute values of each data element, in order, are expected as domain, type and
        // default flag.
        Assert.Equal("fabrikam.com Authoritative True", string.Join(" ", domains[0].Attributes().Select(a => a.Value)));
        Assert.Equal("partner.fabrikam.net InternalRelay False", string.Join(" ", domains[1].Attributes().Select(a => a.Value)));
    }

    [Fact]
    public void TransportServiceOfThisMachineGivesItsDirectories()
    {
        XElement configuration = Run("-getTransportService");
        Assert.Equal("/exchange/TransportRoles/Replay", configuration.Element("replayDirectory").Attribute("path").Value);
        Assert.Equal("/exchange/TransportRoles/Pickup", configuration.Element("pickupDirectory").Attribute("path").Value);
    }

    [Fact]
    public void Exchange2010AsksForTheTransportServer()
    {
        string registry = OnDemandProgram.Registry("exchangeserver/v14");
        string organization = Path.Combine(registry, "organization.json");
        // A copy with Version 14, plus a registry holding only the v14 setup key, sends the
        // scanner down its Exchange 2010 path; the replay directory is expected to be the same.
        File.WriteAllText(organization, File.ReadAllText(environment["LANBEREX_EXCHANGE_ORG"]).Replace("\"Version\": 15", "\"Version\": 14"));
        environment["LANBEREX_EXCHANGE_ORG"] = organization;
        environment["MONO_REGISTRY_PATH"] = registry;
        try
        {
            Assert.Equal("/exchange/TransportRoles/Replay", Run("-getTransportService").Element("replayDirectory").Attribute("path").Value);
        }
        finally
        {
            // The organization copy lives in the registry folder, so this removes both.
            Directory.Delete(registry, true);
        }
    }

    [Fact]
    public void InstallAndUninstallSucceed()
    {
        string output;
        Assert.Equal(0, OnDemandProgram.Run(environment, null, out output, "-install"));
        Assert.Equal(0, OnDemandProgram.Run(environment, null, out output, "-uninstall"));
    }

    [Fact]
    public void CommandLineTakesFlagsAndValues()
    {
        // The first entry is the program's name; expected: the quoted "-user=scan" loses its
        // quotes, names match regardless of case, a value splits at the first '=', and listmb
        // without a dash is no flag.
        CommandLine.Parser parser = new CommandLine.Parser(new[] { "MailServers.OnDemand.exe", "-setUser", "\"-user=scan\"", "-domain=contoso.com", "-xml=a=b.xml", "listmb" });
        Assert.True(parser.Exists("setUser"));
        Assert.Equal("", parser.Get("setUser"));
        Assert.Equal("scan", parser.Get("user"));
        Assert.Equal("contoso.com", parser.Get("DOMAIN"));
        Assert.Equal("a=b.xml", parser.Get("xml"));
        Assert.False(parser.Exists("listmb"));
        // A name never given reads as an empty string, as does a flag without a value.
        Assert.Equal("", parser.Get("old_user"));
    }
}
