/*
 * Drives the main window of a firmware lookup and download tool: on load it restores saved
 * settings, may run a one-time library cleanup and restart, counts the install remotely, and
 * starts the auto-updater unless developer mode is on. Checking for an update copies model and CSC
 * from the form, runs Command.UpdateCheckAuto or Command.UpdateCheck on a BackgroundWorker and
 * stores the result in fw. Downloading asks for a save path into saveName, then download_task runs
 * Command.Download off the UI thread, optionally verifies CRC32, and hands the file to
 * decrypt_task, which decrypts it and increments usage counters. The shared downloadPaused flag
 * and the download button's caption together carry the Download, Pause, Resume and Stop state
 * between these steps, and worker code reaches controls through Dispatcher.BeginInvoke. Closing
 * the window writes the form and option values back to Settings.
 */
using AutoUpdaterDotNET;
using MaterialDesignThemes.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.Threading;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Windows.Media.Animation;
using System.Net.Http;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Frija
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 message and hit-test code sent by MainWindow_MouseDown so a press in the window is
        /// handled as a press on the caption, which lets the user drag the window.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;
        /// <summary>
        /// Shared between the UI thread and download workers: set by Pause, Stop and closing; after
        /// Command.Download returns, a set flag makes download_task treat the run as interrupted
        /// and clear the flag instead of reporting success.
        /// </summary>
        public bool downloadPaused = false;
        /// <summary>
        /// True only when the Dev setting is true; in that case the auto-updater is never started
        /// and the log box is shown.
        /// </summary>
        public bool Dev = false;
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        /// <summary>
        /// Filled from the updater's event args when an update is available, before UpdateDialog is
        /// shown.
        /// </summary>
        public string newVersion;
        public string installedVersion;
        /// <summary>
        /// Assembly version digits joined into one number; it keys the local version-N setting and
        /// the remote usage/version-N path.
        /// </summary>
        public int versionInt;
        public string updateChangeLog;
        private bool isCrcCheck;
        private bool _isBinaryNature;
        private bool _isDiscordMotd;
        private bool nightMode;
        /// <summary>
        /// Full path chosen in the save dialog; the download, Stop, CRC check and decrypt steps all
        /// work on this one file.
        /// </summary>
        private string saveName;
        private SaveFileDialog saveFileDialog1;
        /// <summary>
        /// Result of the last update check; Button_update_Click fills it on a worker, and
        /// button_update_task, the download and the decrypt steps read its file name, path, size,
        /// CRC and key inputs.
        /// </summary>
        private Command.Firmware fw;

        /// <summary>
        /// Setting the property also switches the Material Design theme between light and dark, so
        /// the assignment in MainWindow_Loaded applies the saved theme.
        /// </summary>
        public bool isNight
        {
            get { return nightMode; }
            set
            {
                nightMode = value;
                new PaletteHelper().SetLightDark(value);
            }
        }

        /// <summary>
        /// Read by download_task to decide whether to verify CRC32 after a finished download;
        /// MainWindow_Loaded sets it to true when the setting is missing.
        /// </summary>
        public bool isCRC
        {
            get
            {
                return isCrcCheck;
            }
            set
            {
                isCrcCheck = value;
            }
        }

        /// <summary>
        /// Passed to both update-check commands and saved under the BinaryNature setting on close.
        /// </summary>
        public bool isBinaryNature
        {
            get
            {
                return _isBinaryNature;
            }
            set
            {
                _isBinaryNature = value;
            }
        }

        /// <summary>
        /// Once true, the startup paths that would show DiscordDialog skip it; it is saved on
        /// close, so the dialog appears only until it has been shown once.
        /// </summary>
        public bool isDiscordMOTD
        {
            get
            {
                return _isDiscordMotd;
            }
            set
            {
                _isDiscordMotd = value;
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            // Hooked here so settings are written back whenever the window closes, including the
            // close that follows a started updater download.
            Closed += MainWindow_Closed;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The library files the cleanup step looks for next to the executable and the batch
            // script deletes.
            List<string> dependenciesList = new List<string>();
            dependenciesList.Add("AutoUpdater.NET.dll");
            dependenciesList.Add("MaterialDesignColors.dll");
            dependenciesList.Add("MaterialDesignThemes.Wpf.dll");
            dependenciesList.Add("Newtonsoft.Json.dll");
            System.Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string versionStr = String.Format("{0}{1}{2}{3}", ver.Major, ver.Minor, ver.Build, ver.Revision);
            versionInt = int.Parse(versionStr);
            string clearLib = await Settings.ReadSetting("ClearLib");
            // Cleanup runs once: ClearLib becomes Done here when nothing is left, or on a later
            // start after the script has removed the files.
            if (versionInt >= 1300 && !clearLib.Equals("Done"))
            {
                int result = 0;
                // Counts how many of the four files are missing from the application folder.
                foreach (string file in dependenciesList)
                {
                    if (!File.Exists(Path.Combine(AppContext.BaseDirectory, file)))
                    {
                        result += 1;
                    }
                }
                // All four gone means nothing is left to remove, so the cleanup is marked done
                // without a restart.
                if (result == 4)
                {
                    Settings.SetSetting("ClearLib", "Done");
                }
                else if (result < 4)
                {
                    // Any file still present triggers a temporary batch script: it waits five
                    // seconds, deletes the four libraries, moves Frija.xml into
                    // %localappdata%\Frija (creating the folder when absent), restarts Frija.exe
                    // and deletes itself.
                    string path = Path.ChangeExtension(Path.GetTempFileName(), ".bat");
                    using (StreamWriter outputFile = new StreamWriter(path))
                    {
                        outputFile.WriteLine("@ECHO OFF");
                        outputFile.WriteLine("TITLE Frija");
                        outputFile.WriteLine("ECHO Finishing update installation and cleaning up unnecessary libraries...");
                        outputFile.WriteLine("timeout /t 5 /nobreak >nul");
                        outputFile.WriteLine("del AutoUpdater.NET.dll");
                        outputFile.WriteLine("del MaterialDesignColors.dll");
                        outputFile.WriteLine("del MaterialDesignThemes.Wpf.dll");
                        outputFile.WriteLine("del Newtonsoft.Json.dll");
                        outputFile.WriteLine("IF EXIST \"%localappdata%\\Frija\\Frija.xml\" (");
                        outputFile.WriteLine("    COPY /Y \"Frija.xml\" \"%localappdata%\\Frija\\Frija.xml\"");
                        outputFile.WriteLine("    del \"Frija.xml\"");
                        outputFile.WriteLine(") ELSE (");
                        outputFile.WriteLine("    mkdir \"%localappdata%\\Frija\\\"");
                        outputFile.WriteLine("    COPY /Y \"Frija.xml\" \"%localappdata%\\Frija\\Frija.xml\"");
                        outputFile.WriteLine("    del \"Frija.xml\"");
                        outputFile.WriteLine(")");
                        outputFile.WriteLine("Start Frija.exe");
                        // The (goto) idiom lets the running batch file delete itself as its last
                        // command.
                        outputFile.WriteLine("(goto) 2>nul & del \"%~f0\"");
                    }
                    // Shutdown follows the start at once, so the script's five-second wait covers
                    // this process's exit before the files are deleted.
                    Process.Start(path);
                    Application.Current.Shutdown();
                }
            }
            // Any nonzero result from loading the native module shows LibraryDialog;
            // MainWindow_ContentRendered loads it again and tells results 1 and 2 apart.
            if (Imports.LoadModule("AgentModule.dll") != 0)
            {
                LibraryDialog box = new LibraryDialog();
                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    DialogHost.Show(box, DialogClosingEventHandler);
                }));
            }
            // Gives the helper classes and dialogs a reference to this window; the Logger calls
            // later in this method come after it is set.
            Logger.window = this;
            Utility.window = this;
            Crypto.window = this;
            Web.window = this;
            SupportDialog.window = this;
            SettingsDialog.window = this;
            UpdateDialog.window = this;
            // Restores the form fields saved by MainWindow_Closed; model and CSC were stored
            // upper-cased.
            this.textbox_model.Text = await Settings.ReadSetting("Model");
            this.textbox_csc.Text = await Settings.ReadSetting("CSC");
            this.textbox_pda.Text = await Settings.ReadSetting("PDAVer");
            this.textbox_manual_csc.Text = await Settings.ReadSetting("CSCVer");
            this.textbox_phone.Text = await Settings.ReadSetting("PHONEVer");
            string nightMode = await Settings.ReadSetting("NightMode");
            // Only the text true, in any letter case, turns night mode on, and setting isNight
            // also applies the theme.
            if (nightMode.ToLower().Equals("true"))
            {
                isNight = true;
            }
            else
            {
                isNight = false;
            }
            string checkCrc = await Settings.ReadSetting("CheckCRC");
            // A missing or empty CheckCRC setting defaults to checking CRC.
            if (checkCrc == string.Empty || checkCrc == null)
            {
                checkCrc = "true";
            }
            if (checkCrc.ToLower().Equals("true"))
            {
                isCRC = true;
            }
            else
            {
                isCRC = false;
            }
            string dev = await Settings.ReadSetting("Dev");
            // Developer mode sets the window height to 600, shows the log box, hides the donation
            // panel and never starts the auto-updater; the one-time DiscordDialog is shown here
            // instead of in the updater callback.
            if (dev.ToLower().Equals("true"))
            {
                Dev = true;
                this.Height = 600;
                grid_log.Height = 146;
                log_textbox.Visibility = Visibility.Visible;
                stack_donation.Visibility = Visibility.Hidden;
                string discordMotd = await Settings.ReadSetting("DiscordMOTD");
                if (discordMotd.ToLower().Equals("true"))
                {
                    isDiscordMOTD = true;
                }
                else
                {
                    DiscordDialog discord_dialog = new DiscordDialog();
                    // Marked true before showing so the dialog is not shown again once this run
                    // saves the flag on close.
                    isDiscordMOTD = true;
                    await Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DialogHost.Show(discord_dialog, DialogClosingEventHandler);
                    }));
                    
                }
            }
            else
            {
                // Outside developer mode the check result arrives in
                // AutoUpdaterOnCheckForUpdateEvent, which also shows the one-time DiscordDialog
                // when no update exists.
                AutoUpdater.RunUpdateAsAdmin = false;
                AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;
                AutoUpdater.Start("https://updates.example/frija/autoupdater.xml");
            }
            string binaryNature = await Settings.ReadSetting("BinaryNature");
            if (binaryNature.ToLower().Equals("true"))
            {
                isBinaryNature = true;
            }
            else
            {
                isBinaryNature = false;
            }
            string autoInfo = await Settings.ReadSetting("AutoInfo");
            // AutoInfo true selects Auto mode; any other value selects Manual and enables the
            // manual fields.
            if (autoInfo.ToLower().Equals("true"))
            {
                checkbox_auto.IsChecked = true;
                checkbox_manual.IsChecked = false;
            }
            else
            {
                checkbox_manual.IsChecked = true;
                manual_group.IsEnabled = true;
                checkbox_auto.IsChecked = false;
            }
            
            // Counts each installed version once: the remote ver_installs value is read,
            // incremented and written back, then the local version-N setting is marked installed.
            string installed = await Settings.ReadSetting("version-" + versionInt);
            if (!installed.Equals("installed"))
            {
                // Offline, get throws; the version stays unmarked, so a later start counts it.
                try
                {
                    string getInstallJson = await FirebaseDB.get("usage/version-" + versionInt);
                    int installVal = 0;
                    // A null reply or the JSON text null means no record yet, so the count starts
                    // at 0 and the first write stores 1.
                    if (getInstallJson != null && !getInstallJson.Equals("null"))
                    {
                        JObject jsonInstallation = JObject.Parse(getInstallJson);
                        try
                        {
                            // A record without ver_installs is logged and counted from 0.
                            installVal = Convert.ToInt32(jsonInstallation.GetValue("ver_installs").ToString());
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLog("Exception: " + ex.Message, false, false);
                        }
                    }
                    FirebaseDB.put("usage/version-" + versionInt, "ver_installs", installVal + 1);
                    Settings.SetSetting("version-" + versionInt, "installed");
                }
                catch (Exception ex)
                {
                    Logger.WriteLog("Exception: " + ex.Message, false, false);
                }
            }
            // Replaces the process-wide certificate callback with one that accepts a server
            // certificate only when the chain and name checks report no policy errors.
            ServicePointManager.ServerCertificateValidationCallback = delegate (object senderX, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                 return sslPolicyErrors == SslPolicyErrors.None;
            };
        }

        /// <summary>
        /// Loads the native module again after first render: result 2 shows LibraryDialog, result 1
        /// reports the missing library in a snackbar, and any other result does nothing.
        /// </summary>
        private async void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            int loadLib = Imports.LoadModule("AgentModule.dll");
            if (loadLib == 2)
            {
                LibraryDialog box = new LibraryDialog();
                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    DialogHost.Show(box, DialogClosingEventHandler);
                }));
            }
            else if (loadLib == 1)
                Logger.SendSnack("Error: Library AgentModule.dll or its dependencies does not exist");
        }

        /// <summary>
        /// Writes the form and option values back to Settings, then raises downloadPaused and waits
        /// 100 ms on the UI thread before freeing the native module and saving the log.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            Settings.SetSetting("Model", this.textbox_model.Text.ToUpper());
            Settings.SetSetting("CSC", this.textbox_csc.Text.ToUpper());
            Settings.SetSetting("PDAVer", this.textbox_pda.Text);
            Settings.SetSetting("CSCVer", this.textbox_manual_csc.Text);
            Settings.SetSetting("PHONEVer", this.textbox_phone.Text);
            // IsChecked is a nullable bool, so its text here is True or False, which
            // MainWindow_Loaded reads back case-insensitively.
            Settings.SetSetting("AutoInfo", this.checkbox_auto.IsChecked.ToString());
            Settings.SetSetting("NightMode", this.isNight.ToString());
            Settings.SetSetting("CheckCRC", this.isCRC.ToString());
            Settings.SetSetting("BinaryNature", this.isBinaryNature.ToString());
            Settings.SetSetting("DiscordMOTD", this.isDiscordMOTD.ToString());
            downloadPaused = true;
            Thread.Sleep(100);
            Imports.FreeModule();
            Logger.SaveLog();
        }

        /// <summary>
        /// ReleaseCapture drops the mouse capture taken for the press so Windows can start its own
        /// caption drag from the message sent next.
        /// </summary>
        private void MainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ReleaseCapture();
            SendMessage(new WindowInteropHelper(this).Handle, MainWindow.WM_NCLBUTTONDOWN, MainWindow.HT_CAPTION, 0);
        }

        private void Button_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Hover, leave and press each give the close button a fresh SolidColorBrush: a hover
        /// color, the resting color on leave, and a pressed color.
        /// </summary>
        private void Button_close_MouseEnter(object sender, MouseEventArgs e)
        {
            SolidColorBrush solid_brush = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            button_close.Background = solid_brush;
        }

        private void Button_close_MouseLeave(object sender, MouseEventArgs e)
        {
            SolidColorBrush solid_brush = new SolidColorBrush(Color.FromRgb(25, 118, 210));
            button_close.Background = solid_brush;
        }

        private void Button_close_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SolidColorBrush solid_brush = new SolidColorBrush(Color.FromRgb(211, 47, 47));
            button_close.Background = solid_brush;
        }

        /// <summary>
        /// When an update exists it records the versions and changelog URL, shows UpdateDialog and,
        /// only for result 0, calls AutoUpdater.DownloadUpdate, closing the window when that
        /// returns true so MainWindow_Closed saves settings. With no update it shows DiscordDialog
        /// once, as the developer path in MainWindow_Loaded does; null args do nothing.
        /// </summary>
        private async void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args != null)
            {
                if (args.IsUpdateAvailable)
                {
                    newVersion = args.CurrentVersion.ToString();
                    installedVersion = args.InstalledVersion.ToString();
                    updateChangeLog = args.ChangelogURL;
                    UpdateDialog update = new UpdateDialog();
                    // The dialog result is compared as text; only 0 proceeds to the download, and
                    // any other value leaves the app running.
                    var result = await DialogHost.Show(update, DialogClosingEventHandler);
                    if (result.ToString() == "0")
                    {
                        try
                        {
                            if (AutoUpdater.DownloadUpdate())
                            {
                                Close();
                            }
                        }
                        catch (Exception exception)
                        {
                            Logger.WriteLog(exception.Message, false, false);
                        }
                    }
                }
                else
                {
                    string discordMotd = await Settings.ReadSetting("DiscordMOTD");
                    if (discordMotd.ToLower().Equals("true"))
                    {
                        isDiscordMOTD = true;
                    }
                    else
                    {
                        DiscordDialog discord_dialog = new DiscordDialog();
                        isDiscordMOTD = true;
                        await Dispatcher.BeginInvoke(new Action(() =>
                        {
                            DialogHost.Show(discord_dialog, DialogClosingEventHandler);
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Each of these four buttons opens its dialog in the window's DialogHost and awaits it
        /// without using the result.
        /// </summary>
        private async void Button_about_Click(object sender, RoutedEventArgs e)
        {
            await MaterialDesignThemes.Wpf.DialogHost.Show(new AboutDialog(), DialogClosingEventHandler);
        }

        private async void Button_settings_Click(object sender, RoutedEventArgs e)
        {
            await MaterialDesignThemes.Wpf.DialogHost.Show(new SettingsDialog(), DialogClosingEventHandler);
        }

        private async void Button_discord_Click(object sender, RoutedEventArgs e)
        {
            await MaterialDesignThemes.Wpf.DialogHost.Show(new DiscordDialog(), DialogClosingEventHandler);
        }

        private async void Button_support_Click(object sender, RoutedEventArgs e)
        {
            await MaterialDesignThemes.Wpf.DialogHost.Show(new SupportDialog(), DialogClosingEventHandler);
        }

        /// <summary>
        /// Opens the donation link with the default handler for URLs.
        /// </summary>
        private void Button_paypal_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://www.paypal.com/donate?hosted_button_id=PAYPAL_BUTTON_ID";
            System.Diagnostics.Process.Start(url);
        }

        /// <summary>
        /// Validates input on the UI thread, shows the loading overlay and runs the update check on
        /// a BackgroundWorker; any rejected input logs an error and leaves the form as it was.
        /// </summary>
        private void Button_update_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.textbox_model.Text))
            {
                Logger.WriteLog("Error: Please specify model", false, true);
                return;
            }
            if (string.IsNullOrEmpty(this.textbox_csc.Text))
            {
                Logger.WriteLog("Error: Please specify CSC", false, true);
                return;
            }
            // The comparison is exact, so only the upper-case text ATT is rejected here.
            if (this.textbox_csc.Text == "ATT")
            {
                Logger.WriteLog("Error: ATT CSC Code is not Supported", false, true);
                return;
            }
            if (this.checkbox_manual.IsChecked == true)
            {
                // Manual mode needs the PDA, CSC and phone versions all filled.
                if (string.IsNullOrEmpty(this.textbox_pda.Text) || string.IsNullOrEmpty(this.textbox_manual_csc.Text) || string.IsNullOrEmpty(this.textbox_phone.Text))
                {
                    Logger.WriteLog("Error: Please specify PDA, CSC and Phone version or use Auto Mode", false, true);
                    return;
                }
            }
            loading_start(false);
            SetProgressBar(0);
            // Control values are copied into locals because DoWork runs on a pool thread, where
            // WPF controls may not be read.
            string autoModel = this.textbox_model.Text;
            string autoCsc = this.textbox_csc.Text;
            string manualPda = this.textbox_pda.Text;
            string manualCsc = this.textbox_manual_csc.Text;
            string manualPhone = this.textbox_phone.Text;
            BackgroundWorker bgCheckUpdate = new BackgroundWorker();
            if (this.checkbox_auto.IsChecked == true)
            {
                bgCheckUpdate.DoWork += delegate (object o, DoWorkEventArgs _e)
                {
                    try
                    {
                        // On an exception fw is not reassigned, so button_update_task sees the
                        // previous check's result.
                        fw = Command.UpdateCheckAuto(autoModel, autoCsc, isBinaryNature);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLog(ex.Message, false, false);
                        Logger.WriteLog(ex.ToString(), false, false);
                    }
                };

                // What to do when worker completes its task (notify the user)
                bgCheckUpdate.RunWorkerCompleted += delegate (object o, RunWorkerCompletedEventArgs _e)
                {
                    // RunWorkerCompleted is raised on the UI thread that started the worker, so
                    // button_update_task can set controls directly.
                    button_update_task();
                };

                bgCheckUpdate.RunWorkerAsync();  // start the background worker
            }
            else
            {
                bgCheckUpdate.DoWork += delegate (object o, DoWorkEventArgs _e)
                {
                    try
                    {
                        // Manual mode passes the typed versions, and isBinaryNature is passed here
                        // as in Auto mode.
                        fw = Command.UpdateCheck(autoModel, autoCsc, manualPda, manualCsc, manualPhone, manualPda, isBinaryNature, false);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLog(ex.Message, false, false);
                        Logger.WriteLog(ex.ToString(), false, false);
                    }
                };

                // What to do when worker completes its task (notify the user)
                bgCheckUpdate.RunWorkerCompleted += delegate (object o, RunWorkerCompletedEventArgs _e)
                {
                    button_update_task();
                };

                bgCheckUpdate.RunWorkerAsync();  // start the background worker
            }
        }

        /// <summary>
        /// Ends the loading state, then shows the found firmware and enables Download when fw has a
        /// file name, or clears the four result fields otherwise.
        /// </summary>
        private void button_update_task()
        {
            loading_start(true);
            if (!string.IsNullOrEmpty(fw.Filename))
            {
                this.textbox_version.Text = fw.DisplayVersion;
                this.textbox_os.Text = fw.OS;
                // Size is a byte count in text; integer division truncates, so 3221225472 bytes
                // shows as 3072 MB and anything under 1 MB as 0 MB.
                this.textbox_size.Text = (long.Parse(fw.Size)/1024/1024).ToString() + " MB";
                this.textbox_filename.Text = fw.Filename;
                button_download.IsEnabled = true;
            }
            else
            {
                this.textbox_version.Text = string.Empty;
                this.textbox_size.Text = string.Empty;
                this.textbox_os.Text = string.Empty;
                this.textbox_filename.Text = string.Empty;
            }
        }

        /// <summary>
        /// true means idle: both cards enabled and the dim layer and spinner hidden; false disables
        /// the cards and shows both.
        /// </summary>
        private void loading_start(bool status)
        {
            card_input.IsEnabled = status;
            card_firmware.IsEnabled = status;
            if (status == true)
            {
                grid_dim.Visibility = Visibility.Hidden;
                loading.Visibility = Visibility.Hidden;
            }
            else
            {
                grid_dim.Visibility = Visibility.Visible;
                loading.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The button caption carries the download state: Pause pauses a running download, Resume
        /// restarts download_task on the same saveName, and Download starts a new one after a save
        /// dialog.
        /// </summary>
        private void Button_download_Click(object sender, RoutedEventArgs e)
        {
            saveFileDialog1 = new SaveFileDialog();
            if (button_download.Content.ToString() == "Pause")
            {
                // Pause sets downloadPaused so download_task treats the return of Command.Download
                // as an interruption, and re-enables the input card while paused.
                Utility.TaskBarProgressState(true);
                downloadPaused = true;
                button_download.Content = "Resume";
                button_stop.IsEnabled = true;
                down_continue(true);
                Logger.WriteLog("Firmware download paused", false, true);
            }
            else if (button_download.Content.ToString() == "Resume")
            {
                Utility.TaskBarProgressState(false);
                button_download.Content = "Pause";
                button_stop.IsEnabled = true;
                Logger.WriteLog("Firmware download resumed", false, true);
                // Resume reuses saveName and fw from the paused run without asking for a path
                // again.
                download_task();
            }
            else if (downloadPaused == true)
            {
                Logger.WriteLog("Currently downloading Firmware. Please wait until download is complete.", false, false);
            }
            else
            {
                if (string.IsNullOrEmpty(fw.Filename))
                {
                    Logger.WriteLog("No file to download. Please check for update first.", false, false);
                }
                else
                {
                    // The half-second wait runs on a worker, and the save dialog opens in
                    // RunWorkerCompleted, back on the UI thread.
                    BackgroundWorker bgWork = new BackgroundWorker();
                    bgWork.DoWork += delegate (object o, DoWorkEventArgs _e) {
                        Thread.Sleep(500);
                    };
                    bgWork.RunWorkerCompleted += async delegate (object o, RunWorkerCompletedEventArgs _e)
                    {
                        // For a fw.Filename of X.zip.enc4 the inner extension is .zip and the
                        // outer .enc4, giving extension .zip.enc4, a suggested name of X and the
                        // filter *.zip.enc4.
                        string extension = Path.GetExtension(Path.GetFileNameWithoutExtension(fw.Filename)) + Path.GetExtension(fw.Filename);
                        // The built-in overwrite prompt is off because an existing file is handled
                        // by OverwriteDialog below.
                        saveFileDialog1.OverwritePrompt = false;
                        saveFileDialog1.FileName = fw.Filename.Replace(extension, "");
                        saveFileDialog1.Filter = "Firmware|*" + extension;
                        
                        if (saveFileDialog1.ShowDialog() == true)
                        {
                            // Appends the double extension when the chosen name lacks it, and
                            // otherwise collapses a doubled one such as X.zip.enc4.zip.enc4 to
                            // X.zip.enc4.
                            if (!saveFileDialog1.FileName.EndsWith(extension))
                            {
                                saveFileDialog1.FileName += extension;
                            }
                            else
                            {
                                saveFileDialog1.FileName = saveFileDialog1.FileName.Replace(extension + extension, extension);
                            }
                            Logger.WriteLog("Filename: " + saveFileDialog1.FileName, false, false);
                            saveName = saveFileDialog1.FileName;
                            // OverwriteDialog result 1 deletes the old file, 2 keeps it (logged as
                            // appending), and 0 cancels; any other result falls through the switch
                            // and proceeds like 2.
                            if (File.Exists(saveName))
                            {
                                var result = await DialogHost.Show(new OverwriteDialog(), DialogClosingEventHandler);
                                switch (result.ToString())
                                {
                                    case "1":
                                        File.Delete(saveName);
                                        Logger.WriteLog("File Deleted", false, false);
                                        break;
                                    case "2":
                                        Logger.WriteLog("Appending", false, false);
                                        break;
                                    case "0":
                                        Logger.WriteLog("Cancelled", false, false);
                                        Logger.SendSnack("Firmware download Cancelled");
                                        Logger.WriteLog("Firmware download aborted by user.", false, false);
                                        return;
                                }
                            }
                            // Switches the caption to Pause before download_task starts, so the
                            // next click pauses.
                            Utility.TaskBarProgressState(false);
                            button_download.IsEnabled = true;
                            button_download.Content = "Pause";
                            button_stop.IsEnabled = true;
                            // Cleared before every fresh download. While it is set, download_task
                            // leaves card_input disabled when it ends.
                            Utility.ReconnectDownload = false;
                            download_task();
                        }
                        else
                        {
                            Logger.SendSnack("Firmware download cancelled");
                            Logger.WriteLog("Firmware download aborted by user.", false, false);
                            return;
                        }
                    };
                    bgWork.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Raises downloadPaused, waits one second on a worker, then on the UI thread deletes
        /// saveName and returns the buttons to the idle Download state.
        /// </summary>
        private void Button_stop_Click(object sender, RoutedEventArgs e)
        {
            downloadPaused = true;
            BackgroundWorker bgWork = new BackgroundWorker();
            bgWork.DoWork += delegate (object o, DoWorkEventArgs _e) {
                Thread.Sleep(1000);
            };
            bgWork.RunWorkerCompleted += delegate (object o, RunWorkerCompletedEventArgs _e)
            {
                File.Delete(saveName);
                // Cleared here too: after a Pause no download runs that would clear it.
                downloadPaused = false;
                button_download.Content = "Download";
                button_stop.IsEnabled = false;
                Logger.WriteLog("Firmware download stopped", false, true);
            };
            bgWork.RunWorkerAsync();
        }

        /// <summary>
        /// Disables the input card, then runs Command.Download on a worker; since that runs off the
        /// UI thread, each control change inside goes through the control's Dispatcher.
        /// </summary>
        private void download_task()
        {
            down_continue(false);
            BackgroundWorker bgDown = new BackgroundWorker();
            bgDown.DoWork += delegate (object o, DoWorkEventArgs _e)
            {
                try
                {
                    if (fw.Filename == saveName)
                    {
                        Logger.WriteLog("Trying to download " + fw.Filename, false, false);
                    }
                    else
                    {
                        Logger.WriteLog("Trying to download " + fw.Filename + " to " + saveName, false, false);
                    }
                    Logger.WriteLog("Path: " + fw.Path, false, false);
                    Logger.WriteLog("File: " + fw.Filename, false, false);

                    // Blocks this worker until Command.Download returns; the flag then tells
                    // whether the run ended through Pause, Stop or closing.
                    Command.Download(fw.Path, fw.Filename, fw.Version, fw.Region, fw.Model_Type, saveName, fw.Size, true);
                    // A set flag means the run was interrupted, so it is cleared and no success
                    // message, CRC check or decryption follows.
                    if (downloadPaused)
                    {
                        downloadPaused = false;
                    }
                    else
                    {
                        Logger.WriteLog("Firmware successfully downloaded", false, false);
                        button_download.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            button_download.Content = "Download";
                            button_download.IsEnabled = false;
                        }));
                        button_stop.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            button_stop.IsEnabled = false;
                        }));
                        // Stays true when CRC checking is off or no CRC is known, so decrypt_task
                        // still runs in those cases.
                        bool crcMatch = true;
                        if (isCRC == true)
                        {
                            if (fw.CRC == null)
                            {
                                Logger.WriteLog("Unable to check CRC. Value not set by Samsung", false, true);
                            }
                            else
                            {
                                progress_crc.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    progress_crc.Visibility = Visibility.Visible;
                                }));
                                label_speed.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    label_speed.Content = "Checking CRC32";
                                }));
                                Logger.WriteLog("Checking CRC32...", false, true);
                                // A mismatch deletes the downloaded file and skips decryption;
                                // either way the CRC spinner is hidden and the speed label reset.
                                if (!Utility.CRCCheck(saveName, fw.CRC))
                                {
                                    progress_crc.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        progress_crc.Visibility = Visibility.Hidden;
                                    }));
                                    label_speed.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        label_speed.Content = "0 kB/s";
                                    }));
                                    Logger.WriteLog("Error: CRC does not match. Please redownload the file.", false, true);
                                    File.Delete(saveName);
                                    crcMatch = false;
                                }
                                else
                                {
                                    progress_crc.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        progress_crc.Visibility = Visibility.Hidden;
                                    }));
                                    label_speed.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        label_speed.Content = "0 kB/s";
                                    }));
                                    Logger.WriteLog("Success: CRC match!", false, true);
                                }
                            }
                        }
                        if (crcMatch)
                        {
                            decrypt_task();
                        }
                    }
                    // While ReconnectDownload is set the input card stays disabled; otherwise it
                    // is re-enabled here, while decrypt_task, started just above on its own
                    // worker, may still be running.
                    if (!Utility.ReconnectDownload)
                    {
                        down_continue(true);
                    }
                }
                catch (Exception ex)
                {
                    // Failures from Command.Download or the CRC step land here; both the message
                    // and the full exception text are logged.
                    Logger.WriteLog(ex.Message, false, true);
                    Logger.WriteLog(ex.ToString(), false, false);
                    // The download has ended: Download starts it again, appending to the file.
                    downloadPaused = false;
                    button_download.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        button_download.Content = "Download";
                        button_stop.IsEnabled = false;
                    }));
                    down_continue(true);
                }
            };
            bgDown.RunWorkerAsync();
        }

        /// <summary>
        /// Enables or disables the input card through its Dispatcher, so worker threads can call
        /// it.
        /// </summary>
        private void down_continue(bool status)
        {
            card_input.Dispatcher.BeginInvoke(new Action(() =>
            {
                card_input.IsEnabled = status;
            }));
        }

        /// <summary>
        /// Decrypts saveName into the same folder without its last extension, then updates usage
        /// counters; when the file no longer exists it only logs an error.
        /// </summary>
        private void decrypt_task()
        {
            if (File.Exists(saveName))
            {
                BackgroundWorker bgWork = new BackgroundWorker();
                bgWork.DoWork += delegate (object o, DoWorkEventArgs _e)
                {
                    Thread.Sleep(100);
                    label_speed.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        label_speed.Content = "Decrypting Firmware";
                    }));
                    Logger.WriteLog("Decrypting firmware...", false, true);
                    // The key source depends on the file's extension: .enc2 keys from region,
                    // model and version; .enc4 from version plus the factory or home logic value
                    // chosen by fw.BinaryNature. A file with neither extension reaches Decrypt
                    // without a key set here.
                    if (saveName.EndsWith(".enc2"))
                    {
                        Crypto.SetDecryptKey(fw.Region, fw.Model, fw.Version);
                    }
                    else if (saveName.EndsWith(".enc4"))
                    {
                        if (fw.BinaryNature == 1)
                        {
                            Crypto.SetDecryptKey(fw.Version, fw.LogicValueFactory);
                        }
                        else
                        {
                            Crypto.SetDecryptKey(fw.Version, fw.LogicValueHome);
                        }
                    }
                    // The output path drops the last extension, so C:\fw\X.zip.enc4 decrypts to
                    // C:\fw\X.zip; only a zero result deletes the encrypted file.
                    if (Crypto.Decrypt(saveName,
                               Path.Combine(Path.GetDirectoryName(saveName),
                               Path.GetFileNameWithoutExtension(saveName))) == 0)
                    {
                        File.Delete(saveName);
                    }
                    Logger.WriteLog("Decryption finished", false, false);
                };
                // Each read, increment and write updates one counter, first the global
                // total_downloads and then this version's firmware_downloads; a null reply starts
                // from 0, and any failure is logged without stopping the completion message.
                bgWork.RunWorkerCompleted += async delegate (object o, RunWorkerCompletedEventArgs _e)
                {
                    try
                    {
                        string total_download = await FirebaseDB.get("usage/downloads");
                        int down_count = 0;
                        if (total_download != null && !total_download.Equals("null"))
                        {
                            JObject jsonDownload = JObject.Parse(total_download);
                            // Unlike the per-version count below, a record missing total_downloads
                            // is not caught here and ends both counter updates through the outer
                            // catch.
                            down_count = Convert.ToInt32(jsonDownload.GetValue("total_downloads").ToString());
                        }
                        FirebaseDB.put("usage/downloads", "total_downloads", down_count + 1);
                        string getDownloadJson = await FirebaseDB.get("usage/version-" + versionInt);
                        int download_count = 0;
                        if (getDownloadJson != null && !getDownloadJson.Equals("null"))
                        {
                            JObject jsonDownload = JObject.Parse(getDownloadJson);
                            try
                            {
                                download_count = Convert.ToInt32(jsonDownload.GetValue("firmware_downloads").ToString());
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteLog("Exception: " + ex.Message, false, false);
                            }
                        }
                        FirebaseDB.put("usage/version-" + versionInt, "firmware_downloads", download_count + 1);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLog("Exception: " + ex.Message, false, false);
                    }
                    // Awaited so the label shows Download Complete before the snackbar appears and
                    // the input card is re-enabled.
                    await label_speed.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        label_speed.Content = "Download Complete";
                    }));
                    Logger.SendSnack("Firmware successfully downloaded");
                    down_continue(true);
                };
                bgWork.RunWorkerAsync();
            }
            else
            {
                Logger.WriteLog("Error: File " + saveName + " does not exist", false, false);
            }
        }


        /// <summary>
        /// Passed to every DialogHost.Show call in this window; it takes no action, so each dialog
        /// closes with the result it was given.
        /// </summary>
        private void DialogClosingEventHandler(object sender, DialogClosingEventArgs e)
        {

        }

        /// <summary>
        /// Together with Checkbox_manual_Click it keeps exactly one box checked: clicking an already
        /// checked box leaves it checked. The manual group is enabled only while Auto is unchecked.
        /// </summary>
        private void Checkbox_auto_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the checked Auto box unchecks it; with Manual also unchecked it is checked
            // again.
            if (checkbox_manual.IsChecked == false && checkbox_auto.IsChecked == false)
            {
                checkbox_auto.IsChecked = true;
                manual_group.IsEnabled = false;
            }
            else
            {
                // Otherwise Manual takes the opposite state of Auto.
                checkbox_manual.IsChecked = !checkbox_auto.IsChecked;
            }
            if (checkbox_auto.IsChecked == true)
            {
                manual_group.IsEnabled = false;
            }
            else
            {
                manual_group.IsEnabled = true;
            }
        }

        /// <summary>
        /// Mirrors Checkbox_auto_Click with the roles swapped.
        /// </summary>
        private void Checkbox_manual_Click(object sender, RoutedEventArgs e)
        {
            if (checkbox_auto.IsChecked == false && checkbox_manual.IsChecked == false)
            {
                checkbox_manual.IsChecked = true;
            }
            else
            {
                checkbox_auto.IsChecked = !checkbox_manual.IsChecked;
            }
            if (checkbox_manual.IsChecked == true)
            {
                manual_group.IsEnabled = true;
            }
            else
            {
                manual_group.IsEnabled = false;
            }
        }

        /// <summary>
        /// Sets the label directly rather than through the Dispatcher, so it can only be called on
        /// the UI thread.
        /// </summary>
        private void analytics_task()
        {
            label_speed.Content = "Download Complete";
        }

        /// <summary>
        /// Clamps values above 100 and posts the update through the progress bar's Dispatcher so
        /// workers can call it; values below 0 pass through unchanged.
        /// </summary>
        public void SetProgressBar(int Progress)
        {
            if (Progress > 100)
                Progress = 100;
            progress_bar.Dispatcher.BeginInvoke(new Action(() =>
            {
                progress_bar.Value = Progress;
            }));

        }
    }
}
