/*
 * Builds install configurations from files staged in a temp folder, then turns them into the
 * change lists the engine applies. BuildOld sets up the baseline: key root INSTALL_ROOT holding
 * the App folder, a DB_ROOT copy of a.exe, a desktop shortcut and one machine registry value.
 * Builder maps the three root names to /inst, /db and /desk. The update test round-trips the
 * baseline through the engine's uninstall registry key. The Registry collection keeps xUnit from
 * running these tests alongside others in that collection.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;
using ZALNOLIX.Installers.Engine;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Tests
{
    /// <summary>
    /// Builds configurations from a staged folder the way the wizard does, and the change lists
    /// the engine is handed for them.
    /// </summary>
    [Collection("Registry")]
    public class InstallBuilderTests : IDisposable
    {
        /// <summary>
        /// Registry paths the tests write under HKLM; the product code names the uninstall subkey
        /// the engine reads.
        /// </summary>
        const string REG_KEY = @"SOFTWARE\Test";
        const string PRODUCT_CODE = "{InstallBuilderTests}";
        const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + PRODUCT_CODE;
        private readonly string _temp;

        public InstallBuilderTests()
        {
            _temp = Path.Combine(Path.GetTempPath(), "InstallBuilderTests", Guid.NewGuid().ToString());
            // Each staged file's content is its own relative path; top.txt sits outside App, and
            // Thumbs.db never appears in the configuration.
            Stage(Path.Combine("App", "a.exe"), Path.Combine("App", "b.dll"), Path.Combine("App", "Thumbs.db"),
                Path.Combine("App", "sub", "c.txt"), Path.Combine("App", "old.txt"), "top.txt");
        }

        public void Dispose()
        {
            Directory.Delete(_temp, true);
        }

        [Fact]
        public void BuildsRootsSourcesDirectoriesShortcutsRegistryAndRootPaths()
        {
            var config = BuildOld().Configuration;

            // Roots follow first mention, and the lower-case name given to AddDirectoryToRoot
            // lands in the same INSTALL_ROOT root.
            Assert.Equal(new[] { "INSTALL_ROOT", "DB_ROOT", "DESKTOP_ROOT" }, config.Roots.Select(r => r.Name));
            var install = config.Roots[0].Directory;
            // Thumbs.db is staged in App but is not among the root's files.
            Assert.Equal(new[] { "a.exe", "b.dll", "old.txt" }, install.Files.Select(f => f.Name).OrderBy(n => n));
            Assert.Equal("c.txt", install.Directories.Single(d => d.Name == "sub").Files.Single().Name);
            // One source per staged folder, App and App/sub, in id order.
            Assert.Equal(new[] { "App", Path.Combine("App", "sub") }, config.Sources.OrderBy(s => s.Id).Select(s => s.RelativePath));

            var demo = config.Roots[1].Directory.Directories.Single(d => d.Name == "Demo").Directories.Single(d => d.Name == "Data");
            var shared = demo.Files.Single();
            // The DB_ROOT copy of a.exe reuses the first source, App, and keeps the false
            // overwrite flag it was added with.
            Assert.Equal(0, shared.SourceId);
            Assert.False(shared.Overwrite);

            var shortcut = config.Roots[2].Directory.Files.Single();
            Assert.Equal("Main.lnk", shortcut.Name);
            Assert.Equal(InstallFileType.Shortcut, shortcut.FileType);
            Assert.Equal("a.exe", shortcut.ShortcutTargetFileName);

            var reg = config.RegistryEntries.Single();
            Assert.Equal(RegistryBaseKey.LocalMachine, reg.RegPath.BaseKey);
            Assert.Equal("old", reg.Data);
            // Only INSTALL_ROOT, added as a key root, has IsKeyRoot set.
            Assert.Equal(new[] { true, false }, config.RootPaths.Select(r => r.IsKeyRoot));
        }

        [Fact]
        public void InstallAddsEverythingUnderItsRootPaths()
        {
            var old = BuildOld();
            // A file outside every staged folder may still be added; its source path is its own.
            old.AddFileToRoot("INSTALL_ROOT", Path.Combine(_temp, "top.txt"));
            var changes = Builder().BuildInstall(old.Configuration);

            var files = changes.OfType<FileChange>().ToList();
            Assert.All(changes, change => Assert.Equal(InstallChangeType.Add, change.ChangeType));
            var c = files.Single(f => f.TargetPath.EndsWith("c.txt"));
            // Target paths join the root path, the file's relative folder and its name: /inst +
            // sub + c.txt.
            Assert.Equal(Path.Combine("/inst", "sub", "c.txt"), c.TargetPath);
            Assert.Equal(Path.Combine(_temp, "App", "sub", "c.txt"), c.SourcePath);
            Assert.Equal("sub", c.TargetRelativePath);
            Assert.Equal(Path.Combine(_temp, "top.txt"), files.Single(f => f.TargetPath.EndsWith("top.txt")).SourcePath);
            // The relative path Demo\Data is kept as given, backslash included.
            Assert.Equal(Path.Combine("/db", @"Demo\Data", "a.exe"), files.Single(f => f.RootName == "DB_ROOT").TargetPath);
            var shortcut = changes.OfType<ShortcutChange>().Single();
            Assert.Equal(Path.Combine("/desk", "Main.lnk"), shortcut.ShortcutPath);
            // The shortcut's empty relative path still takes part in the join.
            Assert.Equal(Path.Combine("/inst", "", "a.exe"), shortcut.TargetPath);
            Assert.Single(changes.OfType<RegistryChange>());
        }

        [Fact]
        public void UpdateComparesTheInstalledConfiguration()
        {
            // The installed configuration comes back from the JSON the engine keeps in the
            // uninstall key.
            InstallConfiguration installed;
            // The baseline is stored as JSON in the uninstall key and read back by InstallEngine;
            // the finally removes the key even when reading fails.
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY))
                {
                    key.SetValue("InstallConfig", JsonConvert.SerializeObject(BuildOld().Configuration));
                }
                installed = new InstallEngine(PRODUCT_CODE, "ZALNOLIXTests", null, _temp, "").GetCurrentInstallConfig();
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(UNINSTALL_KEY, false);
            }
            // The new configuration keeps a.exe, b.dll without overwrite and c.txt, swaps the
            // shortcut and changes the registry value; old.txt and the DB_ROOT file are gone.
            var builder = new InstallBuilder(_temp);
            builder.AddFileToRoot("INSTALL_ROOT", Path.Combine(_temp, "App", "a.exe"));
            builder.AddFileToRoot("INSTALL_ROOT", Path.Combine(_temp, "App", "b.dll"), "", false);
            builder.AddFileToRoot("INSTALL_ROOT", Path.Combine(_temp, "App", "sub", "c.txt"), "sub");
            builder.AddShortcutToRoot("DESKTOP_ROOT", Shortcut("Other"));
            builder.AddRegEntry(Registry.LocalMachine, REG_KEY, "Value", "new");

            var changes = Builder().BuildUpdate(installed, builder.Configuration);

            var files = changes.OfType<FileChange>().Where(f => f.RootName == "INSTALL_ROOT").ToDictionary(f => Path.GetFileName(f.TargetPath), f => f.ChangeType);
            // Kept files come out as Modify and dropped ones as Remove; b.dll, added with
            // overwrite off, gets no change at all.
            Assert.Equal(InstallChangeType.Modify, files["a.exe"]);
            Assert.False(files.ContainsKey("b.dll"));
            Assert.Equal(InstallChangeType.Remove, files["old.txt"]);
            Assert.Equal(InstallChangeType.Modify, files["c.txt"]);
            Assert.Equal(InstallChangeType.Remove, changes.OfType<FileChange>().Single(f => f.RootName == "DB_ROOT").ChangeType);
            var shortcuts = changes.OfType<ShortcutChange>().ToDictionary(s => Path.GetFileName(s.ShortcutPath), s => s.ChangeType);
            // A renamed shortcut becomes a removal of the old name plus an addition of the new
            // one.
            Assert.Equal(InstallChangeType.Remove, shortcuts["Main.lnk"]);
            Assert.Equal(InstallChangeType.Add, shortcuts["Other.lnk"]);
            var reg = changes.OfType<RegistryChange>().Single();
            // The same value path with new data gives one Modify carrying the new data.
            Assert.Equal(InstallChangeType.Modify, reg.ChangeType);
            Assert.Equal("new", reg.RegistryEntry.Data);
        }

        [Fact]
        public void UninstallRemovesEverything()
        {
            var config = BuildOld().Configuration;

            var changes = Builder().BuildUninstall(config);

            // Seven removals: four install files, the DB_ROOT file, the shortcut and the registry
            // value.
            Assert.Equal(7, changes.Count);
            Assert.All(changes, c => Assert.Equal(InstallChangeType.Remove, c.ChangeType));
            // The first file removal carries no source path.
            Assert.Null(changes.OfType<FileChange>().First().SourcePath);
        }

        private InstallBuilder BuildOld()
        {
            var builder = new InstallBuilder(_temp);
            builder.AddKeyRootPath("INSTALL_ROOT", "/inst");
            builder.AddRootPath("DB_ROOT", "/db");
            builder.AddDirectoryToRoot("install_root", Path.Combine(_temp, "App"));
            builder.AddFileToRoot("DB_ROOT", Path.Combine(_temp, "App", "a.exe"), @"Demo\Data", false);
            builder.AddShortcutToRoot("DESKTOP_ROOT", Shortcut("Main"));
            builder.AddRegEntry(Registry.LocalMachine, REG_KEY, "Value", "old");
            return builder;
        }

        private InstallChangeListBuilder Builder()
        {
            return new InstallChangeListBuilder(_temp, new[]
            {
                new RootPath { Name = "INSTALL_ROOT", Path = "/inst" },
                new RootPath { Name = "DB_ROOT", Path = "/db" },
                new RootPath { Name = "DESKTOP_ROOT", Path = "/desk" }
            }.ToList());
        }

        private static ShortcutInfo Shortcut(string name)
        {
            return new ShortcutInfo
            {
                Name = name, Description = "", TargetRootName = "INSTALL_ROOT", TargetRelativePath = "", TargetFileName = "a.exe",
                Arguments = "", WorkingRootName = "INSTALL_ROOT", WorkingRelativePath = "", IconRootName = "INSTALL_ROOT",
                IconRelativePath = "", IconFileName = "a.exe", RelativePath = ""
            };
        }

        private void Stage(params string[] files)
        {
            foreach (var file in files)
            {
                var path = Path.Combine(_temp, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file);
            }
        }
    }
}
