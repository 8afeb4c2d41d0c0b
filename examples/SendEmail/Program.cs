using System;
using SendEmail;

// A caller of SendEmail.SendEmailWebServices:
//   SendEmailExample.exe EWS_URL USER PASSWORD SENDER SUBJECT BODY RECIPIENTS [ATTACHMENTS] [DISPLAY_NAMES] [MAILS] [HEADER_NAME] [HEADER_VALUE] [delete]
// Lists are separated by ';' or spaces; an empty EWS_URL ("") finds the service by autodiscovery. Prints the Errors code.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 7)
        {
            Console.Error.WriteLine("usage: SendEmailExample.exe EWS_URL USER PASSWORD SENDER SUBJECT BODY RECIPIENTS [ATTACHMENTS] [DISPLAY_NAMES] [MAILS] [HEADER_NAME] [HEADER_VALUE] [delete]");
            return 2;
        }
        Func<int, string> optional = i => args.Length > i ? args[i] : "";

        ISendEmailWebServices sender = new SendEmail.SendEmailWebServices();
        sender.Init(args[1], args[2], "", args[0]);
        sender.SetUserMail(args[3]);
        int result = sender.SendEmail(args[4], args[5], args[6], optional(7), optional(8), optional(9), optional(12) == "delete", optional(10), optional(11), "");
        Console.WriteLine(result);
        return result;
    }
}
