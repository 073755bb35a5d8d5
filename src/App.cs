/*
 * Hand-written WPF entry point: Main, on an STA thread, sets MainWindow.xaml as the startup
 * window, then runs it.
 */
using System;
using System.Windows;

namespace m36_check
{
    public class App : Application
    {
        public void InitializeComponent()
        {
            StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }

        [System.STAThreadAttribute]
        public static void Main()
        {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
