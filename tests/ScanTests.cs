/*
 * Tests of the on-demand scan, run against a temporary folder holding a copy of the example
 * organization file and a store of .eml files with one subfolder per mailbox. Item writes single
 * test mails into the store. Scan builds an inline XML configuration and runs it with -xconfig,
 * and each test then checks which store files were deleted or rewritten. LANBEREX_ENGINE_ACTION
 * chooses what the run does with detections: with "replace" the infected mails checked here
 * disappear from the store, and one test switches to "report". The last test checks
 * WatchExternalStop.WaitAll on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using lanberex.MailServers.OnDemand;
using Xunit;

public class ScanTests : IDisposable
{
    /// <summary>
    /// Content that Item puts into infected mails; tests look for its first eight characters
    /// "WDVPIVAl" to tell whether it is still present in a file.
    /// </summary>
    private const string Eicar64 = "WDVPIVAlQEFQWzRcUFpYNTQoUF4pN0NDKTd9JEVJQ0FSLVNUQU5EQVJELUFOVElWSVJVUy1URVNU\r\nLUZJTEUhJEgrSCo=";
    /// <summary>
    /// A unique folder per test instance, so tests never share a store or an organization file.
    /// </summary>
    private string folder = Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid().ToString("N"));
    private Dictionary<string, string> environment = new Dictionary<string, string>();

    public ScanTests()
    {
        // The scanning account's own mailbox folder must exist before any scan, as the store holds
        // one folder per address.
        Directory.CreateDirectory(Path.Combine(folder, "store", "scan@fabrikam.com"));
        environment["LANBEREX_EXCHANGE_ORG"] = Path.Combine(folder, "organization.json");
        environment["LANBEREX_EWS_STORE"] = Path.Combine(folder, "store");
        // Every test replaces detected items unless it sets another action, as
        // AnAttachmentReportedInfectedIsRemovedFromAContact does.
        environment["LANBEREX_ENGINE_ACTION"] = "replace";
        // The scan works on a copy so that changes never reach the examples folder.
        File.Copy(Path.Combine(OnDemandProgram.Root, "examples", "OnDemand", "organization.json"), environment["LANBEREX_EXCHANGE_ORG"]);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    private string Store(string path)
    {
        return Path.Combine(folder, "store", path);
    }

    // Writes an item of the store: a mail whose attachment (or, without attachment, body) is infected or not
    private void Item(string path, bool infected, bool attachment = true, string headers = "", string date = "Tue, 15 Dec 2026 10:00:00 +0000")
    {
        // Clean mails carry the base64 form of "clean content" instead of the infected content.
        string content = infected ? Eicar64 : Convert.ToBase64String(Encoding.ASCII.GetBytes("clean content"));
        // With an attachment the content is the base64 part file.bin of a two-part multipart/mixed
        // body; without one it is the whole text/plain body.
        string body = attachment
            ? "Content-Type: multipart/mixed; boundary=b\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\ntext\r\n--b\r\nContent-Type: application/octet-stream; name=file.bin\r\nContent-Disposition: attachment; filename=file.bin\r\nContent-Transfer-Encoding: base64\r\n\r\n" + content + "\r\n--b--\r\n"
            : "Content-Type: text/plain\r\nContent-Transfer-Encoding: base64\r\n\r\n" + content + "\r\n";
        Directory.CreateDirectory(Path.GetDirectoryName(Store(path)));
        // The subject is the file name, and callers' headers go after Date, each ending in its own
        // CRLF, so X-Is-Read or X-Item-Class can be added.
        File.WriteAllText(Store(path), "From: m@example.net\r\nTo: ann@fabrikam.com\r\nSubject: " + Path.GetFileName(path) + "\r\nDate: " + date + "\r\n" + headers + "MIME-Version: 1.0\r\n" + body);
    }

    private int Scan(string restrict, string mailboxes = "ann@fabrikam.com", string objects = "<emails />")
    {
        // ewsURL is the store folder as a file URI, so the scan reaches the mailboxes through the
        // local store.
        string config = "<ondemand><task id=\"t\" /><user name=\"scan\" domain=\"fabrikam.com\" password=\"p\" email=\"scan@fabrikam.com\" ewsURL=\"" + new Uri(Store("")).AbsoluteUri + "\" />"
            + "<restrict " + restrict + " /><scan><objects>" + objects + "</objects><target><mailboxes>"
            + string.Concat(mailboxes.Split(' ').Select(m => "<mailbox identity=\"" + m + "\" />")) + "</mailboxes></target></scan></ondemand>";
        string output;
        return OnDemandProgram.Run(environment, config, out output, "-xconfig");
    }

    [Fact]
    public void ScanCleansTheTargetsAndLeavesTheRest()
    {
        foreach (string file in Directory.GetFiles(Path.Combine(OnDemandProgram.Root, "examples", "OnDemand", "store"), "*.eml", SearchOption.AllDirectories))
        {
            // Keeps each example file's path relative to the example store; the + 1 drops the
            // separator after the store path.
            string copy = Store(file.Substring(Path.Combine(OnDemandProgram.Root, "examples", "OnDemand", "store").Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string output;
        // This test runs the example scan.xml through -config instead of the inline configuration
        // that Scan builds.
        Assert.Equal(0, OnDemandProgram.Run(environment, null, out output, "-config", "-xml=" + Path.Combine(OnDemandProgram.Root, "examples", "OnDemand", "scan.xml")));

        Assert.False(File.Exists(Store("ann@fabrikam.com/Inbox/infected.eml")));
        Assert.True(File.Exists(Store("ann@fabrikam.com/Inbox/clean.eml")));
        // ben's infected mail remains, so the scan leaves mailboxes it was not given.
        Assert.True(File.Exists(Store("ben@fabrikam.com/Inbox/infected.eml")));
        string contact = File.ReadAllText(Store("ann@fabrikam.com/Contacts/carol.eml"));
        // The contact keeps card.txt but loses the attachment whose quoted name ends in tool.com,
        // and gains a ScanNotice.txt part.
        Assert.Contains("filename=\"card.txt\"", contact);
        Assert.DoesNotContain("tool.com\"", contact);
        Assert.Contains("filename=ScanNotice.txt", contact);
        Assert.Contains("tool.com", File.ReadAllText(Store("ann@fabrikam.com/Tasks/review.eml")));
        // The infected content is gone from the public folder item, while the clean one below
        // keeps its text.
        Assert.DoesNotContain("WDVPIVAl", File.ReadAllText(Store("Public Folders/Projects/announcement.eml")));
        Assert.Contains("The minutes", File.ReadAllText(Store("Public Folders/Projects/minutes.eml")));
    }

    [Fact]
    public void UnreadOnlyLeavesReadMail()
    {
        // The X-Is-Read header marks this mail as read; with unreadOnly only the unread one is
        // scanned and removed.
        Item("ann@fabrikam.com/Inbox/read.eml", true, headers: "X-Is-Read: true\r\n");
        Item("ann@fabrikam.com/Inbox/unread.eml", true);
        Assert.Equal(0, Scan("unreadOnly=\"true\""));
        Assert.True(File.Exists(Store("ann@fabrikam.com/Inbox/read.eml")));
        Assert.False(File.Exists(Store("ann@fabrikam.com/Inbox/unread.eml")));
    }

    [Fact]
    public void ReceivedAfterLeavesOlderMail()
    {
        Item("ann@fabrikam.com/Inbox/old.eml", true, date: "Mon, 01 Jun 2020 10:00:00 +0000");
        Item("ann@fabrikam.com/Inbox/new.eml", true);
        // receivedAfter takes Unix seconds for 2026-01-01 UTC: the 2020 mail is older and stays,
        // while Item's default date of 15 Dec 2026 is newer and gets scanned.
        Assert.Equal(0, Scan("receivedAfter=\"" + new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds() + "\""));
        Assert.True(File.Exists(Store("ann@fabrikam.com/Inbox/old.eml")));
        Assert.False(File.Exists(Store("ann@fabrikam.com/Inbox/new.eml")));
    }

    [Fact]
    public void WithAttachmentsOnlyLeavesMailWithoutAttachments()
    {
        Item("ann@fabrikam.com/Inbox/body.eml", true, attachment: false);
        Item("ann@fabrikam.com/Inbox/attached.eml", true);
        Assert.Equal(0, Scan("withAttachmentsOnly=\"true\""));
        Assert.True(File.Exists(Store("ann@fabrikam.com/Inbox/body.eml")));
        Assert.False(File.Exists(Store("ann@fabrikam.com/Inbox/attached.eml")));
    }

    [Fact]
    public void MaximumScanTimeStopsTheScan()
    {
        Item("ann@fabrikam.com/Inbox/infected.eml", true);
        // With a scan time of 1 the run returns 2 and the infected mail is still in the store.
        Assert.Equal(2, Scan("maxScanTime=\"1\""));
        Assert.True(File.Exists(Store("ann@fabrikam.com/Inbox/infected.eml")));
    }

    [Fact]
    public void AMailboxTheStoreLacksFailsTheScanButNotTheOthers()
    {
        Item("ann@fabrikam.com/Inbox/infected.eml", true);
        // cat has no folder in the store: the run ends with -1 & 0xFF, which is 255, yet ann's
        // infected mail is still removed.
        Assert.Equal(-1 & 0xFF, Scan("", "cat@fabrikam.com ann@fabrikam.com"));
        Assert.False(File.Exists(Store("ann@fabrikam.com/Inbox/infected.eml")));
    }

    [Fact]
    public void AnAttachmentReportedInfectedIsRemovedFromAContact()
    {
        // Only reporting is asked for, yet an infected attachment of a contact is still stripped,
        // leaving the card without file.bin.
        environment["LANBEREX_ENGINE_ACTION"] = "report";
        Item("ann@fabrikam.com/Contacts/card.eml", true, headers: "X-Item-Class: IPM.Contact\r\n");
        Assert.Equal(0, Scan("", objects: "<contacts />"));
        string contact = File.ReadAllText(Store("ann@fabrikam.com/Contacts/card.eml"));
        Assert.DoesNotContain("file.bin", contact);
        Assert.DoesNotContain("WDVPIVAl", contact);
    }

    [Fact]
    public void WaitAllWaitsForEveryHandleUntilTheStopHandle()
    {
        ManualResetEvent stop = new ManualResetEvent(false);
        WatchExternalStop watch = new WatchExternalStop(stop);
        List<WaitHandle> handles = new List<WaitHandle> { new ManualResetEvent(true), new ManualResetEvent(true) };
        // Both handles are already set, so the wait succeeds well within 5000 ms.
        Assert.True(watch.WaitAll(handles, 5000));
        handles.Add(new ManualResetEvent(false));
        stop.Set();
        // Once the stop event is set, a wait that includes an unset handle returns false instead
        // of blocking.
        Assert.False(watch.WaitAll(handles));
    }
}
