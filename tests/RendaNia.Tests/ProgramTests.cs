using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace RendaNia.Tests
{
    public class ProgramTests : InstallerTest
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void UnattendedRunStopsAtTheWindowsCheckAndWritesTheFailure()
        {
            File.WriteAllText("p.json", "{\"network\":\"casa\"}");

            Assert.Equal(1, RunInstaller("--provision-file p.json --result-file salida/r.json"));

            var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText("salida/r.json"));
            Assert.Equal(false, result["success"]);
            Assert.Equal("install_failed", result["error"]);
            Assert.Equal("JalmeVia necesita Windows 10 o Windows 11.", result["message"]);
        }

        [Fact]
        public void UninstallRemovesRegistrationFoldersRulesAndTask()
        {
            using (var entry = SeedUninstallEntry("JalmeVia"))
                entry.SetValue("RdpEnabledByInstaller", 1);
            SeedValue(Registry.CurrentUser, RunKey, "JalmeVia", "JalmeVia.exe --startup");
            SeedValue(Registry.LocalMachine, RunKey, "JalmeVia", "JalmeVia.exe --startup");
            Directory.CreateDirectory("JalmeVia");
            File.WriteAllText("JalmeVia/JalmeVia.exe", "");
            var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalmeVia");
            Directory.CreateDirectory(dataDirectory);
            Directory.CreateDirectory("WireGuard");
            File.Copy(Path.Combine(WindowsTools, "wireguard.exe"), "WireGuard/wireguard.exe");

            Assert.Equal(0, RunInstaller("/UNINSTALL"));

            using (var uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey + "JalmeVia"))
                Assert.Null(uninstall);
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            using (var run = hive.OpenSubKey(RunKey))
                Assert.Null(run.GetValue("JalmeVia"));
            Assert.False(Directory.Exists("JalmeVia"));
            Assert.False(Directory.Exists(dataDirectory));
            var log = ReadToolsLog();
            Assert.Contains("wireguard.exe /uninstalltunnelservice JalmeVia", log);
            Assert.Contains("netsh.exe advfirewall firewall delete rule name=JalmeVia RDP TCP", log);
            Assert.Contains("netsh.exe advfirewall firewall delete rule name=JalmeVia RDP UDP", log);
            Assert.Contains("netsh.exe advfirewall firewall delete rule name=JalmeVia SMB TCP", log);
            Assert.Contains("schtasks.exe /Delete /F /TN JalmeVia - Actualizar WireGuard", log);
        }
    }
}
