/*
 * Dialog code-behind that shows a DownloaderViewModel and, when the window closes, cancels that
 * model's token so a running download stops without reporting a result.
 */
using System.ComponentModel;

namespace EmailClient.Controls
{
    /// <summary>
    /// AttachmentDownloader.xaml 的交互逻辑
    /// </summary>
    public partial class AttachmentDownloader
    {
        public AttachmentDownloader(DownloaderViewModel model)
        {
            InitializeComponent();

            DataContext = model;
            this.Closing += AttachmentDownloader_Closing;
        }

        void AttachmentDownloader_Closing(object sender, CancelEventArgs e)
        {
            var dataContext = (EmailClient.Controls.DownloaderViewModel)DataContext;
            dataContext.tokenSource.Cancel();
        }
    }
}
