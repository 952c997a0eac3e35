/*
 * Keeps the list of mail accounts and switches the application between them. Only the account list
 * is serialized. The current and selected accounts, the parent view model and every command are
 * non-serialized, and the commands are rebuilt lazily after loading. Making an account current
 * builds a fresh MainViewModel for its login and installs it as Helpers.Main.wm and as the
 * DataContext, while the previous one is saved and logged out on a background task. Parent must
 * point to the active MainViewModel before the create or edit commands run, since they pass its
 * ClientModel to the editor.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using EmailClient.ViewModel;
using System.Collections.Generic;
using System.Windows.Controls;
using System.IO;
using System.Threading.Tasks;

namespace EmailClient.Model
{
    [Serializable]
    public class AccountManager : NotifyProperty
    {
        [NonSerialized]
        private LoginModel _currentAccount;
        [NonSerialized]
        private LoginModel _selectedAccount;
        /// <summary>
        /// The only serialized field. If it is null after loading, the first read of Accounts
        /// replaces it with an empty collection.
        /// </summary>
        private ObservableCollection<LoginModel> _accounts;
        /// <summary>
        /// Set by MakeCurrentCommand and DeleteAccountCommand to the MainViewModel they install;
        /// null after deserialization until assigned.
        /// </summary>
        [NonSerialized]
        public MainViewModel _parent;


        public MainViewModel Parent { get { return _parent; } set { _parent = value; } }

        public LoginModel SelectedAccount { get { return _selectedAccount; } set { _selectedAccount = value; OnPropertyChanged("SelectedAccount"); } }

        public LoginModel CurrentAccount { get { return _currentAccount; } set { _currentAccount = value; OnPropertyChanged("CurrentAccount"); } }

        public ObservableCollection<LoginModel> Accounts
        {
            get { return _accounts ?? (_accounts = new ObservableCollection<LoginModel>()); }
            set { _accounts = value; }
        }

        [NonSerialized]
        private DelegateCommand _createAccountCommand;

        /// <summary>
        /// Opens the account editor on a new login filled with defaults, then adds the result
        /// unless its User duplicates an existing account. The first account added to an empty list
        /// is made current at once.
        /// </summary>
        public DelegateCommand CreateAccountCommand
        {
            get
            {
                return _createAccountCommand ?? (_createAccountCommand = new DelegateCommand(

                        () =>
                        {
                            var login = new LoginModel();
                            // Ports 993 and 587 are the standard IMAP-over-TLS and SMTP submission
                            // ports.
                            login.UseSSL = true;
                            login.IncomingPort = 993;
                            login.OutgoingPort = 587;
                            login.UpdateInterval = 10;
                            login.IsCanTest = true;
                            login.FilterDayInterval = 60;

                            var win = new Controls.AccountEdit(Parent.ClientModel, login);

                            // Only a non-null dialog result is required here; whether anything is
                            // added then depends on IsEnabled of the edited login.
                            if (win.ShowDialog().HasValue)
                            {
                                var acc = (LoginModel)win.DataContext;

                                // Duplicates are matched on User by exact string comparison; a
                                // match shows a message and adds nothing.
                                if (Accounts.Any(n => n.User == acc.User))
                                {
                                    System.Windows.MessageBox.Show("account already exist!");
                                    return;
                                }

                                if (acc.IsEnabled)
                                {
                                    Accounts.Add(acc);
                                    // Count == 1 means the list was empty before this add, so the
                                    // new account becomes current; with two or more accounts the
                                    // current one stays.
                                    if (Accounts.Count == 1)
                                    {
                                        MakeCurrentCommand.Execute(Accounts[0]);
                                    }
                                }
                            }
                        })
                    );

            }
        }

        [NonSerialized]
        private DelegateCommand<LoginModel> _selectAccountCommand;

        /// <summary>
        /// Makes d the only selected account: every other account with IsSelected is cleared before
        /// d is flagged. An already selected d is left alone, and d must not be null because its
        /// IsSelected is read first.
        /// </summary>
        public DelegateCommand<LoginModel> SelectAccountCommand
        {
            get
            {
                return _selectAccountCommand ?? (_selectAccountCommand = new DelegateCommand<LoginModel>(

                        (d) =>
                        {
                            if (!d.IsSelected)
                            {
                                foreach (var item in Accounts.Where(n => n.IsSelected))
                                {
                                    item.IsSelected = false;
                                }
                                SelectedAccount = d;
                                d.IsSelected = true;
                            }
                        })
                    );

            }
        }

        [NonSerialized]
        private DelegateCommand<LoginModel> _makeCurrentCommand;

        /// <summary>
        /// Switches the application to the given login. Nothing happens if it is already current;
        /// otherwise every other IsCurrent flag is cleared first, so at most one account in the
        /// list is current.
        /// </summary>
        public DelegateCommand<LoginModel> MakeCurrentCommand
        {
            get
            {
                return _makeCurrentCommand ?? (_makeCurrentCommand = new DelegateCommand<LoginModel>(

                        (login) =>
                        {
                            if (!login.IsCurrent)
                            {


                                foreach (var item in Accounts.Where(n => n.IsCurrent))
                                {
                                    item.IsCurrent = false;
                                }
                                CurrentAccount = login;
                                login.IsCurrent = true;
                                // The outgoing view model is captured before Helpers.Main.wm is
                                // replaced, so the background save and logout act on it and not on
                                // the new one. A disabled login is neither saved nor logged out
                                // here.
                                var crnt = Helpers.Main.wm;
                                if (crnt.ClientModel.LoginModel.IsEnabled)
                                {
                                    // The save and logout run on a worker thread and may still be
                                    // running while the new model loads below.
                                    Task.Factory.StartNew(() =>
                                        {
                                            crnt.Save();
                                            crnt.ClientModel.LogOut();
                                        });


                                }



                                // The new view model is wired to this manager and given a fresh
                                // ClientModel before Load. It is published to Helpers.Main.wm
                                // before the DataContext is set and RegisterModel is called.
                                var newmodel = new MainViewModel();
                                Parent = newmodel;
                                newmodel.AccountManager = this;
                                newmodel.ClientModel = new ClientModel()
                                {
                                    LoginModel = login
                                };

                                newmodel.Load(login);
                                Helpers.Main.wm = newmodel;

                                Helpers.Main.DataContext = Helpers.Main.wm;





                                Helpers.Main.RegisterModel();

                                // Opens the folder whose Name equals DefaultMailBox; if none
                                // matches, no folder is selected.
                                var defaultFolder = newmodel.Folders.Where(n => n.Name == newmodel.DefaultMailBox).FirstOrDefault();

                                if (defaultFolder != null)
                                    newmodel.SelectFolderCommand.Execute(defaultFolder);


                            }
                        })
                    );

            }
        }


        [NonSerialized]
        private DelegateCommand<LoginModel> _editAccountCommand;

        /// <summary>
        /// Opens the editor on an existing login. An enabled result inherits d's selected and
        /// current flags and replaces d, ending up at the end of the list. A disabled result leaves
        /// the list unchanged.
        /// </summary>
        public DelegateCommand<LoginModel> EditAccountCommand
        {
            get
            {
                return _editAccountCommand ?? (_editAccountCommand = new DelegateCommand<LoginModel>(

                        (d) =>
                        {
                            var win = new Controls.AccountEdit(Parent.ClientModel, d);
                            if (win.ShowDialog().HasValue)
                            {
                                var acc = (LoginModel)win.DataContext;
                                if (acc.IsEnabled)
                                {

                                    if (d.IsSelected)
                                        acc.IsSelected = true;
                                    if (d.IsCurrent)
                                        acc.IsCurrent = true;

                                    Accounts.Remove(d);
                                    Accounts.Add(acc);
                                    // The edited account always becomes the selected one, even if
                                    // d was not selected.
                                    SelectedAccount = acc;


                                    if (acc.IsCurrent)
                                    {
                                        CurrentAccount = acc;
                                        // A running update is cancelled before the client is
                                        // rebuilt with the edited login. The old client is logged
                                        // out and the new one registered for push and the timer.
                                        if (Parent.IsUpdating)
                                            Parent.tokenSource.Cancel();

                                        Task.Factory.StartNew(Parent.ClientModel.LogOut);
                                        // Only the client is rebuilt; the Parent view model and
                                        // its loaded folders are kept.
                                        Parent.ClientModel = new ClientModel()
                                        {
                                            LoginModel = acc

                                        };
                                        Helpers.Main.RegisterModel();
                                    }
                                }
                            }

                        })
                    );

            }
        }



        [NonSerialized]
        private DelegateCommand<LoginModel> _deleteAccountCommand;

        /// <summary>
        /// Removes an account and clears the selection. If the account was current, the first
        /// remaining account becomes current, or an empty MainViewModel is installed when none
        /// remain. In every case the account's store file and folder under SaveModel.BaseDir are
        /// then deleted.
        /// </summary>
        public DelegateCommand<LoginModel> DeleteAccountCommand
        {
            get
            {
                return _deleteAccountCommand ?? (_deleteAccountCommand = new DelegateCommand<LoginModel>(

                        (d) =>
                        {

                            Accounts.Remove(d);
                            SelectedAccount = null;
                            if (CurrentAccount == d)
                            {
                                CurrentAccount = null;
                                if (Accounts.Count > 0)
                                {
                                    // Disabled, the deleted account is not saved by
                                    // MakeCurrentCommand over the store file deleted below, so
                                    // its work is cancelled and it is logged out here.
                                    d.IsEnabled = false;
                                    Helpers.Main.wm.tokenSource.Cancel();
                                    Task.Factory.StartNew(Helpers.Main.wm.ClientModel.LogOut);
                                    MakeCurrentCommand.Execute(Accounts[0]);
                                }
                                else
                                {
                                    // With no accounts left, the old client is logged out without
                                    // a save and replaced by a view model that has no client.
                                    Task.Factory.StartNew(Helpers.Main.wm.ClientModel.LogOut);
                                    Helpers.Main.wm = new MainViewModel()
                                    {
                                        AccountManager = this
                                    };

                                    Parent = Helpers.Main.wm;
                                    Helpers.Main.DataContext = Helpers.Main.wm;
                                    Helpers.Main.RegisterModel();
                                }

                            }



                            var fileName = Path.Combine(SaveModel.BaseDir, d.StoreFileName);
                            var folderName = Path.Combine(SaveModel.BaseDir, d.StoreFolderName);

                            // Deletion errors are swallowed, so a file or folder that cannot be
                            // removed stays on disk while the account is already gone from the
                            // list.
                            if (File.Exists(fileName))
                            {
                                try
                                {
                                    File.Delete(fileName);
                                }
                                catch { }
                            }


                            if (Directory.Exists(folderName))
                            {
                                try
                                {
                                    Directory.Delete(folderName, true);
                                }
                                catch { }
                            }

                        })
                    );

            }
        }



        [NonSerialized]
        private DelegateCommand<LoginModel> _makeCurrentwitUpdateCommand;

        /// <summary>
        /// Makes d current and then runs an update. MakeCurrentCommand sets Parent to the new view
        /// model, so the update runs on that model; if d was already current, it runs on the
        /// existing Parent.
        /// </summary>
        public DelegateCommand<LoginModel> MakeCurrentwitUpdateCommand
        {
            get
            {
                return _makeCurrentwitUpdateCommand ?? (_makeCurrentwitUpdateCommand = new DelegateCommand<LoginModel>(

                        (d) =>
                        {
                            MakeCurrentCommand.Execute(d);
                            Parent.UpdateCommand.Execute(null);
                        })
                    );

            }
        }



    }
}
