/*
 * Code-behind for a WPF user control that only loads its XAML-defined layout in the constructor
 * and adds no behaviour of its own.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using BrilaLix.Common;

namespace BrilaLix.Installer
{
    /// <summary>
    /// Interaction logic for ChooseInstallFolder.xaml
    /// </summary>
    public partial class ChooseInstallFolder : UserControl
    {
        public ChooseInstallFolder()
        {
            InitializeComponent();
        }
    }
}
