/*
 * Builds short text for an Exchange transport message: a MIME content-type string from a Body's
 * format and charset, and a comma-separated list of the recipients' SMTP addresses.
 */
using System;
using System.Text;
using Microsoft.Exchange.Data.Transport.Email;

internal static class EmailUtils
{
    public static string GetBodyContentType(Body body)
    {
        string type = "";

        // BodyFormat.Text maps to "plain"; any other format uses its lower-cased enum name, so
        // Html gives "text/html".
        if (body.BodyFormat == BodyFormat.Text)
        {
            type = "plain";
        }
        else
        {
            type = body.BodyFormat.ToString().ToLower();
        }

        StringBuilder sb = new StringBuilder();
        if (type != "")
        {
            sb.Append("text/");
            sb.Append(type);
            // Example: a Text body with charset utf-8 gives text/plain; charset="utf-8".
            if (body.CharsetName != "")
            {
                sb.AppendFormat("; charset=\"{0}\"", body.CharsetName);
            }
        }
        else
        {
            sb.Append("binary");
        }

        return sb.ToString();
    }

    public static string RecipientsToString(EmailRecipientCollection ecr)
    {
        StringBuilder sb = new StringBuilder();

        foreach (EmailRecipient r in ecr)
        {
            if (sb.Length > 0)
            {
                sb.Append(", ");
            }

            sb.Append(r.SmtpAddress);
        }

        return sb.ToString();
    }
}
