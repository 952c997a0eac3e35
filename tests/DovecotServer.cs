/*
 * Gives the tests a real IMAP server of their own. The constructor lays out a fresh temporary
 * folder, writes a users file and a config made from the template beside the test binaries, starts
 * dovecot, and returns only once port 1143 accepts connections. DovecotCollection makes xUnit
 * share one instance across the collection and dispose it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using EmailClient.Model;
using Xunit;

namespace EmailClient.Tests
{
    /// <summary>
    /// Starts a Dovecot IMAP server on 127.0.0.1:1143 from dovecot.conf in a temporary folder, with
    /// the one user tester:secret, and stops it when the tests end.
    /// </summary>
    public class DovecotServer : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps a run from sharing mail or state left by an earlier run.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dovecot-" + Guid.NewGuid().ToString("N"));

        string Conf { get { return Path.Combine(_dir, "dovecot.conf"); } }

        public DovecotServer()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "run"));
            Directory.CreateDirectory(Path.Combine(_dir, "state"));
            Directory.CreateDirectory(Path.Combine(_dir, "mail"));
            File.WriteAllText(Path.Combine(_dir, "users"), "tester:{PLAIN}secret\n");
            // Every DIR in the template becomes this instance's folder.
            File.WriteAllText(Conf, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dovecot.conf")).Replace("DIR", _dir));
            Run("chown", "-R nobody:nogroup " + Path.Combine(_dir, "mail"));
            Run("dovecot", "-c " + Conf);
            // Polls the port every 200 ms; the 101st refused attempt, about 20 seconds in,
            // rethrows the SocketException.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 1143))
                        return;
                }
                catch (SocketException)
                {
                    if (i == 100)
                        throw;
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Only the password varies, so tests can ask for a login the server refuses.
        /// </summary>
        public LoginModel Login(string password)
        {
            return new LoginModel
            {
                DisplayName = "Tester",
                InComingMailServer = "127.0.0.1",
                OutGoingMailServer = "127.0.0.1",
                IncomingPort = 1143,
                User = "tester",
                Password = password,
                IsEnabled = true
            };
        }

        public void Dispose()
        {
            Run("doveadm", "-c " + Conf + " stop");
        }

        /// <summary>
        /// Waits for each command to exit, so each step finishes before the next one begins.
        /// </summary>
        static void Run(string command, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }
    }

    [CollectionDefinition("Dovecot")]
    public class DovecotCollection : ICollectionFixture<DovecotServer> { }
}
