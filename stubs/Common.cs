// Stand-ins for the product's common library (string helpers and the mail helper, which sends
// through System.Net.Mail to the SMTP server in App.config) and its licence options.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Cybevex.Common
{
    public static class Functions
    {
        /// <summary>
        /// Drops the Provider= part, which only OLE DB connection strings carry.
        /// </summary>
        public static string GetProviderlessConnectionString(string connectionString)
        {
            return Regex.Replace(connectionString, @"(^|;)\s*Provider\s*=[^;]*;?", "$1", RegexOptions.IgnoreCase);
        }

        public static int FastStringToInt(string value)
        {
            int result = 0;
            foreach (char digit in value)
            {
                result = result * 10 + (digit - '0');
            }

            return result;
        }
    }

    public static class EmailHelper
    {
        /// <summary>
        /// Sends one HTML message; blank addresses are skipped and a failure throws. The type,
        /// business unit, project and task state only identify the mail to the product; reply-to
        /// and priority are passed as null and not used by the stand-in.
        /// </summary>
        public static void SendEmail(string emailType, Guid businessUnitGuid, string subject, IEnumerable<string> to, IEnumerable<string> cc, IEnumerable<string> bcc, string fromAddress, string fromName, string body, string replyTo, string priority, List<Attachment> attachments, Guid projectGuid, Guid taskStateGuid)
        {
            using (var message = new MailMessage())
            using (var client = new SmtpClient())
            {
                message.From = new MailAddress(fromAddress, fromName ?? "");
                AddAll(message.To, to);
                AddAll(message.CC, cc);
                AddAll(message.Bcc, bcc);
                message.Subject = subject;
                message.Body = body;
                message.IsBodyHtml = true;
                foreach (var attachment in attachments ?? new List<Attachment>())
                {
                    message.Attachments.Add(attachment);
                }

                client.Send(message);
            }
        }

        private static void AddAll(MailAddressCollection collection, IEnumerable<string> addresses)
        {
            foreach (var address in (addresses ?? new string[] { }).Where(a => !string.IsNullOrWhiteSpace(a)))
            {
                collection.Add(address.Trim());
            }
        }
    }
}

namespace Cybevex.License
{
    public static class LicenseOptions
    {
        /// <summary>
        /// Applies the product's component licences. The stand-ins have none, so there is nothing
        /// to apply; this checks nothing.
        /// </summary>
        public static void SetLicense()
        {
            Console.Error.WriteLine("No component licences to apply in the stand-ins.");
        }
    }
}
