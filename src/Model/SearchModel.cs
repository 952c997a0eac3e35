/*
 * Drives the mail search box. Text and IsTouchedtoText decide whether the search-type choices are
 * shown. SearchCommand, also run by the Enter key, clears the current folder and mail selection
 * and builds a sorted, date-grouped view over the matches from every folder of the parent.
 * Matching is case-insensitive: the Email type needs an exact address match, while All looks for
 * the text in the sender name, the subject and then the stored mail body file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.ComponentModel;
using System.Media;
using EmailClient.ViewModel;
using System.Windows.Data;

namespace EmailClient.Model
{
    public class SearchModel:NotifyProperty
    {
        private SearcType _searchType;
        private string _text;
        private bool _isShowSearchType;
        private bool _isTouchedtoText;
        private ICollectionView _mailsView;
        private bool _isEnabled;

        public MainViewModel Parent { get; set; }

        public bool IsTouchedtoText
        {
            get { return _isTouchedtoText; }
            set
            {
                // The choices show only while the box is touched and still empty; leaving the box
                // hides them whatever the text.
                _isTouchedtoText = value;                
                OnPropertyChanged("IsTouchedtoText");
                if (_isTouchedtoText)
                {
                    if (string.IsNullOrEmpty(_text))
                    {
                        IsShowSearchType = true;
                    }
                    else
                    {
                        IsShowSearchType = false;
                    }
                }
                else
                {
                    IsShowSearchType = false;
                }

            }
        }

        public bool IsShowSearchType
        {
            get { return _isShowSearchType; }
            set { _isShowSearchType = value; OnPropertyChanged("IsShowSearchType"); }
        }
        

        public string Text
        {
            get { return _text; }
            set { _text = value; OnPropertyChanged("Text");
                  // Typing anything hides the choices, and clearing the text shows them again even
                  // when the box is not touched.
                  if (string.IsNullOrEmpty(_text))
                  {
                      IsShowSearchType = true;
                  }
                  else
                  {
                      IsShowSearchType = false;
                  }

            }
        }

        public SearcType SearchType
        {
            get { return _searchType; }
            set { _searchType = value; OnPropertyChanged("SearchType"); }
        }

        public ICollectionView MailsView
        {
            get { return _mailsView; }
            set { _mailsView = value; OnPropertyChanged("MailsView"); }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; OnPropertyChanged("IsEnabled"); }
        }


        private DelegateCommand _searchCommand;
        public DelegateCommand SearchCommand
        {
            get
            {
                return _searchCommand ?? (_searchCommand = new DelegateCommand(() =>
                    {
                     

                        var selectedFolder = Parent.SelectedFolder;
                        if (selectedFolder != null)
                        {
                            // Deselects the folder and its selected mail; setting the local
                            // variable to null leaves Parent.SelectedFolder as it is.
                            selectedFolder.IsSelected = false;
                            if (selectedFolder.SelectedMail != null)
                            {
                                selectedFolder.SelectedMail.IsSelected = false;
                                selectedFolder.SelectedMail = null;
                            }
                            selectedFolder = null;
                        }

                        if (IsEnabled)
                        {
                            // IsEnabled is cleared and set back within this one synchronous call.
                            IsEnabled = false;
                        }                   

                        //启动搜索任务
                        MailsView = new CollectionViewSource() { Source = Search(SearchType, Text) }.View;
                        // Newest mail comes first; the grouping then places each mail under the
                        // label Helpers.DateTimeStr gives for its date.
                        MailsView.SortDescriptions.Add(new SortDescription("DateTime", ListSortDirection.Descending));
                        MailsView.GroupDescriptions.Add(new DateGrouping());                      

                        //搜索结束
                        if (!IsEnabled)
                        {
                            IsEnabled = true;
                        }
                    }));
            }
        }

        /// <summary>
        /// An iterator: its body, including the closing sound, runs only when the view enumerates
        /// the result. Empty text yields nothing and plays no sound.
        /// </summary>
        IEnumerable<MailViewModel> Search(SearcType type,string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                var mails = Parent.Folders.SelectMany(n => n.Mails);
                // Lowercasing both sides makes the test case-insensitive: text Invoice becomes
                // invoice, which matches a subject Your INVOICE.
                string str = text.ToLowerInvariant();
                if (type == SearcType.Email)
                {
                    foreach (var item in mails)
                    {
                        // Whole-address equality, so a fragment such as a domain alone does not
                        // match.
                        if (!string.IsNullOrEmpty(item.Address) && item.Address.ToLowerInvariant() == str)
                        {
                            yield return item;
                        }                     
                    }
                }
                else if (type == SearcType.All)
                {
                    foreach (var item in mails)
                    {
                        if ((!string.IsNullOrEmpty(item.SenderName) && item.SenderName.ToLowerInvariant().Contains(str))
                           || (!string.IsNullOrEmpty(item.Subject) && item.Subject.ToLowerInvariant().Contains(str)))
                        {
                            yield return item;
                        }
                        else if(item.ContentKey!=null)
                        {
                            // The body file is read only when sender and subject both fail to
                            // match and the mail has a ContentKey, using the account's store
                            // folder.
                            var uid = item.ContentKey.Value;
                            var storeFolderName = Parent.ClientModel.LoginModel.StoreFolderName;
                            if (SaveModel.IsHaveMailContent(uid, storeFolderName))
                            {
                                var content = SaveModel.GetMailContent(uid, storeFolderName);
                                if (!string.IsNullOrEmpty(content) && content.ToLowerInvariant().Contains(str))
                                {
                                    yield return item;
                                }
                            }
                        }                        
                    }
                }
                // Plays once the whole sequence has been enumerated, for either search type and
                // even when nothing matched.
                SystemSounds.Asterisk.Play();
            }
        }

		
        public void PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter runs SearchCommand directly, without checking CanExecute.
            if (e.Key == Key.Return)
            {
                this.SearchCommand.Execute(null);
            }
        }
    }

    public class DateGrouping : GroupDescription
    {
        public override object GroupNameFromItem(object item, int level, System.Globalization.CultureInfo culture)
        {
            // The cast throws if the view holds anything other than a MailViewModel.
            MailViewModel viewModel = (MailViewModel)item;
            return Helpers.DateTimeStr(viewModel.DateTime);

        }
	}
}
