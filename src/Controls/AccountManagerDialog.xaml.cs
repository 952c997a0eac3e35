using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace EmailClient.Controls
{
    /// <summary>
    /// Interaction logic for AccountManagerDialog.xaml
    /// </summary>
    public partial class AccountManagerDialog : Window
    {
        /// <summary>
        /// Only loads the XAML. The DataContext is the AccountManager that ShowAccountManagerCommand
        /// hands it.
        /// </summary>
        public AccountManagerDialog()
        {
            InitializeComponent();
        }
    }
}
