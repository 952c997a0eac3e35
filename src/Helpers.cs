/*
 * Static helpers for the mail client: sending a message over SMTP with MailKit or System.Net.Mail,
 * using the server, port, SSL flag and credentials of a LoginModel; saving attachments to disk;
 * grouping dates under relative labels; choosing the junk folder of a MainViewModel; and turning
 * sizes and message bodies into display strings. The static constructor runs once, before the
 * class is first used, and turns off the embedded browser's navigation click sounds for the whole
 * process.
 */
using System;
using System.IO;
using MailKit.Net.Smtp;
using System.Runtime.InteropServices;
using MimeKit;
using System.Net.Mail;
using System.Net;
using System.Text.RegularExpressions;
using EmailClient.Model;
using EmailClient.ViewModel;
using System.Security.Cryptography;
using System.Linq;

namespace EmailClient
{
    public static class Helpers
    {
        private const Int32 SET_FEATURE_ON_PROCESS = 0x00000002;

        public static MainWindow Main;
        [DllImport("urlmon.dll")]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        private static extern Int32 CoInternetSetFeatureEnabled(
            Int32 FeatureEntry,
           [MarshalAs(UnmanagedType.U4)] Int32 dwFlags,
            bool fEnable);

        private const Int32 FEATURE_DISABLE_NAVIGATION_SOUNDS = 21;

        /// <summary>
        /// Runs on first access to any Helpers member, so callers never invoke DisableClickSounds
        /// themselves.
        /// </summary>
        static Helpers()
        {
            DisableClickSounds();
        }

        private static void DisableClickSounds()
        {
            CoInternetSetFeatureEnabled(
                FEATURE_DISABLE_NAVIGATION_SOUNDS,
                SET_FEATURE_ON_PROCESS,
                true
            );
        }

        public static void SendMail(MimeMessage message, LoginModel loginmodel, bool isTest = false)
        {
            using (var client = new MailKit.Net.Smtp.SmtpClient())
            {
                // Test sends time out after 10 s (10000 ms), and messages with any attachment
                // after 120 minutes. Otherwise the client's default timeout stays.
                if (isTest) { client.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds; }
                else if (message.Attachments.Count() > 0) { client.Timeout = (int)TimeSpan.FromMinutes(120).TotalMilliseconds; }
                client.Connect(loginmodel.OutGoingMailServer, loginmodel.OutgoingPort, loginmodel.UseSSL);
                // Removing XOAUTH2 from the advertised mechanisms makes Authenticate use a
                // password-based mechanism with the login model's user and password.
                client.AuthenticationMechanisms.Remove("XOAUTH2");
                client.Authenticate(loginmodel.User, loginmodel.Password);
                client.Send(message);
                client.Disconnect(true);
            }
        }

        public static void SendMail(MailMessage message, LoginModel loginmodel, bool isTest = false)
        {
            using (var _client = new System.Net.Mail.SmtpClient())
            {
                _client.DeliveryMethod = SmtpDeliveryMethod.Network;
                _client.UseDefaultCredentials = false;
                _client.Host = loginmodel.OutGoingMailServer;
                _client.Port = loginmodel.OutgoingPort;
                // The timeout rule matches the MailKit overload.
                if (isTest) { _client.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds; }
                else if (message.Attachments.Count > 0) { _client.Timeout = (int)TimeSpan.FromMinutes(120).TotalMilliseconds; }
                _client.Credentials = new NetworkCredential(loginmodel.User, loginmodel.Password);
                _client.EnableSsl = loginmodel.UseSSL;
                _client.Send(message);
            }
        }

        public static void SaveMailAttachment(this Attachment attachment, string fullfilename)
        {
            // The buffer is sized from the stream's Length and filled by a single Read. The file
            // at fullfilename is created or overwritten.
            byte[] bytes = new byte[attachment.ContentStream.Length];
            attachment.ContentStream.Read(bytes, 0, (int)attachment.ContentStream.Length);
            using (BinaryWriter writer = new BinaryWriter(new FileStream(fullfilename, FileMode.Create, FileAccess.Write, FileShare.None)))
            {
                writer.Write(bytes);
                writer.Close();
            }
        }

        /// <summary>
        /// Only calendar dates are compared, so the time of day is ignored. A null date becomes the
        /// year-1 default and yields "Older", and a future date gives a negative difference and
        /// yields "Today". Example: a date 10 days ago gives 10, which fails the &lt; 7 test and
        /// returns "Last Week".
        /// </summary>
        public static string DateTimeStr(this DateTime? date)
        {
            var datetime = date ?? new DateTime();
            System.TimeSpan diff = DateTime.Now.Date.Subtract(datetime.Date);
            if (diff.TotalDays < 1) { return "Today"; }
            if (diff.TotalDays < 2) { return "Yesterday"; }
            if (diff.TotalDays < 7) { return "This Week"; }
            if (diff.TotalDays < 14) { return "Last Week"; }
            if (diff.TotalDays < 30) { return "This Month"; }
            if (diff.TotalDays < 60) { return "Last Month"; }
            if (diff.TotalDays < 90) { return "3 Months Older"; }
            if (diff.TotalDays < 120) { return "4 Months Older"; }
            if (diff.TotalDays < 150) { return "5 Months Older"; }
            if (diff.TotalDays < 180) { return "6 Months Older"; }
            if (diff.TotalDays < 360) { return "This Year"; }
            if (diff.TotalDays < 720) { return "Last Year"; }
            if (diff.TotalDays < 1080) { return "3 Years Older"; }
            if (diff.TotalDays < 1440) { return "4 Years Older"; }
            if (diff.TotalDays < 1800) { return "5 Years Older"; }
            return "Older";
        }

        #region mailbox

        /// <summary>
        /// SetJunkMailBox runs only while no folder is flagged. The first flagged folder is
        /// returned, or null when no folder name matched.
        /// </summary>
        public static FolderViewModel JunkMailBox(this MainViewModel wm)
        {
            var exist = wm.Folders.Any(n => n.IsJunkMail);
            if (!exist)
            {
                SetJunkMailBox(wm);
            }
            return wm.Folders.FirstOrDefault(n => n.IsJunkMail);
        }

        /// <summary>
        /// Resets IsJunkMail on every folder. A folder named "[gmail]/spam", in any case, is the
        /// only one flagged. Otherwise every folder whose lowercased name contains "spam" or "junk"
        /// is flagged, so several may be, and JunkMailBox takes the first.
        /// </summary>
        public static void SetJunkMailBox(this MainViewModel wm)
        {
            if (wm.Folders.Any(n => n.Name.ToLowerInvariant() == "[gmail]/spam"))
            {
                foreach (var foreachfolder in wm.Folders)
                {
                    if (foreachfolder.Name.ToLowerInvariant() == "[gmail]/spam")
                    {
                        foreachfolder.IsJunkMail = true;
                    }
                    else
                    { foreachfolder.IsJunkMail = false; }
                }
            }
            else
            {
                foreach (var foreachfolder in wm.Folders)
                {
                    var foldername = foreachfolder.Name.ToLowerInvariant();
                    if (foldername == "junk" || foldername.Contains("spam") || foldername.Contains("junk"))
                    {
                        foreachfolder.IsJunkMail = true;
                    }
                    else
                    { foreachfolder.IsJunkMail = false; }
                }
            }
        }

        #endregion

        #region Converter
        /// <summary>
        /// Divides by 1024 with truncation while the value exceeds 1024, stopping at GB. Example:
        /// 1536000 becomes 1500 KB and then "1 MB". Exactly 1024 stays "1024 bytes", and the first
        /// cast drops any fraction.
        /// </summary>
        public static string FormatFileSize(this double f)
        {
            long l = (long)f;
            string[] s = { "bytes","KB", "MB", "GB" };
            int i = 0;
            while (l > 1024 && i < s.Length - 1)
            {
                l /= 1024;
                i++;
            }
            return l + " " + s[i];
        }

        /// <summary>
        /// A non-empty plain-text body is HTML-encoded so its text cannot form markup. Each http,
        /// https, ftp or file URL is then wrapped in a link that opens a new window, CRLFs become
        /// break tags, and the result goes into a UTF-8 page. HTML bodies and empty or null bodies
        /// are returned unchanged.
        /// </summary>
        public static string GetMailContent(this MailMessage message)
        {
            string outputstring = null;
            if (!message.IsBodyHtml && !string.IsNullOrEmpty(message.Body))
            {
                // The character set includes & and ;, so entities such as &amp; produced by the
                // encoding stay inside a matched URL.
                Regex regex = new Regex(@"\b(https?|ftp|file)://[-A-Z0-9+&@#/%?=~_|$!:,.;]*[A-Z0-9+&@#/%=~_|$]",
                         RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                var html = regex.Replace(WebUtility.HtmlEncode(message.Body),
                    "<a target='_blank' href=\"$0\">$0</a>");
              outputstring = string.Format("<html><head><meta http-equiv='Content-Type' content='text/html; charset={0}' /></head><body style='font-family: Segoe UI,times, serif; font-size:12pt; '>{1}</body></html>",
                                            "UTF-8",
                                            html.TrimStart().Replace("\r\n", "</br>"));
            }
            else
            { outputstring = message.Body; }
            return outputstring;
        }
        #endregion
    }
}
