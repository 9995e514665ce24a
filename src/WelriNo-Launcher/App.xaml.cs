/*
 * Allows one launcher instance at a time and ties startup and exit to Core. The constructor hooks
 * a last-resort handler for dispatcher exceptions, then claims a mutex named after the process. If
 * another instance already holds it, that instance's window is brought forward and this one shuts
 * down. NoLaunch, set in that case, keeps OnStartup and OnExit from touching Core.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace ALBELOR
{
    public partial class App : Application
    {
        #region Statics

        /// <summary>
        /// Held in a static field so the named mutex stays owned for the whole life of the process.
        /// </summary>
        private static Mutex Mutex;

        private static bool NoLaunch;

        #endregion

        #region Overrides

        protected override void OnStartup(StartupEventArgs e)
        {
            if (!NoLaunch)
            {
                Core.Init();
            }

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (!NoLaunch)
            {
                Core.SaveConfig(false, true);
            }

            base.OnExit(e);
        }

        #endregion

        #region Constructor

        public App()
        {
            // Logs the message with its stack trace at critical level, writes the log out, then
            // tells the user where to find it.
            Dispatcher.UnhandledException += (s, e) =>
            {
                Core.Log(e.Exception.Message + Environment.NewLine + e.Exception.StackTrace,
                         Core.LogLevel.Critical);
                Core.SaveLogFile();

                MessageBox.Show("A critical error has occurred. Details are in ConsoleLog.txt. Please report this and attach the log.",
                                "Very fatal error", MessageBoxButton.OK, MessageBoxImage.Error);
            };

            Process current = Process.GetCurrentProcess();
            string name = current.ProcessName;
            // createdNew is false when another process with the same name already created the
            // mutex.
            Mutex = new Mutex(true, name, out bool createdNew);
            if (!createdNew)
            {
                Process[] procs = Process.GetProcessesByName(name);
                foreach (Process process in procs)
                {
                    // The current process matches by name too, so it is skipped; the loop stops
                    // after the first other match.
                    if (process.Id == current.Id)
                    {
                        continue;
                    }
                    if(IsIconic(process.MainWindowHandle))
                    {
                        ShowWindow(process.MainWindowHandle, ShowWindowCommands.Restore);
                    }
                    SetForegroundWindow(process.MainWindowHandle);
                    break;
                }
                NoLaunch = true;
                Current.Shutdown();
            }
        }
        #endregion

        #region WinAPI
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, ShowWindowCommands nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern bool IsIconic(IntPtr handle);

        internal enum ShowWindowCommands : int
        {
            /// <summary>
            /// Same value as the Win32 SW_RESTORE command passed to ShowWindow.
            /// </summary>
            Restore = 9
        }

        #endregion
    }
}
