/*
 * Tests of the xPacker MIME reader and writer and of TextUnpacker, all through the IExchangePart
 * interface and its ref, out and raw-pointer calls. Open parses a string from memory, Children
 * walks the child parts of a part, and Name, Body and Headers read a part's file name, decoded
 * content and headers. Written serializes the mail to memory. The tests walk and change mails
 * (deleting parts, setting headers, replacing bodies) and check the written result, including
 * signed mails and TNEF attachments. Tnef builds the TNEF payload used by the last test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using lanberex.MailServers;
using Xunit;

public class xPackerTests
{
    private static xPacker Open(string mime)
    {
        xPacker mail = new xPacker();
        bool ok = false;
        // Normalizes line ends to CRLF: CRLF first becomes LF so the second Replace cannot double
        // it, e.g. "a\r\nb\n" → "a\nb\n" → "a\r\nb\r\n".
        mail.CreateFromMemory(Encoding.UTF8.GetBytes(mime.Replace("\r\n", "\n").Replace("\n", "\r\n")), ref ok);
        Assert.True(ok);
        return mail;
    }

    private static List<IExchangePart> Children(IExchangePart part)
    {
        List<IExchangePart> children = new List<IExchangePart>();
        bool ok = false;
        // GetFirstMimePart sets ok when there are children; the loop then takes children until
        // GetNextMimePart returns null.
        part.GetFirstMimePart(ref ok);
        object child = null;
        while (ok)
        {
            part.GetNextMimePart(ref child);
            if (child == null)
            {
                break;
            }
            children.Add((IExchangePart)child);
        }
        return children;
    }

    private static string Name(IExchangePart part)
    {
        string name = "";
        part.GetRealFileName(ref name);
        return name;
    }

    private static string Body(IExchangePart part)
    {
        long size = 0;
        bool ok = false;
        part.GetBodySize(ref size, ref ok);
        // Allocates one byte more than the reported size; the count GetBody reports as written
        // sizes the copy, and the buffer is freed afterwards.
        IntPtr buffer = Marshal.AllocHGlobal((int)size + 1);
        int written;
        part.GetBody(buffer, (int)size, 0, out written);
        byte[] bytes = new byte[written];
        Marshal.Copy(buffer, bytes, 0, written);
        Marshal.FreeHGlobal(buffer);
        return Encoding.UTF8.GetString(bytes);
    }

    private static Dictionary<string, string> Headers(IExchangePart part, bool decode)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        bool ok = false;
        part.GetFirstAttr(ref ok);
        string name = "", value = "";
        // GetNextAttr sets ok to false after the last header, and only headers read while ok is
        // true are kept; a repeated header name keeps its last value.
        while (ok)
        {
            part.GetNextAttr(ref ok, ref name, ref value, decode);
            if (ok)
            {
                headers[name] = value;
            }
        }
        return headers;
    }

    private static string Written(xPacker mail)
    {
        IntPtr buffer;
        int size;
        // The serialized mail comes back in an unmanaged buffer, which this helper copies and then
        // frees with FreeHGlobal.
        mail.DestroyToMemory(out buffer, out size);
        byte[] bytes = new byte[size];
        Marshal.Copy(buffer, bytes, 0, size);
        Marshal.FreeHGlobal(buffer);
        return Encoding.UTF8.GetString(bytes);
    }

    [Fact]
    public void WalksAMailDeletesItsAttachmentAndWritesTheRest()
    {
        xPacker mail = new xPacker();
        bool ok = false;
        mail.CreateFromFile("sample.eml", ref ok);
        Assert.True(ok);
        // With decode true the encoded Subject comes back as readable text with its accented
        // letter.
        Assert.Equal("Quarterly réport", Headers(mail, true)["Subject"]);

        List<IExchangePart> parts = Children(mail);
        // The text part is named "body", the attachment keeps its file name, and the attached mail
        // is a part with children of its own.
        Assert.Equal(new[] { "body", "report.bin", "forwarded.eml" }, parts.ConvertAll(Name));
        Assert.Equal("Hello Bob, the réport is attached.", Body(parts[0]));
        Assert.Equal("Quarterly numbers: 1, 2, 3\n", Body(parts[1]));
        IExchangePart embedded = Children(parts[2])[0];
        Assert.Equal("Forwarded note", Headers(embedded, false)["Subject"]);
        Assert.Equal("This is the forwarded note.", Body(embedded));

        // The deletion takes effect when the mail is written with DestroyToFile.
        parts[1].Delete();
        string path = Path.GetTempFileName();
        mail.DestroyToFile(path);
        string result = File.ReadAllText(path);
        File.Delete(path);
        Assert.DoesNotContain("report.bin", result);
        // The text body is written quoted-printable, é appearing as its UTF-8 bytes =C3=A9.
        Assert.Contains("r=C3=A9port is attached", result);
        Assert.Contains("This is the forwarded note.", result);
    }

    [Fact]
    public void UnpacksRtfAndHtmlToText()
    {
        string text;
        new TextUnpacker().UnpackRTF(@"{\rtf1 Hello {\b bold} world\par}", out text);
        Assert.Contains("Hello bold world", text);
        new TextUnpacker().UnpackHTML("<html><head><script>var x;</script></head><body><p>Fish &amp; chips</p><div>Second</div></body></html>", out text);
        // The script is dropped, &amp; is decoded, and each block element ends in CRLF.
        Assert.Equal("Fish & chips\r\nSecond\r\n", text);
    }

    [Fact]
    public void HeadersAreSetReplacedAndRoundTripThroughQuotedPrintable()
    {
        xPacker mail = Open("From: a@contoso.com\nSubject: old\nContent-Type: text/plain\n\nbody\n");
        bool ok = false;
        // Replaces the old Subject; the non-ASCII text is stored as an encoded word, as the raw
        // read starting with "=?utf-8?" shows.
        mail.SetAttr("Subject", "Grüße – Bericht", true, ref ok, true, false);
        Assert.True(ok);
        // With these flags X-First is placed at the start of the header block, as the written mail
        // starts with it.
        mail.SetAttr("X-First", "one", false, ref ok, false, true);
        mail.SetAttrToRootPart("X-Last", "two", ref ok, false);
        Assert.True(ok);

        Assert.Equal("Grüße – Bericht", Headers(mail, true)["Subject"]);
        Assert.StartsWith("=?utf-8?", Headers(mail, false)["Subject"]);
        string written = Written(mail);
        Assert.StartsWith("X-First: one\r\n", written);
        Assert.Contains("X-Last: two", written);
        Assert.DoesNotContain("old", written);
    }

    [Fact]
    public void SetBodyReplacesThePartContentKeepingItsEncoding()
    {
        xPacker mail = Open("Subject: s\nContent-Type: multipart/mixed; boundary=b\n\n--b\nContent-Type: text/plain\n\nfirst\n--b\nContent-Type: application/octet-stream; name=a.bin\nContent-Transfer-Encoding: base64\n\nAAEC\n--b--\n");
        IExchangePart attachment = Children(mail)[1];
        byte[] replacement = Encoding.ASCII.GetBytes("replaced content");
        IntPtr data = Marshal.AllocHGlobal(replacement.Length);
        Marshal.Copy(replacement, 0, data, replacement.Length);
        attachment.SetBody(data, replacement.Length);
        Marshal.FreeHGlobal(data);

        string written = Written(mail);
        // The new content is written in base64, the encoding the part already had, and parsing the
        // written mail again gives it back.
        Assert.Contains(Convert.ToBase64String(replacement), written);
        Assert.Equal("replaced content", Body(Children(Open(written))[1]));
    }

    [Fact]
    public void SignedPartsAreWalkedAndOnlyTheRootTakesRootHeaders()
    {
        xPacker mail = Open("Subject: signed\nContent-Type: multipart/signed; protocol=\"application/pkcs7-signature\"; boundary=s\n\n--s\nContent-Type: text/plain\n\nsigned text\n--s\nContent-Type: application/pkcs7-signature; name=smime.p7s\nContent-Transfer-Encoding: base64\n\nAAEC\n--s--\n");
        List<IExchangePart> parts = Children(mail);
        // The signed mail's text and signature parts are listed like any multipart children.
        Assert.Equal(new[] { "body", "smime.p7s" }, parts.ConvertAll(Name));
        Assert.Equal("signed text", Body(parts[0]));
        // ok starts true so that the assertion shows the call itself set it false for a part that
        // is not the root.
        bool ok = true;
        ((xPacker)parts[0]).SetAttrToRootPart("X-Test", "v", ref ok, false);
        Assert.False(ok);
    }

    [Fact]
    public void TnefAttachmentsAreListedAndDeletedOnWrite()
    {
        byte[] tnef = Tnef(("keep.txt", "kept content"), ("drop.txt", "dropped content"));
        xPacker mail = Open("Subject: tnef\nContent-Type: multipart/mixed; boundary=t\n\n--t\nContent-Type: text/plain\n\nplain\n--t\nContent-Type: application/ms-tnef; name=winmail.dat\nContent-Transfer-Encoding: base64\n\n" + Convert.ToBase64String(tnef) + "\n--t--\n");
        // The root of this mail reports the name "body".
        Assert.Equal("body", Name(mail));
        List<IExchangePart> parts = Children(mail);
        // The files inside winmail.dat are listed as the children, not the ms-tnef part itself.
        Assert.Equal(new[] { "keep.txt", "drop.txt" }, parts.ConvertAll(Name));
        Assert.Equal("dropped content", Body(parts[1]));

        parts[1].Delete();
        string written = Written(mail);
        Assert.DoesNotContain("drop.txt", written);
        Assert.Contains("keep.txt", written);
        // After deleting one file the written mail names keep.txt but neither drop.txt nor an
        // ms-tnef part.
        Assert.DoesNotContain("ms-tnef", written);
    }

    // A TNEF stream with one file attachment per (name, content)
    private static byte[] Tnef(params (string name, string content)[] attachments)
    {
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        // Stream header: a 32-bit signature and a 16-bit key, little-endian as BinaryWriter writes
        // them.
        writer.Write(0x223E9F78);
        writer.Write((ushort)1);
        // Each attribute is a level byte, 32-bit tag, 32-bit length, the data and a 16-bit
        // checksum, the sum of the data bytes modulo 65536; the 14-byte record below sums to 1 + 4
        // × 255 = 1021.
        Action<byte, int, byte[]> attribute = (level, tag, data) =>
        {
            writer.Write(level);
            writer.Write(tag);
            writer.Write(data.Length);
            writer.Write(data);
            int sum = 0;
            foreach (byte b in data)
            {
                sum += b;
            }
            writer.Write((ushort)sum);
        };
        // One message-level attribute, then per file three level-2 attributes: a fixed record, the
        // name ended by a zero byte, and the content bytes.
        attribute(1, 0x00089006, BitConverter.GetBytes(0x00010000));
        foreach (var a in attachments)
        {
            attribute(2, 0x00069002, new byte[] { 1, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0, 0, 0, 0, 0 });
            attribute(2, 0x00018010, Encoding.ASCII.GetBytes(a.name + "\0"));
            attribute(2, 0x0006800F, Encoding.ASCII.GetBytes(a.content));
        }
        return stream.ToArray();
    }
}
