using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace RenviDex.Tests {
    /// <summary>
    /// Runs RenviDex.Setup.exe under Mono with HOME at a new folder that has no Desktop, so that
    /// its install folder and its registry (Mono keeps HKEY_CURRENT_USER under HOME) are its own.
    /// </summary>
    public class SetupTests : IDisposable {
        private readonly string home = Ui.NewFolder();
        private string Root => Path.Combine(home, ".local", "share", "Programs", "RenviDex");
        private string App => Path.Combine(Root, "1.0.3");
        private string Command => Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "classes", "renvidex", "shell", "open", "command", "values.xml");
        private string Uninstall => Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "renvidexdesktop");

        private Process Start(string argument) {
            var info = new ProcessStartInfo("mono", "RenviDex.Setup.exe " + argument) {
                UseShellExecute = false,
                RedirectStandardError = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            info.EnvironmentVariables["HOME"] = home;
            // Without this, a value inherited from the test runner could send the install outside
            // HOME, away from Root.
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            return Process.Start(info);
        }

        private int Install(out string error) {
            using (Process setup = Start("--install")) {
                // Standard error is read to the end before waiting, so a full pipe cannot leave
                // Setup blocked while the test waits for it to exit.
                error = setup.StandardError.ReadToEnd();
                setup.WaitForExit();
                return setup.ExitCode;
            }
        }

        private void Remove() {
            // --remove ends on a message box. Once Setup's own copy is gone and Root is either
            // gone or holds what isn't Setup's, the box is all that is left, so it is closed by
            // ending the process.
            using (Process setup = Start("--remove")) {
                Ui.Until(() => !File.Exists(Path.Combine(Root, "RenviDex.Setup.exe")) &&
                    (!Directory.Exists(Root) || Directory.EnumerateFileSystemEntries(Root).Any()));
                setup.Kill();
            }
        }

        public void Dispose() {
            // This removes the install folder and the HOME-based registry along with everything
            // else the test made.
            Directory.Delete(home, true);
        }

        [Fact]
        public void InstallPutsThePayloadInItsVersionFolderAndRegistersTheProtocol() {
            Assert.Equal(0, Install(out string error));
            // Ordinal order, so that the expected list compares the same way under every culture.
            Assert.Equal(new[] { "LICENSE-WebView2.txt", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll",
                    "NOTICE-WebView2.txt", "README.txt", "RenviDex.exe", "RenviDex.exe.config", "WebView2Loader.dll" },
                Directory.GetFiles(App).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.True(File.Exists(Path.Combine(Root, "RenviDex.Setup.exe")));
            // values.xml stores the command with its quotes escaped as &quot;, so it is decoded
            // before comparing against "<App>/RenviDex.exe" "%1".
            Assert.Contains("\"" + Path.Combine(App, "RenviDex.exe") + "\" \"%1\"", WebUtility.HtmlDecode(File.ReadAllText(Command)));
            Assert.True(Directory.Exists(Uninstall));
        }

        [Fact]
        public void RemovalTakesAwayWhatInstallMadeAndLeavesWhatIsNotItsOwn() {
            Assert.Equal(0, Install(out string error));
            Remove();
            Assert.False(Directory.Exists(Root));
            Assert.False(File.Exists(Command));
            Assert.False(Directory.Exists(Uninstall));

            Assert.Equal(0, Install(out error));
            // A user file in the version folder, a user folder beside it and a protocol command
            // pointing at another copy are not Setup's to delete.
            File.WriteAllText(Path.Combine(App, "notes.txt"), "mine");
            Directory.CreateDirectory(Path.Combine(Root, "backup"));
            File.WriteAllText(Command, "<values>\n<value name=\"\"\ntype=\"string\">&quot;/opt/other/RenviDex.exe&quot; &quot;%1&quot;</value>\n</values>");
            Remove();
            // Only the user's file is left, so the version folder itself has to stay.
            Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(App).Select(Path.GetFileName));
            Assert.True(Directory.Exists(Path.Combine(Root, "backup")));
            Assert.Contains("/opt/other/RenviDex.exe", File.ReadAllText(Command));
            // The uninstall entry is removed even though some files remain.
            Assert.False(Directory.Exists(Uninstall));
        }

        [Fact]
        public void AnInstallFolderThatIsALinkIsRefused() {
            string elsewhere = Path.Combine(home, "elsewhere");
            Directory.CreateDirectory(elsewhere);
            Directory.CreateDirectory(Root);
            // App is made a symbolic link to elsewhere before any install has run.
            using (Process link = Process.Start("ln", "-s " + elsewhere + " " + App)) link.WaitForExit();
            Assert.Equal(1, Install(out string error));
            // Mono's Windows Forms may write "Could not set X locale modifiers" first.
            Assert.EndsWith("설치 경로가 링크입니다. 일반 폴더를 사용해주세요.", error.Trim());
            // Nothing may be written through the link, and the protocol must not be registered.
            Assert.Empty(Directory.EnumerateFileSystemEntries(elsewhere));
            Assert.False(File.Exists(Command));
        }
    }
}
