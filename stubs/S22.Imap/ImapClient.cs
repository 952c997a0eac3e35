// Stand-in for the S22.Imap library, which no registry here serves: an IMAP client with only the
// members that the program calls, handing the work on to MailKit's ImapClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Text;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit.Utils;

namespace S22.Imap
{
    public class ImapClient : IDisposable
    {
        readonly object _sync = new object();
        readonly MailKit.Net.Imap.ImapClient _client = new MailKit.Net.Imap.ImapClient();
        readonly string _hostname;
        readonly int _port;
        readonly bool _ssl;
        readonly RemoteCertificateValidationCallback _validate;
        string _user;
        string _password;
        AuthMethod _method;
        CancellationTokenSource _idle;
        EventHandler<IdleMessageEventArgs> _newMessage;

        /// <summary>
        /// Connects at once: TLS from the start when ssl is true, plain otherwise.
        /// </summary>
        public ImapClient(string hostname, int port, bool ssl, RemoteCertificateValidationCallback validate)
        {
            _hostname = hostname;
            _port = port;
            _ssl = ssl;
            _validate = validate;
            Connect(_client);
        }

        public bool Authed
        {
            get { return _client.IsAuthenticated; }
        }

        /// <summary>
        /// Once a handler is attached, the inbox is watched with IDLE on a second connection, so
        /// that the commands on this one are not blocked.
        /// </summary>
        public event EventHandler<IdleMessageEventArgs> NewMessage
        {
            add
            {
                _newMessage += value;
                lock (_sync)
                {
                    if (_idle != null)
                        return;
                    _idle = new CancellationTokenSource();
                }
                var token = _idle.Token;
                new Thread(() => Watch(token)) { IsBackground = true }.Start();
            }
            remove { _newMessage -= value; }
        }

        public event EventHandler<IdleErrorEventArgs> IdleError;

        public void Login(string username, string password, AuthMethod method)
        {
            lock (_sync)
            {
                if (!_client.IsConnected)
                    Connect(_client);
                Authenticate(_client, username, password, method);
                _user = username;
                _password = password;
                _method = method;
            }
        }

        public bool Supports(string capability)
        {
            ImapCapabilities value;
            return Enum.TryParse(capability, true, out value) && _client.Capabilities.HasFlag(value);
        }

        public IEnumerable<string> ListMailboxes()
        {
            lock (_sync)
            {
                return _client.GetFolders(_client.PersonalNamespaces[0])
                              .Where(n => !n.Attributes.HasFlag(FolderAttributes.NoSelect))
                              .Select(n => n.FullName).ToList();
            }
        }

        /// <summary>
        /// A name that holds the server's separator is created under its parent folder.
        /// </summary>
        public void CreateMailbox(string mailbox)
        {
            lock (_sync)
            {
                var index = mailbox.LastIndexOf(_client.PersonalNamespaces[0].DirectorySeparator);
                var parent = index < 0 ? _client.GetFolder(_client.PersonalNamespaces[0]) : _client.GetFolder(mailbox.Substring(0, index));
                parent.Create(mailbox.Substring(index + 1), true);
            }
        }

        public void DeleteMailbox(string mailbox)
        {
            lock (_sync)
            {
                _client.GetFolder(mailbox).Delete();
            }
        }

        /// <summary>
        /// Asks the server for the mailbox's status, so it throws for a mailbox that doesn't exist.
        /// </summary>
        public void GetMailboxInfo(string mailbox)
        {
            lock (_sync)
            {
                _client.GetFolder(mailbox).Status(StatusItems.Count);
            }
        }

        public IEnumerable<uint> Search(SearchCondition criteria, string mailbox)
        {
            lock (_sync)
            {
                var folder = Open(mailbox, FolderAccess.ReadOnly);
                // The watcher hears new mail on its own connection; a NOOP lets the server report it
                // on this one too, since the server searches only the mails it has reported here.
                _client.NoOp();
                return folder.Search(criteria.Query).Select(n => n.Id).ToList();
            }
        }

        /// <summary>
        /// Hands each body part to callback and downloads only the parts that it accepts: text
        /// parts become the body, attachment parts the attachments. Seen sets \Seen on the server;
        /// otherwise the flags stay as they were.
        /// </summary>
        public MailMessage GetMessage(uint uid, ExaminePartDelegate callback, bool seen, string mailbox)
        {
            lock (_sync)
            {
                var id = new UniqueId(uid);
                var folder = Open(mailbox, seen ? FolderAccess.ReadWrite : FolderAccess.ReadOnly);
                var summary = folder.Fetch(new[] { id }, MessageSummaryItems.Envelope | MessageSummaryItems.BodyStructure).Single();
                var envelope = summary.Envelope;
                var message = new MailMessage { Subject = envelope.Subject };
                var from = envelope.From.Mailboxes.FirstOrDefault();
                if (from != null)
                    message.From = new MailAddress(from.Address, from.Name);
                foreach (var to in envelope.To.Mailboxes)
                    message.To.Add(new MailAddress(to.Address, to.Name));
                if (envelope.Date.HasValue)
                    message.Headers["Date"] = DateUtils.FormatDate(envelope.Date.Value);

                foreach (var part in summary.BodyParts)
                {
                    var disposition = part.ContentDisposition;
                    var bodypart = new Bodypart
                    {
                        Type = Parse(part.ContentType.MediaType, ContentType.Other),
                        Parameters = part.ContentType.Parameters.ToDictionary(n => n.Name, n => n.Value),
                        Disposition = new ContentDisposition
                        {
                            Type = disposition == null ? ContentDispositionType.Unknown : Parse(disposition.Disposition, ContentDispositionType.Unknown),
                            Filename = disposition == null ? null : disposition.FileName
                        },
                        Size = part.Octets
                    };
                    if (!callback(bodypart))
                        continue;

                    var entity = folder.GetBodyPart(id, part);
                    var text = entity as MimeKit.TextPart;
                    if (bodypart.Disposition.Type == ContentDispositionType.Attachment)
                    {
                        var content = new MemoryStream();
                        var mimepart = entity as MimeKit.MimePart;
                        if (mimepart != null)
                            mimepart.Content.DecodeTo(content);
                        else
                            ((MimeKit.MessagePart)entity).Message.WriteTo(content);
                        content.Position = 0;
                        message.Attachments.Add(new Attachment(content, bodypart.Disposition.Filename ?? part.ContentType.Name, part.ContentType.MimeType));
                    }
                    else if (text != null && (string.IsNullOrEmpty(message.Body) || text.IsHtml))
                    {
                        // Of a plain and an HTML alternative, the HTML one is kept. The content is
                        // decoded as sent, since TextPart.Text turns line ends into the platform's.
                        var body = new MemoryStream();
                        text.Content.DecodeTo(body);
                        message.Body = (text.ContentType.CharsetEncoding ?? Encoding.UTF8).GetString(body.ToArray());
                        message.IsBodyHtml = text.IsHtml;
                    }
                }

                if (seen)
                    folder.AddFlags(id, MessageFlags.Seen, true);
                return message;
            }
        }

        public IEnumerable<MessageFlag> GetMessageFlags(uint uid, string mailbox)
        {
            lock (_sync)
            {
                var flags = Open(mailbox, FolderAccess.ReadOnly).Fetch(new[] { new UniqueId(uid) }, MessageSummaryItems.Flags).Single().Flags.Value;
                return Enum.GetValues(typeof(MessageFlag)).Cast<MessageFlag>().Where(n => flags.HasFlag(ToMailKit(n))).ToList();
            }
        }

        /// <summary>
        /// Replaces the message's flags with exactly those given. \Recent belongs to the server and
        /// is not sent.
        /// </summary>
        public void SetMessageFlags(uint uid, string mailbox, params MessageFlag[] flags)
        {
            lock (_sync)
            {
                var value = flags.Where(n => n != MessageFlag.Recent).Aggregate(MessageFlags.None, (all, n) => all | ToMailKit(n));
                Open(mailbox, FolderAccess.ReadWrite).SetFlags(new UniqueId(uid), value, true);
            }
        }

        /// <summary>
        /// Marks the messages deleted and seen. Nothing is expunged, so mail that another client
        /// has only marked deleted stays.
        /// </summary>
        public void DeleteMessages(IEnumerable<uint> uids, string mailbox)
        {
            lock (_sync)
            {
                Open(mailbox, FolderAccess.ReadWrite).AddFlags(uids.Select(n => new UniqueId(n)).ToList(), MessageFlags.Deleted | MessageFlags.Seen, true);
            }
        }

        public void MoveMessage(uint uid, string destination, string mailbox)
        {
            lock (_sync)
            {
                Open(mailbox, FolderAccess.ReadWrite).MoveTo(new UniqueId(uid), _client.GetFolder(destination));
            }
        }

        /// <summary>
        /// Not serialized with the other members, so that it can end a call that blocks another
        /// thread.
        /// </summary>
        public void Dispose()
        {
            if (_idle != null)
                _idle.Cancel();
            _client.Dispose();
        }

        void Connect(MailKit.Net.Imap.ImapClient client)
        {
            if (_validate != null)
                client.ServerCertificateValidationCallback = _validate;
            client.Connect(_hostname, _port, _ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
        }

        static void Authenticate(MailKit.Net.Imap.ImapClient client, string username, string password, AuthMethod method)
        {
            // AuthMethod.Login means the IMAP LOGIN command rather than a SASL mechanism.
            if (method == AuthMethod.Login)
                client.AuthenticationMechanisms.Clear();
            try
            {
                client.Authenticate(username, password);
            }
            catch (AuthenticationException ex)
            {
                throw new InvalidCredentialsException(ex.Message, ex);
            }
        }

        IMailFolder Open(string mailbox, FolderAccess access)
        {
            var folder = _client.GetFolder(mailbox);
            if (!folder.IsOpen || folder.Access < access)
                folder.Open(access);
            return folder;
        }

        static T Parse<T>(string value, T fallback) where T : struct
        {
            T result;
            return Enum.TryParse(value, true, out result) ? result : fallback;
        }

        static MessageFlags ToMailKit(MessageFlag flag)
        {
            return (MessageFlags)Enum.Parse(typeof(MessageFlags), flag.ToString());
        }

        /// <summary>
        /// Watches the inbox on its own connection until Dispose, raising NewMessage when its count
        /// grows and IdleError when the watch fails.
        /// </summary>
        void Watch(CancellationToken token)
        {
            try
            {
                using (var watcher = new MailKit.Net.Imap.ImapClient())
                {
                    Connect(watcher);
                    Authenticate(watcher, _user, _password, _method);
                    var inbox = watcher.Inbox;
                    inbox.Open(FolderAccess.ReadOnly);
                    var count = inbox.Count;
                    // MailKit lowers Count on an expunge without raising CountChanged.
                    inbox.MessageExpunged += (sender, e) => count--;
                    inbox.CountChanged += (sender, e) =>
                    {
                        var handler = _newMessage;
                        if (inbox.Count > count && handler != null)
                            handler(this, new IdleMessageEventArgs());
                        count = inbox.Count;
                    };
                    while (!token.IsCancellationRequested)
                    {
                        // Servers may drop an IDLE after 30 minutes, so it is renewed sooner.
                        using (var done = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            done.CancelAfter(TimeSpan.FromMinutes(9));
                            watcher.Idle(done.Token);
                        }
                    }
                    watcher.Disconnect(true);
                }
            }
            catch (Exception)
            {
                var handler = IdleError;
                if (!token.IsCancellationRequested && handler != null)
                    handler(this, new IdleErrorEventArgs());
            }
        }
    }
}
