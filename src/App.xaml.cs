using System;
using System.Windows;

namespace N_Remo
{
    public partial class App : Application
    {
        /// <summary>
        /// The desktop shortcut made by the Edit window starts the program as
        /// N-Remo --send "&lt;button name&gt;": that button's signal is sent and the program ends
        /// without opening a window. Any other start shows the main window.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length >= 2 && e.Args[0] == "--send")
            {
                try
                {
                    await NatureRemoSender.SendAsync(e.Args[1]);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "N-Remo", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                Shutdown();
                return;
            }

            new MainWindow().Show();
        }
    }
}
