/*
 * Runs ClientModel against the shared Dovecot server: logging in, the retry and cancellation rules
 * of Work, and the event raised when mail reaches the inbox. Each test that logs in ends with
 * LogOut.
 */
using System;
using System.Threading;
using EmailClient.Model;
using MailKit;
using MimeKit;
using Xunit;

namespace EmailClient.Tests
{
    /// <summary>
    /// Joins the Dovecot collection, so xUnit starts the one DovecotServer instance before these
    /// tests and passes it into the constructor.
    /// </summary>
    [Collection("Dovecot")]
    public class ClientModelTests
    {
        readonly DovecotServer _server;

        public ClientModelTests(DovecotServer server)
        {
            _server = server;
        }

        [Fact]
        public void ClientLogsInAndRecordsIdleSupportButStaysNullForAWrongPassword()
        {
            // Assigning LoginModel alone leaves Client connected and authenticated, as the asserts
            // right after show.
            var model = new ClientModel { LoginModel = _server.Login("secret") };
            Assert.True(model.Client.Authed);
            Assert.True(model.IsSupportingIdle);
            model.LogOut();

            var refused = new ClientModel { LoginModel = _server.Login("wrong") };
            // A refused password leaves Client null instead of throwing from the setter.
            Assert.Null(refused.Client);
        }

        [Fact]
        public void WorkRebuildsTheClientAndRetriesOnceAfterAFailure()
        {
            var model = new ClientModel { LoginModel = _server.Login("secret") };
            var first = model.Client;
            int runs = 0;
            bool succeeded = false;
            model.Work(() =>
            {
                // Run 1 throws and run 2 succeeds, so the asserts expect two runs, success called
                // and a new Client in place of first.
                if (++runs == 1)
                    throw new InvalidOperationException();
            }, CancellationToken.None, () => succeeded = true, ex => Assert.Fail("fail ran"));

            Assert.Equal(2, runs);
            Assert.True(succeeded);
            Assert.NotSame(first, model.Client);
            model.LogOut();
        }

        [Fact]
        public void WorkReportsTheSecondFailureAndNothingOnceCancelled()
        {
            // No LoginModel is set here, yet Work still calls the action twice and passes the
            // second failure, the very instance thrown, to fail.
            var model = new ClientModel();
            var error = new InvalidOperationException();
            int runs = 0;
            Exception failed = null;
            model.Work(() => { runs++; throw error; }, CancellationToken.None, () => Assert.Fail("success ran"), ex => failed = ex);
            Assert.Equal(2, runs);
            Assert.Same(error, failed);

            // Work swallows what success throws once cancelled, so the calls are counted, not failed.
            var cancelled = new CancellationToken(true);
            runs = 0;
            int reported = 0;
            model.Work(() => { runs++; throw error; }, cancelled, () => reported++, ex => reported++);
            model.Work(() => runs++, cancelled, () => reported++, ex => reported++);
            // One run per call, 1 + 1 = 2, shows that a cancelled token stops the retry, and
            // reported staying 0 shows that neither callback ran.
            Assert.Equal(2, runs);
            Assert.Equal(0, reported);
        }

        [Fact]
        public void MailAppendedToTheInboxRaisesClientNewMessageEvent()
        {
            var model = new ClientModel { LoginModel = _server.Login("secret") };
            var arrived = new ManualResetEventSlim();
            model.ClientNewMessageEvent += (sender, e) => arrived.Set();
            Assert.NotNull(model.Client);
            // The watch starts on its own connection; give it time to open the inbox.
            Thread.Sleep(1500);

            // Mail is appended over a separate connection as the same user, the way another client
            // would deliver it.
            using (var client = new MailKit.Net.Imap.ImapClient())
            {
                client.Connect("127.0.0.1", 1143, MailKit.Security.SecureSocketOptions.None);
                client.Authenticate("tester", "secret");
                var message = new MimeMessage { Subject = "Pushed", Body = new TextPart("plain") { Text = "Hello" } };
                message.From.Add(new MailboxAddress("Sender", "sender@example.com"));
                client.Inbox.Append(new AppendRequest(message));
                client.Disconnect(true);
            }

            // The event comes from the watch's own thread, so the test blocks on the reset event
            // for up to 15 seconds instead of checking a flag.
            Assert.True(arrived.Wait(TimeSpan.FromSeconds(15)));
            model.LogOut();
        }
    }
}
