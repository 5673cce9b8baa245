/*
 * Installs, configures and removes a Windows application that depends on a WireGuard tunnel
 * service, using static steps that share fixed paths and names. Install stops any running copy and
 * installs WireGuard from its official download if wireguard.exe is absent. It then trusts an
 * embedded signing certificate, extracts and checks the embedded program, and writes shortcuts,
 * registry entries, firewall rules, a daily update task and tunnel service settings. Uninstall
 * reverses most of these steps and deletes the data and install folders. External tools such as
 * msiexec, netsh, schtasks and sc are launched through Run, which blocks until each one exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Microsoft.Win32;

namespace RendaNia
{
    internal static class InstallerOperations
    {
        /// <summary>
        /// AppName names the folders and the display name. TunnelName is both the process name that
        /// StopApplication looks for and the name of the Run registry value.
        /// </summary>
        private const string AppName = "JalmeVia";
        private const string TunnelName = "JalmeVia";
        /// <summary>
        /// Service name that EnsurePersistentTunnelService configures; it matches the tunnel name
        /// that Uninstall passes to wireguard.exe /uninstalltunnelservice.
        /// </summary>
        private const string TunnelServiceName = "WireGuardTunnel$JalmeVia";
        /// <summary>
        /// The extracted program's signature must match this thumbprint, or Install deletes the
        /// program and throws.
        /// </summary>
        private const string SigningThumbprint = "A36ED5A5A86CF71267EFCA4F81FDE1C4FF5BB980";
        /// <summary>
        /// Property identifier passed to CertSetCertificateContextProperty when the certificate's
        /// enhanced key usage is restricted.
        /// </summary>
        private const uint EnhancedKeyUsageProperty = 9;
        /// <summary>
        /// All paths are resolved once from machine-wide folders at type initialization, so every
        /// method works on the same locations.
        /// </summary>
        private static readonly string InstallDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppName);
        private static readonly string ApplicationPath = Path.Combine(InstallDirectory, "JalmeVia.exe");
        private static readonly string UninstallerPath = Path.Combine(InstallDirectory, "Uninstall.exe");
        private static readonly string WireGuardDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");
        private static readonly string WireGuardPath = Path.Combine(WireGuardDirectory, "wireguard.exe");
        private static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppName);

        /// <summary>
        /// Order matters here. The running app is stopped before its executable is overwritten, the
        /// certificate is trusted before the payload is checked, and the tunnel service is
        /// configured last. Any exception aborts the remaining steps without undoing the earlier
        /// ones.
        /// </summary>
        public static void Install(bool enableRdp, IProgress<string> progress)
        {
            // Only the major version is compared, so any Windows 10 or 11 build passes, and older
            // systems stop before anything is changed.
            if (Environment.OSVersion.Version.Major < 10)
                throw new InvalidOperationException("JalmeVia necesita Windows 10 o Windows 11.");

            StopApplication();

            // WireGuard is downloaded only when wireguard.exe is missing; an existing installation
            // is left as it is.
            if (!File.Exists(WireGuardPath))
            {
                InstallWireGuard(progress);
            }

            progress.Report("Validando la firma de Minolor…");
            InstallSigningCertificate();

            progress.Report("Instalando JalmeVia…");
            Directory.CreateDirectory(InstallDirectory);
            ExtractResource("RendaNia.Payload.exe", ApplicationPath);
            // The embedded program is checked after it is written to disk. On failure the file is
            // deleted on a best-effort basis before the exception is thrown.
            if (!SignatureVerifier.IsTrustedWithThumbprint(ApplicationPath, SigningThumbprint))
            {
                try { File.Delete(ApplicationPath); } catch { }
                throw new InvalidOperationException("El programa incluido no está firmado correctamente por Minolor.");
            }
            // The running installer copies itself to Uninstall.exe, which the uninstall
            // registration later calls with /uninstall.
            File.Copy(Assembly.GetExecutingAssembly().Location, UninstallerPath, true);
            CreateShortcutsAndRegistration(enableRdp);

            // Remote Desktop is configured only when it was requested and the edition can host it.
            // The request flag is recorded in the uninstall key in either case.
            if (enableRdp && SupportsRemoteDesktopHost())
                ConfigureRemoteDesktop();

            // The file sharing firewall rule is added on every install, whatever the value of
            // enableRdp.
            ConfigurePrivateFileSharing();
            progress.Report("Comprobando servicios de Windows…");
            SetWireGuardUpdateTask();
            EnsurePersistentTunnelService();
        }

        private static void InstallWireGuard(IProgress<string> progress)
        {
            progress.Report("Descargando el componente de red oficial…");
            // The architecture starts as amd64 or x86 based on OS bitness, then switches to arm64
            // when PROCESSOR_ARCHITECTURE contains ARM64. For example, a machine reporting ARM64
            // downloads the arm64 MSI even though the OS is 64-bit.
            var architecture = Environment.Is64BitOperatingSystem ? "amd64" : "x86";
            var arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
            if (arch.IndexOf("ARM64", StringComparison.OrdinalIgnoreCase) >= 0) architecture = "arm64";
            var temp = Path.Combine(Path.GetTempPath(), "wireguard-" + architecture + "-1.1.msi");

            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "RendaNia/1.6.1";
                client.DownloadFile("https://download.wireguard.com/windows-client/wireguard-" + architecture + "-1.1.msi", temp);
            }

            progress.Report("Verificando la firma oficial de WireGuard…");
            // The downloaded MSI must carry a valid signature from the named publisher before
            // msiexec runs; otherwise nothing is installed.
            if (!SignatureVerifier.IsTrustedAndPublishedBy(temp, "WireGuard LLC"))
                throw new InvalidOperationException("Windows no ha podido verificar la firma oficial de WireGuard. No se instalará ningún componente.");

            // Performs a silent install with no reboot. Exit codes 0 and 3010 count as success;
            // any other code throws and leaves the downloaded MSI in the temp folder.
            var result = Run("msiexec.exe", "/i " + Quote(temp) + " /qn /norestart DO_NOT_LAUNCH=1", true);
            if (result != 0 && result != 3010)
                throw new InvalidOperationException("WireGuard no se ha podido instalar (código " + result + ").");
            try { File.Delete(temp); } catch { }
        }

        /// <summary>
        /// Loads the public certificate embedded as a resource, restricts its usage, then adds it
        /// to both the machine Root and TrustedPublisher stores.
        /// </summary>
        private static void InstallSigningCertificate()
        {
            byte[] bytes;
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("RendaNia.SigningCertificate.cer"))
            {
                if (resource == null) throw new InvalidOperationException("Falta el certificado público de Minolor.");
                bytes = new byte[resource.Length];
                resource.Read(bytes, 0, bytes.Length);
            }
            var certificate = new X509Certificate2(bytes);
            LimitToCodeSigning(certificate);
            AddCertificate(StoreName.Root, certificate);
            AddCertificate(StoreName.TrustedPublisher, certificate);
        }

        // The root entry is trusted for code signing only, not for TLS or any other purpose.
        private static void LimitToCodeSigning(X509Certificate2 certificate)
        {
            // Builds the encoded extension for a single usage OID; its raw bytes become the
            // property data.
            var usage = new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") }, false).RawData;
            // The array is pinned so its address stays fixed while native code reads it through
            // the blob pointer. Free runs in finally, so the pin is released even when the call
            // fails.
            var pinned = GCHandle.Alloc(usage, GCHandleType.Pinned);
            try
            {
                var blob = new DataBlob { Size = (uint)usage.Length, Data = pinned.AddrOfPinnedObject() };
                // The property is set on this in-memory certificate context, and that same object
                // is then passed to AddCertificate for both stores.
                if (!CertSetCertificateContextProperty(certificate.Handle, EnhancedKeyUsageProperty, 0, ref blob))
                    throw new InvalidOperationException("Windows no ha podido limitar el certificado de Minolor a la firma de código.");
            }
            finally
            {
                pinned.Free();
            }
        }

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertSetCertificateContextProperty(IntPtr certificate, uint property, uint flags, ref DataBlob data);

        /// <summary>
        /// Sequential layout mirrors the native size-plus-pointer blob that the crypt32 call
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob
        {
            public uint Size;
            public IntPtr Data;
        }

        private static void AddCertificate(StoreName name, X509Certificate2 certificate)
        {
            using (var store = new X509Store(name, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                // A certificate is added only when no certificate with the same thumbprint is
                // present, so repeated installs leave one entry per store.
                if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
                    store.Add(certificate);
            }
        }

        /// <summary>
        /// Copies a manifest resource to the destination and replaces any existing file. A missing
        /// resource throws before the destination is created.
        /// </summary>
        private static void ExtractResource(string name, string destination)
        {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (input == null) throw new InvalidOperationException("El instalador está incompleto.");
                using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                    input.CopyTo(output);
            }
        }

        private static void CreateShortcutsAndRegistration(bool enableRdp)
        {
            var programMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            var shortcut = Path.Combine(programMenu, "JalmeVia.lnk");
            // Uses the WScript.Shell COM object, late-bound through dynamic, to create the .lnk
            // file in the all-users Start menu programs folder.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(shellType);
            dynamic link = shell.CreateShortcut(shortcut);
            link.TargetPath = ApplicationPath;
            link.WorkingDirectory = InstallDirectory;
            // The ",0" suffix selects the first icon inside the executable.
            link.IconLocation = ApplicationPath + ",0";
            link.Description = "Red privada y acceso remoto de Minolor";
            link.Save();

            // Any per-user Run value is removed before the machine-wide one is written, so only
            // the machine-wide startup entry remains.
            using (var legacyKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                legacyKey.DeleteValue(TunnelName, false);
            using (var runKey = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                runKey.SetValue(TunnelName, Quote(ApplicationPath) + " --startup");

            // The 64-bit view is opened explicitly so the uninstall entry lands in the same key
            // whether this process runs as 32-bit or 64-bit.
            using (var local64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var uninstall = local64.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\JalmeVia"))
            {
                uninstall.SetValue("DisplayName", AppName);
                uninstall.SetValue("DisplayVersion", "1.6.1");
                uninstall.SetValue("Publisher", "Minolor");
                uninstall.SetValue("DisplayIcon", ApplicationPath);
                uninstall.SetValue("InstallLocation", InstallDirectory);
                uninstall.SetValue("UninstallString", Quote(UninstallerPath) + " /uninstall");
                uninstall.SetValue("QuietUninstallString", Quote(UninstallerPath) + " /uninstall", RegistryValueKind.String);
                uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
                uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Stored as 1 or 0 so that WasRemoteDesktopRequested can read back whether Remote
                // Desktop was asked for.
                uninstall.SetValue("RdpEnabledByInstaller", enableRdp ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Returns false when the key or the value is absent or reading fails; only a stored value
        /// of 1 returns true.
        /// </summary>
        public static bool WasRemoteDesktopRequested()
        {
            try
            {
                using (var local64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var uninstall = local64.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\JalmeVia"))
                    return uninstall != null && Convert.ToInt32(uninstall.GetValue("RdpEnabledByInstaller", 0)) == 1;
            }
            catch { return false; }
        }

        private static void ConfigureRemoteDesktop()
        {
            // Setting fDenyTSConnections to 0 allows incoming Remote Desktop connections.
            using (var terminal = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server", true))
                terminal.SetValue("fDenyTSConnections", 0, RegistryValueKind.DWord);
            using (var rdp = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", true))
            {
                // Together these values require Network Level Authentication, the TLS security
                // layer and high encryption for RDP sessions.
                rdp.SetValue("UserAuthentication", 1, RegistryValueKind.DWord);
                rdp.SetValue("SecurityLayer", 2, RegistryValueKind.DWord);
                rdp.SetValue("MinEncryptionLevel", 3, RegistryValueKind.DWord);
            }

            // Rules with the same names are deleted first so that reruns do not stack duplicates.
            // Exit codes of the deletes are ignored because the rules may not exist yet.
            Run("netsh.exe", "advfirewall firewall delete rule name=\"JalmeVia RDP TCP\"", false);
            Run("netsh.exe", "advfirewall firewall delete rule name=\"JalmeVia RDP UDP\"", false);
            // Inbound port 3389 is opened over TCP and UDP only for the fixed /16 remote range, on
            // all firewall profiles.
            Run("netsh.exe", "advfirewall firewall add rule name=\"JalmeVia RDP TCP\" dir=in action=allow protocol=TCP localport=3389 remoteip=10.231.0.0/16 profile=any", true);
            Run("netsh.exe", "advfirewall firewall add rule name=\"JalmeVia RDP UDP\" dir=in action=allow protocol=UDP localport=3389 remoteip=10.231.0.0/16 profile=any", true);

            try
            {
                // TermService is started only if it is stopped, with a wait of up to 20 seconds.
                // Any failure here, including a timeout, is ignored.
                using (var service = new ServiceController("TermService"))
                {
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    }
                }
            }
            catch { }
        }

        private static void ConfigurePrivateFileSharing()
        {
            // Follows the same delete-then-add pattern as the Remote Desktop rules and opens
            // inbound TCP 445 only for the same remote range.
            Run("netsh.exe", "advfirewall firewall delete rule name=\"JalmeVia SMB TCP\"", false);
            Run("netsh.exe", "advfirewall firewall add rule name=\"JalmeVia SMB TCP\" dir=in action=allow protocol=TCP localport=445 remoteip=10.231.0.0/16 profile=any", true);
        }

        private static void SetWireGuardUpdateTask()
        {
            // The command is quoted twice. For example, C:\W\wireguard.exe becomes
            // "C:\W\wireguard.exe" /update, and the outer Quote turns that into
            // "\"C:\W\wireguard.exe\" /update" for /TR.
            var command = Quote(WireGuardPath) + " /update";
            // /F replaces any existing task of the same name. The task runs daily as SYSTEM, and
            // the exit code of schtasks is not checked.
            Run("schtasks.exe", "/Create /F /RU SYSTEM /SC DAILY /TN \"JalmeVia - Actualizar WireGuard\" /TR " + Quote(command) + " /ST 03:20", false);
        }

        /// <summary>
        /// Returns quietly when the tunnel service does not exist yet, because reading Status on an
        /// unknown service throws InvalidOperationException. Otherwise it sets automatic start and
        /// restart-on-failure, and throws if any of the three sc.exe calls returns nonzero.
        /// </summary>
        private static void EnsurePersistentTunnelService()
        {
            ServiceControllerStatus initialStatus;
            try
            {
                using (var service = new ServiceController(TunnelServiceName))
                {
                    service.Refresh();
                    // The status is captured before reconfiguration, so the service is started
                    // afterwards only if it was stopped at the outset.
                    initialStatus = service.Status;
                }
            }
            catch (InvalidOperationException)
            {
                return;
            }

            var autoStart = Run("sc.exe", "config " + Quote(TunnelServiceName) + " start= auto", true);
            // Restarts the service after 5, 15 and 60 seconds on successive failures, and resets
            // the failure count after 86400 seconds (one day).
            var recovery = Run("sc.exe", "failure " + Quote(TunnelServiceName) + " reset= 86400 actions= restart/5000/restart/15000/restart/60000", true);
            // failureflag 1 makes the recovery actions also apply when the service stops with an
            // error, not only when it crashes.
            var failureActions = Run("sc.exe", "failureflag " + Quote(TunnelServiceName) + " 1", true);
            if (autoStart != 0 || recovery != 0 || failureActions != 0)
                throw new InvalidOperationException("Windows no ha podido configurar el arranque automático del túnel privado.");

            if (initialStatus == ServiceControllerStatus.Stopped)
            {
                using (var service = new ServiceController(TunnelServiceName))
                {
                    service.Start();
                    // WaitForStatus throws if the service is not running within 30 seconds, and
                    // that exception propagates out of Install.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
        }

        /// <summary>
        /// Classifies the edition from the EditionID registry value by case-insensitive substring
        /// or prefix match. For example, Professional or Enterprise returns true, while Core
        /// returns false; a missing key or any read error also returns false.
        /// </summary>
        public static bool SupportsRemoteDesktopHost()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    var edition = Convert.ToString(key.GetValue("EditionID", ""));
                    return edition.IndexOf("Professional", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           edition.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           edition.IndexOf("Education", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           edition.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           edition.StartsWith("Pro", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        public static void LaunchApplication()
        {
            if (!File.Exists(ApplicationPath)) return;
            // The program is started through explorer.exe with its quoted path rather than
            // directly. A missing executable makes this method a no-op.
            Process.Start(new ProcessStartInfo("explorer.exe", Quote(ApplicationPath)) { UseShellExecute = true });
        }

        /// <summary>
        /// Runs the installed app with a provisioning file and a result file path, blocks until it
        /// exits, and returns its exit code unchanged.
        /// </summary>
        public static int RunProvisioning(string provisionFile, string resultFile)
        {
            if (!File.Exists(ApplicationPath)) throw new InvalidOperationException("JalmeVia no está instalado.");
            var info = new ProcessStartInfo
            {
                FileName = ApplicationPath,
                Arguments = "--provision-file " + Quote(provisionFile) + " --result-file " + Quote(resultFile),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(info))
            {
                if (process == null) throw new InvalidOperationException("No se pudo iniciar el aprovisionamiento automático.");
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static int RunPairingProvisioning(string networkHandle, string deviceName, string resultFile)
        {
            if (!File.Exists(ApplicationPath)) throw new InvalidOperationException("JalmeVia no está instalado.");
            // A blank device name falls back to this computer's name before the arguments are
            // built.
            if (string.IsNullOrWhiteSpace(deviceName)) deviceName = Environment.MachineName;
            var info = new ProcessStartInfo
            {
                FileName = ApplicationPath,
                Arguments = "--pair-network " + Quote(networkHandle) + " --device-name " + Quote(deviceName) + " --result-file " + Quote(resultFile),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(info))
            {
                if (process == null) throw new InvalidOperationException("No se pudo iniciar el emparejamiento automático.");
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Stops the app before its files are deleted and removes the tunnel service while
        /// wireguard.exe still exists. It then clears the firewall rules, scheduled task, both Run
        /// values, uninstall key, shortcut and folders. WireGuard itself is not uninstalled here.
        /// </summary>
        public static void Uninstall()
        {
            StopApplication();
            if (File.Exists(WireGuardPath))
                Run(WireGuardPath, "/uninstalltunnelservice JalmeVia", false);
            Run("netsh.exe", "advfirewall firewall delete rule name=\"JalmeVia RDP TCP\"", false);
            Run("netsh.exe", "advfirewall firewall delete rule name=\"JalmeVia RDP UDP\"", false);
            Run("netsh.exe", "advfirewall firewall delete rule name=\"JalmeVia SMB TCP\"", false);
            Run("schtasks.exe", "/Delete /F /TN \"JalmeVia - Actualizar WireGuard\"", false);
            using (var runKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                runKey.DeleteValue(TunnelName, false);
            using (var runKey = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                runKey.DeleteValue(TunnelName, false);
            using (var local64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                local64.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\JalmeVia", false);
            var programMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            var shortcut = Path.Combine(programMenu, "JalmeVia.lnk");
            if (File.Exists(shortcut)) File.Delete(shortcut);
            // Only the current user's local application data folder is deleted; other users'
            // copies are left in place.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
            if (Directory.Exists(userData)) Directory.Delete(userData, true);
            if (Directory.Exists(DataDirectory)) Directory.Delete(DataDirectory, true);
            // The recursive folder deletes run last, after processes have been stopped and the
            // registrations removed.
            if (Directory.Exists(InstallDirectory)) Directory.Delete(InstallDirectory, true);
        }

        /// <summary>
        /// Does nothing when no matching product is registered. Otherwise it runs a silent MSI
        /// removal, accepts exit codes 0, 1605 and 3010, and throws on any other code.
        /// </summary>
        public static void RemoveTailscale()
        {
            var productCode = FindTailscaleProductCode();
            if (string.IsNullOrWhiteSpace(productCode))
                return;

            var result = Run("msiexec.exe", "/x " + Quote(productCode) + " /qn /norestart", true);
            if (result != 0 && result != 1605 && result != 3010)
                throw new InvalidOperationException("Tailscale no se ha podido desinstalar (código " + result + ").");
        }

        private static string FindTailscaleProductCode()
        {
            // Searches the 64-bit uninstall view, then the 32-bit one. It returns the first subkey
            // whose display name starts with the product name and whose publisher contains that
            // name, and uses the subkey name as the MSI product code.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var uninstall = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (uninstall == null)
                    continue;

                foreach (var keyName in uninstall.GetSubKeyNames())
                using (var item = uninstall.OpenSubKey(keyName))
                {
                    // A subkey that opens as null is skipped, and the search continues with the
                    // next one.
                    if (item == null)
                        continue;

                    var displayName = Convert.ToString(item.GetValue("DisplayName", ""));
                    var publisher = Convert.ToString(item.GetValue("Publisher", ""));
                    if (displayName.StartsWith("Tailscale", StringComparison.OrdinalIgnoreCase) &&
                        publisher.IndexOf("Tailscale", StringComparison.OrdinalIgnoreCase) >= 0)
                        return keyName;
                }
            }

            return null;
        }

        private static void StopApplication()
        {
            // Each process with the app's name is asked to close its main window and given 2.5
            // seconds. If it is still running, it is killed and given up to 5 more seconds. Errors
            // for one process are ignored, so the remaining processes are still handled.
            foreach (var process in Process.GetProcessesByName(TunnelName))
            {
                try
                {
                    process.CloseMainWindow();
                    if (!process.WaitForExit(2500))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Starts the tool without the shell, blocks until it exits, and returns its exit code.
        /// Passing hidden suppresses the console window.
        /// </summary>
        private static int Run(string file, string arguments, bool hidden)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = hidden,
                WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
            };
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes each embedded quote with a backslash. For
        /// example, C:\App Dir becomes "C:\App Dir", and an embedded " becomes \".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
