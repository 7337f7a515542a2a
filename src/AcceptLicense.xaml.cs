/*
 * Builds the license-agreement control. The constructor fills the agreement label with localized
 * agreement text, a space, and a hyperlink to the terms page. The hyperlink's colour is bound to a
 * theme key.
 */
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
            Loaded += AcceptLicense_Loaded;
            Run linkRun = new Run(LocaleStrings.GetLocalizedString("STRING_TERMS_OF_USE"));
            Hyperlink hyperlink = new Hyperlink(linkRun) { NavigateUri = new Uri("http://www.example/terms-and-privacy.html") };
            // Clicking passes the URI string to Process.Start, so the link opens in whatever
            // program the system uses for that address.
            hyperlink.RequestNavigate += (sender, e) => Process.Start(e.Uri.ToString());
            BrilaLixUIBinding.BindColor(hyperlink, Hyperlink.ForegroundProperty, "InstallerWindowMouseOverTextForeground");

            // The label is cleared first, so any inlines set in XAML are replaced by the localized
            // runs.
            mAgreeLabel.Inlines.Clear();
            mAgreeLabel.Inlines.Add(new Run(LocaleStrings.GetLocalizedString("STRING_AGREE_LICENSE")));
            mAgreeLabel.Inlines.Add(new Run(" "));
            mAgreeLabel.Inlines.Add(hyperlink);
        }

        void AcceptLicense_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
