/*
 * Code-behind for the install-finish view; it restyles the launch button with a shared button
 * style.
 */
using BrilaLix.Common;
using System;
using System.Windows;
using System.Windows.Controls;

namespace BrilaLix.Installer
{
    /// <summary>
    /// Interaction logic for InstallFinish.xaml
    /// </summary>
    public partial class InstallFinish : UserControl
    {
        public InstallFinish()
        {
            InitializeComponent();

            // The style is applied after InitializeComponent, because the button exists only from
            // then on.
            ResourceDictionary resourceDictionaryBtn = new ResourceDictionary
            {
                Source = new Uri("/HD-Common;component/Resources/ButtonResource.xaml", UriKind.RelativeOrAbsolute)
            };
            Style btnStyle = resourceDictionaryBtn["MaterialDesignButton"] as Style;
            if (mLaunchBrilaLix.Style != btnStyle)
            {
                mLaunchBrilaLix.Style = btnStyle;
            }
        }
    }
 }
