/*
 * Tests of SendEmailWebServices against a folder store named by the LANBEREX_EWS_STORE process
 * environment variable, with one folder per mailbox. Send creates the sender's folder, initializes
 * a service for that account and sends a fixed message, returning its status code; tests then read
 * the delivered .eml files under each recipient's Inbox and the sender's Sent Items. The last test
 * checks how EmailInfo splits its list arguments. The variable is process-wide, so Dispose clears
 * it before deleting the store.
 */
using System;
using System.IO;
using System.Linq;
using SendEmailWebServices.Utility;
using Xunit;

public class SendEmailTests : IDisposable
{
    private string store = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));

    public SendEmailTests()
    {
        // Both default recipients need a mailbox folder, as a mailbox missing from the store makes
        // discovery fail with 8.
        foreach (string mailbox in new[] { "bob@contoso.com", "carol@contoso.com" })
        {
            Directory.CreateDirectory(Path.Combine(store, mailbox));
        }
        Environment.SetEnvironmentVariable("LANBEREX_EWS_STORE", store);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LANBEREX_EWS_STORE", null);
        Directory.Delete(store, true);
    }

    // The service is cached per account: each test sends as a sender of its own
    private int Send(string sender, string url, string attachments = "", string names = "", string mails = "", bool delete = false, string recipients = "bob@contoso.com;carol@contoso.com")
    {
        // The sender needs a mailbox folder too: delivery leaves a copy in its Sent Items.
        Directory.CreateDirectory(Path.Combine(store, sender + "@contoso.com"));
        SendEmail.SendEmailWebServices service = new SendEmail.SendEmailWebServices();
        service.Init(sender, "secret", "contoso.com", url);
        service.SetUserMail(sender + "@contoso.com");
        // Arguments are subject, HTML body, recipients, attachment paths, display names, mail
        // files to attach, the delete flag, and one header name and value.
        return service.SendEmail("Report", "<p>Body</p>", recipients, attachments, names, mails, delete, "X-Scan-Id", "42", "");
    }

    private string File(string path, string content)
    {
        string file = Path.Combine(store, path);
        System.IO.File.WriteAllText(file, content);
        return file;
    }

    [Fact]
    public void SendsToEachInboxWithAttachmentsAndHeaderAndKeepsACopy()
    {
        string report = File("report.txt", "numbers");
        string notes = File("notes.txt", "notes");
        string mail = File("forwarded.eml", "From: dave@contoso.com\nSubject: Forwarded note\n\nforwarded body\n");

        // One display name for two attachments: the first file is sent as Quarterly.txt, the
        // second keeps its own name notes.txt.
        Assert.Equal(0, Send("alice", "", report + ";" + notes, "Quarterly.txt", mail));

        foreach (string mailbox in new[] { "bob@contoso.com/Inbox", "carol@contoso.com/Inbox", "alice@contoso.com/Sent Items" })
        {
            // Single requires exactly one delivered file in each recipient's Inbox and in the
            // sender's Sent Items.
            string file = Directory.GetFiles(Path.Combine(store, mailbox), "*.eml").Single();
            string delivered = System.IO.File.ReadAllText(file);
            MemoryStream attached = new MemoryStream();
            MimeKit.MimeMessage.Load(file).BodyParts.OfType<MimeKit.MessagePart>().Single().Message.WriteTo(attached);
            // The embedded message must match the attached .eml file byte for byte.
            Assert.Equal(System.IO.File.ReadAllBytes(mail), attached.ToArray());
            Assert.Contains("X-Scan-Id: 42", delivered);
            Assert.Contains("filename=Quarterly.txt", delivered);
            Assert.Contains("filename=notes.txt", delivered);
            Assert.Contains("Subject: Forwarded note", delivered);
            Assert.Contains("From: alice@contoso.com", delivered);
        }
        // With the delete flag false the attachment files stay on disk.
        Assert.True(System.IO.File.Exists(report));
    }

    [Fact]
    public void AMailWithoutRecipientsCannotBeSent()
    {
        // Status 9 for an empty recipient list, and nothing at all is written to the sender's
        // folder.
        Assert.Equal(9, Send("gina", "", recipients: ""));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(store, "gina@contoso.com")));
    }

    [Fact]
    public void AutodiscoveryFailsForAMailboxNotInTheStore()
    {
        SendEmail.SendEmailWebServices service = new SendEmail.SendEmailWebServices();
        service.Init("zed", "secret", "contoso.com", "");
        service.SetUserMail("zed@contoso.com");
        // Status 8: zed has no folder in the store, so discovery of its mailbox fails.
        Assert.Equal(8, service.SendEmail("s", "b", "bob@contoso.com", "", "", "", false, "X-A", "1", ""));
    }

    [Fact]
    public void ABadCachedUrlFallsBackToAutodiscovery()
    {
        // The URL leads to no store, yet delivery succeeds through discovery of the mailbox.
        Assert.Equal(0, Send("dan", "file:///no/such/store"));
        Assert.Single(Directory.GetFiles(Path.Combine(store, "bob@contoso.com", "Inbox")));
    }

    [Fact]
    public void AnUnreadableAttachmentIsAnInvalidParameter()
    {
        // Status 11 for an attachment path that does not exist, and bob gets no Inbox folder, so
        // nothing was delivered.
        Assert.Equal(11, Send("erin", new Uri(store).AbsoluteUri, Path.Combine(store, "missing.txt")));
        Assert.False(Directory.Exists(Path.Combine(store, "bob@contoso.com", "Inbox")));
    }

    [Fact]
    public void FilesAreDeletedWhenAsked()
    {
        string report = File("report.txt", "numbers");
        string mail = File("attached.eml", "Subject: a\r\n\r\nb\r\n");
        // With the delete flag true both the attachment file and the attached mail file are
        // removed after sending.
        Assert.Equal(0, Send("fred", "", report, "", mail, true));
        Assert.False(System.IO.File.Exists(report));
        Assert.False(System.IO.File.Exists(mail));
    }

    [Fact]
    public void ListsAreSplitAtSemicolonsAndSpaces()
    {
        // Semicolons and runs of spaces both separate entries and a trailing semicolon adds none;
        // "" and null give empty lists.
        EmailInfo info = new EmailInfo("s", "b", "a@contoso.com; b@contoso.com  c@contoso.com;", "x.txt y.txt", null, "", false);
        Assert.Equal(new[] { "a@contoso.com", "b@contoso.com", "c@contoso.com" }, info.listRecipients);
        Assert.Equal(new[] { "x.txt", "y.txt" }, info.listAttachments);
        Assert.Empty(info.listAttachmentDisplayNames);
        Assert.Empty(info.listAttachmentEmails);
    }
}
