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
        /// Only loads the XAML, which holds an empty grid.
        /// </summary>
        public AccountManagerDialog()
        {
            InitializeComponent();
        }
    }
}
