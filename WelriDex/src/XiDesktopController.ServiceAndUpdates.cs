/*
 * Runs the desktop client's paid-license activation dialog, its one-click environment setup, the
 * start and stop of the local Python service, and its self-update cycle. Starting the service
 * walks a chain of checks: a Python interpreter is selected, its core dependencies are present,
 * the adapter and desktop chat client are available, and the port is free. Any failed check can
 * send the user into initialization, which itself requires a valid license. Background threads do
 * the slow work of port polling, update checks and package downloads, and each posts its result
 * back through the window dispatcher. The update state lives in shared fields (_availableUpdate,
 * _stagedUpdate, _isCheckingUpdate, _isDownloadingUpdate), and RefreshUpdateBanner turns that
 * state into what the banner shows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace WelriDex
{
    internal sealed partial class XiDesktopController
    {
        /// <summary>
        /// Builds and shows a modal activation window, then returns whether a valid license exists
        /// after it closes. The result starts as the current on-disk validity, so if a license was
        /// already valid and the user presses cancel, this still returns true. When fromInitFlow is
        /// true, only the header and the activate button text change.
        /// </summary>
        private bool ShowLicenseActivationDialog(bool fromInitFlow)
        {
            // The inspected record supplies both the starting validity and the machine code that
            // is displayed and copied.
            var cur = LicenseLocalHelper.InspectLocalLicense(_root);
            bool activated = cur.IsValid;
            var dlg = new System.Windows.Window
            {
                Owner = Window,
                Title = "小语Chat 商业授权激活",
                Width = 520,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = BrushFromHex("#FFFFFF"),
                FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI")
            };
            var root = new StackPanel();

            var header = new Border { Background = BrushFromHex("#0F172A"), Padding = new Thickness(24, 18, 24, 18) };
            var headerStack = new StackPanel();
            headerStack.Children.Add(new TextBlock
            {
                Text = fromInitFlow ? "请先激活小语Chat 付费授权码" : "激活 / 续期小语Chat 商业授权",
                Foreground = Brushes.White,
                FontSize = 16.5,
                FontWeight = FontWeights.Bold
            });
            headerStack.Children.Add(new TextBlock
            {
                Text = "付费激活通过后，客户端将自动下载 Python 3.12、安装并在线领取激活 wxautox4，无需任何命令行操作。",
                Foreground = BrushFromHex("#94A3B8"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0)
            });
            header.Child = headerStack;
            root.Children.Add(header);

            var body = new StackPanel { Margin = new Thickness(24, 18, 24, 20) };
            var machineBox = new Border
            {
                Background = BrushFromHex("#F1F5F9"),
                BorderBrush = BrushFromHex("#E2E8F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 11, 14, 11)
            };
            var machineGrid = new Grid();
            machineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            machineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var machineStack = new StackPanel();
            machineStack.Children.Add(new TextBlock { Text = "当前设备机器码（发给客服购买获取专属激活码）", FontSize = 11.5, Foreground = BrushFromHex("#64748B") });
            machineStack.Children.Add(new TextBlock
            {
                Text = cur.MachineCode,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = BrushFromHex("#0F172A"),
                Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(machineStack, 0);
            machineGrid.Children.Add(machineStack);
            var btnCopy = new Button
            {
                Content = "复制机器码",
                Padding = new Thickness(12, 6, 12, 6),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.White,
                BorderBrush = BrushFromHex("#CBD5E1")
            };
            // The copy button keeps its confirmation text for as long as the dialog stays open.
            btnCopy.Click += (s, ev) =>
            {
                Clipboard.SetText(cur.MachineCode);
                btnCopy.Content = "已复制 ✓";
            };
            Grid.SetColumn(btnCopy, 1);
            machineGrid.Children.Add(btnCopy);
            machineBox.Child = machineGrid;
            body.Children.Add(machineBox);

            body.Children.Add(new TextBlock
            {
                Text = "粘贴专属商业激活码（以 XI1. 开头）：",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrushFromHex("#0F172A"),
                Margin = new Thickness(0, 16, 0, 6)
            });
            // AcceptsReturn is false, so a pasted token stays on one logical line even though it
            // wraps visually.
            var txtToken = new TextBox
            {
                Height = 82,
                AcceptsReturn = false,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12.5,
                Padding = new Thickness(10, 8, 10, 8),
                BorderBrush = BrushFromHex("#CBD5E1")
            };
            body.Children.Add(txtToken);
            var txtMsg = new TextBlock
            {
                FontSize = 12,
                Foreground = BrushFromHex("#DC2626"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            };
            body.Children.Add(txtMsg);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            var btnCancel = new Button
            {
                Content = "取消",
                Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(0, 0, 10, 0),
                Background = BrushFromHex("#F1F5F9"),
                Foreground = BrushFromHex("#334155"),
                BorderThickness = new Thickness(0)
            };
            btnCancel.Click += (s, ev) => dlg.Close();
            buttons.Children.Add(btnCancel);
            var btnActivate = new Button
            {
                Content = fromInitFlow ? "立即激活并开始一键初始化" : "验证并保存激活码",
                Padding = new Thickness(18, 8, 18, 8),
                Background = BrushFromHex("#059669"),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0)
            };
            // A failed activation leaves the dialog open, with the error reason shown in red, so
            // the user can correct the token and retry. Only a successful ActivateAndSave sets the
            // flag and closes the window.
            btnActivate.Click += (s, ev) =>
            {
                var result = LicenseLocalHelper.ActivateAndSave(_root, txtToken.Text);
                if (!result.IsValid)
                {
                    txtMsg.Foreground = BrushFromHex("#DC2626");
                    txtMsg.Text = result.ErrorReason;
                    return;
                }
                activated = true;
                AppendLog(string.Format("✓ 小语Chat 商业授权激活成功（客户：{0} | 有效期：{1}）", result.Customer, result.ExpiresAt), "ok");
                dlg.Close();
            };
            buttons.Children.Add(btnActivate);
            body.Children.Add(buttons);
            root.Children.Add(body);

            dlg.Content = root;
            // ShowDialog blocks until the window closes, so the activated flag returned below
            // already reflects any click handler that ran.
            dlg.ShowDialog();
            return activated;
        }

        /// <summary>
        /// Guarded so that it never runs while initialization is already in progress or the server
        /// is up. With no valid license, it first requires activation. After that it locates the
        /// init script, marks the controller as initializing and hands the rest to RunOneClickInit
        /// on a background thread, passing autoStartAfter through.
        /// </summary>
        private void StartInitialization(bool autoStartAfter)
        {
            if (_isInitializing || IsServerRunning()) return;
            var license = LicenseLocalHelper.InspectLocalLicense(_root);
            if (!license.IsValid)
            {
                if (!ShowLicenseActivationDialog(true))
                {
                    AppendLog("未完成小语Chat 付费授权激活，已取消初始化。", "warn");
                    return;
                }
                // The license is re-read from disk rather than trusting the dialog's result, so
                // RunOneClickInit gets the saved record. If it is still invalid, initialization
                // stops without a message.
                license = LicenseLocalHelper.InspectLocalLicense(_root);
                if (!license.IsValid) return;
                RefreshEnvironmentStatus();
            }
            // The runtime folder is searched first and the scripts folder second; if neither
            // contains the script, the user is told and nothing else changes.
            string initScript = Path.Combine(_root, "runtime", "init_environment.py");
            if (!File.Exists(initScript)) initScript = Path.Combine(_root, "scripts", "init_environment.py");
            if (!File.Exists(initScript))
            {
                MessageBox.Show(Window, "未找到初始化模块 init_environment.py，请确认软件已完整安装。", "文件缺失", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            var selected = _cmbPython.SelectedItem as PythonCandidate;
            // An empty string is passed when no selected interpreter exists on disk, which leaves
            // RunOneClickInit to obtain Python itself.
            string initialPyExe = selected != null && File.Exists(selected.ExePath) ? selected.ExePath : "";
            // The flag is set before the status refresh so the UI already shows the busy state
            // when the worker thread starts.
            _isInitializing = true;
            RefreshEnvironmentStatus();
            new Thread(() => RunOneClickInit(license, initialPyExe, initScript, autoStartAfter)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Checks run in a fixed order, and each one can end the attempt: interpreter present, core
        /// dependencies installed, wxautox4 present when real-chat mode is on, desktop chat client
        /// running, and port free. The first two failures offer one-click initialization with
        /// auto-start instead of launching.
        /// </summary>
        private void StartXiService()
        {
            if (_isInitializing || IsServerRunning()) return;
            var selected = _cmbPython.SelectedItem as PythonCandidate;
            if (selected == null || !File.Exists(selected.ExePath))
            {
                var ask = MessageBox.Show(Window, "未检测到本地 Python 环境。\n\n是否现在自动执行「一键初始化」（自动下载 Python 3.12、安装并激活 wxautox4、装齐依赖与离线模型），完成后自动启动服务？", "首次运行环境准备", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ask == MessageBoxResult.Yes) StartInitialization(true);
                return;
            }
            var py = PythonLocator.InspectPython(selected.ExePath, null);
            if (!py.HasCoreDeps)
            {
                var ask = MessageBox.Show(Window, "检测到当前 Python 环境尚未完成核心依赖与离线模型初始化。\n\n是否现在自动执行「一键初始化环境与模型」，完成后自动启动服务？", "首次运行环境准备", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ask == MessageBoxResult.Yes) StartInitialization(true);
                return;
            }
            // A local copy of the mode is taken so that a switch to sandbox below applies to this
            // launch, while the _useWxauto field also changes for later launches.
            bool useWxauto = _useWxauto;
            if (useWxauto && !py.HasWxauto)
            {
                var ask = MessageBox.Show(Window, "当前选中的 Python 环境未检测到 wxautox4。\n\n• 若 wxautox4 装在其他环境，请点「否」前往「环境与本地模型库」切换；\n• 若先配置算力模型与知识库，请点「是」自动切换沙盒模式启动。", "未检测到 wxautox4", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                // Choosing yes permanently switches the controller to sandbox ("mock") mode and
                // updates the mode toggle. Choosing no opens the environment tab and aborts.
                if (ask == MessageBoxResult.Yes)
                {
                    _useWxauto = false;
                    useWxauto = false;
                    UpdateModeSegmentVisuals();
                }
                else
                {
                    SelectTab("env");
                    return;
                }
            }
            if (useWxauto && !IsWechatRunning())
            {
                var ask = MessageBox.Show(Window, "未检测到正在运行的桌面版微信（WeChat.exe / Weixin.exe）。\n请先登录电脑微信并保持主窗口打开可见，是否仍继续启动？", "桌面微信未运行提醒", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (ask != MessageBoxResult.Yes) return;
            }
            int port = GetPort();
            // Any listener already on the port aborts the start, because the readiness poll later
            // would mistake that listener for this server.
            if (IsPortListening(port))
            {
                MessageBox.Show(Window, string.Format("本地端口 {0} 已被占用，请先关闭占用程序或修改端口号后再试。", port), "端口占用提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // The env file is ensured before the process starts, so the Python side finds it on
            // its first read.
            EnvBootstrap.EnsureEnvFile(_root);
            string launcher = Path.Combine(_root, "runtime", "xi_launcher.py");
            var env = new Dictionary<string, string>();
            env["WECHAT_ADAPTER"] = useWxauto ? "wxauto" : "mock";
            string arguments;
            if (File.Exists(launcher))
            {
                arguments = string.Format("\"{0}\" serve --host 127.0.0.1 --port {1}", launcher, port);
                env["PYTHONPATH"] = "";
            }
            else
            {
                arguments = string.Format("-m wxbot serve --host 127.0.0.1 --port {0}", port);
                env["PYTHONPATH"] = Path.Combine(_root, "src");
            }
            try
            {
                _serverProc = new Process();
                _serverProc.StartInfo = BuildHiddenPythonPsi(py.ExePath, arguments, env);
                _serverProc.EnableRaisingEvents = true;
                _serverProc.OutputDataReceived += OnProcessOutput;
                _serverProc.ErrorDataReceived += OnProcessOutput;
                // Exited is raised off the UI thread, so the cleanup is marshalled through the
                // dispatcher. It also fires after StopXiService kills the process, which logs the
                // stopped message a second time.
                _serverProc.Exited += (s, ev) =>
                {
                    Window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _serverListening = false;
                        _workbenchHost.ShowBlank();
                        RefreshEnvironmentStatus();
                        if (_activeTab == "workbench") SyncWorkbenchViewState();
                        AppendLog("XiaoYuChat 本地服务进程已停止。", "warn");
                    }));
                };
                // The flag is cleared before the process starts, so only the readiness poll
                // started below can set it for this process.
                _serverListening = false;
                _serverProc.Start();
                // Asynchronous reading of output and error must begin after Start. Both streams
                // feed OnProcessOutput.
                _serverProc.BeginOutputReadLine();
                _serverProc.BeginErrorReadLine();
                AppendLog(string.Format("正在启动 XiaoYuChat 本地服务（模式: {0} | 端口: {1}）...", useWxauto ? "连接真实微信" : "沙盒调试", port), "ok");
                RefreshEnvironmentStatus();
                if (_activeTab == "workbench") SyncWorkbenchViewState();
                WaitAndEnterWorkbenchAsync(port, _serverProc);
            }
            catch (Exception exc)
            {
                MessageBox.Show(Window, "启动服务失败: " + exc.Message, "启动异常", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Polls the port up to 80 times, 350 ms apart, which is roughly 28 seconds plus the probe
        /// time. It stops early if the process exits. On the first successful probe it sets
        /// _serverListening and then opens the embedded workbench on the UI thread. If the process
        /// is still alive after the last attempt, it gives up without a message.
        /// </summary>
        private void WaitAndEnterWorkbenchAsync(int port, Process targetProc)
        {
            new Thread(() =>
            {
                for (int attempt = 0; attempt < 80; attempt++)
                {
                    if (targetProc == null || targetProc.HasExited) return;
                    if (IsPortListening(port))
                    {
                        _serverListening = true;
                        Window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            RefreshEnvironmentStatus();
                            AppendLog(string.Format("服务端口 127.0.0.1:{0} 已就绪，已为您在客户端内加载运营工作台 ✓", port), "ok");
                            OpenEmbeddedWorkbench();
                        }));
                        return;
                    }
                    Thread.Sleep(350);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The field is cleared before the kill, so an Exited handler or readiness poll sees no
        /// current process. The workbench is blanked and the status refreshed even when no process
        /// was running.
        /// </summary>
        private void StopXiService(bool logAction)
        {
            var proc = _serverProc;
            _serverProc = null;
            _serverListening = false;
            _workbenchHost.ShowBlank();
            if (proc != null)
            {
                KillProcessTree(proc, false);
                if (logAction) AppendLog("已停止 XiaoYuChat 服务并释放本地端口。", "warn");
            }
            RefreshEnvironmentStatus();
            if (_activeTab == "workbench") SyncWorkbenchViewState();
        }

        private void BindUpdateElements()
        {
            // FindName returns null for a missing element. Later code checks only some of these
            // fields for null.
            _txtBrandVersion = (TextBlock)Window.FindName("TxtBrandVersion");
            _btnSideUpdate = (Button)Window.FindName("BtnSideUpdate");
            _txtSideUpdate = (TextBlock)Window.FindName("TxtSideUpdate");
            _updateAlertDot = (Border)Window.FindName("UpdateAlertDot");
            _updateBanner = (Border)Window.FindName("UpdateBanner");
            _txtUpdateBannerTitle = (TextBlock)Window.FindName("TxtUpdateBannerTitle");
            _txtUpdateBannerSub = (TextBlock)Window.FindName("TxtUpdateBannerSub");
            _updateBannerProgress = (ProgressBar)Window.FindName("UpdateBannerProgress");
            _btnUpdateDetails = (Button)Window.FindName("BtnUpdateDetails");
            _btnUpdateAction = (Button)Window.FindName("BtnUpdateAction");
            _btnUpdateDismiss = (Button)Window.FindName("BtnUpdateDismiss");
            if (_txtBrandVersion != null) _txtBrandVersion.Text = "XiaoYuChat v" + AppBuildInfo.Version;
        }

        private void WireUpdateEvents()
        {
            if (_btnSideUpdate != null)
            {
                // While an update is known or staged, the side button opens the details dialog.
                // Otherwise it runs a user-initiated check, which reports its result even when the
                // client is up to date.
                _btnSideUpdate.Click += (s, ev) =>
                {
                    if (_stagedUpdate != null || _availableUpdate != null) { ShowUpdateDialog(); return; }
                    CheckForUpdatesAsync(true);
                };
            }
            if (_btnUpdateDetails != null) _btnUpdateDetails.Click += (s, ev) => ShowUpdateDialog();
            if (_btnUpdateAction != null)
            {
                // A staged package is applied. Otherwise an available update is downloaded, unless
                // a download is already running, and afterwards the user is asked before
                // restarting.
                _btnUpdateAction.Click += (s, ev) =>
                {
                    if (_stagedUpdate != null) ConfirmAndApplyUpdate();
                    else if (_availableUpdate != null && !_isDownloadingUpdate) StartDownloadUpdateAsync(false);
                };
            }
            if (_btnUpdateDismiss != null)
            {
                // A mandatory available update keeps the banner from being hidden.
                _btnUpdateDismiss.Click += (s, ev) => { if (_updateBanner != null && (_availableUpdate == null || !_availableUpdate.IsMandatory)) _updateBanner.Visibility = Visibility.Collapsed; };
            }
        }

        /// <summary>
        /// Does nothing in preview mode, so no timers are created there. A record left by a
        /// just-finished upgrade is consumed once. If its dependencies changed, the user is offered
        /// initialization, which also auto-starts the service when requested; otherwise the service
        /// auto-starts after 900 ms. The first update check runs after 2.5 s and then every 6
        /// hours.
        /// </summary>
        private void InitAutoUpdater(bool autoStartService)
        {
            if (_previewMode) return;
            var rec = UpdateService.ConsumeJustUpdatedRecord(_root);
            if (rec != null)
            {
                AppendLog(string.Format("✓ 已成功从 v{0} 自动升级至 v{1}（配置、知识库与激活授权均完整保留）", rec.FromVersion, rec.ToVersion), "ok");
                if (rec.DepsChanged)
                {
                    AppendLog("检测到新版本包含依赖清单变更，建议同步一次 Python 运行依赖。", "warn");
                    // Each one-shot DispatcherTimer stops itself in its first tick, so its action
                    // runs once on the UI thread after the window has had time to load.
                    var depPrompt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                    depPrompt.Tick += (s, ev) =>
                    {
                        depPrompt.Stop();
                        var ask = MessageBox.Show(Window, string.Format(
                            "小语Chat 已升级至 v{0}！\n\n本次更新包含新增 Python 运行依赖，是否立即在后台静默补齐依赖（无需重下本地 AI 模型）？",
                            rec.ToVersion), "升级完成 · 同步新依赖", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                        if (ask == MessageBoxResult.Yes) StartInitialization(autoStartService);
                        else if (autoStartService) StartXiService();
                    };
                    depPrompt.Start();
                }
                else if (autoStartService)
                {
                    var resumeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                    resumeTimer.Tick += (s, ev) => { resumeTimer.Stop(); StartXiService(); };
                    resumeTimer.Start();
                }
            }
            else if (autoStartService)
            {
                var autoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                autoTimer.Tick += (s, ev) => { autoTimer.Stop(); StartXiService(); };
                autoTimer.Start();
            }

            var firstCheck = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
            firstCheck.Tick += (s, ev) => { firstCheck.Stop(); CheckForUpdatesAsync(false); };
            firstCheck.Start();

            _updateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
            _updateCheckTimer.Tick += (s, ev) => CheckForUpdatesAsync(false);
            _updateCheckTimer.Start();
        }

        /// <summary>
        /// Only one check runs at a time, and no check starts during a download. Background checks
        /// stay silent on failure or when the client is up to date. User-initiated checks log and
        /// show a message in those cases.
        /// </summary>
        private void CheckForUpdatesAsync(bool userInitiated)
        {
            if (_isCheckingUpdate || _isDownloadingUpdate) return;
            _isCheckingUpdate = true;
            if (userInitiated) AppendLog("正在连接官方服务器检查新版本（当前 v" + AppBuildInfo.Version + "）...", "info");
            new Thread(() =>
            {
                UpdateReleaseInfo found = null;
                string err = null;
                try { found = UpdateService.CheckForUpdate(AppBuildInfo.Version); }
                catch (Exception exc) { err = exc.Message; }
                finally { _isCheckingUpdate = false; }

                Window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!string.IsNullOrEmpty(err))
                    {
                        if (userInitiated)
                        {
                            AppendLog("检查更新失败：" + err, "warn");
                            MessageBox.Show(Window, "暂时无法连接到小语Chat 官方更新服务器，请检查网络后重试。\n\n详情：" + err, "检查更新", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                        return;
                    }
                    // A null result means no newer version, so the alert dot is hidden. A banner
                    // shown earlier is not refreshed here.
                    if (found == null)
                    {
                        if (_updateAlertDot != null) _updateAlertDot.Visibility = Visibility.Collapsed;
                        if (userInitiated)
                        {
                            AppendLog("当前已是最新版本 v" + AppBuildInfo.Version + " ✓", "ok");
                            MessageBox.Show(Window, "当前客户端已是最新稳定版（v" + AppBuildInfo.Version + "），无需更新。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                        return;
                    }
                    _availableUpdate = found;
                    // A staged package for a different version is dropped. For example, with
                    // v2.1.0 staged and v2.2.0 found, the banner reverts to offering a download of
                    // v2.2.0. The comparison ignores case.
                    if (_stagedUpdate != null && !string.Equals(_stagedUpdate.Info.Version, found.Version, StringComparison.OrdinalIgnoreCase))
                        _stagedUpdate = null;
                    if (_updateAlertDot != null) _updateAlertDot.Visibility = Visibility.Visible;
                    RefreshUpdateBanner();
                    AppendLog(string.Format("发现新版本 v{0}（当前 v{1}），点击顶部横幅即可一键下载并无损重启升级。", found.Version, AppBuildInfo.Version), "ok");
                    // A mandatory update opens the details dialog even during a background check.
                    if (userInitiated || found.IsMandatory) ShowUpdateDialog();
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Picks the banner state by priority: a staged package first, then a download in progress,
        /// then an available update, and otherwise hidden. Every branch except the hidden one
        /// assumes the banner's child elements were found.
        /// </summary>
        private void RefreshUpdateBanner()
        {
            if (_updateBanner == null) return;
            if (_stagedUpdate != null)
            {
                _updateBanner.Visibility = Visibility.Visible;
                _txtUpdateBannerTitle.Text = string.Format("✓ 新版本 v{0} 已通过官方签名校验", _stagedUpdate.Info.Version);
                _txtUpdateBannerSub.Text = "重启后自动无损替换程序文件，您的配置、知识库与激活授权完整保留";
                _updateBannerProgress.Visibility = Visibility.Collapsed;
                _btnUpdateAction.Content = "重启并立即更新";
                _btnUpdateAction.IsEnabled = true;
                _btnUpdateAction.Background = BrushFromHex("#059669");
                _btnUpdateDismiss.Visibility = _stagedUpdate.Info.IsMandatory ? Visibility.Collapsed : Visibility.Visible;
                return;
            }
            if (_isDownloadingUpdate && _availableUpdate != null)
            {
                _updateBanner.Visibility = Visibility.Visible;
                _txtUpdateBannerTitle.Text = string.Format("正在下载并验证 v{0}...", _availableUpdate.Version);
                _updateBannerProgress.Visibility = Visibility.Visible;
                _btnUpdateAction.Content = "下载中...";
                _btnUpdateAction.IsEnabled = false;
                _btnUpdateDismiss.Visibility = Visibility.Collapsed;
                return;
            }
            if (_availableUpdate != null)
            {
                _updateBanner.Visibility = Visibility.Visible;
                _txtUpdateBannerTitle.Text = string.Format("发现新版本 v{0}（当前 v{1}）", _availableUpdate.Version, AppBuildInfo.Version);
                // The subtitle falls back from the summary to the first highlight, and then to a
                // fixed generic sentence when both are empty.
                string summary = !string.IsNullOrEmpty(_availableUpdate.Summary) ? _availableUpdate.Summary : (_availableUpdate.Highlights.Count > 0 ? _availableUpdate.Highlights[0] : "包含功能升级与稳定性优化");
                _txtUpdateBannerSub.Text = summary;
                _updateBannerProgress.Visibility = Visibility.Collapsed;
                _btnUpdateAction.Content = "一键下载更新";
                _btnUpdateAction.IsEnabled = true;
                _btnUpdateAction.Background = BrushFromHex("#059669");
                _btnUpdateDismiss.Visibility = _availableUpdate.IsMandatory ? Visibility.Collapsed : Visibility.Visible;
                return;
            }
            _updateBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Captures the current available update, so a check that replaces _availableUpdate during
        /// the download does not change what gets staged. The flag is set before the banner refresh
        /// so the banner shows the downloading state.
        /// </summary>
        private void StartDownloadUpdateAsync(bool promptApplyWhenReady)
        {
            if (_availableUpdate == null || _isDownloadingUpdate) return;
            var target = _availableUpdate;
            _isDownloadingUpdate = true;
            RefreshUpdateBanner();
            AppendLog("开始在后台下载小语Chat v" + target.Version + " 并执行 SHA-256 + Ed25519 官方签名校验...", "info");
            new Thread(() =>
            {
                string err = null;
                StagedUpdatePackage staged = null;
                try { staged = UpdateService.DownloadVerifyAndStage(_root, target, null); }
                catch (Exception exc) { err = exc.Message; }
                finally { _isDownloadingUpdate = false; }

                Window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _updateBannerProgress.Visibility = Visibility.Collapsed;
                    // After a failure, the refresh shows the download offer again, because
                    // _availableUpdate is still set and nothing was staged.
                    if (!string.IsNullOrEmpty(err))
                    {
                        AppendLog("更新下载失败：" + err, "warn");
                        MessageBox.Show(Window, string.Format("下载或安全校验您的更新包失败：\n\n{0}\n\n官方包无法通过验证，客户端已自动阻止 already 降级或篡改代码。请稍后再试。", err), "下载失败", MessageBoxButton.OK, MessageBoxImage.Hand);
                        RefreshUpdateBanner();
                        return;
                    }
                    _stagedUpdate = staged;
                    RefreshUpdateBanner();
                    AppendLog(string.Format("✓ 新版本 v{0} 已就绪，签名校验通过（SHA-256 + Ed25519 双重验证）", staged.Info.Version), "ok");
                    // When promptApplyWhenReady is true, applying goes straight to
                    // ConfirmAndApplyUpdate without this download-complete question. The banner's
                    // action button passes false.
                    if (promptApplyWhenReady) ConfirmAndApplyUpdate();
                    else
                    {
                        var ask = MessageBox.Show(Window, string.Format("小语Chat v{0} 已下载完成并通过官方签名校验。\n\n是否立即重启客户端以完成安全升级？重启期间服务将短暂停止，您的配置与知识库不受影响。", staged.Info.Version), "下载完成", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                        if (ask == MessageBoxResult.Yes) ConfirmAndApplyUpdate();
                    }
                }));
            }) { IsBackground = true }.Start();
        }
    }
}
