/*
 * These tests run the program's own entry point in-process and check what its cleanup removes from
 * a temporary folder that stands in for the system drive, from the current user's registry and
 * from the program folder. The constructor points the SystemDrive environment variable at a fresh
 * folder and clears the trace log, so every run starts without entries. Dispose removes everything
 * a test may have left behind. The failure tests expect a stage that throws to be written to the
 * trace log and every later stage to be skipped.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using ValneZoTechnology.Akin.CommonTypes;
using Xunit;

namespace AkinClean.Tests
{
    // One class only: the tests share the process's environment, Mono's registry and the program folder.
    public class CleanupTests : IDisposable
    {
        private const string AkinKey = @"SOFTWARE\ValneZo Technology\AkinHyperSearch";
        private const string ParentKey = @"SOFTWARE\ValneZo Technology";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes recursively.
        /// </summary>
        private readonly string systemDrive;
        private readonly string user = Environment.UserName;
        private readonly string traceLog = Globals.AppDirectory + "tracedata.log";
        /// <summary>
        /// This is the real desktop, not under systemDrive, so Dispose deletes it separately.
        /// </summary>
        private readonly string userDesktopFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Akin HyperSearch.lnk");

        public CleanupTests()
        {
            // The "N" format gives 32 hex digits without hyphens, which keeps the folder name
            // unique between runs.
            systemDrive = Path.Combine(Path.GetTempPath(), "akinclean-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(systemDrive);
            Environment.SetEnvironmentVariable("SystemDrive", systemDrive);
            // File.Delete does nothing when the file is missing, so the first run needs no check.
            File.Delete(traceLog);
        }

        public void Dispose()
        {
            // Passing false stops DeleteSubKeyTree from throwing when a test never created the key
            // or the program already removed it.
            Registry.CurrentUser.DeleteSubKeyTree(ParentKey, false);
            File.Delete(userDesktopFile);
            File.Delete(traceLog);
            Directory.Delete(systemDrive, true);
        }

        private static void Run()
        {
            // Main is static, so the target is null. The outer array holds its single string[]
            // argument, here empty.
            typeof(Globals).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
        }

        // A relative path is taken under SystemDrive; an absolute one as it is.
        private string MakeFile(string path)
        {
            // Path.Combine returns an absolute second path unchanged, so userDesktopFile keeps its
            // real location.
            path = Path.Combine(systemDrive, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            return path;
        }

        private string StartMenuFolder
        {
            get { return Path.Combine(systemDrive, "ProgramData/Microsoft/Windows/Start Menu/Programs/ValneZo Technology"); }
        }

        private string ComSettings
        {
            get { return Path.Combine(systemDrive, "Users/" + user + "/Documents/AkinData/ComSettings.akn"); }
        }

        private static void MakeAkinKey()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AkinKey))
            {
                key.SetValue("PSH", "1");
                key.SetValue("LPT", "2");
                key.SetValue("LPTS", "3");
            }
        }

        [Fact]
        public void Shortcuts_AreDeletedAndEmptyStartMenuFolderGoes()
        {
            string startup = MakeFile("Users/" + user + "/AppData/Roaming/Microsoft/Windows/Start Menu/Programs/Startup/Akin.lnk");
            string publicDesktop = MakeFile("Users/Public/Desktop/Akin HyperSearch.lnk");
            MakeFile(userDesktopFile);
            MakeFile(StartMenuFolder + "/Akin HyperSearch.lnk");

            Run();

            Assert.False(File.Exists(startup));
            Assert.False(File.Exists(publicDesktop));
            Assert.False(File.Exists(userDesktopFile));
            Assert.False(Directory.Exists(StartMenuFolder));
        }

        [Fact]
        public void Shortcuts_StartMenuFolderWithOtherFileIsKept()
        {
            string shortcut = MakeFile(StartMenuFolder + "/Akin HyperSearch.lnk");
            string other = MakeFile(StartMenuFolder + "/Other.lnk");

            Run();

            Assert.False(File.Exists(shortcut));
            Assert.True(File.Exists(other));
        }

        [Fact]
        public void Registry_AkinKeyAndItsParentGo()
        {
            MakeAkinKey();

            Run();

            // OpenSubKey returns null for a missing key, so this proves the parent went along with
            // AkinKey.
            Assert.Null(Registry.CurrentUser.OpenSubKey(ParentKey));
        }

        [Fact]
        public void Registry_ParentWithSiblingIsKept()
        {
            MakeAkinKey();
            // Close releases the handle returned by CreateSubKey. The sibling subkey should keep
            // the parent alive.
            Registry.CurrentUser.CreateSubKey(ParentKey + @"\Other").Close();

            Run();

            Assert.Null(Registry.CurrentUser.OpenSubKey(AkinKey));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(ParentKey + @"\Other"));
        }

        [Fact]
        public void ClickOnceCache_IsRemovedThroughCmd()
        {
            string cached = MakeFile("Users/" + user + "/AppData/Local/Apps/2.0/app/app.dll");

            Run();

            // Removal through cmd may finish after Run returns. The loop polls up to 50 times at
            // 100 ms, about five seconds, before asserting.
            for (int i = 0; i < 50 && File.Exists(cached); i++)
                Thread.Sleep(100);
            Assert.False(File.Exists(cached));
        }

        [Fact]
        public void ComSettings_IsDeleted()
        {
            MakeFile(ComSettings);

            Run();

            Assert.False(File.Exists(ComSettings));
        }

        [Fact]
        public void TraceLog_IsDeletedAtTheEndOfACleanRun()
        {
            // An existing log with old content is expected to be deleted after a run with no
            // failures.
            File.WriteAllText(traceLog, "old entry");

            Run();

            Assert.False(File.Exists(traceLog));
        }

        [Fact]
        public void ShortcutFailure_IsLoggedAndSkipsLaterStages()
        {
            MakeFile(StartMenuFolder + "/Akin HyperSearch.lnk");
            // The empty subfolder is expected to make the shortcut stage fail. The registry key
            // and ComSettings then stay, which shows the later stages did not run.
            Directory.CreateDirectory(StartMenuFolder + "/Sub");
            MakeAkinKey();
            MakeFile(ComSettings);

            Run();

            Assert.Contains("Clean up shortcuts", File.ReadAllText(traceLog));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(AkinKey));
            Assert.True(File.Exists(ComSettings));
        }

        [Fact]
        public void RegistryFailure_IsLoggedAndSkipsLaterStages()
        {
            MakeAkinKey();
            // A subkey under AkinKey is expected to make the registry stage fail. ComSettings then
            // stays, because its stage comes later.
            Registry.CurrentUser.CreateSubKey(AkinKey + @"\Sub").Close();
            MakeFile(ComSettings);

            Run();

            Assert.Contains("Clean up registry", File.ReadAllText(traceLog));
            Assert.True(File.Exists(ComSettings));
        }
    }
}
