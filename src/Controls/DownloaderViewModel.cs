/*
 * View model for downloading one mail attachment to a chosen folder. The constructor fills the
 * display fields from an AttachmentModel, and SelectPathCommand asks the user for a folder.
 * StartDownloadCommand first makes sure a folder exists, then runs a background task that fetches
 * the message through the shared ClientModel, keeping only attachment parts whose name matches
 * FileName, and saves the first returned attachment under Target. One CancellationTokenSource is
 * shared by the task, the part filter and the owning window, which cancels it on close.
 */
using System;
using System.Linq;
using EmailClient.ViewModel;
using EmailClient.Model;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Media;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace EmailClient.Controls
{
    public class DownloaderViewModel:NotifyProperty
    {

        public MailContentViewModel _mailContentViewModel;
        string _fileName;
        string _fileSize;
        string _state;
        string _target;
        bool _isDownloadStarted;


        public string Target
        {
            get { return _target; }
            set { _target = value;OnPropertyChanged("Target"); }
        }


        /// <summary>
        /// Created once per view model. Cancelling it stops the task before it starts, aborts the
        /// part filter mid-fetch, and makes ClientModel.Work return without running success or
        /// fail.
        /// </summary>
        public CancellationTokenSource tokenSource = new CancellationTokenSource();

        public DownloaderViewModel(MailContentViewModel model,AttachmentModel m)
        {
            _mailContentViewModel = model;
            
            FileName = m.Name;
            FileSize = Helpers.FormatFileSize(m.Size);
            State = "Ready for download";
        }

        public bool IsDownloadStarted
        {
            get { return _isDownloadStarted; }
            set { _isDownloadStarted = value;OnPropertyChanged("IsDownloadStarted"); }
        }

        public string State
        {
            get { return _state; }
            set { _state = value;OnPropertyChanged("State"); }
        }

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; OnPropertyChanged("FileName"); }
        }

        public string FileSize
        {
            get { return _fileSize; }
            set { _fileSize = value;OnPropertyChanged("FileSize"); }
        }

        private string GetAttachmentPath()
        {
            // Appending the separator makes the prefix test below stop at a folder boundary: with
            // Target C:\Files the base is C:\Files\, so a path under C:\FilesOld would not match.
            string baseDir = Path.GetFullPath(Target);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }

            // Path.GetFileName drops any folder parts of the attachment name, so ..\x.txt becomes
            // x.txt and resolves to C:\Files\x.txt. A name ending in a separator gives an empty
            // file name and a path equal to the base, which the length test rejects.
            string path = Path.GetFullPath(Path.Combine(baseDir, Path.GetFileName(FileName)));
            if (!path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || path.Length == baseDir.Length)
            {
                throw new InvalidOperationException("Invalid attachment file name.");
            }
            return path;
        }

        private DelegateCommand _selectPathCommand;
        public DelegateCommand SelectPathCommand
        {
            get
            {
                return _selectPathCommand ?? (_selectPathCommand = new DelegateCommand(() =>
                    {
                        using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                        {
                            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                Target = dlg.SelectedPath;
                            }
                        }
                               
                    }));
            }
        }

        DelegateCommand _startDownloadCommand;
        public DelegateCommand StartDownloadCommand
        {
            get
            {
                return _startDownloadCommand ?? (_startDownloadCommand = new DelegateCommand(() =>
                    {
                        // With no usable folder the user is asked once. The second check ends the
                        // command when the dialog was cancelled or the folder no longer exists.
                        if (string.IsNullOrEmpty(Target) || !System.IO.Directory.Exists(Target))
                        {
                            SelectPathCommand.Execute(null);
                        }

                        if (string.IsNullOrEmpty(Target) || !System.IO.Directory.Exists(Target))
                        {
                            return;
                        }

                        State = "Downloading...";
                        IsDownloadStarted = true;

                        //开始下载
                        Task.Factory.StartNew(() =>
                            {
                                // The ClientModel is reached three Parent levels up from the mail
                                // content model, and the Name two levels up is passed to
                                // GetMessage as the mailbox.
                                var clientModel = _mailContentViewModel.Parent.Parent.Parent.ClientModel;
                                MailMessage message = null;

                                // Throws before any server work when the window was already
                                // closed; that exception ends the task, so no beep plays.
                                tokenSource.Token.ThrowIfCancellationRequested();
                                clientModel.Work(() =>
                                    {
                                        message = clientModel.Client.GetMessage(_mailContentViewModel.Parent.Uid,
                                                                                part =>
                                                                                {
                                                                                    // Checked for every part, so closing the window
                                                                                    // aborts the fetch; Work then sees the cancelled
                                                                                    // token and returns quietly.
                                                                                    tokenSource.Token.ThrowIfCancellationRequested();
                                                                                    if (part.Disposition.Type == S22.Imap.ContentDispositionType.Attachment)
                                                                                    {
                                                                                        // A parameter value equal to FileName matches, and so
                                                                                        // does the disposition filename, since parameters such
                                                                                        // as charset hold no name.
                                                                                        return part.Parameters.Any(n => n.Value == FileName) || part.Disposition.Filename == FileName;
                                                                                    }
                                                                                    return false;
                                                                                }, true, _mailContentViewModel.Parent.Parent.Name);
                                    }, tokenSource.Token, () =>
                                        {
                                            // The filter keeps only matching attachment parts, so
                                            // when two parts share the name only the first is
                                            // saved. An empty Attachments list means no part
                                            // matched.
                                            if (message.Attachments.Count > 0)
                                            {
                                                Attachment attachment = message.Attachments[0];
                                                // A save failure is thrown inside Work's try block,
                                                // so Work reinitialises the client and retries the
                                                // whole fetch before fail sets the failed state.
                                                Helpers.SaveMailAttachment(attachment, GetAttachmentPath());
                                            }


                                            if (message.Attachments.Count > 0)
                                            {
                                                State = "Download completed.";
                                            }
                                            else
                                            {
                                                State = "Download failed.";
                                            }
                                        }, ex =>
                                            {
                                                // Reached only after the retry Work makes also
                                                // fails, since reStartIfFails is true.
                                                State = "Download failed.";   
                                            },true);
                                // Plays after Work returns, whether the download succeeded, failed
                                // or was cancelled during the fetch.
                                SystemSounds.Beep.Play();
                            },tokenSource.Token);
                    }));
            }
        }
    }
}
