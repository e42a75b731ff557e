/*
 * Runs one duplicate-removal job as a single-instance process guarded by a global named mutex. A
 * background thread stops the process once Util.IsExeRunning no longer finds the watched process.
 * The main thread writes its process id to the started file, runs
 * ClsRemDuplicate.ReadLoginDetailsAndRemoveDuplicates, then marks or deletes that file and ends by
 * exiting and killing itself.
 */
using System;
using System.Windows.Forms;

namespace RemoveDuplicate
{
    static class Program
    {
        /// <summary>
        /// The mutex is static so that MonitorParentProcess can release it from its own thread.
        /// </summary>
        public static System.Threading.Mutex exemutex;
        static System.Threading.Thread monitThread = null;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            StartRemoveDup();
        }
        private static void StartRemoveDup()
        {
            var strMailCleanUpPath = libedbutil.Util.FormatFolderPath(ClsData.sAppDataObleZoPath);
            // WaitOne(0) tries once without waiting, so a second copy returns at once and does no
            // work. The using block disposes the handle when the method leaves.
            using (exemutex = new System.Threading.Mutex(false, "Global\\ObleZoRemDup"))
            {
                libedbutil.Util.WriteTrace("Inside exemutex remdup", ref ClsData.sAppData, false, ClsData.MailTrace);
                if (!exemutex.WaitOne(0, false))
                {
                    return;
                }
                libedbutil.Util.WriteTrace("After exemutex", ref ClsData.sAppData, false, ClsData.MailTrace);
                // IsBackground keeps this thread from holding the process open on its own.
                monitThread = new System.Threading.Thread(MonitorParentProcess) { IsBackground = true };
                monitThread.Start();

                libedbutil.Util.WriteTxtFile(libedbutil.Util.FormatFolderPath(strMailCleanUpPath) + "pstexelaunched.dat", "1", System.Text.Encoding.UTF8);

                if (libedbutil.Util.FileExists(libedbutil.Util.FormatFolderPath(Application.StartupPath) + "debugapplication.txt"))
                {
                    ClsData.DEBUG_APPLICATION = true;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var spid = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
                // After the run, this file is set to "END" when no exit-process file remains, or
                // deleted when one was left behind.
                libedbutil.Util.WriteTxtFile(libedbutil.Util.FormatFolderPath(strMailCleanUpPath) + ClsData.BKP_EXESTARTED_FILE, spid, System.Text.Encoding.UTF8);
                libedbutil.Util.WriteTrace("Before REMDUP EXE run", ref ClsData.sAppData, false, ClsData.MailTrace);
                ClsRemDuplicate.ReadLoginDetailsAndRemoveDuplicates(strMailCleanUpPath);
                // The OAuth token file is removed after every run, including a failed one, because
                // the run method catches its own exceptions.
                libedbutil.Util.DeleteFile(libedbutil.Util.FormatFolderPath(strMailCleanUpPath) + ClsData.FILE_O365_OAUTH_TOKEN);
                libedbutil.Util.WriteTrace("After REMDUP EXE run", ref ClsData.sAppData, false, ClsData.MailTrace);
                if (!libedbutil.Util.FileExists(libedbutil.Util.FormatFolderPath(strMailCleanUpPath) + ClsData.FILE_EXIT_PROCESS))
                {
                    libedbutil.Util.WriteTxtFile(libedbutil.Util.FormatFolderPath(ClsData.sAppDataObleZoPath) + ClsData.BKP_EXESTARTED_FILE, "END", System.Text.Encoding.UTF8);
                }
                else
                {
                    libedbutil.Util.DeleteFile(libedbutil.Util.FormatFolderPath(ClsData.sAppDataObleZoPath) + ClsData.BKP_EXESTARTED_FILE);
                }
                // ExitThread, a short pause, Exit and finally Kill end the process, and Kill
                // terminates it even if other threads are still running.
                Application.ExitThread();
                System.Threading.Thread.Sleep(100);
                try
                {
                    Application.Exit();
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Polls once a minute and shuts this process down when no "oblezo" process is found.
        /// </summary>
        private static void MonitorParentProcess()
        {
            try
            {
                while (true)
                {
                    // The check runs at once and then after each one-minute sleep, so shutdown can
                    // trail the watched process's exit by up to about a minute.
                    if (!libedbutil.Util.IsExeRunning("oblezo", false))
                    {
                        if (exemutex != null)
                        {
                            try
                            {
                                // Any exception from ReleaseMutex is swallowed so that the exit
                                // steps still run.
                                exemutex.ReleaseMutex();
                            }
                            catch { }
                        }

                        Application.ExitThread();
                        System.Threading.Thread.Sleep(100);
                        try
                        {
                            Application.Exit();
                            System.Diagnostics.Process.GetCurrentProcess().Kill();
                        }
                        catch
                        {
                        }
                    }
                    System.Threading.Thread.Sleep(60000);
                }
            }
            catch { }
        }
    }
}
