using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;

namespace RenviDex.Desktop {
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            // The profile lies outside Setup's install folder, so removing the app keeps the local
            // sign-in.
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenviDex");
            Application.EnableVisualStyles();
            new SingleInstance(profile).Run(args);
        }

        /// <summary>
        /// Creates the profile folder before the window reads window.txt or writes startup.log
        /// there. The first argument is the renvidex: link that Setup's protocol command passes.
        /// </summary>
        internal static MainWindow Open(string profile, string[] args) {
            Directory.CreateDirectory(profile);
            return new MainWindow(Policy.AppOrigin, profile, Environment.GetEnvironmentVariable("RENVIDEX_BROWSER_ARGUMENTS"),
                args.FirstOrDefault());
        }

        /// <summary>
        /// A second launch hands its link to the running window through Receive and ends.
        /// </summary>
        private sealed class SingleInstance : WindowsFormsApplicationBase {
            private readonly string profile;

            internal SingleInstance(string profile) {
                this.profile = profile;
                IsSingleInstance = true;
                StartupNextInstance += (s, e) => ((MainWindow)MainForm).Receive(e.CommandLine.FirstOrDefault());
            }

            protected override void OnCreateMainForm() {
                MainForm = Open(profile, CommandLineArgs.ToArray());
            }
        }
    }
}
