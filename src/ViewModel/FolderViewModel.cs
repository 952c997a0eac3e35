/*
 * Represents one mail folder for the UI. It owns the folder's mail collection, a sorted and
 * date-grouped view over it, and the command that handles clicking a mail. Register links the
 * collection to the view and to a change handler that refreshes MailCount and, for the junk
 * folder, the parent's HasSpamMail flag. Register runs whenever Mails is assigned a non-null
 * collection, including the lazy creation on first read. The selection command works across every
 * folder of the parent MainViewModel, so selection and Ctrl-marking are shared by all folders.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using EmailClient.Model;

namespace EmailClient.ViewModel 
{
    [System.Serializable]
    public class FolderViewModel : NotifyProperty
    {
        string _name;
        /// <summary>
        /// NonSerialized fields, including the parent link, come back as defaults after
        /// deserialization, so Parent must be set again before the junk-folder check or the
        /// selection command uses it.
        /// </summary>
        [NonSerialized]
        bool _isSelected;
        [NonSerialized]
        public MainViewModel _parent;
        bool _isJunkMail; bool _isCustomFolder;
        [NonSerialized]
        bool _isUpdating;
        [NonSerialized]
        MailViewModel _selectedMail;
        ObservableCollection<MailViewModel> _mails;
        [NonSerialized]
        ICollectionView _mailsView;

        [NonSerialized]
        bool _isMultipleSelected;
        [NonSerialized]
        DelegateCommand<MailViewModel> _selectMailCommand;
        

        public MainViewModel Parent{
            get { return _parent; }
            set { _parent = value; }
        }
        public bool IsJunkMail
        {
            get { return _isJunkMail; }
            set { _isJunkMail = value; OnPropertyChanged("IsJunkMail"); }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        public bool IsUpdating
        {
            get { return _isUpdating; }
            set { _isUpdating = value; OnPropertyChanged("IsUpdating"); }
        }

        public MailViewModel SelectedMail
        { 
            get { return _selectedMail; }
            set { _selectedMail = value; OnPropertyChanged("SelectedMail"); }
        }




        public ObservableCollection<MailViewModel> Mails
        {
            get
            {
                // Creating the collection through the setter rather than the field makes sure
                // Register runs for it.
                return _mails ?? (Mails = new ObservableCollection<MailViewModel>());
            }
            // For a junk folder Parent must already be set, because Register writes
            // Parent.HasSpamMail; a null value skips Register and leaves MailsView as it was.
            set
            {
                _mails = value;
                if (_mails != null)
                {
                    Register();
                }
                OnPropertyChanged("Mails");
                
            }
        }

        public ICollectionView MailsView
        {
            get { return _mailsView; }
            set { _mailsView = value;
            OnPropertyChanged("MailsView");
            }
        }

        /// <summary>
        /// MailCount is computed from Mails, so every add, remove or reset of the collection
        /// announces it here; a junk folder also sets Parent.HasSpamMail to whether any mail
        /// remains.
        /// </summary>
        void _mails_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("MailCount");
            if (IsJunkMail)
            {
                Parent.HasSpamMail = Mails.Count != 0;
            }
        }

        public bool IsCustomFolder
        {
            get { return _isCustomFolder; }
            set { _isCustomFolder = value;
            OnPropertyChanged("IsCustomFolder");
            }
        }

        public bool IsMultipleSelected
        {
            get { return _isMultipleSelected; }
            set { _isMultipleSelected = value;
            OnPropertyChanged("IsMultipleSelected");
            }
        }
       
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Notifies only on a real change, so setting the same value twice raises no event.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public void Register()
        {
            // GetDefaultView returns the view WPF uses for this collection, so list controls bound
            // straight to Mails see the same sorting and grouping.
            MailsView = CollectionViewSource.GetDefaultView(Mails);

            // Orders mail newest first by its DateTime property, then groups it with DateGrouping.
            MailsView.SortDescriptions.Add(new SortDescription("DateTime",ListSortDirection.Descending));
            MailsView.GroupDescriptions.Add(new DateGrouping());
            Mails.CollectionChanged+=_mails_CollectionChanged;

            if (IsJunkMail)
            {
                Parent.HasSpamMail = Mails.Count != 0;
            }
        }
       
        /// <summary>
        /// Has no setter; the collection-changed handler raises its notification.
        /// </summary>
        public int MailCount{
            get{return Mails.Count;}
        }
        

        public DelegateCommand<MailViewModel> SelectMailCommand
        {
            // Built once and cached; takes the clicked mail as its parameter.
            get { return _selectMailCommand ?? (_selectMailCommand = new DelegateCommand<MailViewModel> ((e) =>
                                                                                                             {
                                                                                                                 // Clicking a mail that is already selected does
                                                                                                                 // nothing, with or without Ctrl.
                                                                                                                 if(e.IsSelected)return;
                                                                                                                 // With search enabled, the click also makes this
                                                                                                                 // folder the parent's SelectedFolder before any
                                                                                                                 // selection changes.
                                                                                                                 if (Parent.SearchModel.IsEnabled)
                                                                                                                 {
                                                                                                                     Parent.SelectedFolder = this;
                                                                                                                 }

                                                                                                                 bool ctrlDown = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

                                                                                                                       
                                                                                                                 // A plain click clears IsSelected on every mail in
                                                                                                                 // every folder of the parent, not just this one.
                                                                                                                 if (!ctrlDown) // if ctrl key not pressed
                                                                                                                 {
                                                                                                                     foreach (var mail in Parent.Folders.SelectMany(r=>r.Mails.Where(j=>j.IsSelected)))
                                                                                                                     {
                                                                                                                         mail.IsSelected = false; // deselect all selected items
                                                                                                                     }
                                                                                                                 }


                                                                                                                 // Ctrl-click marks both the current SelectedMail and
                                                                                                                 // the clicked mail but leaves selection and
                                                                                                                 // SelectedMail unchanged. Example: click A, then
                                                                                                                 // Ctrl-click B, and A and B are marked while A stays
                                                                                                                 // selected.
                                                                                                                 if (ctrlDown)
                                                                                                                 {
                                                                                                                     if (SelectedMail != null)
                                                                                                                     {
                                                                                                                         SelectedMail.IsMarked = true; // mark previously selected mail
                                                                                                                     }
                                                                                                                     e.IsMarked = true; // mark current selecte item
                                                                                                                 }
                                                                                                                 else if (!e.IsMarked) //if current item not marked during previous ctr key selection
                                                                                                                 {
                                                                                                                     // A plain click on an unmarked mail clears marks in
                                                                                                                     // all folders, while a plain click on a marked mail
                                                                                                                     // keeps the group. After the example above, clicking
                                                                                                                     // B keeps A and B marked and selects B, while
                                                                                                                     // clicking an unmarked C clears both marks and
                                                                                                                     // selects C.
                                                                                                                     foreach (var mail in Parent.Folders.SelectMany(r => r.Mails.Where(j => j.IsMarked)))
                                                                                                                     {
                                                                                                                         mail.IsMarked = false; // unmark all marked mails
                                                                                                                     }
                                                                                                                 }

                                                                                                                 // The new-message flag is cleared on every handled
                                                                                                                 // click, Ctrl or not.
                                                                                                                 if (e.IsNewMessage)
                                                                                                                 {
                                                                                                                     e.IsNewMessage = false;
                                                                                                                 }

                                                                                                                 // Only a plain click moves the selection;
                                                                                                                 // SelectedMail raises its own change for bindings.
                                                                                                                 if (!ctrlDown)
                                                                                                                 {
                                                                                                                     e.IsSelected = true;
                                                                                                                     SelectedMail = e; // set mail model
                                                                                                                 }
                                                                                                             }));   
            }
        }
    }
}
