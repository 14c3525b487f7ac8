using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PelvaDex;
using WixToolset.Mba.Core;
using Xunit;

namespace Seldedex.Tests
{
    /// <summary>
    /// InstallerEnvironment.Detect on registry entries that the tests write (Mono keeps its registry in files)
    /// and remove again. The bootstrapper's flows all create a WPF window, so they do not run under Mono.
    /// </summary>
    public class InstallerEnvironmentTests : IDisposable
    {
        /// <summary>
        /// Prefix for the uninstall entries; each test appends a product key name to it.
        /// </summary>
        private const string Uninstall = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
        private readonly StandInEngine engine = new StandInEngine(new[] { "SeldedexAutoCADPluginMsiPerMachine" });
        private readonly List<string> written = new List<string>();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "seldedex-setup-" + Guid.NewGuid().ToString("N"));

        public InstallerEnvironmentTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            foreach (string key in written)
            {
                // Passing false means a key that is already gone is not an error.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
                // Remove the parents that the test created and that are empty again.
                for (string parent = key; parent.Contains("\\");)
                {
                    // For SOFTWARE\Autodesk\AutoCAD\R24.0\ACAD-4101:409, this tries R24.0, then
                    // AutoCAD, then Autodesk. It stops at the first parent that still has subkeys
                    // or values, such as AutoCAD while R25.2 is still there.
                    parent = parent.Substring(0, parent.LastIndexOf('\\'));
                    using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(parent))
                    {
                        if (parentKey == null || parentKey.SubKeyCount > 0 || parentKey.ValueCount > 0) break;
                    }
                    Registry.LocalMachine.DeleteSubKey(parent, false);
                }
            }
            Directory.Delete(folder, true);
        }

        private void Key(string path, params string[] namesAndValues)
        {
            written.Add(path);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                // Names and values alternate. A trailing name without a value is ignored, because
                // i + 1 must stay in range.
                for (int i = 0; i + 1 < namesAndValues.Length; i += 2) key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
            }
        }

        [Fact]
        public void Detect_FindsTheInstalledAutoCADVersions()
        {
            // With no test keys written yet, no AutoCAD version may be found.
            Assert.False(InstallerEnvironment.Detect(engine).AnyAutoCADInstalled);

            Key("SOFTWARE\\Autodesk\\AutoCAD\\R24.0\\ACAD-4101:409");
            Key("SOFTWARE\\Autodesk\\AutoCAD\\R25.2\\ACAD-A101:409");
            InstallerEnvironment environment = InstallerEnvironment.Detect(engine);

            Assert.True(environment.AnyAutoCADInstalled);
            // The test expects R24.0 to be reported as 2021 and R25.2 as 2027. Seven versions are
            // listed in total, whether installed or not.
            Assert.Equal(new[] { 2021, 2027 }, environment.AutoCADVersions.Where(v => v.Installed).Select(v => v.Year));
            Assert.Equal(7, environment.AutoCADVersions.Count);
            Assert.Contains(engine.LogLines, line => line.Contains("AutoCAD installed: 2021, 2027."));
        }

        [Fact]
        public void Detect_FindsEarlierInnoAndMsiInstalls_AndUninstallsInnoQuietly()
        {
            string uninstaller = Path.Combine(folder, "unins000.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInInstaller.exe"), uninstaller);
            // The _is1 suffix and the quoted UninstallString make this the Inno entry. The next
            // two keys are expected to set ExistingWixOrMsiInstalled: one has an MsiExec uninstall
            // string and the other a BundleUpgradeCode.
            Key(Uninstall + "{5B1C0E9A-SELDEDEX}_is1", "DisplayName", "Seldedex AutoCAD Plugin", "UninstallString", "\"" + uninstaller + "\"");
            Key(Uninstall + "{0F3A5B7C-1D2E-4F60-8A9B-C0D1E2F3A4B5}", "DisplayName", "Seldedex AutoCAD Plugin", "UninstallString", "MsiExec.exe /X{0F3A5B7C}");
            Key(Uninstall + "{9E8D7C6B-BUNDLE}", "DisplayName", "Seldedex AutoCAD Plugin", "BundleUpgradeCode", "{B88E4F3B}");

            InstallerEnvironment environment = InstallerEnvironment.Detect(engine);
            Assert.True(environment.PreviousInnoInstalled);
            Assert.True(environment.ExistingWixOrMsiInstalled);

            environment.UninstallPreviousInnoVersions(engine);
            Assert.True(File.Exists(uninstaller + ".ran"));
            // Uninstalling updates the flag on the same object, while the MSI and bundle entries
            // are left in place.
            Assert.False(environment.PreviousInnoInstalled);
            Assert.True(environment.ExistingWixOrMsiInstalled);
        }

        [Fact]
        public void UninstallPreviousInnoVersions_ThrowsWhenTheUninstallerFails()
        {
            Key(Uninstall + "{5B1C0E9A-SELDEDEX}_is1", "DisplayName", "Seldedex AutoCAD Plugin", "UninstallString", "\"" + Path.Combine(folder, "missing.exe") + "\"");

            InstallerEnvironment environment = InstallerEnvironment.Detect(engine);

            // A missing uninstaller must raise InvalidOperationException. The flag stays set
            // because nothing was removed.
            Assert.Throws<InvalidOperationException>(() => environment.UninstallPreviousInnoVersions(engine));
            Assert.True(environment.PreviousInnoInstalled);
        }
    }
}
