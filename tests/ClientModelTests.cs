using EmailClient.Model;
using Xunit;

namespace EmailClient.Tests
{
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
            var model = new ClientModel { LoginModel = _server.Login("secret") };
            Assert.True(model.Client.Authed);
            Assert.True(model.IsSupportingIdle);
            model.LogOut();

            var refused = new ClientModel { LoginModel = _server.Login("wrong") };
            Assert.Null(refused.Client);
        }
    }
}
