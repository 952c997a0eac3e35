using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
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
            // before the account is made current again, which loads its folders and mails and
            // refreshes them from the server.
            var current = wm.AccountManager.Accounts.FirstOrDefault(n => n.IsCurrent);
            if (current != null)
            {
                current.IsCurrent = false;
                wm.AccountManager.MakeCurrentwitUpdateCommand.Execute(current);
            }
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Called after every account switch, edit or deletion: new mail pushed by the server and a
        /// timer every UpdateInterval minutes run UpdateCommand on the UI thread, unless a refresh
        /// is already running, since UpdateCommand would cancel it.
        /// </summary>
        public void RegisterModel()
        {
            var model = wm;
            Action update = () => { if (!model.IsUpdating) model.UpdateCommand.Execute(null); };
            model.ClientModel.ClientNewMessageEvent += (sender, e) => Dispatcher.BeginInvoke(update);
            if (!model.IsModelRegistered)
                model.ShowNotifyEvent += ShowNotify;

            if (_updateTimer != null)
                _updateTimer.Stop();
            _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(model.ClientModel.LoginModel.UpdateInterval) };
            _updateTimer.Tick += (sender, e) => update();
            _updateTimer.Start();

            model.IsModelRegistered = true;
        }

        /// <summary>
        /// Restores the window if it is minimized and brings it to the front.
        /// </summary>
        public void BringToFront()
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        void ShowNotify()
        {
            var balloon = (FrameworkElement)FindResource("NotifyBalloon");
            balloon.DataContext = wm;
            _tray.ShowCustomBalloon(balloon, PopupAnimation.Slide, 10000);
        }

        /// <summary>
        /// NotifyMailView lists the mails themselves, so the command gets each one wrapped.
        /// </summary>
        void NotifyMail_Click(object sender, RoutedEventArgs e)
        {
            var mail = (MailViewModel)((FrameworkElement)sender).DataContext;
            wm.NotifyViewModel.SelectNotifyMailCommand.Execute(new NotifyMailModel(mail));
            _tray.CloseBalloon();
            BringToFront();
        }

        void Search_GotFocus(object sender, RoutedEventArgs e)
        {
            wm.SearchModel.IsTouchedtoText = true;
        }

        void Search_LostFocus(object sender, RoutedEventArgs e)
        {
            wm.SearchModel.IsTouchedtoText = false;
        }

        void Search_KeyUp(object sender, KeyEventArgs e)
        {
            wm.SearchModel.PreviewKeyUp(sender, e);
        }

        void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            wm.Save();
            SaveModel.SaveAccountManager(wm.AccountManager);
        }
    }
}
