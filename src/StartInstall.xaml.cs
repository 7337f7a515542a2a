/*
 * Builds the install-start panel in code. It puts the shared MaterialDesignButton style on the
 * install button, fills the labels with localized text, and builds the license line from localized
 * text plus a terms hyperlink opened through the shell.
 */
namespace BrilaLix.Installer
{
    using BrilaLix.Common;
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Navigation;

    /// <summary>
    /// Interaction logic for StartInstall.xaml
    /// </summary>
    public partial class StartInstall : UserControl
    {
        public StartInstall()
        {
            this.InitializeComponent();

            // The style comes from the common resource assembly, and it is reassigned only when
            // the button's current style differs.
            ResourceDictionary rd = new ResourceDictionary() { Source = new Uri("/HD-Common;component/Resources/ButtonResource.xaml", UriKind.RelativeOrAbsolute) };
            Style materialDesignButtonStyle = rd["MaterialDesignButton"] as Style;
            if (this.mInstallNowButton.Style != materialDesignButtonStyle)
            {
                this.mInstallNowButton.Style = materialDesignButtonStyle;
            }

            this.Loaded += new RoutedEventHandler(this.StartInstall_Loaded);

            mInstallNowButton.Content = LocaleStrings.GetLocalizedString("STRING_AGREE_AND_INSTALL");
            mCustomInstallLabel.Text = LocaleStrings.GetLocalizedString("STRING_CHANGE");
            mInstallLocationLabel.Text = LocaleStrings.GetLocalizedString("STRING_INSTALL_LOCATION");

            Run linkRun = new Run(LocaleStrings.GetLocalizedString("STRING_TERMS_OF_USE"));
            Hyperlink hyperlink = new Hyperlink(linkRun) { NavigateUri = new Uri("http://www.emulator-vendor.example/terms-and-privacy.html") };
            // The handler opens the URI with Process.Start, so the link opens in the system's
            // default handler.
            hyperlink.RequestNavigate += delegate(object sender, RequestNavigateEventArgs e)
            {
                Process.Start(e.Uri.ToString());
            };
            
            // The color is bound to a theme resource key rather than set directly.
            BrilaLixUIBinding.BindColor(hyperlink, Hyperlink.ForegroundProperty, "InstallerWindowMouseOverTextForeground");

            // Clearing first removes any inlines defined in XAML, so the line is built only from
            // the localized parts below.
            mBrilalixLicenseText.Inlines.Clear();
            mBrilalixLicenseText.Inlines.Add(new Run(LocaleStrings.GetLocalizedString("STRING_AGREE_LICENSE")));
            mBrilalixLicenseText.Inlines.Add(new Run(" "));
            mBrilalixLicenseText.Inlines.Add(hyperlink);
        }

        private void StartInstall_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
