/*
 * Reads the command line and either runs one headless mode or starts the single-instance WPF
 * workbench. Every headless mode writes one pipe-delimited status line as UTF-8 to stdout on
 * success or stderr on failure, and returns 0 or 1. Before dispatching, Main registers WebView2
 * from the application directory, and the directory it returns is used only in the self-test
 * report. The interactive path pairs a named mutex with a named event, both keyed on the install
 * folder, so a second launch from that folder asks the running copy to show itself. The trailing
 * sealed classes are plain holders for update release metadata, a staged package and an
 * after-update record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;

namespace WelriDex
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // BaseDirectory usually ends with a separator, so trimming it gives one stable string
            // for the folder and therefore the same hash in the mutex and event names.
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            // Registration runs before any mode is chosen, so the self-test sees the same WebView2
            // state as the interactive app; a null or empty result is reported there as
            // wv2_dll=missing.
            string wv2Dir = WebView2Resolver.Register(appDir);

            // Mode flags must match exactly and case-sensitively in the first argument, and they
            // are tested in this order. Every mode except self-test also needs a second argument;
            // with fewer arguments the call falls through to the interactive app.
            if (args != null && args.Length > 0 && args[0] == "--self-test")
            {
                return RunHeadlessSelfTest(appDir, wv2Dir);
            }

            if (args != null && args.Length >= 2 && (args[0] == "--apply-update" || args[0] == "--apply-update-headless"))
            {
                // The headless flag is true only for the --apply-update-headless spelling.
                return UpdateService.RunApplyUpdateMode(args[1], args[0] == "--apply-update-headless");
            }

            if (args != null && args.Length >= 2 && args[0] == "--verify-update-manifest")
            {
                return RunHeadlessUpdateStageTest(appDir, args[1]);
            }

            if (args != null && args.Length >= 2 && args[0] == "--test-claim-wxautox4")
            {
                return RunHeadlessClaimTest(appDir, args[1]);
            }

            if (args != null && args.Length >= 2 && args[0] == "--render-preview")
            {
                string outPng = args[1];
                string tabName = args.Length >= 3 ? args[2] : "dashboard";
                int w = 1220, h = 760;
                // Width and height are only read when both are present. int.TryParse writes 0 on
                // failure, so a non-numeric value becomes 0 rather than keeping the 1220 or 760
                // default.
                if (args.Length >= 5) { int.TryParse(args[3], out w); int.TryParse(args[4], out h); }
                return RenderPreviewPng(appDir, outPng, tabName, w, h);
            }

            // Unlike the mode flags, --auto-start is accepted at any position and in any letter
            // case.
            bool autoStartService = false;
            if (args != null)
            {
                foreach (var a in args)
                {
                    if (string.Equals(a, "--auto-start", StringComparison.OrdinalIgnoreCase)) autoStartService = true;
                }
            }
            return RunInteractiveApp(appDir, autoStartService);
        }

        private static int RunInteractiveApp(string appDir, bool autoStartService)
        {
            // Lowercasing before hashing lets launches from the same folder in different casing
            // share one mutex and event, while separate install folders run independently. The
            // Local\ prefix scopes both names to the current session.
            string appMutexName = "Local\\WelriDex_Mutex_" + ComputeShortHash(appDir.ToLowerInvariant());
            string showEventName = "Local\\XI_Desktop_Show_Event_" + ComputeShortHash(appDir.ToLowerInvariant());

            bool createdNew;
            // The mutex is requested as initially owned and stays held for as long as app.Run
            // blocks inside this using block. createdNew is false when another process already
            // holds the name.
            using (var mutex = new Mutex(true, appMutexName, out createdNew))
            {
                if (!createdNew)
                {
                    try
                    {
                        // OpenExisting throws if no event with this name exists, for example when
                        // the first instance has not created it yet. The catch then falls back to
                        // an informational message box.
                        using (var evt = EventWaitHandle.OpenExisting(showEventName))
                        {
                            evt.Set();
                        }
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show("小语Chat 工作台已在运行中，请查看任务栏或右下角系统托盘图标。", "小语Chat",
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                    return 0;
                }

                var app = new System.Windows.Application();
                // With explicit shutdown, closing the window does not end the process; it keeps
                // running until Shutdown is called.
                app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

                // The third argument is false here and true in the preview path.
                var controller = new XiDesktopController(appDir, showEventName, false, autoStartService);
                app.Run(controller.Window);
            }
            return 0;
        }

        /// <summary>
        /// --self-test：无 UI；检查运行环境、WebView2 与 Ed25519 验签，并输出一行结果。
        /// 退出码：0 = 自测通过；1 = 自测失败。
        /// </summary>
        private static int RunHeadlessSelfTest(string appDir, string wv2Dir)
        {
            try
            {
                // Any exception from these environment probes, or from the signature check below,
                // reaches the catch and yields exit code 1.
                EnvBootstrap.EnsureEnvFile(appDir);
                var candidates = PythonLocator.Discover(appDir);
                string rtVer = EmbeddedWorkbenchHost.DetectRuntimeVersion();

                // Ed25519 官方向量 TEST 1（空消息）+ 篡改消息应验签失败
                byte[] publicKey = HexToBytes("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
                byte[] sig = HexToBytes("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
                // Both conditions must hold: the signature has to verify for the empty message and
                // has to fail for the one-byte message. A verifier that always returned true would
                // therefore still fail the test.
                bool edOk = Ed25519Verifier.Verify(publicKey, new byte[0], sig)
                            && !Ed25519Verifier.Verify(publicKey, new byte[] { 0x01 }, sig);

                if (!edOk) throw new InvalidOperationException("Ed25519 RFC8032 self-test failed");

                var mc = LicenseLocalHelper.GetLocalMachineCode();
                // A missing embedded public key is only reported as pub=missing and does not fail
                // the self-test.
                bool officialKeyPresent = !string.IsNullOrEmpty(AppBuildInfo.Ed25519PublicKeyB64);
                string line = "XI_EXE_SELFTEST_OK"
                    + "|ui=wpf-all-in-one"
                    + "|ver=" + AppBuildInfo.Version
                    + "|mc=" + mc
                    + "|py_count=" + candidates.Count
                    + "|wv2_dll=" + (string.IsNullOrEmpty(wv2Dir) ? "missing" : "ready")
                    + "|wv2_runtime=" + (string.IsNullOrEmpty(rtVer) ? "fallback" : rtVer)
                    + "|ed25519=ok"
                    + "|pub=" + (officialKeyPresent ? "ready" : "missing")
                    + "\n";
                var outBytes = Encoding.UTF8.GetBytes(line);
                // The UTF-8 bytes go to the raw stream, so the output does not depend on the
                // console's configured output encoding.
                using (var stdout = Console.OpenStandardOutput())
                {
                    stdout.Write(outBytes, 0, outBytes.Length);
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Only the exception message is written here, while the preview mode writes the
                // full ToString text.
                var errBytes = Encoding.UTF8.GetBytes("XI_EXE_SELFTEST_ERR|" + ex.Message + "\n");
                using (var stderr = Console.OpenStandardError())
                {
                    stderr.Write(errBytes, 0, errBytes.Length);
                }
                return 1;
            }
        }

        /// <summary>
        /// --render-preview <png> [tab] [w] [h]：把工作台指定页面离屏渲染到 PNG。
        /// </summary>
        private static int RenderPreviewPng(string appDir, string outPng, string tabName, int width, int height)
        {
            try
            {
                var app = new System.Windows.Application();
                // A GUID-based event name keeps the preview from colliding with the show event of
                // a running interactive instance.
                var controller = new XiDesktopController(appDir, "Local\\XI_Preview_" + Guid.NewGuid().ToString("N"), true);
                var win = controller.Window;
                win.Width = width;
                win.Height = height;
                controller.SelectTab(tabName);

                win.WindowStartupLocation = WindowStartupLocation.Manual;
                // The window is shown far off-screen and kept out of the taskbar, so WPF lays it
                // out and renders it without it being visible.
                win.Left = -32000;
                win.Top = -32000;
                win.ShowInTaskbar = false;
                win.Show();

                controller.ForceResponsiveRefresh(width, height);
                win.UpdateLayout();

                // 稍等一帧布局，再把可视树渲染到离屏 RenderTargetBitmap
                var timer = new System.Windows.Threading.DispatcherTimer();
                // The tick fires once after 240 ms, which gives layout time to settle after the
                // forced refresh before the capture.
                timer.Interval = TimeSpan.FromMilliseconds(240);
                timer.Tick += (s, e) =>
                {
                    // Stopping first makes the handler run only once.
                    timer.Stop();
                    try
                    {
                        win.UpdateLayout();
                        var root = win.Content as FrameworkElement;
                        if (root != null)
                        {
                            // Ceiling plus Max(1) ensures the bitmap is at least 1x1, for example
                            // ActualWidth 1219.4 becomes 1220 pixels. At 96 DPI one
                            // device-independent unit maps to one pixel.
                            int rw = Math.Max(1, (int)Math.Ceiling(root.ActualWidth));
                            int rh = Math.Max(1, (int)Math.Ceiling(root.ActualHeight));
                            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(rw, rh, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                            rtb.Render(root);
                            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                            var dir = System.IO.Path.GetDirectoryName(outPng);
                            // GetDirectoryName returns an empty string for a bare file name, so
                            // the file then lands in the current directory and no folder is
                            // created.
                            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                            using (var fs = System.IO.File.Create(outPng)) enc.Save(fs);
                        }
                    }
                    finally
                    {
                        // Cleanup and shutdown sit in finally so app.Run below returns even when
                        // rendering throws. If the content is not a FrameworkElement, no PNG is
                        // written and the method still returns 0.
                        controller.DisposeResources();
                        win.Close();
                        app.Shutdown(0);
                    }
                };
                timer.Start();
                // Blocks on the dispatcher loop until the tick handler calls Shutdown.
                app.Run();
                return 0;
            }
            catch (Exception ex)
            {
                var errBytes = Encoding.UTF8.GetBytes("PREVIEW_ERR|" + ex.ToString() + "\n");
                using (var st = Console.OpenStandardError()) st.Write(errBytes, 0, errBytes.Length);
                return 1;
            }
        }

        /// <summary>
        /// The token is checked against this machine's code before any claim is attempted. The
        /// success line reports only the length of the returned code, not the code itself.
        /// </summary>
        private static int RunHeadlessClaimTest(string appDir, string rawToken)
        {
            try
            {
                string mc = LicenseLocalHelper.GetLocalMachineCode();
                LocalLicenseStatus license = LicenseLocalHelper.VerifyToken(rawToken, mc);
                if (!license.IsValid)
                {
                    var err = "CLAIM_ERR|INVALID_LOCAL|" + license.ErrorReason + "\n";
                    var ebytes = Encoding.UTF8.GetBytes(err);
                    using (var es = Console.OpenStandardError()) es.Write(ebytes, 0, ebytes.Length);
                    return 1;
                }
                bool already;
                string code = BootstrapManager.ClaimWxautox4Code(license, out already);
                string line = "CLAIM_OK|mc=" + mc + "|already=" + (already ? "1" : "0") + "|code_len=" + code.Length + "\n";
                var ok = Encoding.UTF8.GetBytes(line);
                using (var os = Console.OpenStandardOutput()) os.Write(ok, 0, ok.Length);
                return 0;
            }
            catch (Exception ex)
            {
                var err = "CLAIM_ERR|" + ex.Message + "\n";
                var ebytes = Encoding.UTF8.GetBytes(err);
                using (var es = Console.OpenStandardError()) es.Write(ebytes, 0, ebytes.Length);
                return 1;
            }
        }

        private static int RunHeadlessUpdateStageTest(string appDir, string manifestUrl)
        {
            try
            {
                // The variable is set on this process before CheckForUpdate runs, so it is already
                // in place for that call.
                Environment.SetEnvironmentVariable("LORLAREN_UPDATE_URL", manifestUrl);
                var info = UpdateService.CheckForUpdate(AppBuildInfo.Version);
                // A null result is treated as no update available and still exits 0.
                if (info == null)
                {
                    WriteStdOut("UPDATE_STAGE_NONE|current=" + AppBuildInfo.Version + "\n");
                    return 0;
                }
                var staged = UpdateService.DownloadVerifyAndStage(appDir, info, null);
                // deps_changed is printed as 1 or 0 from the staged package flag.
                WriteStdOut("UPDATE_STAGE_OK|ver=" + staged.Info.Version + "|stage=" + staged.StageDir
                            + "|zip=" + staged.ZipPath + "|deps_changed=" + (staged.DepsChanged ? "1" : "0") + "\n");
                return 0;
            }
            catch (Exception ex)
            {
                WriteStdErr("UPDATE_STAGE_ERR|" + ex.Message + "\n");
                return 1;
            }
        }

        private static void WriteStdOut(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var stdout = Console.OpenStandardOutput()) stdout.Write(bytes, 0, bytes.Length);
        }

        private static void WriteStdErr(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var stderr = Console.OpenStandardError()) stderr.Write(bytes, 0, bytes.Length);
        }

        private static byte[] HexToBytes(string hex)
        {
            // Expects an even-length hex string, and an odd trailing character is ignored. For
            // example, "0aff" becomes {0x0A, 0xFF}, while a non-hex pair makes Convert.ToByte
            // throw.
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return b;
        }

        public static string ComputeShortHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(12);
                // Keeps the first 6 bytes of the SHA-256 digest as lowercase hex, giving a
                // 12-character name suffix that stays the same for the same input.
                for (int i = 0; i < 6; i++) sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }

    /// <summary>更新清单返回的最新发行版信息。</summary>
    internal sealed class UpdateReleaseInfo
    {
        public string Version;
        public string ReleaseDate;
        public string MinSupportedVersion;
        public string Filename;
        public string DownloadUrl;
        public long SizeBytes;
        public string SizeDisplay;
        public string Sha256;
        public string Ed25519Sig;
        public string Summary;
        /// <summary>
        /// Starts as an empty list, so callers can add items without a null check unless the field
        /// is reassigned.
        /// </summary>
        public List<string> Highlights = new List<string>();
        public bool IsMandatory;
    }

    /// <summary>已下载、校验并解压待替换的更新包。</summary>
    internal sealed class StagedUpdatePackage
    {
        public UpdateReleaseInfo Info;
        public string ZipPath;
        public string StageDir;
        /// <summary>
        /// Printed as deps_changed in the update-stage test output.
        /// </summary>
        public bool DepsChanged;
    }

    /// <summary>升级完成后的版本变更记录。</summary>
    internal sealed class JustUpdatedRecord
    {
        public string FromVersion;
        public string ToVersion;
        /// <summary>
        /// Mirrors the staged package flag of the same name, carried into the after-update record.
        /// </summary>
        public bool DepsChanged;
        public string UpdatedAt;
    }
}
