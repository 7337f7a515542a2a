using BrilaLix.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Diagnostics;
using System;

namespace BrilaLix.Installer
{
    /// <summary>
    /// Interaction logic for AcceptLicense.xaml
    /// </summary>
    public partial class AcceptLicense : UserControl
    {

        public AcceptLicense()
        {

            InitializeComponent();
            Loaded += AcceptInstallUserControl_Loaded;
            Run r1 = new Run(LocaleStrings.GetLocalizedString("STRING_TERMS_OF_USE"));
            Hyperlink h1 = new Hyperlink(r1) { NavigateUri = new Uri("http://www.example/terms-and-privacy.html") };
            h1.RequestNavigate += (sender, e) => Process.Start(e.Uri.ToString());
            BrilaLixUIBinding.BindColor(h1, Hyperlink.ForegroundProperty, "InstallerWindowMouseOverTextForeground");

            mAgreeLabel.Inlines.Clear();
            mAgreeLabel.Inlines.Add(new Run(LocaleStrings.GetLocalizedString("STRING_AGREE_LICENSE")));
            mAgreeLabel.Inlines.Add(new Run(" "));
            mAgreeLabel.Inlines.Add(h1);
        }

        void AcceptInstallUserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
