/*
 * Holds the state of a message being composed: sender, recipients, subject, body, reply data and a
 * list of file attachments. Attachments are added through a file picker and disposed when removed.
 * Adresses offers recipient suggestions collected from every mail the parent view model has
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Collections.ObjectModel;
using S22.Imap;
using System.Net.Mime;

using System.Windows;
using System.Windows.Forms;


namespace EmailClient.ViewModel
{
    public class NewMessageViewModel : NotifyProperty
    {
        private string _sender;
        public MainViewModel Parent { get; set; }

        public string Sender
        {
            get { return _sender; }
            set
            {
                _sender = value;
                OnPropertyChanged("Sender");
            }
        }

        private string _to;
        public string To
        {
            get { return _to; }
            set { _to = value; OnPropertyChanged("To"); }
        }

        private string _subject;
        public string Subject { get { return _subject; } set { _subject = value; OnPropertyChanged("Subject"); } }

        private string _message;
        public string Message
        {
            get { return _message; }
            set { _message = value; OnPropertyChanged("Message"); }
        }

        private bool _isSending;
        public bool IsSending { get { return _isSending; } set { _isSending = value; OnPropertyChanged("IsSending"); } }

        private bool _isReplyTo;
        public bool IsReplyTo
        {
            get { return _isReplyTo; }
            set { _isReplyTo = value; OnPropertyChanged("IsReplyTo"); }
        }
        private uint _uid;
        /// <summary>
        /// Setting Uid raises no change notification.
        /// </summary>
        public uint Uid
        {
            get { return _uid; }
            set { _uid = value; }
        }

        /// <summary>
        /// Holds System.Net.Mail attachments built from file paths.
        /// </summary>
        private ObservableCollection<Attachment> _attachments;
        public ObservableCollection<Attachment> Attachments
        {
            get
            {
                return _attachments ?? (Attachments = new ObservableCollection<Attachment>());
            }
            set { _attachments = value; OnPropertyChanged("Attachments"); }
        }

        private DelegateCommand _addAttachmentCommand;

        /// <summary>
        /// Opens a multi-select file dialog and adds one Attachment per chosen path. Cancelling
        /// adds nothing, and the dialog is disposed when the using block ends.
        /// </summary>
        public DelegateCommand AddAttachmentCommand
        {
            get
            {
                return _addAttachmentCommand ?? (_addAttachmentCommand = new DelegateCommand(

                        () =>
                        {

                            using (OpenFileDialog d = new OpenFileDialog())
                            {
                                d.Multiselect = true;
                                if (d.ShowDialog() == DialogResult.OK)
                                {

                                    foreach (string item in d.FileNames)
                                    {

                                        Attachments.Add(new Attachment(item));
                                    }
                                }
                            }

                        })
                    );

            }
        }

        private DelegateCommand<Attachment> _removeAttachmentCommand;

        public DelegateCommand<Attachment> RemoveAttachmentCommand
        {
            get
            {
                return _removeAttachmentCommand ?? (_removeAttachmentCommand = new DelegateCommand<Attachment>(

                        (d) =>
                        {
                            // Removing an attachment that is not in the list leaves the list
                            // unchanged. A removed one is disposed, which closes its file.
                            if (Attachments.Remove(d))
                                d.Dispose();
                        })
                    );

            }
        }

        /// <summary>
        /// Recomputed on each read from all folders of Parent, which must be set. Null addresses
        /// and any containing "noreply" are skipped, and Distinct drops exact repeats, so an
        /// address seen in two folders appears once. The Contains test is case-sensitive, so an
        /// address with NoReply in capitals is kept.
        /// </summary>
        public IEnumerable<string> Adresses
        {
            get
            {
                return Parent.Folders.SelectMany(n => n.Mails.Where(m => m.Address != null && !m.Address.Contains("noreply")).Select(m => m.Address)).Distinct();
            }
        }
    }
}
