/*
 * Backs a list of mail notifications. Each NotifyMailModel wraps a MailViewModel with its own
 * highlight flag, and choosing one opens the mail's folder and then the mail through the folder's
 * commands.
 */
using System.ComponentModel;
using EmailClient.ViewModel;

namespace EmailClient.Model
{
    public class NotifyViewModel : NotifyProperty
    {

        private ICollectionView _notifyMailView;

        public ICollectionView NotifyMailView
        {
            get { return _notifyMailView; }
            set { _notifyMailView = value; OnPropertyChanged("NotifyMailView"); }
        }

        private DelegateCommand<NotifyMailModel> _selectNotifyMailCommand;

        public DelegateCommand<NotifyMailModel> SelectNotifyMailCommand
        {
            get
            {
                return _selectNotifyMailCommand ?? (_selectNotifyMailCommand = new DelegateCommand<NotifyMailModel>(

                        (d) =>
                        {
                            // Both branches open the folder and then the mail. Only a newly chosen
                            // item moves the highlight, clearing the previous one, so at most one
                            // notification is highlighted.
                            if (!d.IsSelected)
                            {
                                if (Selected != null)
                                    Selected.IsSelected = false;

                                d.Model.Parent.Parent.SelectFolderCommand.Execute(d.Model.Parent);
                                d.Model.Parent.SelectMailCommand.Execute(d.Model);

                                d.IsSelected = true;

                                Selected = d;
                            }
                            else
                            {
                                d.Model.Parent.Parent.SelectFolderCommand.Execute(d.Model.Parent);
                                d.Model.Parent.SelectMailCommand.Execute(d.Model);
                            }

                        })
                    );

            }
        }


        /// <summary>
        /// The last highlighted notification; null until the first selection.
        /// </summary>
        private NotifyMailModel Selected { get; set; }

    }


    public class NotifyMailModel : NotifyProperty
    {

        public MailViewModel Model { get; set; }

        public NotifyMailModel(MailViewModel model)
        {
            Model = model;
        }
        private bool _isSelected;
        /// <summary>
        /// Kept apart from the wrapped mail's own IsSelected.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }


    }
}
