using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SyvaRel
{
    /// <summary>
    /// Static helpers that bring another application's main window forward, maximised.
    /// </summary>
    public class Interaction
    {
        [DllImport("User32")]
        private static extern int SetForegroundWindow(IntPtr hwnd);

        [DllImport("User32.DLL")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("User32.Dll")]
        private static extern void GetWindowText(IntPtr h, StringBuilder s, int nMaxCount);

        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
        private const int SW_SHOWMAXIMIZED = 3;
        private const int SW_SHOW = 5;
        private const int SW_RESTORE = 9;

        // constructor is private to prevent instantiation
        private Interaction() { }

        public static void Activate(IntPtr MainWindowHandle)
        {
            // Maximise before taking the foreground, so the window is visible and full size when
            // it gets focus. Windows can refuse the foreground change, and the result is ignored.
            ShowWindow(MainWindowHandle, SW_SHOWMAXIMIZED);
            SetForegroundWindow(MainWindowHandle);
        }

        // These two methods are basically the same except that the first one needs the ProcessId in order to set the focus
        public static bool AppActivate(int ProcessID)
        {
            bool result = false;

            // GetProcessById throws ArgumentException for an id with no running process, so the
            // null test never fails. A process with no main window passes IntPtr.Zero to Activate
            // and still returns true.
            Process p = Process.GetProcessById(ProcessID);
            if (p != null)
            {
                result = true;
                IntPtr MainWindowHandle = p.MainWindowHandle;
                Interaction.Activate(MainWindowHandle);
            }

            return result;
        }

        // Note that here in the 'AppActivate' method that we are using the window's CAPTION and not the process name - these two can be, and usually are different
        public static bool AppActivate(string title)
        {
            return AppActivate(title, false);
        }
        // Note that here in the 'AppActivate' method that we are using the window's CAPTION and not the process name - these two can be, and usually are different
        public static bool AppActivate(string Title, bool AllMatchingWindows)
        {
            bool result = false;
            IntPtr hWindow = System.IntPtr.Zero;

            Process[] procs = Process.GetProcesses();
            // Windows that have no main window or an empty caption are skipped. Only each
            // process's main window is checked, not its other top-level windows.
            foreach (Process proc in procs)
            {
                hWindow = proc.MainWindowHandle;
                if (!(hWindow == IntPtr.Zero))
                {
                    string buff = "";
                    StringBuilder sb = new StringBuilder(256);
                    sb.Length = 256;
                    // Returns true on any caption containing Title, case-sensitive under the
                    // current culture. An empty Title matches every captioned window.
                    GetWindowText(hWindow, sb, sb.Length);
                    buff = sb.ToString();
                    if (buff.Length > 0)
                        if (buff.IndexOf(Title) >= 0)
                        {
                            result = true;
                            Interaction.Activate(hWindow);
                            // With AllMatchingWindows, every match is maximised in turn, and the
                            // last one activated ends up in front.
                            if (!AllMatchingWindows)
                                break;
                        }
                }
            }

            return result;
        }

        // This method isn't really part of this class, but is related, inasmuch as it attempts to find the process by name and then
        // call AppActivate passing it the process' ID. Using this approach, the user doesn't have to provide a full name as process name without the .EXE
        // extension, e.g. "Notepad", instead of "Notepad.EXE", will work
        // The Process.GetProcessesByName method doesn't have any trouble with this
        //
        public static bool AppActivateProcessName(string stProcName)
        {
            bool result = false;

            Process[] procs = Process.GetProcessesByName(stProcName);
            if (procs.Length > 0)
            {
                // When several processes share the name, only the first one returned is activated,
                // and that order is not defined.
                if (Interaction.AppActivate(procs[0].Id))
                    result = true;
            }
            else
                result = false;

            return result;
        }
    }
}
