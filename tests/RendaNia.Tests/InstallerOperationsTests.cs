using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace RendaNia.Tests
{
    public class InstallerOperationsTests : InstallerTest
    {
        [Fact]
        public void ProvisioningAndPairingRunThroughTheInstalledApplication()
        {
            var error = Assert.Throws<InvalidOperationException>(() => InstallerOperations.RunProvisioning("p.json", "r.json"));
            Assert.Equal("JalmeVia no está instalado.", error.Message);
            Assert.Equal("sin resultado", AutomationResultWriter.ReadMessage("r.json", "sin resultado"));

            Directory.CreateDirectory("JalmeVia");
            WritePayload("JalmeVia/JalmeVia.exe");
            Process.Start("chmod", "+x JalmeVia/JalmeVia.exe").WaitForExit(); // Mono starts a relative managed .exe only when executable
            File.WriteAllText("p.json", "{\"network\":\"red-casa\"}");

            Assert.Equal(0, InstallerOperations.RunProvisioning("p.json", "r.json"));
            Assert.Contains("red-casa", AutomationResultWriter.ReadMessage("r.json", null));
            Assert.Equal(1, InstallerOperations.RunProvisioning("falta.json", "r.json"));
            Assert.Equal("El archivo de aprovisionamiento no es válido.", AutomationResultWriter.ReadMessage("r.json", null));
            Assert.Equal(0, InstallerOperations.RunPairingProvisioning("red-7f3a", "", "r.json"));
            Assert.Contains(Environment.MachineName, AutomationResultWriter.ReadMessage("r.json", null));

            InstallerOperations.LaunchApplication();
            for (var wait = 0; wait < 100 && !ReadToolsLog().Contains("explorer.exe"); wait++) Thread.Sleep(100);
            Assert.Contains("explorer.exe " + Path.Combine("JalmeVia", "JalmeVia.exe"), ReadToolsLog());
        }

        [Theory]
        [InlineData("Professional", true)]
        [InlineData("ServerStandard", true)]
        [InlineData("Core", false)]
        [InlineData(null, false)]
        public void RemoteDesktopHostFollowsTheWindowsEdition(string edition, bool supported)
        {
            if (edition != null)
                SeedValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", edition);

            Assert.Equal(supported, InstallerOperations.SupportsRemoteDesktopHost());
        }

        [Fact]
        public void RemoteDesktopRequestFollowsTheUninstallEntry()
        {
            Assert.False(InstallerOperations.WasRemoteDesktopRequested());
            using (var entry = SeedUninstallEntry("JalmeVia"))
            {
                entry.SetValue("RdpEnabledByInstaller", 1);
                Assert.True(InstallerOperations.WasRemoteDesktopRequested());
                entry.SetValue("RdpEnabledByInstaller", 0);
                Assert.False(InstallerOperations.WasRemoteDesktopRequested());
            }
        }

        [Fact]
        public void RemoveTailscaleUninstallsOnlyTheTailscalePublishersProduct()
        {
            using (var other = SeedUninstallEntry("{0A1B2C3D-0000-4000-8000-000000000001}"))
            {
                other.SetValue("DisplayName", "Tailscale Tools");
                other.SetValue("Publisher", "Otro editor");
            }
            InstallerOperations.RemoveTailscale();
            Assert.DoesNotContain("msiexec.exe", ReadToolsLog());

            const string productCode = "{0a1b2c3d-0000-4000-8000-000000000002}";
            using (var tailscale = SeedUninstallEntry(productCode))
            {
                tailscale.SetValue("DisplayName", "Tailscale");
                tailscale.SetValue("Publisher", "Tailscale Inc.");
            }
            InstallerOperations.RemoveTailscale();
            Assert.Contains("msiexec.exe /x " + productCode + " /qn /norestart", ReadToolsLog());
        }
    }
}
