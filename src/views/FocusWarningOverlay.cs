using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using lannotix.client.windows.Services;

namespace lannotix.client.windows.views
{
    /// <summary>
    /// The adaptive warning: a red border over the whole screen, topmost, transparent and click-through,
    /// shown while AppFocusEvaluator reports a focus-negative app in front.
    /// </summary>
    public class FocusWarningOverlay : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        public FocusWarningOverlay()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            Content = new Border { BorderBrush = Brushes.Red, BorderThickness = new Thickness(6) };
            SourceInitialized += (s, e) =>
            {
                var handle = new WindowInteropHelper(this).Handle;
                SetWindowLong(handle, GWL_EXSTYLE, GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
            };
        }

        /// <summary>Creates the overlay (on the UI thread) and shows or hides it on each status the evaluator raises.</summary>
        public static FocusWarningOverlay Attach(AppFocusEvaluator evaluator)
        {
            var overlay = new FocusWarningOverlay();
            evaluator.OnFocusStatusChanged += isFocusNegative => overlay.Dispatcher.InvokeAsync(() =>
            {
                if (isFocusNegative) overlay.Show();
                else overlay.Hide();
            });
            return overlay;
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int index, int newLong);
    }
}
