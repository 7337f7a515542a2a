/*
 * Code-behind for a WPF user control whose constructor only loads the XAML layout, with no logic
 * of its own.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using BrilaLix.Common;

namespace BrilaLix.Installer
{
    /// <summary>
    /// Interaction logic for InstallError.xaml
    /// </summary>
    public partial class InstallError : UserControl
    {
        public InstallError()
        {
            InitializeComponent();
        }
    }
}
