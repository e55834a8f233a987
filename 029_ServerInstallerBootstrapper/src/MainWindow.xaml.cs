/*
 * Hosts the installer's views in a draggable window whose native handle exists from construction.
 * AddRootView stretches each control to fill the placeholder panel, and pressing the left button
 * on the background drags the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Server.Installer.Bootstrapper
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // used for the Wix Engine so create the WPF window's HWND
        private readonly IntPtr _handle;

        public MainWindow ()
        {
            InitializeComponent();
            // EnsureHandle creates the HWND without showing the window, so Handle is usable
            // immediately.
            _handle = new WindowInteropHelper(this).EnsureHandle();
        }

        public void AddRootView(Control view)
        {
            view.HorizontalAlignment = HorizontalAlignment.Stretch;
            view.VerticalAlignment = VerticalAlignment.Stretch;
            contentPlaceHolder.Children.Add(view);
        }

        public IntPtr Handle => _handle;

        private void Background_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
        {
            DragMove();
        }
    }
}
