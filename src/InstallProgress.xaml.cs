/*
 * Code-behind for the install-progress view; it only loads its XAML content.
 */
using BrilaLix.Common;
using System.Windows;
using System.Windows.Controls;

namespace BrilaLix.Installer
{
    public partial class InstallProgress : UserControl
    {
        public InstallProgress()
        {
            InitializeComponent();
        }
    }
}
