/*
 * View model for one opened message. Reading Content refreshes Sender, Subject and DateTime from
 * the parent MailViewModel, marks the mail read when needed and returns the stored body. A command
 * opens a modal dialog for downloading an attachment.
 */
using EmailClient.Controls;
using EmailClient.Model;
using System;
using System.Threading;

namespace EmailClient.ViewModel
{
    public class MailContentViewModel : NotifyProperty
    {
        public MailContentViewModel()
        {
        }

        private string _sender;

        private string _subject;

        private DateTime? _dateTime;

        public MailViewModel Parent { get; set; }

        public bool Isloading { get; set; }

        /// <summary>
        /// The getter has side effects and needs Parent, Parent.Parent and Parent.Parent.Parent to
        /// be set. Sender is built as "name &lt;address&gt;". The body is read from the local copy
        /// keyed by ContentKey in the account's store folder. Without a key or a stored copy, the
        /// literal "empty" is returned.
        /// </summary>
        public string Content
        {
            get
            {
                Sender = string.Format("{0} <{1}>", Parent.SenderName, Parent.Address);
                Subject = Parent.Subject;
                DateTime = Parent.DateTime;
                var mailContentKey = Parent.ContentKey;
                var folderstore = Parent.Parent.Parent.ClientModel.LoginModel.StoreFolderName;
                if (mailContentKey != null && SaveModel.IsHaveMailContent(mailContentKey.Value, folderstore))
                {
                    // IsUnSeen being true or null runs the read command, so only mail already
                    // marked seen skips it.
                    if (Parent.IsUnSeen != false)
                    {
                        Parent.Parent.Parent.ReadMailCommand.Execute(Parent);
                    }
                   return SaveModel.GetMailContent(mailContentKey.Value, folderstore);
                }
                else
                {
                    return "empty";
                }
            }
        }
        
        public string Sender
        {
            get { return _sender; }
            set { _sender = value; OnPropertyChanged("Sender"); }
        }
        
        public string Subject
        {
            get { return _subject; }
            set { _subject = value; OnPropertyChanged("Subject"); }
        }
        
        public DateTime? DateTime
        {
            get { return _dateTime; }
            set { _dateTime = value; OnPropertyChanged("DateTime"); }
        }

        private DelegateCommand<AttachmentModel> _downloadAttachmentCommand;
       
        public DelegateCommand<AttachmentModel> DownloadAttachmentCommand
        {
            get
            {
               // The command is created on first access and then reused. Each run shows a new
               // AttachmentDownloader modally for the chosen attachment.
               return _downloadAttachmentCommand ?? (_downloadAttachmentCommand = new DelegateCommand<AttachmentModel>(e =>
                       {
                           var downloader = new AttachmentDownloader(new DownloaderViewModel(this, e));
                           downloader.ShowDialog();
                       }));
            }
        }

      
        public CancellationTokenSource tokenSource = new CancellationTokenSource();
    }
}
