/*
 * Dialog content whose join button opens an invite link in the default browser and then closes the
 * dialog host that shows it.
 */
using System.Diagnostics;
using System.Windows;
using MaterialDesignThemes.Wpf;

namespace Frija
{
    public partial class DiscordDialog
    {
        public static MainWindow window;

        public DiscordDialog()
        {
            InitializeComponent();
        }

        private void join_click_event(object sender, RoutedEventArgs e)
        {
            const string url = "https://discord.gg/invite/example";
            // UseShellExecute lets the shell open the URL with its default handler instead of
            // running it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
            var command = DialogHost.CloseDialogCommand;
            if (command.CanExecute(null, this))
            {
                command.Execute(0, this);
            }
        }
    }
}
