/*
 * Shows an edit window for one mail account. It is bound to a field-by-field copy of the given
 * LoginModel, so edits land on the copy and not on the passed-in instance. The password box is
 * copied into the model by hand, and the save button marks the copy enabled and closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using EmailClient.Model;

namespace EmailClient.Controls
{
    /// <summary>
    /// Interaction logic for AccountEdit.xaml
    /// </summary>
    public partial class AccountEdit : Window
    {
        ClientModel clientModel;
        LoginModel loginmodel;
        public AccountEdit(ClientModel cm, LoginModel lm)
        {
            InitializeComponent();
            clientModel = cm;
            // Each assignment runs the copy's setters, so the server, user, name and password
            // setters also re-run its Test check. IsTested, IsSmtpEnabled, IsCurrent and
            // IsSelected keep their defaults on the copy.
            loginmodel = new LoginModel
                             {
                                 Password = lm.Password,
                                 IncomingPort = lm.IncomingPort,
                                 OutgoingPort = lm.OutgoingPort,
                                 InComingMailServer = lm.InComingMailServer,
                                 OutGoingMailServer = lm.OutGoingMailServer,
                                 DisplayName = lm.DisplayName,
                                 IsCanDisconnect = lm.IsEnabled,
                                 UseSSL = lm.UseSSL,
                                 User = lm.User,
                                 UpdateInterval =lm.UpdateInterval,
                                 FilterDayInterval = lm.FilterDayInterval
                                 
                                 
                             };
            
            DataContext = loginmodel;
            _pass.Password = loginmodel.Password;
            _pass.PasswordChanged += _pass_PasswordChanged;
        }

        void _pass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            loginmodel.Password = _pass.Password;
        }

        private void _savebtn_Click(object sender, RoutedEventArgs e)
        {
            loginmodel.IsEnabled = true;
            Close();
        }
    }
}
