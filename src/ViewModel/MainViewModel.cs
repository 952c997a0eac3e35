/*
 * Drives the main mail window: it holds the folder tree with its mails and exposes the commands a
 * view binds to for selecting folders, changing flags, moving, deleting, composing and sending
 * mail. Server calls go through ClientModel.Work, mostly on background tasks, and results reach
 * the bound collections through the WPF dispatcher. UpdateCommand syncs the folder list with the
 * IMAP server, then syncs each folder's mails within the configured day window, fetching only UIDs
 * not yet held locally. The shared tokenSource lets a repeat press of UpdateCommand, or Save,
 * cancel running work. Save and Load persist the folder tree through SaveModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Net.Security;
using S22.Imap;
using System.Net.Mail;
using MimeKit;
using System.IO;
using System.Windows.Data;
using H.NotifyIcon;
using MimeKit.Encodings;


namespace EmailClient.ViewModel
{
    /// <summary>
    /// Other view models reach back to this one through their Parent reference, as the SearchModel,
    /// AccountManager, folder and new-message initializers here show.
    /// </summary>
    public class MainViewModel : NotifyProperty
    {
        private ObservableCollection<FolderViewModel> _folders;
        /// <summary>
        /// The getter creates an empty collection on first read, so bindings get a collection
        /// rather than null. Setting it replaces the whole collection and raises a change notice,
        /// which is how Load swaps in the saved tree.
        /// </summary>
        public ObservableCollection<FolderViewModel> Folders
        {
            get { return _folders ?? (_folders = new ObservableCollection<FolderViewModel>()); }
            set
            {
                _folders = value;
                OnPropertyChanged("Folders");
            }
        }

        private Model.ClientModel _clientmodel;
        /// <summary>
        /// Created on first read. The setter raises no change notice, so a binding on ClientModel
        /// is not told when it is replaced.
        /// </summary>
        public Model.ClientModel ClientModel
        {
            get {
                return _clientmodel ?? (_clientmodel = new Model.ClientModel());
            }
            set
            {
                _clientmodel = value;
            }
        }

        private Model.NotifyViewModel _notifyViewModel;

        /// <summary>
        /// Created on first read. _setNewMessageNotify fills its NotifyMailView.
        /// </summary>
        public Model.NotifyViewModel NotifyViewModel
        {
            get {
                if (_notifyViewModel == null)
                {
                    _notifyViewModel = new Model.NotifyViewModel();
                }

                return _notifyViewModel;
            }
            set { 
                _notifyViewModel = value;
            }
        }
        
        /// <summary>
        /// Search model
        /// </summary>
        private Model.SearchModel _searchModel;
        /// <summary>
        /// On first read the getter assigns through the setter, so creating the SearchModel also
        /// raises PropertyChanged. Parent is set to this view model.
        /// </summary>
        public Model.SearchModel SearchModel
        {
            get { return _searchModel ?? (SearchModel = new Model.SearchModel{Parent=this}); }
            set
            {
                _searchModel = value;
                OnPropertyChanged("SearchModel");
            }
        }

        private string _defaultMailBox;
        /// <summary>
        /// Without an explicit value it looks for a folder named inbox, ignoring case, and caches
        /// that folder's own spelling, so a server folder "INBOX" yields "INBOX". If no such folder
        /// exists it returns an empty string and caches nothing, so the lookup runs again on the
        /// next read, for example after a refresh has added the folder.
        /// </summary>
        public string DefaultMailBox
        {
            get
            {
                if (!string.IsNullOrEmpty(_defaultMailBox))
                    return _defaultMailBox;
                var folder = Folders.Where(n => n.Name.ToLowerInvariant()=="inbox").FirstOrDefault();
                if (folder!=null)
                    return _defaultMailBox=folder.Name;
                else
                    return string.Empty;

            }
            set
            {
                _defaultMailBox = value;
            }
        }

        /// <summary>
        /// Gets or the selected folder.
        /// </summary>
        private FolderViewModel _selectedFolder;
        /// <summary>
        /// The mail commands below act on this folder's mails. SelectFolderCommand sets it and
        /// keeps the IsSelected flags in step with it.
        /// </summary>
        public FolderViewModel SelectedFolder
        {
            get { return _selectedFolder; }
            set
            {
                _selectedFolder = value;
                OnPropertyChanged("SelectedFolder");
            }
        }

        private DelegateCommand<FolderViewModel> _selectFolderCommand;
        public DelegateCommand<FolderViewModel> SelectFolderCommand
        {
            get
            {
                // Running it on a folder that is already selected does nothing. Otherwise search
                // mode is switched off, and each folder currently flagged selected is cleared: its
                // mails lose their marks and selection, and its SelectedMail is reset. Only then
                // is the new folder flagged and made SelectedFolder, so marked mails from the old
                // folder are not left marked.
                return _selectFolderCommand ?? (_selectFolderCommand = new DelegateCommand<FolderViewModel>(e =>
                {
                    if (!e.IsSelected)
                    {
                        //Reset the seach status
                        if (SearchModel.IsEnabled)
                        {
                            SearchModel.IsEnabled = false;
                        }
                        
                        var lastselectedfolders = Folders.Where(n => n.IsSelected);
                        if (lastselectedfolders != null)
                        {
                            foreach (var lf in lastselectedfolders)
                            {
                                lf.IsSelected = false;
                                foreach (var markedmail in lf.Mails.Where(m => m.IsMarked))
                                {
                                    markedmail.IsMarked = false;
                                }
                                foreach (var selectedmail in lf.Mails.Where(m=>m.IsSelected))
                                {
                                    selectedmail.IsSelected = false;
                                }
                                lf.SelectedMail = null;
                            }
                        }
                        e.IsSelected = true;
                        SelectedFolder = e;
                    }
                }));
            }
        }

        [NonSerialized()]
        private bool _isShownMessageEditor;
        /// <summary>
        /// Shows or hides the compose editor. ShowMessageEditorCommand and the reply command set
        /// it; CancelMessageEditorCommand clears it.
        /// </summary>
        public bool IsShownMessageEditor
        {
            get { return _isShownMessageEditor; }
            set
            {
                _isShownMessageEditor = value;
                OnPropertyChanged("IsShownMessageEditor");
            }
        }

        private NewMessageViewModel _newMessageViewModel;
        /// <summary>
        /// Holds the draft. Each compose or reply creates a fresh one, so a cancelled draft is not
        /// reused.
        /// </summary>
        public NewMessageViewModel NewMessageViewModel
        {
            get { return _newMessageViewModel; }
            set
            {
                _newMessageViewModel = value;
                OnPropertyChanged("NewMessageViewModel");
            }
        }

        private bool _isUpdating;
        /// <summary>
        /// True while a refresh started by UpdateCommand runs. It also decides whether the next
        /// UpdateCommand starts a refresh or cancels the running one.
        /// </summary>
        public bool IsUpdating
        {
            get { return _isUpdating; }
            set
            {
                _isUpdating = value;
                OnPropertyChanged("IsUpdating");
            }
        }

        private bool _hasSpamMail;
        public bool HasSpamMail
        {
            get { return _hasSpamMail; }
            set
            {
                _hasSpamMail = value;
                OnPropertyChanged("HasSpamMail");
            }
        }

        private bool _isCreateNewFolder;
        /// <summary>
        /// Shows the new-folder prompt. CreateNewFolderCallCommand opens it, and
        /// CreateNewFolderCommand closes it after any attempt.
        /// </summary>
        public bool IsCreateNewFolder
        {
            get
            {
                return _isCreateNewFolder;
            }
            set
            {
                _isCreateNewFolder = value;
                OnPropertyChanged("IsCreateNewFolder");
            }
        }

        private DelegateCommand _createNewFolderCallCommand;
        public DelegateCommand CreateNewFolderCallCommand
        {
            get
            {
                // The prompt opens only while the current LoginModel is enabled. Most commands
                // here are gated on the same flag.
                return _createNewFolderCallCommand ?? (_createNewFolderCallCommand = new DelegateCommand(() =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        IsCreateNewFolder = true;
                    }
                }));
            }
        }

        private DelegateCommand _unReadMailCommand;
        public DelegateCommand UnreadMailCommand
        {
            get
            {
                // Acts on each mail in SelectedFolder that is selected or marked. Seen is dropped
                // from the local flag list and IsUnSeen is set at once, so the UI changes before
                // the server answers. Then one background task per mail sends the whole local flag
                // list with SetMessageFlags, for that UID in the mail's own folder, so the
                // server's flags are set to match the list.
                return _unReadMailCommand ?? (_unReadMailCommand = new DelegateCommand(() =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        foreach (var mail in SelectedFolder.Mails.Where(n => n.IsSelected || n.IsMarked))
                        {
                            mail.MessageFlags.Remove(MessageFlag.Seen);
                            mail.IsUnSeen = true;
                            Task.Factory.StartNew(() =>
                            {
                                ClientModel.Work(() =>
                                {
                                    ClientModel.Client.SetMessageFlags(mail.Uid, mail.Parent.Name, mail.MessageFlags.ToArray());
                                }, tokenSource.Token, null, null, true);
                            });
                        }
                    }
                }));
            }
        }

        private DelegateCommand _readMailCommand;
        public DelegateCommand ReadMailCommand
        {
            get
            {
                // Mirrors UnreadMailCommand. Seen is added only if absent, so the list never holds
                // it twice. Example: flags [Flagged] become [Flagged, Seen], and that pair is what
                // gets written to the server.
                return _readMailCommand ?? (_readMailCommand = new DelegateCommand(() =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        foreach (var mail in SelectedFolder.Mails.Where(n => n.IsSelected || n.IsMarked))
                        {
                            if (!mail.MessageFlags.Contains(MessageFlag.Seen))
                            {
                                mail.MessageFlags.Add(MessageFlag.Seen);
                            }
                            mail.IsUnSeen = false;
                            Task.Factory.StartNew(() =>
                            {
                                ClientModel.Work(() =>
                                {
                                    ClientModel.Client.SetMessageFlags(mail.Uid, mail.Parent.Name, mail.MessageFlags.ToArray());
                                }, tokenSource.Token, null, null, true);
                            });
                        }
                    }
                }));
            }
        }

        private DelegateCommand _flagMailCommand;
        public DelegateCommand FlagMailCommand
        {
            get
            {
                // Same pattern with Flagged and IsFlagged. A mail that is already flagged has its
                // unchanged list written again.
                return _flagMailCommand ?? (_flagMailCommand = new DelegateCommand(() =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        foreach (var mail in SelectedFolder.Mails.Where(n => n.IsSelected || n.IsMarked))
                        {
                            if (!mail.MessageFlags.Contains(MessageFlag.Flagged))
                            {
                                mail.MessageFlags.Add(MessageFlag.Flagged);
                            }
                            mail.IsFlagged = true;
                            Task.Factory.StartNew(() =>
                            {
                                ClientModel.Work(() =>
                                {
                                    ClientModel.Client.SetMessageFlags(mail.Uid, mail.Parent.Name, mail.MessageFlags.ToArray());
                                }, tokenSource.Token, null, null, true);
                            });
                        }
                    }
                }));
            }
        }

        private DelegateCommand _unFlagMailCommand;
        public DelegateCommand UnFlagMailCommand
        {
            get
            {
                // Removing a flag that is absent leaves the list unchanged. IsFlagged is cleared,
                // and the list is written back for each mail.
                return _unFlagMailCommand ?? (_unFlagMailCommand = new DelegateCommand(() =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        foreach (var mail in SelectedFolder.Mails.Where(n => n.IsSelected || n.IsMarked))
                        {
                            mail.MessageFlags.Remove(MessageFlag.Flagged);
                            mail.IsFlagged = false;
                            Task.Factory.StartNew(() =>
                            {
                                ClientModel.Work(() =>
                                {
                                    ClientModel.Client.SetMessageFlags(mail.Uid, mail.Parent.Name, mail.MessageFlags.ToArray());
                                }, tokenSource.Token, null, null, true);
                            });
                        }
                    }
                }));
            }
        }

        private DelegateCommand<string> _createNewFolderCommand;
        public DelegateCommand<string> CreateNewFolderCommand
        {
            get
            {
                // The name is rejected when it is null or empty, or when any folder already has it
                // ignoring case, so "inbox" is refused while "INBOX" exists. A valid name is
                // created on the server. The callback passed after the token adds the folder to
                // Folders through the dispatcher, flagged IsCustomFolder. The error callback shows
                // the server's message and leaves Folders unchanged.
                return _createNewFolderCommand ?? (_createNewFolderCommand = new DelegateCommand<string>(e =>
                {
                    if (string.IsNullOrEmpty(e) || Folders.Any(n => n.Name.ToLowerInvariant() == e.ToLowerInvariant()))
                    {
                        //folder name invalid
                        MessageBox.Show("folder name not valid.");

                    }else{
                        ClientModel.Work(()=> {
                            {
                                ClientModel.Client.CreateMailbox(e);
                            }
                        }, tokenSource.Token, () => {
                            {
                                Application.Current.Dispatcher.BeginInvoke(new Action(()=> {
                                    Folders.Add(new FolderViewModel { Parent = this, Name = e,IsCustomFolder=true });
                                }));
                            }
                        },
                        (ex) => {
                            {
                                //Create Folder Exception
                                MessageBox.Show(ex.Message);
                            }
                        }, true);


                    }

                    // Runs for valid and rejected names alike, so the prompt closes either way.
                    IsCreateNewFolder = false;

                }));
            }
        }

        private DelegateCommand<FolderViewModel> _clearAllCommand;
        public DelegateCommand<FolderViewModel> ClearAllCommand
        {
            get
            {
                // Empties a folder by marking every mail and passing the folder to
                // DeleteMailCommand. That command deletes the mails that are selected or marked,
                // which here is all of them. An empty folder is skipped.
                return _clearAllCommand ?? (_clearAllCommand = new DelegateCommand<FolderViewModel>(e =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        if (e.Mails.Count > 0)
                        {
                            foreach (var m in e.Mails)
                            {
                                m.IsMarked = true;
                            }
                            DeleteMailCommand.Execute(e);
                        }
                    }
                }));
            }
        }

        private DelegateCommand<FolderViewModel> _deleteFolderCommand;
        public DelegateCommand<FolderViewModel> DeleteFolderCommand
        {
            get
            {
                // The mailbox is queried and then deleted on the server. The success callback
                // removes the FolderViewModel from Folders on the UI thread. Server errors go to
                // the error callback, while the surrounding catch handles anything thrown directly
                // by the Work call.
                return _deleteFolderCommand ?? (_deleteFolderCommand = new DelegateCommand<FolderViewModel>(e =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        
                        try
                        {
                            ClientModel.Work(() =>
                                {
                                    {
                                        ClientModel.Client.GetMailboxInfo(e.Name);
                                        ClientModel.Client.DeleteMailbox(e.Name);
                                    }
                                }, tokenSource.Token, () =>
                                {
                                    {
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                                            Folders.Remove(e);
                                        }));
                                    }
                                },
                                (ex) => {
                                    {
                                        MessageBox.Show(ex.Message);
                                    }
                                }, true);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                        }
                    }
                }));
            }
        }
        [NonSerialized()]
        private DelegateCommand<FolderViewModel> _deleteMailCommand;
        public DelegateCommand<FolderViewModel> DeleteMailCommand
        {
            get
            {
                // Runs on a background task. The selected or marked mails are copied into a list
                // first, so later changes to e.Mails do not alter what gets deleted. Each mail's
                // MailContentViewModel token source is cancelled, the folder's selection is
                // cleared, and the mails leave the UI list before the server delete runs. On
                // success, the stored content of each deleted mail that has a ContentKey is
                // removed from the account's store folder.
                return _deleteMailCommand ?? (_deleteMailCommand = new DelegateCommand<FolderViewModel>(e =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            var deletemails = e.Mails.Where(n => n.IsSelected || n.IsMarked).ToList();
                            foreach (var mail in deletemails)
                            {
                                mail.MailContentViewModel.tokenSource.Cancel();
                            }

                            var uids = deletemails.Select(u => u.Uid).ToList();
                            // SelectedMail is cleared before the removal so the folder does not
                            // point at a mail that is leaving its list.
                            if (e.SelectedMail != null)
                            {
                                e.SelectedMail.IsSelected = false;
                                e.SelectedMail = null;
                            }
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                foreach (var mail in deletemails)
                                {
                                    e.Mails.Remove(mail);
                                }
                            }));
                            ClientModel.Work(() =>
                            {
                                ClientModel.Client.Search(SearchCondition.UID(uids.ToArray()), e.Name);
                                ClientModel.Client.DeleteMessages(uids, e.Name);
                            }, tokenSource.Token, () =>
                            {
                                foreach (var mail in deletemails.Where(n => n.ContentKey.HasValue))
                                {
                                    Model.SaveModel.DeleteMailContent(mail.ContentKey.Value, ClientModel.LoginModel.StoreFolderName);
                                }
                            },
                                (ex) =>
                                {
                                    //Closed or Cancelled
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        // On error each mail is unselected, unmarked and appended
                                        // back to the folder. The mails reappear at the end of the
                                        // list rather than at their old positions, and the error
                                        // is then shown.
                                        foreach (var mail in deletemails) { mail.IsSelected = false; mail.IsMarked = false; e.Mails.Add(mail); }
                                        
                                    }));
                                    MessageBox.Show(ex.Message);
                                }, true);
                        });
                    }
                }));
            }
        }

        [NonSerialized()]
        private DelegateCommand _spamMailCommand;
        public DelegateCommand SpamMailCommand
        {
            get
            {
                // Moves the selected or marked mails of SelectedFolder into the folder
                // Helpers.JunkMailBox returns, reusing MoveToCommand. When it returns null,
                // nothing happens.
                return _spamMailCommand ?? (_spamMailCommand = new DelegateCommand(() =>
                {
                    var junkfolder = Helpers.JunkMailBox(this);
                    if (junkfolder != null)
                    {
                        MoveToCommand.Execute(junkfolder);
                    }
                }));
            }
        }

        public bool isNotifyShown = false;

        private DelegateCommand _updateCommand;
        /// <summary>
        /// Set when the refresh task body starts and cleared by Reset.
        /// </summary>
        public bool istaskworking=false;
        public DelegateCommand UpdateCommand
        {
            get
            {
                // Works as a toggle. When no refresh runs, it starts one. When IsUpdating is
                // already true, it cancels the running refresh, re-creates the IMAP client through
                // ClientModel.InitializeClient, and resets state so that the next press starts
                // fresh.
                return _updateCommand ?? (_updateCommand = new DelegateCommand(() =>
                {
                    // Clears IsUpdating and istaskworking and stores a new CancellationTokenSource
                    // in the shared field. Commands started afterwards take their token from the
                    // new source, while work already running keeps the cancelled one.
                    Action Reset = () =>
                    {
                        IsUpdating = false;
                        tokenSource = new CancellationTokenSource();
                        istaskworking = false;
                    };
                    if (IsUpdating)
                    {
                        
                        tokenSource.Cancel();
                        ClientModel.InitializeClient();
                        
                        Reset();
                        return;
                    }

                    IsUpdating = true;
                    isNotifyShown = false;
                    // The refresh and its continuation keep the source it started with: a cancel
                    // still stops it after Reset has replaced that source, and once it is replaced
                    // the continuation leaves the newer refresh's state alone.
                    var source = tokenSource;
                    // The refresh runs off the UI thread. Work fetches the mailbox list, then the
                    // follow-up lambda syncs the folder set and walks a copy of Folders, so
                    // folders added or removed on the UI thread meanwhile do not break the loop.
                    // Cancellation is checked before and after each folder.
                    Task.Factory.StartNew(() =>
                    {
                        istaskworking = true;
                        List<string> boxes = new List<string>();
                        ClientModel.Work(() =>
                        {
                            boxes = ClientModel.Client.ListMailboxes().ToList();
                        },source.Token,() =>
                        {
                            _updateLocalFolders(boxes);
                            source.Token.ThrowIfCancellationRequested();
                            foreach (var f in Folders.ToList())
                            {
                                source.Token.ThrowIfCancellationRequested();
                                _updateFolderMails(f, source.Token);
                                source.Token.ThrowIfCancellationRequested();
                            }
                        },null,true);
                    }, source.Token).ContinueWith((a) => { if (tokenSource == source) Reset(); })
                    .ContinueWith((a)=>Reset(),TaskContinuationOptions.OnlyOnCanceled)
                    .ContinueWith((a)=>Reset(),TaskContinuationOptions.OnlyOnFaulted);
                }));
            }
        }

        /// <summary>
        /// Makes Folders match the server's mailbox names and is called from the refresh on a
        /// background thread. Each UI change is dispatched and waited for, so the next step sees
        /// the updated collection. Example: local Inbox and Old against server [Inbox, Sent]
        /// removes Old, deletes the stored content of its mails that have a ContentKey, then adds
        /// Sent.
        /// </summary>
        private void _updateLocalFolders(List<string> boxes)
        {
            // Names are compared case-sensitively here, unlike the duplicate check in
            // CreateNewFolderCommand.
            var deletefolders = Folders.Where(n => !boxes.Contains(n.Name)).ToList();
            foreach (var folder in deletefolders)
            {
                {
                   Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                   {
                       Folders.Remove(folder); 
                   })).Wait();
                   foreach (var mail in folder.Mails.Where(n=>n.ContentKey.HasValue))
                   {
                       Model.SaveModel.DeleteMailContent(mail.ContentKey.Value, ClientModel.LoginModel.StoreFolderName);
                   }
                }
            }

            // Only the local parameter is reassigned. The remaining names are those with no folder
            // yet, read after the removals have finished.
            boxes = boxes.Where(n => !Folders.Any(m => m.Name == n)).ToList();
            foreach (var newfolder in boxes)
            {
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // New folders get only a name and Parent. Their mails arrive in
                        // _updateFolderMails during the same refresh.
                        Folders.Add(new FolderViewModel { Name = newfolder, Parent = this });
                    })).Wait();
                }
                
            }
        }

       
        /// <summary>
        /// Syncs one folder for the date window: undeleted mails sent since today's midnight minus
        /// FilterDayInterval days, so an interval of 7 reaches back seven days from today. Local
        /// mails whose UID is absent from the result are removed, and UIDs missing locally are
        /// fetched one at a time. Example: server [5, 6, 7] against local 4 and 5 removes 4, then
        /// fetches 6 and 7. folder.IsUpdating brackets the sync.
        /// </summary>
        private void _updateFolderMails(FolderViewModel folder, CancellationToken token)
        {
            List<uint> uids = new List<uint>();
            folder.IsUpdating = true;
            ClientModel.Work(() =>
            {
                uids = ClientModel.Client.Search(SearchCondition.SentSince(DateTime.Now.Date.Subtract(TimeSpan.FromDays(ClientModel.LoginModel.FilterDayInterval)))
                                                                         .And(SearchCondition.Undeleted()),
                                                                         folder.Name).ToList();
            }, token,
            () =>
            {
                {
                    {
                        
                        // A mail that has aged out of the window is also absent from the result,
                        // so mails older than FilterDayInterval days drop out of the local list at
                        // each refresh.
                        var deletemails = folder.Mails.Where(n => !uids.Contains(n.Uid)).ToList();
                        foreach (var mail in deletemails)
                        {
                            {
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    folder.Mails.Remove(mail);
                                })).Wait();
                            }
                        }

                        uids = uids.Where(n => !folder.Mails.Any(m => m.Uid == n)).ToList();
                        foreach (uint un in uids)
                        {
                            token.ThrowIfCancellationRequested();
                            // Cancellation is checked before each fetch and again inside the part
                            // callback of GetMessage.
                            _updateMail(un, folder, token);
                        }
                    }
                }
            }, null, true);

            folder.IsUpdating = false;
        }

        /// <summary>
        /// Fetches one message by UID. The GetMessage callback decides per body part: an attachment
        /// is recorded by name and size but not downloaded, a text part is downloaded, and any
        /// other part is skipped. The false after the callback is the seen argument, so fetching
        /// does not set Seen on the server. Flags are read separately and give isUnseen and
        /// isFlagged.
        /// </summary>
        private void _updateMail(uint n, FolderViewModel folder, CancellationToken token)
        {
            MailMessage message = null;
            IList<S22.Imap.MessageFlag> flags = null;
            ObservableCollection<Model.AttachmentModel> att = new ObservableCollection<Model.AttachmentModel>();
            ClientModel.Work(() =>
            {
                message = ClientModel.Client.GetMessage(n, part =>
                {
                    token.ThrowIfCancellationRequested();
                    if (part.Disposition.Type == ContentDispositionType.Attachment)
                    {
                        // Each attachment part adds one entry, named by its name parameter or,
                        // without one, by the disposition file name.
                        att.Add(new Model.AttachmentModel { Name = part.Parameters.ContainsKey("name") ? part.Parameters["name"] : part.Disposition.Filename, Size = part.Size });
                        return false;
                    }
                    else
                    {
                        if (part.Type == S22.Imap.ContentType.Text)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }, false, folder.Name);
                flags = ClientModel.Client.GetMessageFlags(n, folder.Name).ToList();
            }, token, () => {
                {
                    var isUnseen = !flags.Contains(MessageFlag.Seen);
                    var isFlagged = flags.Contains(MessageFlag.Flagged);

                    // Attachments and HasAttachment are set only when at least one attachment part
                    // was seen.
                    var newmail = MailViewModel.CreateModel(folder, n, message, isUnseen, isFlagged, flags);
                    if (att.Count > 0)
                    {
                        newmail.Attachments = att;
                        newmail.HasAttachment = true;
                    }

                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        // Inserting at index 0 puts each fetched mail on top, so fetching 6 then 7
                        // shows 7 above 6. The Wait holds the refresh until the mail is in the
                        // list.
                        folder.Mails.Insert(0, newmail);
                        // The notification shows at most once per refresh. isNotifyShown is
                        // cleared when a refresh starts and set in _setNewMessageNotify, and only
                        // unseen new mail in the default mailbox triggers it.
                        if (isUnseen && newmail.IsNewMessage && !isNotifyShown && folder.Name==DefaultMailBox)
                        {
                            this._setNewMessageNotify();
                        }
                    })).Wait();
                }
            },null,true);

        }

        /// <summary>
        /// Called on the UI thread from _updateMail. It builds a view over the default mailbox's
        /// mails that passes only mails with IsNewMessage set, stores the view on NotifyViewModel,
        /// then raises ShowNotifyEvent for its subscribers. The filter stays on the view, so new
        /// mails inserted later show up too.
        /// </summary>
        private void _setNewMessageNotify()
        {
            isNotifyShown = true;
            var folder = Folders.FirstOrDefault(k => k.Name == DefaultMailBox);
            // Assigning through the property creates NotifyViewModel if needed, so the field read
            // on the next line is set.
            NotifyViewModel.NotifyMailView = new CollectionViewSource { Source = folder.Mails }.View;
            _notifyViewModel.NotifyMailView.Filter = (o) =>
            {
                var m = (MailViewModel)o;
                if (m.IsNewMessage)
                {
                    return true;
                }
                return false;
            };
            ShowNotifyAction();
             
        }


        private DelegateCommand _serverSetCommand;
        public DelegateCommand ServerSetCommand
        {
            get
            {
                // Opens account editing for the current login through AccountManager's
                // EditAccountCommand.
                return _serverSetCommand ?? (_serverSetCommand = new DelegateCommand(() =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        AccountManager.EditAccountCommand.Execute(ClientModel.LoginModel);
                    }
                }));
            }
        }

        public Boolean IsModelRegistered
        {
            get;
            set;
        }

        private DelegateCommand _showMessageEditorCommand;
        public DelegateCommand ShowMessageEditorCommand
        {
            get
            {
                // Shows the editor with a new draft whose sender is the logged-in user.
                return _showMessageEditorCommand ?? (_showMessageEditorCommand = new DelegateCommand(() =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        IsShownMessageEditor = true;
                        this.NewMessageViewModel = new NewMessageViewModel { Parent = this, Sender = ClientModel.LoginModel.User };
                    }
                }));
            }
        }

        private DelegateCommand<MailViewModel> _showMessageEditorForReplyCommand;
        public DelegateCommand<MailViewModel> ShowMessageEditorForReplyCommand
        {
            get
            {
                // Prefills the subject, the original UID, the original mail's Address as
                // recipient, and IsReplyTo. The body starts empty.
                return _showMessageEditorForReplyCommand ?? (_showMessageEditorForReplyCommand = new DelegateCommand<MailViewModel>(e =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        this.NewMessageViewModel = new NewMessageViewModel { Parent = this, Subject = e.Subject, Uid = e.Uid, Sender = ClientModel.LoginModel.User, To = e.Address, IsReplyTo = true };
                        IsShownMessageEditor = true;
                    }
                }));
            }
        }
        private DelegateCommand<NewMessageViewModel> _sendMessageCommand;
        public DelegateCommand<NewMessageViewModel> SendMessageCommand
        {
            get
            {
                // Builds the message on the UI thread, then sends it on a background task. An
                // empty recipient stops with a message box. Port 465 builds a MimeKit MimeMessage
                // and any other port builds a System.Net.Mail MailMessage, each passed to its own
                // Helpers.SendMail overload. A build error, such as a recipient MailAddress cannot
                // parse, is shown and nothing is sent.
                return _sendMessageCommand ?? (_sendMessageCommand = new DelegateCommand<NewMessageViewModel>(e =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        if (string.IsNullOrEmpty(e.To))
                        {
                            MessageBox.Show("To field is required!");
                            return;
                        }
                        var loginmodel = ClientModel.LoginModel;
                        //Standard
                        MailMessage message = null;
                        //Advanced
                        MimeMessage mimeMessage = null;
                        try
                        {
                            if (loginmodel.OutgoingPort == 465)
                            {
                                mimeMessage = new MimeMessage();
                                mimeMessage.From.Add(new MailboxAddress(loginmodel.DisplayName, loginmodel.User));
                                // The recipient string serves as both the display name and the
                                // address.
                                mimeMessage.To.Add(new MailboxAddress(e.To, e.To));
                                mimeMessage.Subject = e.Subject;

                                // An empty or null body is sent empty. Any other text is
                                // wrapped in a UTF-8 HTML page with the display font.
                                var bodytpart = new TextPart("html") { Text = string.IsNullOrEmpty(e.Message) ? string.Empty : string.Format("<html><head><meta http-equiv='Content-Type' content='text/html; charset={0}' /></head><body style='font-family: Segoe UI,times, serif; font-size:12pt; '>{1}</body></html>", "UTF-8", e.Message) };
                                // With no attachments the HTML part is the whole body. Otherwise a
                                // multipart holds the HTML part first, then one part per
                                // attachment, built from each item's Name and ContentStream.
                                if (e.Attachments.Count == 0)
                                {
                                    mimeMessage.Body = bodytpart;
                                }
                                else
                                {
                                    var m = new Multipart();
                                    m.Add(bodytpart);
                                    var att = new MimeKit.AttachmentCollection();
                                    foreach (var item in e.Attachments)
                                    {
                                        att.Add(item.Name, item.ContentStream);
                                    }
                                    foreach (var item in att)
                                        m.Add(item);

                                    mimeMessage.Body = m;
                                }

                                // For replies the recipient is also added as the Reply-To address.
                                // The other branch does the same.
                                if (e.IsReplyTo)
                                {
                                    mimeMessage.ReplyTo.Add(new MailboxAddress(e.To, e.To));
                                }
                            }
                            else
                            {
                                message = new MailMessage();
                                message.From = new MailAddress(loginmodel.User, loginmodel.DisplayName);
                                message.To.Add(new MailAddress(e.To));
                                message.Subject = e.Subject;
                                // Unlike the MimeKit branch, an empty body keeps e.Message as it
                                // is, whether null or empty.
                                message.Body = string.IsNullOrEmpty(e.Message) ? e.Message : string.Format("<html><head><meta http-equiv='Content-Type' content='text/html; charset={0}' /></head><body style='font-family: Segoe UI,times, serif; font-size:12pt; '>{1}</body></html>", "UTF-8", e.Message);
                                message.IsBodyHtml = true;
                                //Attachments
                                foreach (var item in e.Attachments)
                                {
                                    message.Attachments.Add(item);
                                }

                                if (e.IsReplyTo)
                                {
                                    message.ReplyToList.Add(new MailAddress(e.To));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                            return;
                        }

                        // IsSending is set only after the message is built, so a build error never
                        // leaves it on.
                        e.IsSending = true;
                        // Send errors are caught inside the task and shown on the UI thread, so
                        // the task ends normally and the first continuation clears IsSending.
                        // After a successful send, UpdateCommand runs; if a refresh is already
                        // running, that call takes its cancel branch instead.
                        Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                if (loginmodel.OutgoingPort == 465)
                                {
                                    Helpers.SendMail(mimeMessage, loginmodel, false);
                                }
                                else
                                {
                                    Helpers.SendMail(message, loginmodel, false);
                                }
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    System.Media.SystemSounds.Beep.Play();
                                    MessageBox.Show("E-mail has been sent.");
                                }));
                                UpdateCommand.Execute(null);
                            }
                            catch (Exception ex)
                            {
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    MessageBox.Show(ex.Message);
                                }));
                            }
                        }).ContinueWith((a) =>
                            {
                                e.IsSending = false;
                            }, TaskContinuationOptions.OnlyOnRanToCompletion)
                        .ContinueWith((a) => {
                            e.IsSending = false;
                        },TaskContinuationOptions.OnlyOnFaulted);
                    }
                }));
            }
        }

        private DelegateCommand _cancelMessageEditorCommand;
        public DelegateCommand CancelMessageEditorCommand
        {
            get
            {
                return _cancelMessageEditorCommand ?? (_cancelMessageEditorCommand = new DelegateCommand(() =>
                {
                    // Hides the editor. The draft stays in NewMessageViewModel until the next
                    // compose replaces it.
                    IsShownMessageEditor = false;
                }));
            }
        }

        private DelegateCommand _clearSpamsCommand;
        public DelegateCommand ClearSpamsCommand
        {
            get
            {
                // Marks every mail in the junk folder and passes that folder to DeleteMailCommand.
                // Without a junk folder it does nothing.
                return _clearSpamsCommand ?? (_clearSpamsCommand = new DelegateCommand(() =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        var junkmail = Helpers.JunkMailBox(this);
                        if (junkmail == null)
                            return;
                        foreach (var mail in junkmail.Mails)
                        {
                            mail.IsMarked = true;
                        }
                        DeleteMailCommand.Execute(junkmail);
                    }
                }));
            }
        }

        #region MoveTo
        private DelegateCommand<FolderViewModel> _moveToCommand;
        public DelegateCommand<FolderViewModel> MoveToCommand {
            get {
                // Moves the selected or marked mails of SelectedFolder to folder e. The source
                // folder and mail list are captured first, and the mails leave the source list on
                // the UI thread at once. The server moves then run one mail at a time inside Work.
                return _moveToCommand ?? (_moveToCommand = new DelegateCommand<FolderViewModel>(e =>
                {
                    if (ClientModel.LoginModel.IsEnabled)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            var sourcefolder = SelectedFolder;
                            var movemails = SelectedFolder.Mails.Where(n => n.IsSelected || n.IsMarked).ToList();
                            //Dispatcher
                            Application.Current.Dispatcher.BeginInvoke(new Action(()=> {
                                foreach (var mail in movemails)
                                {
                                    sourcefolder.Mails.Remove(mail);
                                }
                            }));
                            // A server move gives the mail a new UID in the target folder. It is
                            // found by comparing the target's date-window search before and after
                            // the move. Mails already moved are counted, so a retry skips them.
                            int moved = 0;
                            ClientModel.Work(()=> {
                                foreach(var mail in movemails.Skip(moved))
                                {
                                    var initialsearch = ClientModel.Client.Search(SearchCondition.SentSince(DateTime.Now.Date.Subtract(TimeSpan.FromDays(ClientModel.LoginModel.FilterDayInterval)))
                                                                         .And(SearchCondition.Undeleted()),
                                                                         e.Name).ToList();
                                    ClientModel.Client.MoveMessage(mail.Uid, e.Name, sourcefolder.Name);
                                    var aftersearch= ClientModel.Client.Search(SearchCondition.SentSince(DateTime.Now.Date.Subtract(TimeSpan.FromDays(ClientModel.LoginModel.FilterDayInterval)))
                                                                         .And(SearchCondition.Undeleted()),
                                                                         e.Name).ToList();
                                    // Example: target UIDs [10, 11] before the move and [10, 11,
                                    // 12] after give 12. If nothing new appears, for instance
                                    // because the mail was sent before the search window,
                                    // FirstOrDefault yields 0.
                                    var newuid = aftersearch.Where(nn=> !initialsearch.Contains(nn)).FirstOrDefault();
                                    mail.Uid = newuid;
                                    moved++;
                                }
                            }, tokenSource.Token,()=> {
                                Application.Current.Dispatcher.BeginInvoke(new Action(()=> {
                                    foreach (var mail in movemails)
                                    {
                                        // Mails whose new UID is 0 are not added to the target
                                        // list, so they appear in neither list here.
                                        if (mail.Uid != 0)
                                        {
                                            mail.Parent = e;
                                            mail.IsMarked = false;
                                            mail.IsSelected = false;
                                            e.Mails.Add(mail);
                                        }
                                    }
                                }));
                                
                            },(ex)=> {
                                // On failure the mails not yet moved go back to the source folder.
                                // Those already moved carry target UIDs and show there at the next
                                // refresh.
                                Application.Current.Dispatcher.BeginInvoke(new Action(()=>
                                {
                                    foreach (var mail in movemails.Skip(moved))
                                    {
                                        mail.Parent = sourcefolder;
                                        sourcefolder.Mails.Add(mail);
                                    }
                                }));
                                MessageBox.Show(ex.Message);
                            },true);
                        });
                    }
                }));
            }
        }

        
        #endregion
        /// <summary>
        /// Raised by ShowNotifyAction. The null check skips it when nothing has subscribed.
        /// </summary>
        public event Action ShowNotifyEvent;
        public void ShowNotifyAction()
        {
            if (ShowNotifyEvent != null)
                ShowNotifyEvent();
        }
        /// <summary>
        /// Shared cancellation source whose token is passed to most server work here.
        /// UpdateCommand's Reset replaces it, while Save cancels it without replacing it.
        /// </summary>
        public CancellationTokenSource tokenSource = new CancellationTokenSource();
        
        /// <summary>
        /// Requests cancellation of running work before the folder tree is written. It saves only
        /// for an enabled account, passing the whole Folders collection to SaveModel.Save under the
        /// account's StoreFileName.
        /// </summary>
        public void Save()
        {
            tokenSource.Cancel();
            if (ClientModel.LoginModel.IsEnabled)
            {
                var saveobj = new Model.SaveModel();
                saveobj.Folders = Folders;
                Model.SaveModel.Save(saveobj, ClientModel.LoginModel.StoreFileName);
            }
        }

        /// <summary>
        /// Restores the saved tree for an enabled login. The file is read from SaveModel.BaseDir,
        /// each folder gets this view model as Parent, each mail gets its folder as Parent, and
        /// Register is called on each folder. The loaded collection then replaces Folders. A null
        /// or disabled login leaves Folders unchanged.
        /// </summary>
        public void Load(Model.LoginModel lm)
        {
            if (lm != null)
            {
                if (lm.IsEnabled)
                {
                    {
                        {
                            var folders = Model.SaveModel.Load(System.IO.Path.Combine(Model.SaveModel.BaseDir, lm.StoreFileName));
                            foreach (var f in folders.Folders)
                            {
                                f.Parent = this;
                                foreach (var m in f.Mails)
                                {
                                    m.Parent = f;
                                }
                                f.Register();
                            }
                            Folders = folders.Folders;
                        }
                    }
                }
            }
        }

        #region Account Manager
        private Model.AccountManager _accountManager;
        public Model.AccountManager AccountManager
        {
            // Created on first read through the setter, with Parent set to this view model. The
            // setter raises no change notice.
            get { return _accountManager ?? (AccountManager = new Model.AccountManager{Parent=this}); }
            set
            {
                _accountManager = value;
            }
        }

        private DelegateCommand _showAccountManagerCommand;
        public DelegateCommand ShowAccountManagerCommand
        {
            get
            {
                // Opens the account manager as a modal dialog bound to AccountManager. The command
                // returns once the dialog closes.
                return _showAccountManagerCommand ?? (_showAccountManagerCommand = new DelegateCommand(() =>
                {
                    var dialog = new Controls.AccountManagerDialog() { DataContext=AccountManager };
                    dialog.ShowDialog();
                }));
            }
        }
        #endregion
    }
}
