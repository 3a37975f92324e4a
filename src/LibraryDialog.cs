/*
 * Dialog content that names the runtime packages to install when it loads, and offers an exit
 * button that ends the application.
 */
using System.Windows;

namespace Frija
{
    public partial class LibraryDialog
    {
        public LibraryDialog()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.library_textblock_disc.Text = "Please make sure \"Microsoft Visual C++ 2008 Redistributable Package (x86)\" and \"Microsoft Visual C++ 2010 Redistributable Package (x86)\" are installed";
        }
        private void exit_click_event(object sender, RoutedEventArgs e)
        {
            // This ends the whole application rather than just closing the dialog.
            Application.Current.Shutdown();
        }
    }
}
