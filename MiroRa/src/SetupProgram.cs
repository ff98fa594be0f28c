/*
 * Runs a self-contained setup executable that carries its program files as an embedded zip
 * resource, and either shows a WPF wizard or runs a console mode chosen by the first argument.
 * Installing extracts the zip into a target folder and skips protected top-level entries that
 * already exist there. It can then copy the running executable into that folder as its
 * uninstaller, write a per-user uninstall registry key and create shortcuts. Uninstalling stops
 * the running client, removes the shortcuts, the registry key and the known program files, and
 * deletes the whole folder only when user data is not kept. Console modes report one
 * pipe-separated UTF-8 line on stdout or stderr and exit with 0 or 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;

namespace MiroRa
{
    internal static class SetupProgram
    {
        /// <summary>
        /// Used only by ApplyRoundCorners, which ignores the returned HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
        /// <summary>
        /// Both the self-test and the install open this manifest resource, and both fail with an
        /// exception when it is absent.
        /// </summary>
        const string PayloadResourceName = "LorlaRenPayload.zip";
        /// <summary>
        /// This key is under HKCU and is shared by three methods: RegisterWindowsUninstall writes
        /// it, PickDefaultInstallDir reads InstallLocation from it, and PerformUninstallWork
        /// deletes it.
        /// </summary>
        const string UninstallRegPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LorlaRen";
        /// <summary>
        /// These names are compared case-insensitively against the first path segment of each
        /// payload entry. Every file under a protected directory is therefore kept when it already
        /// exists, for example data/x.db.
        /// </summary>
        static readonly string[] ProtectedTopEntries = { "data", ".env", "测试导入资料", "python_path.txt" };

        [STAThread]
        static int Main(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                if (args[0] == "--self-test")
                    return RunSelfTest();
                if (args[0] == "--render-preview" && args.Length >= 2)
                    return RenderPreview(args[1]);
                if (args[0] == "--silent" || args[0] == "/S")
                    return RunSilentInstall(args);
                if (args[0] == "--uninstall")
                    return RunUninstall(args, silent: false);
                // The handoff needs at least the folder and the keep-data flag after the switch.
                // The helper folder is optional.
                if (args[0] == "--uninstall-handoff" && args.Length >= 3)
                    return RunUninstallHandoff(args);
                if (args[0] == "--uninstall-silent")
                    return RunUninstall(args, silent: true);
            }

            // The message loop ends when the wizard window closes. Main then returns 0 whatever
            // the wizard did.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var wizard = new SetupController(preview: false);
            app.Run(wizard.Window);
            return 0;
        }

        /// <summary>
        /// Returns 0 only when the payload resource exists and holds both the main executable and
        /// the runtime pack. Any exception, including a corrupt zip, becomes an ERR line with exit
        /// code 1.
        /// </summary>
        static int RunSelfTest()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(PayloadResourceName))
                {
                    if (stream == null)
                        throw new InvalidOperationException("Missing embedded payload resource.");
                    // The size is read before the archive is opened, so the reported byte count is
                    // the whole embedded zip.
                    long payloadSize = stream.Length;
                    bool hasExe = false;
                    bool hasRuntime = false;
                    using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            // Separators are normalized so that entries stored with backslashes
                            // still match the forward-slash names below.
                            string n = entry.FullName.Replace('\\', '/');
                            if (string.Equals(n, "LorlaRen工作台.exe", StringComparison.OrdinalIgnoreCase)) hasExe = true;
                            if (string.Equals(n, "runtime/xi_core.pak", StringComparison.OrdinalIgnoreCase)) hasRuntime = true;
                        }
                    }
                    if (!hasExe || !hasRuntime)
                        throw new InvalidOperationException("Payload zip incomplete.");
                    WriteOut(string.Format("SETUP_SELFTEST_OK|ver={0}|payload_bytes={1}\n", SetupBuildInfo.Version, payloadSize));
                    return 0;
                }
            }
            catch (Exception ex)
            {
                WriteErr("SETUP_SELFTEST_ERR|" + ex.Message + "\n");
                return 1;
            }
        }

        /// <summary>
        /// The loop scans from index 0, and "--dir" consumes the following argument. The single
        /// "--no-shortcuts" flag is passed twice to ExecuteInstall, so it turns off both the
        /// desktop and the Start-menu shortcut.
        /// </summary>
        static int RunSilentInstall(string[] args)
        {
            try
            {
                string dir = PickDefaultInstallDir();
                bool createShortcuts = true;
                bool registerUninstall = true;
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
                    else if (args[i] == "--no-shortcuts") createShortcuts = false;
                    else if (args[i] == "--no-registry") registerUninstall = false;
                }
                ExecuteInstall(dir, createShortcuts, createShortcuts, registerUninstall, null);
                // The reported directory is made absolute even when "--dir" was given as a
                // relative path.
                WriteOut(string.Format("SETUP_SILENT_OK|ver={0}|dir={1}\n", SetupBuildInfo.Version, Path.GetFullPath(dir)));
                return 0;
            }
            catch (Exception ex)
            {
                WriteErr("SETUP_SILENT_ERR|" + ex.Message + "\n");
                return 1;
            }
        }

        /// <summary>
        /// Builds the wizard in preview mode, shows it off-screen, and after a short timer draws
        /// its content into a PNG at outPng. The process then shuts down from inside the timer
        /// handler.
        /// </summary>
        static int RenderPreview(string outPng)
        {
            try
            {
                var app = new Application();
                var wizard = new SetupController(preview: true);
                Window win = wizard.Window;
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                // These coordinates put the window far outside the normal desktop area, and it is
                // kept off the taskbar, so the capture happens without a visible window.
                win.Left = -32000; win.Top = -32000;
                win.ShowInTaskbar = false;
                win.Show();
                win.UpdateLayout();
                // The delay lets the dispatcher run the layout and render passes that are pending
                // after Show before the content is captured.
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(220)
                };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    try
                    {
                        win.UpdateLayout();
                        FrameworkElement root = win.Content as FrameworkElement;
                        if (root != null)
                        {
                            // Ceiling and Max(1) keep the bitmap size a positive integer. For
                            // example, an ActualWidth of 640.4 becomes 641, and 0 becomes 1.
                            int w = Math.Max(1, (int)Math.Ceiling(root.ActualWidth));
                            int h = Math.Max(1, (int)Math.Ceiling(root.ActualHeight));
                            // At 96 DPI, one bitmap pixel equals one device-independent unit, so
                            // the image has the layout's own size.
                            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                            bmp.Render(root);
                            PngBitmapEncoder enc = new PngBitmapEncoder();
                            enc.Frames.Add(BitmapFrame.Create(bmp));
                            string dir = Path.GetDirectoryName(outPng);
                            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                                Directory.CreateDirectory(dir);
                            using (FileStream fs = File.Create(outPng))
                                enc.Save(fs);
                        }
                    }
                    finally
                    {
                        // The window is closed and the application shut down even when rendering
                        // or saving throws. This lets app.Run below return.
                        win.Close();
                        app.Shutdown(0);
                    }
                };
                timer.Start();
                app.Run();
                return 0;
            }
            catch (Exception ex)
            {
                WriteErr("PREVIEW_ERR|" + ex.Message + "\n");
                return 1;
            }
        }

        /// <summary>
        /// The fallbacks run in order and each one's errors are swallowed, so this always returns a
        /// path. The D-drive path and the LocalApplicationData path are returned without checking
        /// that they can be written.
        /// </summary>
        public static string PickDefaultInstallDir()
        {
            try
            {
                // Default order: the folder from a previous install, if it still exists, then
                // D:\LorlaRen when D is a ready fixed drive, then local application data.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallRegPath))
                {
                    if (key != null)
                    {
                        // A missing value or a whitespace-only value becomes an empty string,
                        // which falls through to the drive check.
                        string loc = Convert.ToString(key.GetValue("InstallLocation") ?? "").Trim();
                        if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc))
                            return loc;
                    }
                }
            }
            catch { }
            try
            {
                DriveInfo d = new DriveInfo("D");
                if (d.IsReady && d.DriveType == DriveType.Fixed)
                    return @"D:\LorlaRen";
            }
            catch { }
            string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(la, "LorlaRen");
        }

        /// <summary>
        /// Returns true when any one of three marker files is present. A null, empty or nonexistent
        /// folder gives false. The uninstaller uses this result to decide whether to ask about
        /// keeping data.
        /// </summary>
        public static bool HasExistingUserData(string targetDir)
        {
            if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir))
                return false;
            return File.Exists(Path.Combine(targetDir, ".env")) ||
                   File.Exists(Path.Combine(targetDir, "data", "wxbot.db")) ||
                   File.Exists(Path.Combine(targetDir, "data", "license.key"));
        }

        /// <summary>
        /// A null segment matches nothing, because string.Equals accepts null and returns false.
        /// </summary>
        public static bool IsProtectedTopEntry(string topSeg)
        {
            foreach (string p in ProtectedTopEntries)
            {
                if (string.Equals(topSeg, p, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Progress runs 8, 18, then 18 to 80 during extraction, then 84, 90, 95 and 100. The
        /// client is stopped before extraction so its files are not locked. Extraction comes before
        /// the uninstaller, the registry key and the shortcuts because they all point at extracted
        /// files.
        /// </summary>
        public static void ExecuteInstall(string targetDir,
            bool createDesktopShortcut, bool createStartMenuShortcut,
            bool registerUninstall, Action<int, string> onProgress)
        {
            // Trailing separators are trimmed before the path is resolved. A full path shorter
            // than four characters is rejected, which rules out a three-character drive root such
            // as C:\.
            string td = Path.GetFullPath(targetDir.Trim().TrimEnd('\\', '/'));
            if (td.Length < 4)
                throw new InvalidOperationException("请选择有效的安装子目录（如 D:\\LorlaRen）。");

            if (onProgress != null) onProgress(8, "正在准备目标安装目录...");
            Directory.CreateDirectory(td);
            StopTargetClientIfRunning(td);

            // The trailing separator stops a sibling folder such as D:\AppX from passing the
            // containment check for D:\App.
            string pfx = td + Path.DirectorySeparatorChar;
            Assembly asm = Assembly.GetExecutingAssembly();
            if (onProgress != null) onProgress(18, "正在提取小语Chat 程序与运行组件...");

            using (Stream stream = asm.GetManifestResourceStream(PayloadResourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("安装包内部资源缺失。");
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    // Max(1) keeps the progress division defined for an empty archive.
                    int total = Math.Max(1, zip.Entries.Count);
                    int idx = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        idx++;
                        // Entries with empty names and directory entries (those ending in a
                        // separator) are skipped. Folders are created later from each file's
                        // parent path.
                        if (string.IsNullOrEmpty(entry.FullName)) continue;
                        string rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        if (rel.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            continue;
                        string top = rel.Split(Path.DirectorySeparatorChar)[0];
                        // Resolving the combined path and requiring the prefix rejects ".." or
                        // rooted entry names that would land outside td. The install then stops
                        // with files extracted so far left in place.
                        string outPath = Path.GetFullPath(Path.Combine(td, rel));
                        if (!outPath.StartsWith(pfx, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("安全拦截：异常安装路径。");
                        // A protected entry is skipped only when its file already exists, so a
                        // first install still writes it.
                        if (IsProtectedTopEntry(top) && File.Exists(outPath))
                            continue;
                        string parent = Path.GetDirectoryName(outPath);
                        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                            Directory.CreateDirectory(parent);
                        ExtractEntryWithRetry(entry, outPath, 10, 250);
                        // Progress is reported every fourth entry and at the last one. With 100
                        // entries, entry 40 gives 18 + 62*40/100 = 42, and the last entry gives
                        // 80. The long multiplication avoids int overflow for very large entry
                        // counts.
                        if (onProgress != null && (idx % 4 == 0 || idx == total))
                        {
                            int pct = 18 + (int)(62L * idx / total);
                            onProgress(pct, "正在安装：" + Path.GetFileName(outPath));
                        }
                    }
                }
            }

            string mainExe = Path.Combine(td, "LorlaRen工作台.exe");
            string uninst = Path.Combine(td, "UninstallLorlaRen.exe");

            if (registerUninstall)
            {
                if (onProgress != null) onProgress(84, "正在写入卸载程序与系统注册信息...");
                string selfPath = asm.Location;
                // The copy is skipped when the setup is already running as the installed
                // uninstaller, which avoids copying a file onto itself.
                if (!string.Equals(Path.GetFullPath(selfPath), Path.GetFullPath(uninst), StringComparison.OrdinalIgnoreCase))
                    File.Copy(selfPath, uninst, true);
                RegisterWindowsUninstall(td, mainExe, uninst);
            }

            if (createDesktopShortcut)
            {
                if (onProgress != null) onProgress(90, "正在创建桌面快捷方式...");
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                CreateShortcut(Path.Combine(desktopDir, "小语Chat.lnk"),
                    mainExe, td, "小语Chat 智能微信客服工作台", "");
            }

            if (createStartMenuShortcut)
            {
                if (onProgress != null) onProgress(95, "正在创建开始菜单快捷方式...");
                string startDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string folder = Path.Combine(startDir, "小语Chat");
                Directory.CreateDirectory(folder);
                CreateShortcut(Path.Combine(folder, "小语Chat.lnk"), mainExe, td, "小语Chat 智能微信客服工作台", "");
                // The uninstall shortcut exists only if the uninstaller file does, whether copied
                // just now or left by an earlier install. Its quoted folder argument is read by
                // RunUninstall as the target directory.
                if (File.Exists(uninst))
                    CreateShortcut(Path.Combine(folder, "卸载小语Chat.lnk"), uninst, td, "卸载小语Chat",
                        "--uninstall \"" + td + "\"");
            }

            if (onProgress != null) onProgress(100, "安装完成！");
        }

        /// <summary>
        /// Looks up processes by executable name and only stops those whose main-module path lies
        /// under targetDir. It first asks the window to close, waits 1.8 s, then kills the process
        /// and waits up to 3 s more. Errors reading a process's path or stopping it are swallowed
        /// per process, so the remaining processes are still handled.
        /// </summary>
        static void StopTargetClientIfRunning(string targetDir)
        {
            try
            {
                Process[] known = Process.GetProcessesByName("LorlaRen工作台");
                foreach (Process p in known)
                {
                    try
                    {
                        string path = p.MainModule != null ? p.MainModule.FileName : "";
                        if (!string.IsNullOrEmpty(path) &&
                            path.StartsWith(targetDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            p.CloseMainWindow();
                            if (!p.WaitForExit(1800))
                            {
                                p.Kill();
                                p.WaitForExit(3000);
                            }
                        }
                    }
                    catch { }
                    finally
                    {
                        try { p.Dispose(); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Makes up to attempts tries, overwriting the file, and sleeps delayMs after every failure
        /// including the last. With 10 tries of 250 ms, it waits about 2.5 s before throwing an
        /// IOException that carries the last error message.
        /// </summary>
        static void ExtractEntryWithRetry(ZipArchiveEntry entry, string outPath, int attempts, int delayMs)
        {
            Exception last = null;
            for (int a = 0; a < attempts; a++)
            {
                try
                {
                    entry.ExtractToFile(outPath, true);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    System.Threading.Thread.Sleep(delayMs);
                }
            }
            throw new IOException("无法写入文件 " + Path.GetFileName(outPath) +
                "（请先退出正在运行的小语Chat 后重试）：" + (last != null ? last.Message : ""));
        }

        /// <summary>
        /// Uses late-bound COM through the WScript.Shell ProgID and returns without creating
        /// anything when that ProgID is not registered. The icon is index 0 of the target file.
        /// Arguments are set only when they are non-empty.
        /// </summary>
        static void CreateShortcut(string lnkPath, string targetPath, string workDir, string desc, string arguments = "")
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            object shell = Activator.CreateInstance(t);
            try
            {
                object lnk = t.InvokeMember("CreateShortcut",
                    BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                Type ltype = lnk.GetType();
                ltype.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { targetPath });
                ltype.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { workDir });
                ltype.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { desc });
                ltype.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { targetPath + ",0" });
                if (!string.IsNullOrEmpty(arguments))
                    ltype.InvokeMember("Arguments", BindingFlags.SetProperty, null, lnk, new object[] { arguments });
                ltype.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                // The shortcut object is released only after a successful Save. The shell object
                // is always released in the finally block.
                Marshal.ReleaseComObject(lnk);
            }
            finally
            {
                Marshal.ReleaseComObject(shell);
            }
        }

        static void RegisterWindowsUninstall(string installDir, string mainExe, string uninstExe)
        {
            // Writing under HKCU needs no elevation. When the key cannot be created, registration
            // is silently skipped.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallRegPath))
            {
                if (key == null) return;
                key.SetValue("DisplayName", "小语Chat (LorlaRen)");
                key.SetValue("DisplayVersion", SetupBuildInfo.Version);
                key.SetValue("Publisher", "小语Chat");
                key.SetValue("DisplayIcon", mainExe + ",0");
                key.SetValue("InstallLocation", installDir);
                // The executable and the folder are both quoted so that paths with spaces survive.
                // The folder after "--uninstall" is read by RunUninstall as its first argument
                // that does not start with a dash.
                key.SetValue("UninstallString", "\"" + uninstExe + "\" --uninstall \"" + installDir + "\"");
                key.SetValue("URLInfoAbout", "https://www.chatdesk.example");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Reads options from index 1. The target is "--dir" or the first bare argument, and it
        /// defaults to the running executable's folder. Keeping data defaults to true. In
        /// interactive mode the user's answers replace that default, and the data question is asked
        /// only when HasExistingUserData finds marker files.
        /// </summary>
        static int RunUninstall(string[] args, bool silent)
        {
            string dir = "";
            bool keepDataDefault = true;
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
                else if (args[i] == "--keep-data") keepDataDefault = true;
                else if (args[i] == "--delete-data") keepDataDefault = false;
                else if (!args[i].StartsWith("-") && string.IsNullOrEmpty(dir)) dir = args[i];
            }
            if (string.IsNullOrEmpty(dir))
                dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

            dir = Path.GetFullPath(dir);
            if (!silent)
            {
                MessageBoxResult first = MessageBox.Show(
                    "确定要卸载 小语Chat (LorlaRen) 吗？\n\n安装目录：" + dir,
                    "卸载 小语Chat", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (first != MessageBoxResult.Yes) return 0;

                bool keepData = keepDataDefault;
                if (HasExistingUserData(dir))
                {
                    MessageBoxResult second = MessageBox.Show(
                        "是否保留您的私有知识库、本地模型与配置数据（data 目录与 .env）以便日后重装直接恢复？\n\n" +
                        "• 点「是」：仅卸载程序，保留所有资料与配置（推荐）\n" +
                        "• 点「否」：彻底清空安装目录",
                        "保留用户数据确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    keepData = (second == MessageBoxResult.Yes);
                }
                keepDataDefault = keepData;
            }

            string selfPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // A running executable's file cannot be deleted, so an interactive uninstaller inside
            // the target copies itself to a temp folder with a random 8-hex-character name. It
            // starts that copy with the folder, a 1/0 keep flag and the helper folder, then
            // returns without waiting for it.
            if (!silent && selfPath.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                string helperDir = Path.Combine(Path.GetTempPath(), "LorlaRen-Uninst-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(helperDir);
                string helperExe = Path.Combine(helperDir, "UninstHelper.exe");
                File.Copy(selfPath, helperExe, true);
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = helperExe,
                    Arguments = string.Format("--uninstall-handoff \"{0}\" {1} \"{2}\"",
                        dir, keepDataDefault ? "1" : "0", helperDir),
                    UseShellExecute = false
                };
                Process.Start(psi);
                return 0;
            }

            PerformUninstallWork(dir, keepDataDefault);
            // PerformUninstallWork swallows its own errors, so in silent delete mode a folder that
            // still exists is the only failure signal. It produces an ERR line and exit code 1.
            if (silent && !keepDataDefault && Directory.Exists(dir))
            {
                WriteErr("UNINSTALL_ERR|安装目录未能完全删除：" + dir + "\n");
                return 1;
            }
            if (silent)
                WriteOut("UNINSTALL_OK|keep_data=" + (keepDataDefault ? "1" : "0") + "\n");
            else
                MessageBox.Show(keepDataDefault ? "小语Chat 已卸载，您的 data 目录与 .env 配置已安全保留。" : "小语Chat 已彻底卸载完成。",
                    "卸载完成", MessageBoxButton.OK, MessageBoxImage.Information);
            return 0;
        }

        /// <summary>
        /// Runs in the temp copy. The initial sleep gives the launching uninstaller, which returns
        /// right after starting this copy, time to exit and release its files.
        /// </summary>
        static int RunUninstallHandoff(string[] args)
        {
            System.Threading.Thread.Sleep(500);
            string dir = args[1];
            bool keepData = (args[2] == "1");
            string helperDir = args.Length >= 4 ? args[3] : "";
            PerformUninstallWork(dir, keepData);
            MessageBox.Show(keepData ? "小语Chat 已卸载，您的 data 目录与 .env 配置已安全保留。" : "小语Chat 已彻底卸载完成。",
                "卸载完成", MessageBoxButton.OK, MessageBoxImage.Information);
            // This process cannot delete the folder that holds its own executable. It therefore
            // starts a hidden cmd that pings loopback as a short delay, by which time this process
            // has ended, and then removes the helper folder.
            if (!string.IsNullOrEmpty(helperDir) && Directory.Exists(helperDir) && IsSafeHelperDir(helperDir))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = string.Format("/C ping 127.0.0.1 -n 3 >NUL & rmdir /S /Q \"{0}\"", helperDir),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                catch { }
            }
            return 0;
        }

        /// <summary>
        /// The path is inserted into a cmd command line, so quotes, percent signs, carets and line
        /// breaks are refused. The resolved path must also start with the temp path, and any path
        /// error counts as unsafe.
        /// </summary>
        static bool IsSafeHelperDir(string helperDir)
        {
            if (helperDir.IndexOfAny(new[] { '"', '%', '^', '\r', '\n' }) >= 0)
                return false;
            try
            {
                string full = Path.GetFullPath(helperDir);
                return full.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Order: stop the client, wait briefly, remove the desktop shortcut, the Start-menu folder
        /// and the registry key, then the program files. Every step swallows its errors. Keeping
        /// data removes only the listed core files and folders and leaves data, .env and anything
        /// else. Otherwise the whole folder is deleted recursively.
        /// </summary>
        static void PerformUninstallWork(string dir, bool keepData)
        {
            StopTargetClientIfRunning(dir);
            System.Threading.Thread.Sleep(250);

            try
            {
                string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "小语Chat.lnk");
                if (File.Exists(desktop)) File.Delete(desktop);
            }
            catch { }
            try
            {
                string startFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "小语Chat");
                if (Directory.Exists(startFolder)) Directory.Delete(startFolder, true);
            }
            catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallRegPath, false); } catch { }

            // Shortcuts and the registry key are removed even when the install folder no longer
            // exists.
            if (!Directory.Exists(dir)) return;

            string[] coreFiles = { "LorlaRen工作台.exe", "UninstallLorlaRen.exe", "alembic.ini", ".env.example", "客户快速上手指南.md" };
            foreach (string f in coreFiles)
            {
                string fp = Path.Combine(dir, f);
                try { if (File.Exists(fp)) File.Delete(fp); } catch { }
            }
            string[] coreDirs = { "runtime", "src", "migrations" };
            foreach (string d in coreDirs)
            {
                string dp = Path.Combine(dir, d);
                try { if (Directory.Exists(dp)) Directory.Delete(dp, true); } catch { }
            }
            if (!keepData)
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>
        /// The window handle is zero until the window's native source exists, so this must run
        /// after that point. Any exception is swallowed and the native return value is ignored.
        /// </summary>
        public static void ApplyRoundCorners(Window win)
        {
            try
            {
                IntPtr h = new WindowInteropHelper(win).Handle;
                int pref = 2;
                DwmSetWindowAttribute(h, 33, ref pref, Marshal.SizeOf(typeof(int)));
            }
            catch { }
        }

        /// <summary>
        /// Writes UTF-8 bytes straight to the raw stdout stream, bypassing Console's encoding, so
        /// that non-ASCII text reaches the caller as UTF-8. The stream is opened and disposed on
        /// each call.
        /// </summary>
        static void WriteOut(string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            using (Stream stdout = Console.OpenStandardOutput())
                stdout.Write(b, 0, b.Length);
        }

        static void WriteErr(string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            using (Stream stderr = Console.OpenStandardError())
                stderr.Write(b, 0, b.Length);
        }
    }
}
