/*
 * Holds the list-level state of one mail in a folder: sender, subject, date, flags and a key to
 * its stored content, not the body itself. CreateModel builds one from a fetched MailMessage and
 * writes the content to the account's store folder under a new Guid. UI state is non-serialized,
 * so it resets to defaults after loading: selection, marking, the new-message flag, updating and
 * the content view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;


using EmailClient.ViewModel;
using System.Net.Mail;
using System.Net.Mime;
using S22.Imap;
using System.Windows;
using M = EmailClient.Model;
using EmailClient.Model;
using System.Linq;


namespace EmailClient.ViewModel
{
    [Serializable]
    public class MailViewModel : NotifyProperty
    {


        private string _subject;
        private uint _uid;
        private string _senderName;
        [NonSerialized]
        private bool _isSelected;

        private string _address;

        private DateTime? _dateTime;
        [NonSerialized]
        private bool _isMarked;

        private Guid? _contentKey;
        private bool _isUnSeen;
        private bool _isFlagged;

        [NonSerialized]
        private bool _isNewMessage;



        public bool IsUpdating
        {
            get { return _isUpdating; }
            set { _isUpdating = value; OnPropertyChanged("IsUpdating"); }
        }

        /// <summary>
        /// Setting it recounts the parent folder's mails that are selected or marked. With one mail
        /// selected and this one just marked, the count is 2, so IsMultipleSelected becomes true; a
        /// count of 0 or 1 makes it false. Parent must be set.
        /// </summary>
        public bool IsMarked
        {
            get { return _isMarked; }
            set
            {
                _isMarked = value; OnPropertyChanged("IsMarked");

                if (Parent.Mails.Where(n => n.IsSelected || n.IsMarked).Count() > 1)
                    Parent.IsMultipleSelected = true;
                else
                    Parent.IsMultipleSelected = false;
            }
        }

        public FolderViewModel Parent { get; set; }
        public uint Uid
        {
            get { return _uid; }
            set { _uid = value; OnPropertyChanged("Uid"); }
        }

        public string Subject
        {
            set
            {
                _subject = value;
                OnPropertyChanged("Subject");
            }
            get { return _subject; }
        }

        public string SenderName { get { return _senderName; } set { _senderName = value; OnPropertyChanged("SenderName"); } }


        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        public DateTime? DateTime { get { return _dateTime; } set { _dateTime = value; OnPropertyChanged("DateTime"); } }

        /// <summary>
        /// Raises no change notification; CreateModel sets it once the content is saved.
        /// </summary>
        public Guid? ContentKey
        {
            get { return _contentKey; }
            set { _contentKey = value; }
        }

        public string Address
        {
            get { return _address; }
            set { _address = value; OnPropertyChanged("Address"); }
        }

        public bool IsFlagged
        {
            get
            {
                return _isFlagged;
            }
            set
            {
                _isFlagged = value;
                OnPropertyChanged("IsFlagged");

            }
        }

        public bool IsUnSeen
        {
            get { return _isUnSeen; }
            set { _isUnSeen = value; OnPropertyChanged("IsUnSeen"); }
        }

        /// <summary>
        /// The display name when present, otherwise the address.
        /// </summary>
        public string SenderName2
        {
            get
            {
                return string.IsNullOrEmpty(SenderName) ? Address : SenderName;
            }
        }

        public bool IsNewMessage { get { return _isNewMessage; } set { _isNewMessage = value; OnPropertyChanged("IsNewMessage"); } }
        [NonSerialized]
        private MailContentViewModel _mailContentViewModel;
        [NonSerialized]
        private bool _isUpdating = false;

        private IList<MessageFlag> _messageFlags;

        public IList<MessageFlag> MessageFlags
        {
            get
            {
                return _messageFlags ?? (_messageFlags = new List<MessageFlag>());
            }
            set { _messageFlags = value; }
        }



        private ObservableCollection<AttachmentModel> _attachments;
        public ObservableCollection<AttachmentModel> Attachments
        {
            get
            {
                // Creates the collection through the setter, so the first read also raises an
                // Attachments change notification.
                return _attachments ?? (Attachments = new ObservableCollection<AttachmentModel>());
            }
            set { _attachments = value; OnPropertyChanged("Attachments"); }
        }




        /// <summary>
        /// Requires parent.Parent.ClientModel.LoginModel to be set, since its StoreFolderName
        /// decides where the content is written. A missing From yields empty sender fields.
        /// </summary>
        public static MailViewModel CreateModel(FolderViewModel parent, uint uid, MailMessage m, bool isunseen, bool isFlagged, IList<MessageFlag> flags)
        {

            DateTime? date = m.Date();

            var mm = new MailViewModel()
                {
                    Parent = parent,
                    Uid = uid,
                    Subject = m.Subject,
                    SenderName = m.From == null ? "" : m.From.DisplayName,
                    Address = m.From == null ? "" : m.From.Address,
                    IsNewMessage = isunseen && date.HasValue && date.Value > System.DateTime.Now.Subtract(TimeSpan.FromDays(1)),
                    MessageFlags = flags,
                    IsFlagged = isFlagged,
                    IsUnSeen = isunseen,
                    DateTime = date
                };

            // Each call stores the content under a fresh key, which is then reachable only through
            // ContentKey.
            Guid contentKey = Guid.NewGuid();
            M.SaveModel.SaveMailContent(contentKey, parent.Parent.ClientModel.LoginModel.StoreFolderName, Helpers.GetMailContent(m));

            mm.ContentKey = contentKey;

            return mm;

        }



        public MailContentViewModel MailContentViewModel
        {
            set
            {
                _mailContentViewModel = value;
                OnPropertyChanged("MailContentViewModel");
            }

            get
            {
                // Created lazily with this mail as its parent; being non-serialized, it is rebuilt
                // on the first read after loading.
                return _mailContentViewModel ?? (_mailContentViewModel = new MailContentViewModel()
                    {
                        Parent = this
                    });
            }


        }




        private bool _hasAttachment;
        public bool HasAttachment
        {
            get
            {
                return _hasAttachment;
            }
            set
            {
                _hasAttachment = value;
                OnPropertyChanged("HasAttachment");
            }
        }


    }

}
