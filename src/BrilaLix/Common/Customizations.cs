using System.Globalization;

namespace BrilaLix.Common
{
    /// <summary>
    /// What this build of the product turns on or off; an empty country or help locale means
    /// the machine's own.
    /// </summary>
    public class Customizations
    {
        public static Customizations Instance { get; } = new Customizations();

        public string Country { get; } = "";
        public string HelpArticleLocale { get; } = "";
        public string Locale { get; } = CultureInfo.CurrentUICulture.Name;
        public bool EnableAppDesktopShortcuts { get; } = true;
        public bool BrilaLixXSupported { get; } = true;
        public bool EnableDiscordIntegration { get; } = true;
        public bool EnableDesktopNotifications { get; } = true;
        public bool EnableQuickLaunch { get; } = false;
        public bool AddAppPlayerToDisplayName { get; } = false;
        public bool ShowCloudInstance { get; } = false;
        public bool EnableGoogleSignInOnGameLaunch { get; } = false;
    }
}
