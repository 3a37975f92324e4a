/*
 * Writes log messages to the main window's text box and optional snackbar notifications, and saves
 * the box's contents to a rotating file. All UI work is queued through the window's dispatcher, so
 * callers on any thread can log, and nothing is shown until the static window field is set. Each
 * write first queues a clear of the box once it holds more than 30 lines, then queues the append,
 * so both run in that order on the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace Frija
{
    public class Logger
    {

        /// <summary>
        /// When true, messages skip the text box but can still reach the snackbar.
        /// </summary>
        public static bool nologging = false;

        public static MainWindow window;

        private static void ClearTextControl()
        {
            if (window != null)
            {
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (window.log_textbox.LineCount > 30)
                    {
                        window.log_textbox.Text = string.Empty;
                    }
                }));
            }
        }

        private static string GetCorrectTimeStamp()
        {
            DateTime now = DateTime.Now;
            string timestamp = now.ToString("dd/MM/yyyy") + " " + now.ToString("HH:mm:ss");
            return timestamp;
        }

        public static void SaveLog()
        {
            if (!string.IsNullOrEmpty(window.log_textbox.Text))
            {
                // Once the log passes 2097152 bytes (2 MiB), the old backup is deleted and the
                // current file becomes the new backup, so at most two log files remain.
                if (File.Exists("Frija.log") && (new FileInfo("Frija.log").Length > 2097152))
                {
                    File.Delete("Frija.log.old");
                    File.Move("Frija.log", "Frija.log.old");
                }
                using (TextWriter tw = new StreamWriter(new FileStream("Frija.log", FileMode.Append)))
                {
                    tw.WriteLine();
                    tw.WriteLine(GetCorrectTimeStamp());
                    tw.WriteLine(window.log_textbox.Text);
                }
            }
        }

        public static void WriteLog(string str, bool raw = false, bool snack = false)
        {
            if (snack)
            {
                SendSnack(str);
            }
            if (!nologging)
            {
                ClearTextControl();
                if (!raw)
                {
                    // Non-raw messages get a trailing newline so each one ends its own line.
                    str += "\n";
                }
                if (window != null)
                {
                    window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        window.log_textbox.AppendText(str);
                        window.log_textbox.ScrollToEnd();
                    }));
                }
            }
        }

        public static void SendSnack(string str)
        {
            if (window != null)
            {
                if (!window.Dev)
                {
                    window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var messageQueue = window.SnackBar.MessageQueue;
                        Task.Factory.StartNew(() => messageQueue.Enqueue(str));
                    }));
                }
            }
        }
    }
}
