/*
 * Small path helpers and Windows environment queries. Routines works only on path strings through
 * System.IO.Path. RoutinesWin32 returns the user name, checks the registry to tell whether this is
 * a Windows Server install, and brings one of this process's forms to the front.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZallaFen
{
    public static class Routines
    {
        public static string AddSlashToPath(string path)
        {
            string s = path ?? "";
            // For example, "C:\Data" becomes "C:\Data\". A path that already ends in either
            // separator is returned as it is, and "" becomes a lone separator.
            if (s.EndsWith(Path.DirectorySeparatorChar.ToString()) || s.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                return s;
            return s + Path.DirectorySeparatorChar;
        }

        public static string FileName(string path, bool withExtension)
        {
            // For example, "Tools.bas" gives "Tools.bas" with the extension and "Tools" without
            // it.
            return withExtension ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
        }

        // The extension without the dot, e.g. "Tools.bas" gives "bas".
        public static string FileExtension(string path)
        {
            return (Path.GetExtension(path) ?? "").TrimStart('.');
        }
    }

    public static class RoutinesWin32
    {
        public static string WindowsUserName
        {
            get { return Environment.UserName; }
        }

        public static class OSInfo
        {
            // Windows Server reports InstallationType "Server"; false off Windows.
            public static bool IsWindowsServer()
            {
                try
                {
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                        return false;
                    // A missing value gives the default "", and a missing key gives null, which
                    // CString also turns into "". Either way the result is false.
                    object oType = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", "");
                    return DataHandler.CString(oType) == "Server";
                }
                catch (Exception) { return false; }
            }
        }

        public static class Window
        {
            // Brings one of the add-in's own forms to the front (no user32 call, works under Mono).
            public static void Activate(IntPtr handle)
            {
                // FromHandle only finds Windows Forms controls of this process. Any other handle
                // gives null, and the method then does nothing.
                Form frmX = Control.FromHandle(handle) as Form;
                if (frmX == null)
                    return;
                // A minimized form is restored before it is brought to the front and activated.
                if (frmX.WindowState == FormWindowState.Minimized)
                    frmX.WindowState = FormWindowState.Normal;
                frmX.BringToFront();
                frmX.Activate();
            }
        }
    }
}
