/*
 * Shows the new version, installed version and release notes taken from a static MainWindow
 * reference, which must be assigned before the dialog loads. Its update button closes the hosting
 * DialogHost with 0 as the result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace Frija
{
    public partial class UpdateDialog : UserControl
    {
        public static MainWindow window;

        public UpdateDialog()
        {
            InitializeComponent();
        }

        private void UpdateDialog_Loaded(object sender, RoutedEventArgs e)
        {
            if (window != null)
            {
                tb_new_version.Text = window.newVersion;
                tb_installed_version.Text = window.installedVersion;
                // Literal backslash-n pairs in the change log become real line breaks.
                tb_release_notes.Text = window.updateChangeLog.Replace(@"\n", Environment.NewLine);
            }
        }

        private void Update_dialog_button_update_Click(object sender, RoutedEventArgs e)
        {
            var command = DialogHost.CloseDialogCommand;
            // The CanExecute check avoids executing when no enclosing DialogHost can close.
            if (command.CanExecute(null, this))
            {
                command.Execute(0, this);
            }
        }
    }
}
