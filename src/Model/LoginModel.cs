/*
 * Holds one mail account's settings and state as a serializable, change-notifying model for WPF
 * binding. Setters for the two server names, user, display name and password re-run Test, which
 * clears IsTested and sets IsCanTest only when all five are filled. TestCommand uses these
 * settings to log in over IMAP and to send a test message to the account itself. It records the
 * outcomes in IsTested and IsSmtpEnabled and shows both in one message box. StoreFileName and
 * StoreFolderName derive per-account storage names from the server and user.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using S22.Imap;
using MimeKit;


namespace EmailClient.Model
{
    [System.Serializable]
    public class LoginModel : NotifyProperty
    {
        string _inComingMailServer;
        string _outGoingMailServer;
        int _incomingPort;
        int _outgoingPort;
        string _user;
        string _password;
        bool _useSSL;
        string _displayName;
        int _updateInterval;
        int _filterDayInterval;
        bool _isCurrent;
        /// <summary>
        /// Fields marked NonSerialized, here and below, come back with default values after
        /// deserialization; the test command is then rebuilt on first use.
        /// </summary>
        [NonSerialized]
        bool _isSelected;
        bool _isCanTest;
        bool _isTested;
        [NonSerialized]
        bool _isCanDisconnect;
        bool _isEnabled;
        bool _isSmtpEnabled;
        [NonSerialized]
        DelegateCommand _testCommand;

        public bool IsCurrent
        {
            get { return _isCurrent; }
            set { _isCurrent = value; OnPropertyChanged("IsCurrent"); }
        }
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set {
                _displayName = value;
                OnPropertyChanged("DisplayName");
                Test();
            }
        }

        public string Password
        {
            get { return _password; }
            set 
            { 
                _password = value;
                OnPropertyChanged("Password");
                Test();
            }
        }

        public string User
        {
            get { return _user; }
            set
            {
                _user = value;
                OnPropertyChanged("User");
                Test();
            }
        }

        /// <summary>
        /// Ports and UseSSL do not call Test, so changing them leaves IsTested as it was.
        /// </summary>
        public int OutgoingPort
        {
            get { return _outgoingPort; }
            set { _outgoingPort = value; OnPropertyChanged("OutgoingPort");}
        }
        public int IncomingPort
        {
            get { return _incomingPort; }
            set
            {
                _incomingPort = value; OnPropertyChanged("IncomingPort");
            }
        }
        public string InComingMailServer
        {
            get { return _inComingMailServer; }
            set
            {   
                _inComingMailServer = value;
                OnPropertyChanged("InComingMailServer");
                Test();
            }
        }

        public int UpdateInterval
        {
            get { return _updateInterval; }
            // Values below 1 fall back to 5, so 0 becomes 5 while 10 is kept as 10.
            set { _updateInterval = value<1? 5 : value; OnPropertyChanged("UpdateInterval");}
        }
        public int FilterDayInterval
        {
            get { return _filterDayInterval; }
            // Values below 1 fall back to 60, so -3 becomes 60.
            set { _filterDayInterval = value < 1 ? 60 : value; OnPropertyChanged("FilterDayInterval"); }
        }
        public string OutGoingMailServer
        {
            get { return _outGoingMailServer; }
            set
            {
                _outGoingMailServer = value;
                OnPropertyChanged("OutGoingMailServer");
                Test();
            }
        }

        public bool UseSSL
        {
            get { return _useSSL; }
            set
            {
                _useSSL = value;
                OnPropertyChanged("UseSSL");
            }
        }

        /// <summary>
        /// Any change to a checked field invalidates an earlier successful test. Ports are not part
        /// of the check, so a port of 0 still allows testing.
        /// </summary>
        private void Test()
        {
            IsTested = false;

            if (!string.IsNullOrEmpty(_inComingMailServer) &&
                !string.IsNullOrEmpty(_displayName)&&
                !string.IsNullOrEmpty(_outGoingMailServer) && 
                !string.IsNullOrEmpty(_user) && !string.IsNullOrEmpty(_password))
            {
                IsCanTest = true;
            }
            else
            {
                IsCanTest = false;
            }
            
        }
        
        public bool IsCanTest
        {
            get { return _isCanTest; }
            set
            {
                _isCanTest = value; OnPropertyChanged("IsCanTest");
            }
        }
        public bool IsTested
        {
            get { return _isTested; }
            set
            {
                _isTested = value; OnPropertyChanged("IsTested");
            }
        }

        /// <summary>
        /// Raises no PropertyChanged, so bindings do not see changes made after they first read it.
        /// </summary>
        public bool IsCanDisconnect
        {
            get { return _isCanDisconnect; }
            set { _isCanDisconnect = value; }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; OnPropertyChanged("IsEnabled"); }
        }

        public bool IsSmtpEnabled
        {
            get { return _isSmtpEnabled; }
            set { _isSmtpEnabled = value; OnPropertyChanged("IsSmtpEnabled"); }
        }


        /// <summary>
        /// Server and user are lowercased before hashing, so "User" and "user" give the same file
        /// name; the result is null when server or user is null.
        /// </summary>
        public string StoreFileName
        {
            get 
            { 
               return InComingMailServer == null || User ==null? null :  string.Format("{0}_{1}.bin",InComingMailServer.ToLowerInvariant().GetHashCode(), User.ToLowerInvariant().GetHashCode()); 
            }
        }

        /// <summary>
        /// Uses the same two hash values as StoreFileName without the .bin suffix, so an account's
        /// folder and file share a stem.
        /// </summary>
        public string StoreFolderName
        {
            get
            {
                return InComingMailServer == null || User == null ? null : string.Format("{0}_{1}", InComingMailServer.ToLowerInvariant().GetHashCode(), User.ToLowerInvariant().GetHashCode());
            }
        }


        public DelegateCommand TestCommand
        {
            get 
            { 
                // Built once and cached; the action does nothing unless IsCanTest is true.
                return _testCommand ?? (_testCommand = new DelegateCommand(() =>
                {
                    if (IsCanTest)
                    {
                        StringBuilder result=new StringBuilder();
                     
                        try
                        {
                            // Only the IMAP login is checked; the using block disposes the client
                            // before the outgoing test starts.
                            using (var imapclient = new ImapClient(InComingMailServer, IncomingPort, UseSSL, null))
                            {
                                imapclient.Login(User, Password, AuthMethod.Login);
                                // IsTested reflects only the incoming login; the outgoing result
                                // goes to IsSmtpEnabled.
                                IsTested = true;
                                result.Append("Incoming Server: Succesfull");
                                result.Append("\n");
                            }
                        }
                        catch (Exception ex)
                        {
                            IsTested = false;
                            result.Append("Incoming Server: Failed");
                            result.Append("\n");
                    
                            // A rejected login gets a fixed message; any other error, such as a
                            // connection failure, shows the exception's own text.
                            if (ex is InvalidCredentialsException)
                            {
                                result.Append(@"username or password not correct!");
                            }
                            else
                            {
                                result.Append(ex.Message);
                            }
                            result.Append("\n");
                        }
                        // Runs even when the incoming test failed, so both results are reported.
                        try
                        {
                            // Port 465 goes through a MimeKit message and any other port through a
                            // System.Net.Mail message. Both are sent from and to the account's own
                            // user address under the display name.
                            if (OutgoingPort == 465)
                            {
                                var message = new MimeMessage {From = {new MailboxAddress(DisplayName, User)}};

                                message.To.Add(new MailboxAddress(DisplayName, User));
                                message.Subject = "Free Email Client";
                                message.Body = new TextPart("plain") {Text = "Test Message"};

                                Helpers.SendMail(message, this, true);
                            }
                            else
                            {
                                Helpers.SendMail(new MailMessage
                                {
                                    From = new MailAddress(User, DisplayName),
                                    To = {new MailAddress(User, DisplayName)},
                                    Subject = "Free Email Client",
                                    Body = "Test Message"
                                }, this, true);
                            }
                            result.Append("Outgoing Server: Succesfull");
                            IsSmtpEnabled = true;
                        }
                        catch (Exception ex)
                        {
                            IsSmtpEnabled = false;
                            result.Append("Outgoing Server: Failed");
                            result.Append("\n");
                            result.Append(ex.Message);
                        }
                        // Shows one report with the incoming line first, then the outgoing line
                        // and any error text.
                        MessageBox.Show(result.ToString());
                    }
                })); 
            }
        }
     }
}
