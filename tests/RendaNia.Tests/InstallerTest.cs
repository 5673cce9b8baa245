using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RendaNia.Tests
{
    // Runs each test in its own working directory, with stubs/windows first on PATH and the tools log there.
    public abstract class InstallerTest : IDisposable
    {
        protected const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly List<Action> cleanups = new List<Action>();
        protected static readonly string WindowsTools;
        protected readonly string WorkDirectory = Path.Combine(Path.GetTempPath(), "RendaNia.Tests-" + Guid.NewGuid().ToString("N"));

        static InstallerTest()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "windows"))) root = Path.GetDirectoryName(root);
            WindowsTools = Path.Combine(root, "stubs", "windows");
            Environment.SetEnvironmentVariable("PATH", WindowsTools + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        protected InstallerTest()
        {
            Directory.CreateDirectory(WorkDirectory);
            Environment.CurrentDirectory = WorkDirectory;
            Environment.SetEnvironmentVariable("WINDOWS_TOOLS_LOG", ToolsLog);
        }

        protected string ToolsLog => Path.Combine(WorkDirectory, "windows-tools.log");

        protected string ReadToolsLog() => File.Exists(ToolsLog) ? File.ReadAllText(ToolsLog) : "";

        protected RegistryKey SeedUninstallEntry(string name)
        {
            cleanups.Add(() => Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + name, false));
            return Registry.LocalMachine.CreateSubKey(UninstallKey + name);
        }

        protected void SeedValue(RegistryKey hive, string keyName, string valueName, object value)
        {
            using (var key = hive.CreateSubKey(keyName))
                key.SetValue(valueName, value);
            cleanups.Add(() =>
            {
                using (var key = hive.OpenSubKey(keyName, true))
                    key?.DeleteValue(valueName, false);
            });
        }

        protected static void WritePayload(string path)
        {
            using (var payload = typeof(InstallerOperations).Assembly.GetManifestResourceStream("RendaNia.Payload.exe"))
            using (var output = File.Create(path))
                payload.CopyTo(output);
        }

        protected static int RunInstaller(string arguments)
        {
            var info = new ProcessStartInfo(typeof(InstallerOperations).Assembly.Location, arguments) { UseShellExecute = false };
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            foreach (var cleanup in cleanups) cleanup();
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(WorkDirectory, true);
        }
    }
}
