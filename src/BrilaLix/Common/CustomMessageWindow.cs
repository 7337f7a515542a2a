using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace BrilaLix.Common
{
    /// <summary>
    /// Modal message dialog built in code: a title, a wrapping body and a row of coloured buttons.
    /// The caller sets the texts, adds buttons, then sets Owner (if any) and calls ShowDialog.
    /// </summary>
    public class CustomMessageWindow : Window
    {
        private readonly StackPanel mContentPanel = new StackPanel { MaxWidth = 500 };
        private readonly StackPanel mButtonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        private EventHandler mCloseHandler;
        private object mCloseData;
        private bool mClosedByButton;
        private bool mClosed;

        public TextBlock TitleTextBlock { get; } = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };

        public TextBlock BodyTextBlock { get; } = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20) };

        /// <summary>
        /// Widest the title and body may grow before their text wraps.
        /// </summary>
        public double ContentMaxWidth
        {
            get { return mContentPanel.MaxWidth; }
            set { mContentPanel.MaxWidth = value; }
        }

        public CustomMessageWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            // The Owner is set only after construction, and CenterOwner without an owner would leave
            // the startup dialogs at the system's default place, so the screen is the reference.
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The title bar and taskbar entry show the same title as the dialog.
            SetBinding(TitleProperty, new Binding("Text") { Source = TitleTextBlock });
            mContentPanel.Children.Add(TitleTextBlock);
            mContentPanel.Children.Add(BodyTextBlock);
            StackPanel root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(mContentPanel);
            root.Children.Add(mButtonPanel);
            Content = root;
        }

        /// <summary>
        /// Adds a button that runs handler, then closes the dialog when closeOnClick is set. The
        /// handler's sender is data when given, else the button; toolTip shows on hover; isDefault
        /// makes Enter press the button.
        /// </summary>
        public void AddButton(ButtonColors color, string text, EventHandler handler, string toolTip = null,
            bool isDefault = false, object data = null, bool closeOnClick = true)
        {
            Button button = new Button
            {
                Content = text,
                ToolTip = toolTip,
                IsDefault = isDefault,
                MinWidth = 90,
                Margin = new Thickness(10, 0, 0, 0),
                Padding = new Thickness(14, 6, 14, 6)
            };
            SetColors(button, color);
            button.Click += (s, e) =>
            {
                Logger.Info("CustomMessageWindow: button {0} clicked", text);
                handler?.Invoke(data ?? button, e);
                // A handler that ends the process never gets here; one that closed the dialog
                // itself has already raised Closed.
                if (closeOnClick && !mClosed)
                {
                    mClosedByButton = true;
                    Close();
                }
            };
            mButtonPanel.Children.Add(button);
        }

        /// <summary>
        /// Sets the handler run when the dialog is closed other than by one of its buttons (the
        /// title-bar close box, Alt+F4). Its sender is data when given, else the window.
        /// </summary>
        public void CloseButtonHandle(EventHandler handler, object data = null)
        {
            mCloseHandler = handler;
            mCloseData = data;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closed is raised once per window, so the handler runs at most once.
            mClosed = true;
            base.OnClosed(e);
            if (!mClosedByButton && mCloseHandler != null)
            {
                Logger.Info("CustomMessageWindow: closed by the user");
                mCloseHandler(mCloseData ?? this, EventArgs.Empty);
            }
        }

        private static void SetColors(Button button, ButtonColors color)
        {
            Color back = color == ButtonColors.Blue ? Color.FromRgb(0x1E, 0x88, 0xE5)
                : color == ButtonColors.Green ? Color.FromRgb(0x2E, 0x9D, 0x4F)
                : color == ButtonColors.Grey ? Color.FromRgb(0xD0, 0xD0, 0xD0)
                : Colors.White;
            bool dark = color == ButtonColors.Blue || color == ButtonColors.Green;
            button.Background = new SolidColorBrush(back);
            button.BorderBrush = new SolidColorBrush(dark ? back : Color.FromRgb(0xA0, 0xA0, 0xA0));
            button.Foreground = dark ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
        }
    }
}
