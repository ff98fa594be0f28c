/*
 * Handles the desktop controller's update and first-run setup flows: showing a release dialog,
 * downloading and staging a release, handing a staged release to an external updater before
 * exiting, and running a five-step Python environment setup. The download and setup methods log
 * through AppendLogSafe or post UI changes through Window.Dispatcher, so they can run off the UI
 * thread. _stagedUpdate links the update methods: the download sets it once a package is staged,
 * and the dialog and the apply step branch on it. _isInitializing and _isDownloadingUpdate are
 * cleared here when their work ends, and applying an update is refused while initialization is in
 * progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace WelriDex
{
    internal sealed partial class XiDesktopController
    {
        /// <summary>
        /// Matches one ANSI escape sequence: ESC, then '[', then any digits and semicolons, then a
        /// single letter, e.g. a color code like ESC[0;32m.
        /// </summary>
        private static readonly Regex AnsiRegex = new Regex(@"\x1B\[[0-9;]*[a-zA-Z]", RegexOptions.Compiled);

        /// <summary>
        /// Applies an already staged release. It asks the user, stops timers, the setup process and
        /// the local service, hands the package to the updater and exits with code 0. It returns
        /// without doing anything when nothing is staged, while setup runs, or when the user
        /// declines.
        /// </summary>
        private void ConfirmAndApplyUpdate()
        {
            if (_stagedUpdate == null) { return; }
            if (_isInitializing)
            {
                MessageBox.Show(Window, "当前正在执行环境初始化，请等待初始化完成或中止后再应用更新。", "请稍候", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            // Captured before anything is stopped, so the prompt text, the updater handoff and the
            // failure path all know whether the service must come back.
            bool hasService = IsServerRunning();
            string warn = hasService 
                ? $"准备将小语Chat 从 v{AppBuildInfo.Version} 升级至 v{_stagedUpdate.Info.Version}。\n\n升级将短暂重启本地服务（约 3 秒），完成后自动重新启动并恢复服务。\n您的配置（.env）、知识库、本地模型（data 目录）与授权激活状态将 100% 保留。\n\n是否立即重启更新？"
                : $"准备将小语Chat 从 v{AppBuildInfo.Version} 升级至 v{_stagedUpdate.Info.Version}。\n\n升级约需 2~3 秒，完成后自动打开新版工作台。\n您的配置、知识库与激活授权将 100% 保留。\n\n是否立即重启更新？";
            MessageBoxResult res = MessageBox.Show(Window, warn, "重启并更新小语Chat", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res != MessageBoxResult.Yes) { return; }

            try
            {
                AppendLog("正在停止本地服务并移交独立更新器执行无损替换...", "info");
                _allowExit = true;
                // A failure while signaling the event is ignored so it cannot stop the handoff.
                try { _showEvent.Set(); } catch { }
                if (_statusTimer != null) { _statusTimer.Stop(); }
                if (_updateCheckTimer != null) { _updateCheckTimer.Stop(); }
                // _initProc is the installer process recorded by the setup flow's callback. Its
                // tree is ended so no installer keeps running during the replacement.
                if (_initProc != null) { KillProcessTree(_initProc, false); }

                // The service is stopped and resources are released before the updater starts, so
                // the updater runs while this process no longer holds them.
                StopXiService(false);
                DisposeResources();
                
                UpdateService.LaunchUpdaterHandoff(_root, _stagedUpdate, hasService);
                // Shutdown is reached only if the handoff call returned without throwing.
                Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                // Undo the exit permission and the stops above, since the app keeps running after a
                // failed handoff.
                _allowExit = false;
                // The workbench host, tray icon and single-instance listener are recreated because
                // DisposeResources may already have released them. The timers and the service, if
                // it was running before, are then restarted.
                _workbenchHost = new EmbeddedWorkbenchHost(_root, _wbHostContainer, AppendLogSafe);
                SetupTrayIcon();
                StartSingleInstanceListener();
                if (_statusTimer != null) { _statusTimer.Start(); }
                if (_updateCheckTimer != null) { _updateCheckTimer.Start(); }
                if (hasService) { StartXiService(); }
                AppendLog($"启动自动更新器失败：{ex.Message}", "error");
                MessageBox.Show(Window, $"无法启动自动更新器：{ex.Message}", "更新失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a modal release dialog in code. The staged package's info wins over
        /// _availableUpdate, so after a download finishes the dialog describes what will be
        /// applied. With neither one set, nothing is shown.
        /// </summary>
        private void ShowUpdateDialog()
        {
            UpdateReleaseInfo target = _stagedUpdate != null ? _stagedUpdate.Info : _availableUpdate;
            if (target == null) { return; }

            Window dlg = new Window();
            dlg.Owner = Window;
            dlg.Title = "小语Chat 软件更新";
            dlg.Width = 500;
            dlg.SizeToContent = SizeToContent.Height;
            dlg.MaxHeight = 580;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.Background = BrushFromHex("#FFFFFF");
            dlg.FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");

            StackPanel root = new StackPanel();

            // Banner 顶栏
            Border banner = new Border();
            banner.Background = BrushFromHex("#0F172A");
            banner.Padding = new Thickness(24, 20, 24, 18);
            StackPanel hdr = new StackPanel();
            TextBlock title = new TextBlock();
            title.Text = $"小语Chat v{target.Version} 现已发布";
            title.Foreground = Brushes.White;
            title.FontSize = 17;
            title.FontWeight = FontWeights.Bold;
            hdr.Children.Add(title);
            TextBlock sub = new TextBlock();
            sub.Text = $"当前版本 v{AppBuildInfo.Version}  →  新版本 v{target.Version}  ·  发布日期 {target.ReleaseDate}  ·  {target.SizeDisplay}";
            sub.Foreground = BrushFromHex("#94A3B8");
            sub.FontSize = 12;
            sub.Margin = new Thickness(0, 5, 0, 0);
            hdr.Children.Add(sub);
            banner.Child = hdr;
            root.Children.Add(banner);

            // 正文
            StackPanel body = new StackPanel();
            body.Margin = new Thickness(24, 18, 24, 20);

            // 安全标识
            Border safeBadge = new Border();
            safeBadge.Background = BrushFromHex("#ECFDF5");
            safeBadge.BorderBrush = BrushFromHex("#A7F3D0");
            safeBadge.BorderThickness = new Thickness(1);
            safeBadge.CornerRadius = new CornerRadius(8);
            safeBadge.Padding = new Thickness(12, 8, 12, 8);
            safeBadge.Margin = new Thickness(0, 0, 0, 14);
            TextBlock safeTxt = new TextBlock();
            safeTxt.Text = "✓ 官方 Ed25519 加密签名验证 · 无损保留 data 目录、知识库、.env 与激活授权 · 异常自动回滚";
            safeTxt.Foreground = BrushFromHex("#047857");
            safeTxt.FontSize = 11.5;
            safeTxt.TextWrapping = TextWrapping.Wrap;
            safeBadge.Child = safeTxt;
            body.Children.Add(safeBadge);

            if (!string.IsNullOrEmpty(target.Summary))
            {
                TextBlock sum = new TextBlock();
                sum.Text = target.Summary;
                sum.Foreground = BrushFromHex("#0F172A");
                sum.FontSize = 13.5;
                sum.FontWeight = FontWeights.SemiBold;
                sum.TextWrapping = TextWrapping.Wrap;
                sum.Margin = new Thickness(0, 0, 0, 10);
                body.Children.Add(sum);
            }

            // 更新亮点清单
            ScrollViewer sv = new ScrollViewer();
            sv.MaxHeight = 200;
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            StackPanel hPanel = new StackPanel();
            // An empty Highlights list leaves the scroll area blank. Long lists scroll inside the
            // 200-pixel cap.
            foreach (string h in target.Highlights)
            {
                TextBlock item = new TextBlock();
                item.Text = "•  " + h;
                item.Foreground = BrushFromHex("#334155");
                item.FontSize = 12.5;
                item.TextWrapping = TextWrapping.Wrap;
                item.Margin = new Thickness(0, 0, 0, 7);
                hPanel.Children.Add(item);
            }
            sv.Content = hPanel;
            body.Children.Add(sv);

            // 底部双按钮响应
            StackPanel actionRow = new StackPanel();
            actionRow.Orientation = Orientation.Horizontal;
            actionRow.HorizontalAlignment = HorizontalAlignment.Right;
            actionRow.Margin = new Thickness(0, 18, 0, 0);

            // Mandatory releases get no dismiss button, so the action button or the window's close
            // box is the only way out.
            if (!target.IsMandatory)
            {
                Button laterButton = new Button();
                laterButton.Content = "稍后提醒";
                laterButton.Padding = new Thickness(16, 8, 16, 8);
                laterButton.Margin = new Thickness(0, 0, 10, 0);
                laterButton.Background = BrushFromHex("#F1F5F9");
                laterButton.Foreground = BrushFromHex("#334155");
                laterButton.BorderThickness = new Thickness(0);
                laterButton.Click += delegate { dlg.Close(); };
                actionRow.Children.Add(laterButton);
            }

            Button actionButton = new Button();
            // There are three states. Staged shows the restart label, downloading shows a disabled
            // progress label, and otherwise the download label is shown.
            actionButton.Content = _stagedUpdate != null ? "重启并立即更新" : (_isDownloadingUpdate ? "正在后台下载..." : "立即下载并更新");
            actionButton.IsEnabled = !_isDownloadingUpdate;
            actionButton.Padding = new Thickness(20, 8, 20, 8);
            actionButton.Background = BrushFromHex("#059669");
            actionButton.Foreground = Brushes.White;
            actionButton.FontWeight = FontWeights.SemiBold;
            actionButton.BorderThickness = new Thickness(0);
            actionButton.Click += delegate(object s, RoutedEventArgs e)
            {
                // The dialog is closed first so the confirmation box that ConfirmAndApplyUpdate
                // may show does not open on top of it.
                dlg.Close();
                if (_stagedUpdate != null) { ConfirmAndApplyUpdate(); }
                else { StartDownloadUpdateAsync(true); }
            };
            actionRow.Children.Add(actionButton);

            body.Children.Add(actionRow);
            root.Children.Add(body);

            dlg.Content = root;
            // ShowDialog blocks until the dialog is closed.
            dlg.ShowDialog();
        }


        /// <summary>
        /// 运行一键终局初始化：
        ///   [1/5] 唤起内置 Python 环境安装向导（确保 3.12 存在）
        ///   [2/5] 安装 wxautox4
        ///   [3/5] 凭付费授权领码并静默激活 wxautox4
        ///   [4/5] 安装小语Chat Core 核心依赖
        ///   [5/5] 创建向量库数据库并下载预热 AI 离线模型
        /// </summary>
        public void RunOneClickInit(LocalLicenseStatus license, string initialPyExe, string initScript, bool autoStartAfter)
        {
            // ok becomes true only after all five steps succeed. Every early return and every
            // exception leaves it false, and the finally block reads it.
            bool ok = false;
            string pyExe = initialPyExe;

            try
            {
                AppendLogSafe("开始全自动一键初始化（Python 3.12 → wxautox4 安装与付费激活 → 核心依赖 → 本地 AI 模型）...", "info");

                // 1. 若无 Python 3.12，则全自动下载、解压、装配 Python 3.12
                if (string.IsNullOrEmpty(pyExe) || !File.Exists(pyExe))
                {
                    AppendLogSafe("[1/5] 未检测到本地 Python 环境，正在自动下载并静默安装 Python 3.12 (64位)...", "info");
                    // A missing or nonexistent path triggers a fresh install, and pyExe is
                    // replaced by the returned interpreter. The callback stores the installer
                    // process in _initProc so ConfirmAndApplyUpdate can end its tree.
                    pyExe = BootstrapManager.DownloadAndInstallPython312(_root, AppendLogSafe, delegate(Process p) { _initProc = p; });
                }
                else
                {
                    AppendLogSafe($"[1/5] 已检测到可用 Python 环境: {pyExe} ✓", "ok");
                }

                // The environment is inspected after any install, so the wxautox4 check reflects
                // the interpreter actually in use.
                PythonCandidate env = PythonLocator.InspectPython(pyExe, pyExe);

                // 2. 安装 wxautox4
                if (!env.HasWxauto)
                {
                    AppendLogSafe("[2/5] 正在通过清华高速源安装最新正式版 wxautox4...", "info");
                    int res = RunHiddenProcessStreaming(pyExe, "-m pip install -U wxautox4 -i https://pypi.tuna.tsinghua.edu.cn/simple", null);
                    // pip exit code 0 means success. Any other code is logged and the method
                    // returns, and the finally block still runs.
                    if (res != 0)
                    {
                        AppendLogSafe($"wxautox4 安装失败（退出码 {res}），请检查网络后重试。", "error");
                        return;
                    }
                    AppendLogSafe("✓ 最新正式版 wxautox4 安装完成", "ok");
                }
                else
                {
                    AppendLogSafe("[2/5] 已检测到 wxautox4 组件 ✓", "ok");
                }

                // 3. 检测或凭付费授权一键领取 wxautox4 激活码
                AppendLogSafe("[3/5] 正在核验 wxautox4 授权状态...", "info");
                // Both branches fill the same two cache fields, recording that activation is done
                // and which interpreter it belongs to.
                if (BootstrapManager.IsWxautox4Activated(pyExe, _root))
                {
                    _wxautoActivatedCache = true;
                    _wxautoCheckedPyExe = pyExe;
                    AppendLogSafe("✓ 本机 wxautox4 已激活，自动跳过重复领码", "ok");
                }
                else
                {
                    AppendLogSafe("正在凭小语Chat 付费授权向官方服务器一机一码领取 wxautox4 激活码...", "info");
                    bool reused;
                    // reused only changes the log message. Any exception from claiming or
                    // activating reaches the catch block and leaves ok false.
                    string wxCode = BootstrapManager.ClaimWxautox4Code(license, out reused);
                    AppendLogSafe(reused ? "✓ 已找回本机专属 wxautox4 激活码，正在静默激活..." : "✓ 已领取本机专属 wxautox4 激活码，正在静默激活...", "info");
                    BootstrapManager.ActivateWxautox4WithCode(pyExe, _root, wxCode);
                    _wxautoActivatedCache = true;
                    _wxautoCheckedPyExe = pyExe;
                    AppendLogSafe("✓ wxautox4 在线激活成功！", "ok");
                }

                // 4. 一键安装核心依赖
                AppendLogSafe("[4/5] 正在通过清华源补齐小语Chat 核心运行依赖...", "info");
                string reqFile = Path.Combine(_root, "runtime", "requirements.txt");
                // If runtime/requirements.txt exists, that list is installed; otherwise the
                // project root itself is installed in editable mode (-e). The paths are quoted so
                // spaces do not split them.
                string coreCmd = File.Exists(reqFile)
                    ? $"-m pip install -r \"{reqFile}\" -i https://pypi.tuna.tsinghua.edu.cn/simple"
                    : $"-m pip install -e \"{_root}\" -i https://pypi.tuna.tsinghua.edu.cn/simple";
                int pipRes = RunHiddenProcessStreaming(pyExe, coreCmd, null);
                if (pipRes != 0)
                {
                    AppendLogSafe($"Python 依赖安装未完成（退出码 {pipRes}），请检查网络或 Python 3.11~3.13 版本。", "error");
                    return;
                }

                // 5. 创建 SQLite/Qdrant 数据库与预热 AI 模型
                AppendLogSafe("[5/5] 正在预建 SQLite / Qdrant 向量库并下载预热三大离线 AI 模型...", "info");
                // initScript receives the project root through --project-root, and both paths are
                // quoted.
                int dbRes = RunHiddenProcessStreaming(pyExe, $"\"{initScript}\" --project-root \"{_root}\"", null);
                if (dbRes != 0)
                {
                    AppendLogSafe($"数据库或模型预热未完成（退出码 {dbRes}），请查看日志详情。", "error");
                    return;
                }

                ok = true;
            }
            catch (Exception ex)
            {
                AppendLogSafe($"初始化异常: {ex.Message}", "error");
            }
            finally
            {
                // Cleared in finally so a failed run no longer blocks ConfirmAndApplyUpdate.
                _isInitializing = false;
                
                // 主线程刷新界面
                Window.Dispatcher.BeginInvoke(new Action(delegate
                {
                    // This runs on the UI thread. pyExe is the newly installed interpreter when
                    // step 1 returned one, otherwise the original path. Example: if pip exits with
                    // 1 in step 4, ok stays false, so the lists refresh but there is neither a
                    // service start nor a success box.
                    LoadPythonList(pyExe);
                    RefreshEnvironmentStatus();
                    
                    if (ok && autoStartAfter)
                    {
                        StartXiService();
                    }
                    else if (ok)
                    {
                        MessageBox.Show(Window, "Python 3.12、wxautox4 激活、核心依赖、SQLite / Qdrant 数据库及三大本地离线 AI 模型均已全部就绪！\n\n点击「启动 XiaoYuChat 服务」即可在客户端内直接配置模型与知识库。", "初始化全部完成", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }));
            }
        }

        /// <summary>
        /// Downloads, verifies and stages target on the calling thread, then posts the outcome to
        /// the UI thread. Progress reports are queued with BeginInvoke, so banner updates do not
        /// hold up the download.
        /// </summary>
        private void DownloadUpdateBackground(UpdateReleaseInfo target, bool promptApplyWhenReady)
        {
            StagedUpdatePackage staged = null;
            string err = null;
            try
            {
                staged = UpdateService.DownloadVerifyAndStage(_root, target, delegate(int pct, string msg)
                {
                    Window.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        // The banner controls are null-checked, so progress updates are skipped if
                        // the controls do not exist.
                        if (_updateBannerProgress != null)
                        {
                            // Each report switches the bar from indeterminate to a fixed value,
                            // e.g. pct 40 shows the bar at 40.
                            _updateBannerProgress.IsIndeterminate = false;
                            _updateBannerProgress.Value = pct;
                        }
                        if (_txtUpdateBannerSub != null)
                        {
                            _txtUpdateBannerSub.Text = msg;
                        }
                    }));
                });
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            finally
            {
                // Cleared in finally before the result is posted, so the flag resets on success
                // and failure alike.
                _isDownloadingUpdate = false;
            }

            Window.Dispatcher.BeginInvoke(new Action(delegate
            {
                // On failure _stagedUpdate is left untouched, and only the banner, the log and a
                // warning box react.
                if (!string.IsNullOrEmpty(err))
                {
                    RefreshUpdateBanner();
                    AppendLog($"自动更新下载或校验失败：{err}", "error");
                    MessageBox.Show(Window, $"更新包下载或安全校验未通过，未对本机程序做任何修改。\n\n原因：{err}", "更新校验未通过", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Setting _stagedUpdate makes later dialogs offer the restart action. When the
                // caller asked for it, the apply prompt follows right away.
                _stagedUpdate = staged;
                RefreshUpdateBanner();
                AppendLog($"✓ 小语Chat v{staged.Info.Version} 已通过 SHA-256 与官方 Ed25519 签名校验，随时可点击「重启并立即更新」。", "ok");
                if (promptApplyWhenReady)
                {
                    ConfirmAndApplyUpdate();
                }
            }));
        }
    }
}
