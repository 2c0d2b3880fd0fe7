/*
 * Runs the uninstall cleanup as five stages in a fixed order, each in its own try block. The
 * shortcut and registry stages log any exception through TraceException and then return, so a
 * failure there skips every later stage. The ClickOnce cache, ComSettings and trace-log stages are
 * independent: a failure is logged, or for the trace log ignored, and the run continues. The trace
 * log is deleted last, after every stage that can call TraceException.
 */
using System;
using ValneZoTechnology.Akin.CommonTypes;
using ValneZoTechnology.Akin.CommonWindowsOperations;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace AkinClean
{
    class Program
    {
        /// <summary>
        /// Writable key holding the product's per-user values; it is deleted whole once those
        /// values are removed.
        /// </summary>
        private const string UserAkinSubRegistryKey = @"SOFTWARE\ValneZo Technology\AkinHyperSearch";
        /// <summary>
        /// Parent of the key above. Registry paths are case-insensitive, so "Software" and
        /// "SOFTWARE" name the same tree.
        /// </summary>
        private const string UserBRIDAVANRegistryKey = @"Software\ValneZo Technology";       

        static void Main(string[] args)
        {
            try
            {
                string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
                // Built from SystemDrive and UserName rather than a special folder, e.g. drive C:
                // and user ann give C:\Users\ann\AppData\Roaming\Microsoft\Windows\Start
                // Menu\Programs\Startup\Akin.lnk.
                string shortcutFile = systemDrive + "\\Users\\" + Environment.UserName + "\\AppData\\Roaming" + "\\Microsoft" + "\\Windows" + "\\Start Menu" + "\\Programs" + "\\Startup" + "\\" + "Akin" + ".lnk";
                if (File.Exists(shortcutFile))
                {
                    File.Delete(shortcutFile);
                }

                // Both the public desktop and the current user's desktop are checked, because the
                // shortcut may be in either.
                string desktopFile = systemDrive + "\\Users" + "\\Public" + "\\Desktop" + "\\" + "Akin HyperSearch" + ".lnk";
                if (File.Exists(desktopFile))
                {
                    File.Delete(desktopFile);
                }

                desktopFile = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\" + "Akin HyperSearch" + ".lnk";
                if (File.Exists(desktopFile))
                {
                    File.Delete(desktopFile);
                }

                string allUsersStartMenuShortcutFile = systemDrive + "\\ProgramData" + "\\Microsoft" + "\\Windows" + "\\Start Menu" + "\\Programs" + "\\ValneZo Technology" + "\\" + "Akin HyperSearch" + ".lnk";
                if (File.Exists(allUsersStartMenuShortcutFile))
                {
                    File.Delete(allUsersStartMenuShortcutFile);
                    // GetFiles counts only files, so the folder is removed once no files remain. A
                    // non-recursive Directory.Delete throws if subfolders are left, which ends the
                    // whole run through the catch below.
                    string[] entriesAllShortcutFolderDelete = Directory.GetFiles(systemDrive + "\\ProgramData" + "\\Microsoft" + "\\Windows" + "\\Start Menu" + "\\Programs" + "\\ValneZo Technology");
                    if (entriesAllShortcutFolderDelete.Length == 0)
                    {
                        Directory.Delete(systemDrive + "\\ProgramData" + "\\Microsoft" + "\\Windows" + "\\Start Menu" + "\\Programs" + "\\ValneZo Technology");
                    }
                }

                string userStartMenuShortcutFile = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\" + "Programs" + "\\" + "ValneZo Technology" + "\\" + "Akin HyperSearch" + ".lnk";
                if (File.Exists(userStartMenuShortcutFile))
                {
                    File.Delete(userStartMenuShortcutFile);
                    string[] entriesSingleUserShortcutFolderDelete = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\" + "Programs" + "\\" + "ValneZo Technology");
                    if (entriesSingleUserShortcutFolderDelete.Length == 0)
                    {
                        Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\" + "Programs" + "\\" + "ValneZo Technology");
                    }
                }
            }
            catch (Exception ex)
            {
                // Returning here skips the registry, cache, ComSettings and trace-log stages.
                FileOperationsCommon.TraceException(ex, "Uninstallation - Clean up", "Clean up shortcuts", true, Globals.ProductVersion);
                return;
            }
            
            try
            {
                // Opened with write access so that values can be deleted. A null result means the
                // key is absent, and the registry stage does nothing.
                RegistryKey userAkinKey = Registry.CurrentUser.OpenSubKey(UserAkinSubRegistryKey, true);
                if (userAkinKey != null)
                {
                    // Each value is checked first because DeleteValue(name) throws when the value
                    // does not exist.
                    if (userAkinKey.GetValue("PSH") != null)
                        userAkinKey.DeleteValue("PSH");
                    if (userAkinKey.GetValue("LPT") != null)
                        userAkinKey.DeleteValue("LPT");
                    if (userAkinKey.GetValue("LPTS") != null)
                        userAkinKey.DeleteValue("LPTS");
                    userAkinKey.Close();

                    userAkinKey = Registry.CurrentUser.OpenSubKey(UserBRIDAVANRegistryKey, true);
                    bool onlyAkin = false;
                    // Subkeys are counted before deleting. For example, {AkinHyperSearch} gives 1,
                    // so the parent is removed as well. {AkinHyperSearch, Other} gives 2, so the
                    // parent is kept.
                    if (userAkinKey.GetSubKeyNames().Length == 1)
                    {
                        onlyAkin = true;
                    }
                    userAkinKey.Close();
                    // DeleteSubKey is non-recursive and throws if this key still has subkeys.
                    Registry.CurrentUser.DeleteSubKey(UserAkinSubRegistryKey);
                    if (onlyAkin)
                        Registry.CurrentUser.DeleteSubKey(UserBRIDAVANRegistryKey);
                }
            }
            catch (Exception ex)
            {
                FileOperationsCommon.TraceException(ex, "Uninstallation - Clean up", "Clean up registry", true, Globals.ProductVersion);
                return;
            }

            try
            {
                //Clean up cache for ClickOnce
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                startInfo.FileName = "cmd.exe";
                // /C makes cmd exit after the command. The process is not waited on, so Main moves
                // to the next stages while the cache cleanup runs.
                startInfo.Arguments = "/C rundll32 dfshim CleanOnlineAppCache";
                process.StartInfo = startInfo;
                process.Start();
            }
            catch (Exception ex)
            {
                // No return here, so the ComSettings and trace-log stages still run after a
                // failure.
                FileOperationsCommon.TraceException(ex, "Uninstallation - Clean up", "Clean up cache", true, Globals.ProductVersion);
            }

            try
            {
                //Clean up ComSettings
                string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
                string akinDataPath = systemDrive + "\\Users" + "\\" + Environment.UserName + "\\Documents" + "\\" + "AkinData";
                // "AKN".ToLowerInvariant() yields the file name ComSettings.akn inside the
                // AkinData folder.
                string sourceFilename = akinDataPath + "\\" + "ComSettings" + "." + "AKN".ToLowerInvariant();
                if (File.Exists(sourceFilename))
                {
                    File.Delete(sourceFilename);
                }
            }
            catch (Exception ex)
            {
                FileOperationsCommon.TraceException(ex, "Uninstallation - Clean up", "Clean up ComSettings", true, Globals.ProductVersion);
            }

            try
            {
                //Clean up tracedata.log
                string traceDataFile = Globals.AppDirectory + "tracedata.log";
                if (File.Exists(traceDataFile))
                {
                    File.Delete(traceDataFile);
                }
            }
            catch { }
        }
    }
}
