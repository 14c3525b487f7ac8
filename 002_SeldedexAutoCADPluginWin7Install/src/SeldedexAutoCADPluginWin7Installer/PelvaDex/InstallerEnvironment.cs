/*
 * Gathers, in one Detect call, what the setup needs to know about this machine, and can then
 * remove earlier installations of the plug-in. Detect is the only way to get an instance: it
 * probes each listed AutoCAD release key, looks for running acad processes, scans the plain and
 * WOW6432Node Uninstall keys under both HKLM and HKCU for the plug-in's entries, looks for its
 * bundle folder, checks admin rights and logs the results through the Burn engine. The uninstall
 * methods work on the list of found installations and drop each one that uninstalled, so
 * ExistingWixOrMsiInstalled and PreviousInnoInstalled follow along, while the other properties
 * keep the values Detect found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using WixToolset.Mba.Core;

namespace PelvaDex
{
    /// <summary>
    /// This machine's state for the setup: the AutoCAD versions installed and running, earlier installations
    /// of the plug-in (WiX/MSI or Inno Setup), the plug-in's files, and whether the user may install for all users.
    /// </summary>
    public sealed class InstallerEnvironment
    {
        /// <summary>
        /// Matched case-insensitively against each Uninstall entry's DisplayName; an entry
        /// registered under any other display name is not found.
        /// </summary>
        private const string PluginDisplayName = "Seldedex AutoCAD Plugin";
        private const string UninstallSubKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string Wow64UninstallSubKey = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        /// <summary>
        /// Looked for under Autodesk\ApplicationPlugins in roaming application data, common
        /// application data and Program Files.
        /// </summary>
        private const string PluginBundleFolder = "SeldedexAutoCADPlugin.bundle";
        /// <summary>
        /// Win32 values passed to and compared against GetTokenInformation, named by the constants.
        /// </summary>
        private const int TokenElevationType = 18;
        private const int TokenElevationTypeLimited = 3;

        // AutoCAD's registry release of each supported year: HKLM\SOFTWARE\Autodesk\AutoCAD\<release>.
        private static readonly KeyValuePair<int, string>[] AutoCADReleases =
        {
            new KeyValuePair<int, string>(2021, "R24.0"),
            new KeyValuePair<int, string>(2022, "R24.1"),
            new KeyValuePair<int, string>(2023, "R24.2"),
            new KeyValuePair<int, string>(2024, "R24.3"),
            new KeyValuePair<int, string>(2025, "R25.0"),
            new KeyValuePair<int, string>(2026, "R25.1"),
            new KeyValuePair<int, string>(2027, "R25.2")
        };

        /// <summary>
        /// One entry per year of AutoCADReleases, in that order; the internal setters let only this
        /// assembly fill them.
        /// </summary>
        public sealed class AutoCADVersionState
        {
            public int Year { get; internal set; }
            public bool Installed { get; internal set; }
        }

        /// <summary>An earlier installation of the plug-in, from its Uninstall registry entry.</summary>
        private sealed class PreviousInstallation
        {
            public string Name;
            public bool IsInno;
            public string UninstallString;
        }

        /// <summary>
        /// Filled by Detect and shrunk by Uninstall as each removal succeeds; the two Installed
        /// properties read it live.
        /// </summary>
        private readonly List<PreviousInstallation> previousInstallations = new List<PreviousInstallation>();

        private InstallerEnvironment()
        {
        }

        public List<AutoCADVersionState> AutoCADVersions { get; } = new List<AutoCADVersionState>();
        public bool AnyAutoCADInstalled => this.AutoCADVersions.Any(v => v.Installed);
        /// <summary>
        /// Snapshot taken in Detect and not refreshed, so AutoCAD started or closed afterwards is
        /// not seen.
        /// </summary>
        public bool AutoCADIsRunning { get; private set; }
        /// <summary>
        /// True when any found entry lacks the Inno "_is1" key suffix, so every matching non-Inno
        /// entry counts as WiX/MSI.
        /// </summary>
        public bool ExistingWixOrMsiInstalled => this.previousInstallations.Any(p => !p.IsInno);
        public bool PreviousInnoInstalled => this.previousInstallations.Any(p => p.IsInno);
        /// <summary>
        /// Also a Detect-time snapshot; it is not cleared after the uninstall methods run.
        /// </summary>
        public bool PluginFootprintDetected { get; private set; }
        public bool AllUsersScopeAllowed { get; private set; }

        public static InstallerEnvironment Detect(IEngine engine)
        {
            InstallerEnvironment environment = new InstallerEnvironment();
            foreach (KeyValuePair<int, string> release in AutoCADReleases)
            {
                // OpenSubKey gives null for a missing key, which marks that year as not installed;
                // only whether the key opens is used.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Autodesk\\AutoCAD\\" + release.Value))
                {
                    environment.AutoCADVersions.Add(new AutoCADVersionState { Year = release.Key, Installed = key != null });
                }
            }
            // Any process named acad counts, whatever AutoCAD version it belongs to.
            environment.AutoCADIsRunning = Process.GetProcessesByName("acad").Length > 0;
            // Four places are scanned, each root with each subkey; an installation registered in
            // more than one place is listed once per place.
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (string subKey in new[] { UninstallSubKey, Wow64UninstallSubKey })
                {
                    environment.FindPreviousInstallations(root, subKey);
                }
            }
            // The folder existing in any of the three locations counts, independently of any
            // registry entry.
            environment.PluginFootprintDetected = new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ProgramFiles }
                .Any(folder => Directory.Exists(Path.Combine(Environment.GetFolderPath(folder), "Autodesk", "ApplicationPlugins", PluginBundleFolder)));
            environment.AllUsersScopeAllowed = CanInstallForAllUsers();

            engine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: AutoCAD installed: "
                + string.Join(", ", environment.AutoCADVersions.Where(v => v.Installed).Select(v => v.Year.ToString())) + ".");
            engine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: AutoCAD running=" + environment.AutoCADIsRunning
                + ", WiX/MSI install=" + environment.ExistingWixOrMsiInstalled + ", Inno install=" + environment.PreviousInnoInstalled
                + ", plugin files=" + environment.PluginFootprintDetected + ", all-users scope allowed=" + environment.AllUsersScopeAllowed + ".");
            return environment;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, out int tokenInformation, int tokenInformationLength, out int returnLength);

        /// <summary>
        /// Whether this user may install for all users (an administrator): elevated, or an administrator whose
        /// UAC-filtered token (elevation type "limited") Burn elevates for the per-machine install.
        /// </summary>
        public static bool CanInstallForAllUsers()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                // IsInRole is true only for an elevated administrator token; a UAC-filtered
                // administrator fails it, so the token's elevation type is asked next, and
                // "limited" means an administrator running unelevated. A plain int out parameter
                // of sizeof(int) works because this class returns a single 4-byte enum value.
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
                    || (GetTokenInformation(identity.Token, TokenElevationType, out int elevationType, sizeof(int), out int _) && elevationType == TokenElevationTypeLimited);
            }
            catch (Exception)
            {
                // Any failure, of the identity lookup or the P/Invoke, gives false.
                return false;
            }
        }

        private void FindPreviousInstallations(RegistryKey root, string uninstallSubKey)
        {
            using (RegistryKey uninstall = root.OpenSubKey(uninstallSubKey))
            {
                if (uninstall == null)
                {
                    return;
                }
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    // A subkey that cannot be opened yields null and is skipped by the check
                    // below.
                    using (RegistryKey entry = uninstall.OpenSubKey(name))
                    {
                        // A Burn bundle's own registration (BundleUpgradeCode) is a related bundle, not an earlier MSI or Inno install.
                        if (entry == null || !string.Equals(entry.GetValue("DisplayName") as string, PluginDisplayName, StringComparison.OrdinalIgnoreCase)
                            || entry.GetValue("BundleUpgradeCode") != null)
                        {
                            continue;
                        }
                        // Inno Setup names its uninstall key "<AppId>_is1", which is how Inno
                        // entries are told apart from MSI ones.
                        bool isInno = name.EndsWith("_is1", StringComparison.OrdinalIgnoreCase);
                        // For Inno the quiet uninstall command is preferred, else UninstallString,
                        // which may still be null; for other entries the command is msiexec /x
                        // with the subkey name, which for an MSI entry is its product code.
                        this.previousInstallations.Add(new PreviousInstallation
                        {
                            Name = name,
                            IsInno = isInno,
                            UninstallString = isInno ? entry.GetValue("QuietUninstallString") as string ?? entry.GetValue("UninstallString") as string : "msiexec.exe /x " + name
                        });
                    }
                }
            }
        }

        /// <summary>Removes every earlier installation of the plug-in, quietly; throws when one fails.</summary>
        public void UninstallExistingInstallations(IEngine engine)
        {
            // Passes a copy because Uninstall removes entries from previousInstallations while
            // looping; enumerating the live list would throw.
            this.Uninstall(engine, this.previousInstallations.ToList());
        }

        /// <summary>Removes the plug-in's earlier Inno Setup installations, quietly; throws when one fails.</summary>
        public void UninstallPreviousInnoVersions(IEngine engine)
        {
            // A filtered copy, for the same reason as above.
            this.Uninstall(engine, this.previousInstallations.Where(p => p.IsInno).ToList());
        }

        /// <summary>
        /// Stops at the first failure by throwing; installations already removed stay off the list
        /// and the rest stay on it, so a second call resumes with what is left.
        /// </summary>
        private void Uninstall(IEngine engine, List<PreviousInstallation> installations)
        {
            foreach (PreviousInstallation installation in installations)
            {
                SplitCommand(installation.UninstallString, out string program, out string arguments);
                // Silent switches are appended to the stored arguments. Example: "msiexec.exe /x
                // {code}" splits into program msiexec.exe and arguments "/x {code}", which become
                // "/x {code} /qn /norestart". A null command gives an empty program, so
                // Process.Start fails and the "could not be started" error is thrown.
                arguments += installation.IsInno ? " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART" : " /qn /norestart";
                engine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: uninstalling " + installation.Name + ": " + program + arguments);
                int exitCode;
                try
                {
                    // CreateNoWindow only takes effect with UseShellExecute false; WaitForExit
                    // blocks with no timeout until the uninstaller ends.
                    using (Process process = Process.Start(new ProcessStartInfo(program, arguments.Trim()) { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        process.WaitForExit();
                        exitCode = process.ExitCode;
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("The uninstaller of " + installation.Name + " could not be started: " + ex.Message, ex);
                }
                // Besides 0, the Windows Installer codes 3010 (success, restart needed), 1605
                // (product not installed) and 1614 (product already uninstalled) are accepted, so
                // an MSI that is already gone counts as removed; the same codes are accepted from
                // Inno uninstallers.
                if (exitCode != 0 && exitCode != 3010 && exitCode != 1605 && exitCode != 1614)
                {
                    throw new InvalidOperationException("The uninstaller of " + installation.Name + " ended with exit code " + exitCode + ".");
                }
                // Removed only after success, which keeps the Installed properties true for
                // anything still present.
                this.previousInstallations.Remove(installation);
            }
        }

        /// <summary>Splits an UninstallString into the program (quoted or not) and its arguments.</summary>
        private static void SplitCommand(string command, out string program, out string arguments)
        {
            command = (command ?? string.Empty).Trim();
            bool quoted = command.StartsWith("\"");
            int end = quoted ? command.IndexOf('"', 1) : command.IndexOf(' ');
            if (end < 0)
            {
                program = command.Trim('"');
                arguments = string.Empty;
                return;
            }
            program = command.Substring(quoted ? 1 : 0, quoted ? end - 1 : end);
            arguments = command.Substring(end + 1);
        }
    }
}
