using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using EmailClient.Model;
using EmailClient.ViewModel;

namespace EmailClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainViewModel wm = new MainViewModel();
        private DispatcherTimer _updateTimer;

        public MainWindow()
        {
            InitializeComponent();
            Helpers.Main = this;
            wm.AccountManager = SaveModel.LoadAccountManager();
            wm.AccountManager.Parent = wm;
            DataContext = wm;

            // MakeCurrent ignores an account already marked current, so the saved mark is cleared
            // before the account is made current again, which loads its folders and mails.
            var current = wm.AccountManager.Accounts.FirstOrDefault(n => n.IsCurrent);
            if (current != null)
            {
                current.IsCurrent = false;
                wm.AccountManager.MakeCurrentCommand.Execute(current);
            }
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Called after every account switch: new mail pushed by the server and a timer every
        /// UpdateInterval minutes run UpdateCommand on the UI thread.
        /// </summary>
        public void RegisterModel()
        {
            var model = wm;
            model.ClientModel.ClientNewMessageEvent += (sender, e) => Dispatcher.BeginInvoke(new Action(() => model.UpdateCommand.Execute(null)));

            if (_updateTimer != null)
                _updateTimer.Stop();
            _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(model.ClientModel.LoginModel.UpdateInterval) };
            _updateTimer.Tick += (sender, e) => model.UpdateCommand.Execute(null);
            _updateTimer.Start();

            model.IsModelRegistered = true;
        }

        void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            wm.Save();
            SaveModel.SaveAccountManager(wm.AccountManager);
        }
    }
}
