/*
 * Runs the installer's install, self-test and uninstall code against a folder inside a TempDir,
 * checking the laid files, the per-user uninstall registry key and which user data survives. xUnit
 * builds a new instance for every test, so Dispose removes the key and the folder after each one.
 */
using System;
using System.IO;
using Microsoft.Win32;
using MiroRa;
using Xunit;

namespace Program.Tests
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// The per-user uninstall entry an install creates; Dispose deletes it with
        /// throwOnMissingSubKey false, so tests that never install still clean up without error.
        /// </summary>
        private const string UninstallRegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorlaRen";
        private readonly TempDir _tmp = new TempDir();
        private string Dir { get { return Path.Combine(_tmp.Path, "LorlaRen"); } }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallRegPath, false);
            _tmp.Dispose();
        }

        [Fact]
        public void SelfTestPassesOnTheBuiltPayload()
        {
            Assert.Equal(0, Run.Private(typeof(SetupProgram), "RunSelfTest"));
        }

        [Fact]
        public void SilentInstallLaysTheClientRegistersItAndKeepsUserDataOnReinstall()
        {
            SetupProgram.ExecuteInstall(Dir, false, false, true, null);

            Assert.True(File.Exists(Path.Combine(Dir, "LorlaRen工作台.exe")));
            Assert.True(File.Exists(Path.Combine(Dir, "runtime", "xi_core.pak")));
            Assert.True(File.Exists(Path.Combine(Dir, "runtime", "xi_launcher.py")));
            Assert.True(File.Exists(Path.Combine(Dir, ".env.example")));
            Assert.True(File.Exists(Path.Combine(Dir, "UninstallLorlaRen.exe")));
            // After an install, the default install folder points at the folder just used.
            Assert.Equal(Path.GetFullPath(Dir), SetupProgram.PickDefaultInstallDir());

            // Adds user data and removes the exe; the reinstall must restore the exe and leave
            // .env and license.key exactly as written.
            File.WriteAllText(Path.Combine(Dir, ".env"), "AGENT_NAME=mine\n");
            Directory.CreateDirectory(Path.Combine(Dir, "data"));
            File.WriteAllText(Path.Combine(Dir, "data", "license.key"), "XI1.kept\n");
            File.Delete(Path.Combine(Dir, "LorlaRen工作台.exe"));

            SetupProgram.ExecuteInstall(Dir, false, false, true, null);

            Assert.True(File.Exists(Path.Combine(Dir, "LorlaRen工作台.exe")));
            Assert.Equal("AGENT_NAME=mine\n", File.ReadAllText(Path.Combine(Dir, ".env")));
            Assert.Equal("XI1.kept\n", File.ReadAllText(Path.Combine(Dir, "data", "license.key")));
            Assert.True(SetupProgram.HasExistingUserData(Dir));
        }

        [Fact]
        public void InstallRefusesAPathUnderFourCharacters()
        {
            // "/a" has two characters, under the four-character minimum.
            Assert.Throws<InvalidOperationException>(() => SetupProgram.ExecuteInstall("/a", false, false, false, null));
        }

        [Fact]
        public void SilentUninstallKeepsDataOrDeletesTheFolder()
        {
            SetupProgram.ExecuteInstall(Dir, false, false, true, null);
            File.WriteAllText(Path.Combine(Dir, ".env"), "JWT_SECRET=x\n");
            Directory.CreateDirectory(Path.Combine(Dir, "data"));
            File.WriteAllText(Path.Combine(Dir, "data", "wxbot.db"), "db");

            // RunUninstall names WPF's MessageBox, which Mono cannot load: its silent form is this work.
            Run.Private(typeof(SetupProgram), "PerformUninstallWork", Dir, true);
            // With the keep flag true, program files and the runtime folder go, .env and data
            // stay, and the uninstall key is removed.
            Assert.False(File.Exists(Path.Combine(Dir, "LorlaRen工作台.exe")));
            Assert.False(Directory.Exists(Path.Combine(Dir, "runtime")));
            Assert.True(File.Exists(Path.Combine(Dir, ".env")));
            Assert.True(File.Exists(Path.Combine(Dir, "data", "wxbot.db")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallRegPath));

            // With false, the whole folder is deleted, user data included.
            Run.Private(typeof(SetupProgram), "PerformUninstallWork", Dir, false);
            Assert.False(Directory.Exists(Dir));
        }
    }
}
