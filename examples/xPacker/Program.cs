/*
 * Opens a mail file with xPacker and lists its MIME tree with headers and body sizes, deletes
 * parts by real file name, or sets one header, then writes the changed mail with DestroyToFile.
 * The rtf and html commands instead extract plain text from a file with TextUnpacker and open no
 * mail. Usage and open errors return 1.
 */
using System;
using System.IO;
using lanberex.MailServers;

// A caller of xPacker and TextUnpacker, as the scan engine uses them:
//   list MAIL | delete MAIL FILENAME OUT | setheader MAIL NAME VALUE OUT | rtf FILE | html FILE
class Program
{
    static int Main(string[] args)
    {
        // The text commands are checked before any mail is opened, because their argument is a
        // plain text file.
        if (args.Length >= 2 && (args[0] == "rtf" || args[0] == "html"))
        {
            string text;
            if (args[0] == "rtf")
            {
                new TextUnpacker().UnpackRTF(File.ReadAllText(args[1]), out text);
            }
            else
            {
                new TextUnpacker().UnpackHTML(File.ReadAllText(args[1]), out text);
            }
            Console.WriteLine(text);
            return 0;
        }

        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: list MAIL | delete MAIL FILENAME OUT | setheader MAIL NAME VALUE OUT | rtf FILE | html FILE");
            return 1;
        }

        xPacker mail = new xPacker();
        bool ok = false;
        // ok reports whether the file could be opened, and the same variable is later reused for
        // the SetAttr result.
        mail.CreateFromFile(args[1], ref ok);
        if (!ok)
        {
            Console.Error.WriteLine("cannot open " + args[1]);
            return 1;
        }

        if (args[0] == "list")
        {
            Walk(mail, "", null);
            return 0;
        }
        // delete and setheader need an exact argument count; any other count falls through to
        // unknown command.
        if (args[0] == "delete" && args.Length == 4)
        {
            Walk(mail, "", args[2]);
            mail.DestroyToFile(args[3]);
            return 0;
        }
        if (args[0] == "setheader" && args.Length == 5)
        {
            // The exit code follows SetAttr's ok flag, but the output file is written either way.
            mail.SetAttr(args[2], args[3], true, ref ok, true, false);
            mail.DestroyToFile(args[4]);
            return ok ? 0 : 1;
        }
        Console.Error.WriteLine("unknown command");
        return 1;
    }

    // Prints each part (headers, real file name, body size); deletes the parts named deleteName
    static void Walk(IExchangePart part, string indent, string deleteName)
    {
        string name = "";
        part.GetRealFileName(ref name);
        long size = 0;
        bool ok = false;
        part.GetBodySize(ref size, ref ok);
        // A matching part is deleted and not descended into, so its children are neither printed
        // nor checked.
        if (deleteName != null && name == deleteName)
        {
            part.Delete();
            Console.WriteLine("{0}deleted {1}", indent, name);
            return;
        }
        if (deleteName == null)
        {
            Console.WriteLine("{0}part {1}, body {2} bytes", indent, name, ok ? size : 0);
            // GetFirstAttr sets ok, and the loop then calls GetNextAttr until it clears ok,
            // printing each header it returns.
            part.GetFirstAttr(ref ok);
            string headerName = "", headerValue = "";
            while (ok)
            {
                part.GetNextAttr(ref ok, ref headerName, ref headerValue, true);
                if (ok)
                {
                    Console.WriteLine("{0}  {1}: {2}", indent, headerName, headerValue);
                }
            }
        }

        // ok is overwritten here whatever the header loop left in it, and the child loop ends when
        // GetNextMimePart yields null rather than on ok.
        part.GetFirstMimePart(ref ok);
        object child = null;
        while (ok)
        {
            part.GetNextMimePart(ref child);
            if (child == null)
            {
                break;
            }
            // Each nesting level adds four spaces of indent.
            Walk((IExchangePart)child, indent + "    ", deleteName);
        }
    }
}
