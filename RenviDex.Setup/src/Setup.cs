/*
 * Installs and uninstalls a per-user desktop app under the local application data folder, with no
 * admin rights needed. Main picks the mode from the arguments, checks through EnsureClosed that no
 * copy of the app is running from the install root, then calls Install or Remove. Install unpacks
 * the embedded zip into a folder named after the version. It then copies the setup exe into the
 * root, registers the URL protocol and the uninstall entry in HKCU, and creates shortcuts. Remove
 * undoes these steps but deletes only known payload files, so unrelated files survive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup
{
    const string Version = "1.0.3";
    const string Protocol = "renvidex";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenviDexDesktop";
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RenviDex");
    /// <summary>
    /// The exact file names the embedded zip must contain. ExtractPayload rejects the archive
    /// against this list, and Remove deletes only these names from each version folder.
    /// </summary>
    static readonly string[] PayloadFiles = {"RenviDex.exe", "RenviDex.exe.config", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "LICENSE-WebView2.txt", "NOTICE-WebView2.txt", "README.txt"};

    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // If both flags are given, "--remove" wins and the confirmation prompt is skipped.
            bool uninstall = args.Contains("--uninstall") || args.Contains("--remove");
            if (uninstall)
            {
                if (!args.Contains("--remove"))
                {
                    if (MessageBox.Show("RenviDex Desktop을 제거할까요?\n서버 데이터와 로컬 로그인 정보는 유지됩니다.", "RenviDex", MessageBoxButtons.YesNo) != DialogResult.Yes) return 0;
                    // The uninstall entry runs the setup copy stored in the root, which Remove
                    // deletes. A running exe can't delete itself, so the uninstall is relaunched
                    // from a uniquely named temp copy with "--remove" and this process exits.
                    string copy = Path.Combine(Path.GetTempPath(), "RenviDex-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.Copy(Assembly.GetExecutingAssembly().Location, copy);
                    Process.Start(new ProcessStartInfo(copy, "--remove") { UseShellExecute = true });
                    return 0;
                }
                // Runs before deleting anything, so a running window can't keep files locked and
                // leave a half-removed install.
                EnsureClosed();
                Remove();
                MessageBox.Show("RenviDex Desktop을 제거했습니다.", "RenviDex");
                return 0;
            }
            // The "--install" flag makes the install silent: it skips both dialogs and, in the
            // catch block, turns errors into stderr text and exit code 1.
            if (!args.Contains("--install") && MessageBox.Show("RenviDex Desktop을 설치합니다.\n\n브라우저 도구 모음이 없는 Windows 전용 창으로 실행됩니다.\n기존 브라우저 앱과 서버 데이터는 그대로 유지됩니다.\n\n설치 위치: " + Root, "RenviDex Desktop 설치", MessageBoxButtons.OKCancel) != DialogResult.OK)
                return 0;
            // Checked before Install because overwriting RenviDex.exe while it runs would fail
            // partway through extraction.
            EnsureClosed();
            Install();
            if (!args.Contains("--install") && MessageBox.Show("설치했습니다. RenviDex Desktop을 실행할까요?\n처음 실행할 때 한 번 로그인해주세요.", "RenviDex", MessageBoxButtons.YesNo) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(Path.Combine(Root, Version, "RenviDex.exe")) { UseShellExecute = true });
            return 0;
        }
        catch (Exception ex)
        {
            if (args.Contains("--install"))
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            MessageBox.Show(ex.Message, "RenviDex 설치", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    static void EnsureClosed()
    {
        foreach (Process process in Process.GetProcessesByName("RenviDex"))
            using (process)
            {
                // Reading MainModule can throw Win32Exception for processes this user can't
                // inspect. Those are skipped rather than treated as blocking.
                try
                {
                    // Only a RenviDex process running from under Root blocks the operation;
                    // same-named processes elsewhere are ignored.
                    if (process.MainModule.FileName.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("열려 있는 RenviDex Desktop 창을 닫은 뒤 다시 시도해주세요.");
                }
                catch (System.ComponentModel.Win32Exception) { }
            }
    }

    static void Install()
    {
        string appDir = Path.Combine(Root, Version);
        ExtractPayload(appDir);
        string exe = Path.Combine(appDir, "RenviDex.exe");
        string setup = Path.Combine(Root, "RenviDex.Setup.exe");
        // Skipped when already running from the root, since copying a file onto itself would fail.
        if (!string.Equals(Assembly.GetExecutingAssembly().Location, setup, StringComparison.OrdinalIgnoreCase))
            File.Copy(Assembly.GetExecutingAssembly().Location, setup, true);

        // Registers the protocol so its links open the installed exe, with "%1" passing the full
        // URL as the first argument.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Protocol))
        {
            key.SetValue("", "URL:RenviDex"); key.SetValue("URL Protocol", "");
            using (RegistryKey icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", exe + ",0");
            using (RegistryKey command = key.CreateSubKey(@"shell\open\command")) command.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            uninstall.SetValue("DisplayName", "RenviDex Desktop");
            uninstall.SetValue("DisplayVersion", Version);
            uninstall.SetValue("Publisher", "RenviDex");
            uninstall.SetValue("InstallLocation", Root);
            uninstall.SetValue("DisplayIcon", exe + ",0");
            // Points at the setup copy in the root, not at the versioned folder, so it still works
            // after a version folder is replaced.
            uninstall.SetValue("UninstallString", "\"" + setup + "\" --uninstall");
            uninstall.SetValue("NoModify", 1); uninstall.SetValue("NoRepair", 1);
        }

        foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            // Shortcuts are made through the WScript.Shell COM object. Both COM references are
            // released on each pass so none is held until garbage collection.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic lnk = shell.CreateShortcut(Path.Combine(folder, "RenviDex Desktop.lnk"));
            lnk.TargetPath = exe; lnk.WorkingDirectory = appDir; lnk.IconLocation = exe + ",0"; lnk.Description = "RenviDex Windows 앱";
            lnk.Save();
            Marshal.FinalReleaseComObject(lnk); Marshal.FinalReleaseComObject(shell);
        }
    }

    static void ExtractPayload(string destination)
    {
        Directory.CreateDirectory(destination);
        // Refuses to extract through a junction or symlink, which would send the files somewhere
        // other than the install folder.
        if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("설치 경로가 링크입니다. 일반 폴더를 사용해주세요.");
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive archive = new ZipArchive(resource, ZipArchiveMode.Read))
        {
            // The entry count must equal the list length and every entry name must be on the list.
            // This rejects extra files and any name with a folder part, so ExtractToFile writes
            // only directly into destination.
            if (archive.Entries.Count != PayloadFiles.Length || archive.Entries.Any(e => !PayloadFiles.Contains(e.FullName)))
                throw new InvalidDataException("설치 파일이 올바르지 않습니다.");
            foreach (ZipArchiveEntry entry in archive.Entries) entry.ExtractToFile(Path.Combine(destination, entry.FullName), true);
        }
    }

    static void Remove()
    {
        foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
            if (!string.IsNullOrEmpty(folder)) File.Delete(Path.Combine(folder, "RenviDex Desktop.lnk"));
        using (RegistryKey command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + Protocol + @"\shell\open\command"))
        {
            string value = command == null ? "" : Convert.ToString(command.GetValue(""));
            // The protocol key is deleted only if its command still points under Root. A
            // registration later taken over by another program is left alone.
            if (value.StartsWith("\"" + Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Protocol, false);
        }
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        if (!Directory.Exists(Root)) return;
        if ((File.GetAttributes(Root) & FileAttributes.ReparsePoint) != 0) throw new IOException("설치 경로가 링크여서 파일 제거를 중단했습니다.");
        foreach (string dir in Directory.GetDirectories(Root))
        {
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                continue;
            // Only folders named like a version are cleaned. For example "1.0.3" parses and is
            // processed, while a folder named "logs" is skipped.
            if (!System.Version.TryParse(Path.GetFileName(dir), out _))
                continue;
            foreach (string file in PayloadFiles) File.Delete(Path.Combine(dir, file));
            // The folder is deleted only when it is empty, so any files the app created beside the
            // payload keep it in place.
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        File.Delete(Path.Combine(Root, "RenviDex.Setup.exe"));
        // Root is removed last, and only if nothing else is left in it.
        if (!Directory.EnumerateFileSystemEntries(Root).Any()) Directory.Delete(Root);
    }
}
