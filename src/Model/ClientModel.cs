/*
 * Holds one account's settings and a shared IMAP client, creating and logging in the client on
 * demand and rebuilding it after errors. Client and InitializeClient guard the instance with one
 * lock. Work runs each operation under a second lock, and on failure it rebuilds the client and
 * retries once before calling the fail callback. The client and the event are excluded from
 * serialization, so a deserialized ClientModel builds a new connection on its first Client access,
 * while the settings and the IDLE flag persist.
 */
using System;
using S22.Imap;
using EmailClient.Model;
using EmailClient.ViewModel;
using System.Threading;
namespace EmailClient.Model
{
    [Serializable]
    public class ClientModel
    {
        /// <summary>
        /// Guards creation, login and replacement of _client.
        /// </summary>
        private object _initializelock = new object();
        /// <summary>
        /// Serialises every Work process, so only one IMAP operation runs at a time through Work.
        /// </summary>
        private object _this = new object();
        private LoginModel _loginModel;
        [NonSerialized]
        private ImapClient _client;
 
        public LoginModel LoginModel
        {
            // Lazily created defaults: SSL on, port 993 incoming and 587 outgoing, update interval
            // 5.
            get { return _loginModel ?? (_loginModel = new LoginModel() { UseSSL=true,
                                                                          IncomingPort=993,
                                                                          OutgoingPort=587,
                                                                          UpdateInterval=5,
                                                                          IsCanTest=true}); }
            set { _loginModel = value; }
        }

        /// <summary>
        /// Null until the first successful connection asks the server about IDLE; the answer is
        /// then kept, and serialized, instead of being asked again.
        /// </summary>
        public bool? IsSupportingIdle { get; set; }

        public ImapClient Client
        {
            get
            {
                // A failed InitializeClient leaves the client null, so this getter can return null
                // and callers must expect that. The lock keeps a re-initialisation on another
                // thread from replacing the client between the checks.
                lock (_initializelock)
                {
                    if (_client == null)
                    {
                        InitializeClient();
                    }

                    if (_client != null)
                    {
                        if (!_client.Authed)
                        {
                            // A failing Login here is not caught, so the exception reaches the
                            // caller; inside Work that starts the rebuild-and-retry path.
                            _client.Login(this.LoginModel.User, this.LoginModel.Password, AuthMethod.Login);
                        }
                    }
                    return _client;
                }
            }
        }


        public void InitializeClient()
        {
            lock (_initializelock)
            {
                if (_client != null)
                {
                    // Disposing first means each call replaces an existing connection, not just a
                    // missing one.
                    _client.Dispose();
                    _client = null;
                }

                try
                {
                   _client = new ImapClient(this.LoginModel.InComingMailServer,
                                               this.LoginModel.IncomingPort,
                                               this.LoginModel.UseSSL,
                                               null);                   

                   if (!_client.Authed)
                   {
                       _client.Login(this.LoginModel.User,
                                   this.LoginModel.Password,
                                   AuthMethod.Login);
                   }

                    if (IsSupportingIdle == null)
                    {
                        IsSupportingIdle = _client.Supports("IDLE");
                    }

                   if (IsSupportingIdle == true)
                   {
                       // NewMessage is wired only when IDLE is supported; IdleError is always
                       // wired and rebuilds the client.
                       _client.NewMessage += _client_NewMessage;
                   }
                   _client.IdleError += _client_IdleError;
                }
                catch (Exception ex)
                {
                    // Errors are only traced; the half-made client is disposed, the client stays
                    // null and the next Client access tries again.
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                    if (_client != null)
                        _client.Dispose();
                    _client = null ;
                }
            }
        }

        /// <summary>
        /// Does not take _initializelock; the next Client access creates and logs in a fresh
        /// client.
        /// </summary>
        public void LogOut()
        {
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
        }

        /// <summary>
        /// Not serialized, so subscribers must attach again after loading.
        /// </summary>
        [field: NonSerialized]
        public event Action<object, IdleMessageEventArgs> ClientNewMessageEvent;
    

        public void ClientNewMessageAction(object sender, IdleMessageEventArgs e)
        {
            if(ClientNewMessageEvent != null)
            {
                ClientNewMessageEvent(sender, e);
            }
        }

        void _client_IdleError(object sender, IdleErrorEventArgs e)
        {
            InitializeClient();
        }

        void _client_NewMessage(object sender, IdleMessageEventArgs e)
        {
            ClientNewMessageAction(sender, e);
        }

        /// <summary>
        /// Runs process under the operation lock, then runs success outside it unless the token was
        /// cancelled. Any exception from process or success, when not cancelled, rebuilds the
        /// client. With reStartIfFails true, Work then calls itself once more with it false, so at
        /// most two attempts are made before fail receives the second exception.
        /// </summary>
        public void Work(Action process,CancellationToken token, 
                         Action success=null, 
                         Action<Exception> fail=null,
                         bool reStartIfFails = true)
        {
            try
            {
                lock (_this)
                {
                    process();
                }

                if (token.IsCancellationRequested)
                {
                    return;
                }

                if (success != null)
                {
                    success();
                }
            }
            catch (Exception e)
            {
                // A cancelled operation ends silently: no rebuild, no retry and no fail callback.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                //重新初始化ClientModel
                // Under the operation lock, so that another thread's running process keeps its
                // client until it ends.
                lock (_this)
                {
                    this.InitializeClient();
                }
                

                if (!reStartIfFails)
                {
                    if (fail != null)
                    {
                        fail(e);
                    }
                }
                else
                {
                    Work(process, token, success, fail, false);
                }
            }
        }
    }
}
