/*
 * Keeps the window in step with the local service and the Python environment. It loads or blanks
 * the embedded workbench view, runs the tray icon and a single-instance listener thread, starts
 * hidden Python processes whose output lines are sorted by level into two log views, and redraws
 * every status card and button from the service process, the _serverListening flag, marker files
 * on disk and a cached activation probe. Child-process output and background threads reach the
 * window only through Window.Dispatcher.BeginInvoke. The exit paths, the closing handler and the
 * listener thread all share _allowExit; it is set before _showEvent is signalled so that the
 * listener thread can leave its loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace WelriDex
{
    internal sealed partial class XiDesktopController
    {
        /// <summary>
        /// The web view is loaded only when three things hold together: the service is flagged as
        /// listening, its process is still alive, and preview mode is off. In every other case the
        /// view is blanked and the empty overlay is shown with a message that fits the state.
        /// </summary>
        private void SyncWorkbenchViewState()
        {
            if (_serverListening && IsServerRunning() && !_previewMode)
            {
                string url = string.Format("http://127.0.0.1:{0}", GetPort());
                _wbEmptyOverlay.Visibility = Visibility.Collapsed;
                // The top action bar is shown only while the workbench tab is the active one, even
                // if the page loads in the background.
                _workbenchTopActions.Visibility = _activeTab == "workbench" ? Visibility.Visible : Visibility.Collapsed;

                // The host calls this delegate with an error text. The delegate puts the reason
                // into the overlay and swaps the start button for the open-in-separate-window
                // button, since starting the service again would not help.
                _workbenchHost.Navigate(url, delegate(string err)
                {
                    _wbEmptyOverlay.Visibility = Visibility.Visible;
                    _wbEmptyTitle.Text = "内嵌视图暂不可用（缺少系统 WebView2 运行时）";
                    _wbEmptyDesc.Text = "原因：" + err + "\n您可以直接点击下方按钮在独立窗口打开运营工作台。";
                    _btnWbStartNow.Visibility = Visibility.Collapsed;
                    _btnWbExternalFallback.Visibility = Visibility.Visible;
                });
            }
            else
            {
                // Blanking the host here stops a stale page from staying visible after the service
                // stops or before its port is ready.
                _workbenchHost.ShowBlank();
                _wbEmptyOverlay.Visibility = Visibility.Visible;
                _workbenchTopActions.Visibility = Visibility.Collapsed;
                _btnWbExternalFallback.Visibility = Visibility.Collapsed;
                _btnWbStartNow.Visibility = Visibility.Visible;

                // The process is alive but not yet flagged as listening, which means it is still
                // starting. The start button is disabled so that a second start cannot be
                // requested.
                if (IsServerRunning())
                {
                    _wbEmptyTitle.Text = "正在启动小语Chat 本地引擎，请稍候…";
                    _wbEmptyDesc.Text = "端口就绪后将自动在当前客户端界面内加载完整运营工作台与模型配置。";
                    _btnWbStartNow.IsEnabled = false;
                }
                else
                {
                    // No service process exists. Starting is offered unless an environment
                    // initialization is still running.
                    _wbEmptyTitle.Text = "启动小语Chat 服务即可在此配置模型与知识库";
                    _wbEmptyDesc.Text = "包括：DeepSeek / 硅基流动 / 通义千问等算力 API Key 配置、知识库拖拽上传、客服试聊、会话接管与微信白名单设置。";
                    _btnWbStartNow.IsEnabled = !_isInitializing;
                }
            }
        }

        /// <summary>
        /// The tab is selected before syncing because the sync reads _activeTab to decide whether
        /// the top action bar is visible.
        /// </summary>
        private void OpenEmbeddedWorkbench()
        {
            SelectTab("workbench");
            SyncWorkbenchViewState();
        }

        /// <summary>
        /// Besides the colours, Tag is set to "active" or to an empty string, which marks the
        /// selected state on the button itself.
        /// </summary>
        private static void StyleNavButton(Button btn, bool active)
        {
            btn.Background = active ? BrushFromHex("#1E293B") : System.Windows.Media.Brushes.Transparent;
            btn.Foreground = active ? BrushFromHex("#FFFFFF") : BrushFromHex("#94A3B8");
            btn.Tag = active ? "active" : "";
        }

        /// <summary>
        /// Exactly one of the two segment buttons gets the white, semibold look, chosen by
        /// _useWxauto. Both are restyled on each call so they can never both look selected.
        /// </summary>
        private void UpdateModeSegmentVisuals()
        {
            _btnModeWxauto.Background = _useWxauto ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent;
            _btnModeWxauto.Foreground = _useWxauto ? BrushFromHex("#0F172A") : BrushFromHex("#64748B");
            _btnModeWxauto.FontWeight = _useWxauto ? FontWeights.SemiBold : FontWeights.Normal;

            _btnModeMock.Background = (!_useWxauto) ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent;
            _btnModeMock.Foreground = (!_useWxauto) ? BrushFromHex("#0F172A") : BrushFromHex("#64748B");
            _btnModeMock.FontWeight = (!_useWxauto) ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>
        /// The filter is stored before the rebuild because MatchesFilter reads _logFilter. A value
        /// other than "all", "wechat" or "warn" highlights no pill but still filters like "warn",
        /// because MatchesFilter falls through to its warn/error rule.
        /// </summary>
        private void SetLogFilter(string filter)
        {
            _logFilter = filter;
            StyleFilterPill(_btnFilterAll, filter == "all");
            StyleFilterPill(_btnFilterWechat, filter == "wechat");
            StyleFilterPill(_btnFilterWarn, filter == "warn");
            RebuildFullLogView();
        }

        private static void StyleFilterPill(Button btn, bool active)
        {
            btn.Background = active ? BrushFromHex("#0F172A") : BrushFromHex("#E2E8F0");
            btn.Foreground = active ? System.Windows.Media.Brushes.White : BrushFromHex("#475569");
        }

        /// <summary>
        /// Each menu item and the double-click handler pass their work to Window.Dispatcher with
        /// BeginInvoke instead of touching the window directly. The last item shuts down through
        /// RequestFullExit, which asks for confirmation first.
        /// </summary>
        private void SetupTrayIcon()
        {
            Forms.ContextMenu menu = new Forms.ContextMenu();
            menu.MenuItems.Add("打开小语Chat 桌面主界面", delegate
            {
                Window.Dispatcher.BeginInvoke((Action)RestoreFromTray);
            });
            menu.MenuItems.Add("进入模型与运营工作台", delegate
            {
                Window.Dispatcher.BeginInvoke((Action)delegate
                {
                    RestoreFromTray();
                    OpenEmbeddedWorkbench();
                });
            });
            menu.MenuItems.Add("检查软件更新", delegate
            {
                Window.Dispatcher.BeginInvoke((Action)delegate
                {
                    RestoreFromTray();
                    CheckForUpdatesAsync(true);
                });
            });
            // In a WinForms context menu an item whose text is "-" is drawn as a separator line.
            menu.MenuItems.Add("-");
            menu.MenuItems.Add("彻底退出并停止服务", delegate
            {
                Window.Dispatcher.BeginInvoke((Action)RequestFullExit);
            });

            _trayIcon = new Forms.NotifyIcon();
            _trayIcon.Text = "小语Chat · 智能微信客服工作台";
            try
            {
                // The tray uses the icon embedded in the running executable. A null result or any
                // exception falls back to the generic application icon, so the tray icon is always
                // set.
                System.Drawing.Icon ic = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly().Location);
                _trayIcon.Icon = ic != null ? ic : System.Drawing.SystemIcons.Application;
            }
            catch
            {
                _trayIcon.Icon = System.Drawing.SystemIcons.Application;
            }
            _trayIcon.ContextMenu = menu;
            _trayIcon.Visible = true;
            _trayIcon.DoubleClick += delegate
            {
                Window.Dispatcher.BeginInvoke((Action)RestoreFromTray);
            };
        }

        /// <summary>
        /// Hiding the tray icon before disposing it removes it from the notification area at once.
        /// Setting the field to null makes a repeated call skip the tray part.
        /// </summary>
        public void DisposeResources()
        {
            if (_workbenchHost != null) _workbenchHost.Dispose();
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
        }

        /// <summary>
        /// The listener waits on _showEvent in 500 ms slices, so _allowExit is rechecked at least
        /// twice a second. Each signal brings the window back. Any exception ends the loop. The
        /// thread is a background thread, so it never keeps the process alive on its own.
        /// </summary>
        private void StartSingleInstanceListener()
        {
            _ipcThread = new Thread(delegate()
            {
                while (!_allowExit)
                {
                    try
                    {
                        if (_showEvent.WaitOne(500))
                        {
                            // The exit paths set _allowExit before signalling. The wake-up they
                            // cause is therefore read as a request to stop, not as a request to
                            // restore the window.
                            if (_allowExit) break;
                            Window.Dispatcher.BeginInvoke((Action)RestoreFromTray);
                        }
                    }
                    catch
                    {
                        break;
                    }
                }
            });
            _ipcThread.IsBackground = true;
            _ipcThread.Start();
        }

        /// <summary>
        /// Builds a console-less start for the interpreter in _root with both streams redirected
        /// and decoded as UTF-8. The UTF-8 and unbuffered variables make Python emit text lines as
        /// soon as they are printed, and the pip variables suppress progress bars and version-check
        /// noise in the log.
        /// </summary>
        private ProcessStartInfo BuildHiddenPythonPsi(string pyExe, string args, Dictionary<string, string> extraEnv)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = pyExe;
            psi.Arguments = args;
            psi.WorkingDirectory = _root;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
            psi.StandardErrorEncoding = System.Text.Encoding.UTF8;
            psi.EnvironmentVariables["PYTHONUTF8"] = "1";
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            psi.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
            psi.EnvironmentVariables["PIP_PROGRESS_BAR"] = "off";
            psi.EnvironmentVariables["PIP_DISABLE_PIP_VERSION_CHECK"] = "1";
            psi.EnvironmentVariables["HF_HUB_DISABLE_XET"] = "1";
            // The mirror endpoint is applied only when the inherited environment has no
            // HF_ENDPOINT of its own, so a value the user has already set is kept.
            if (string.IsNullOrEmpty(psi.EnvironmentVariables["HF_ENDPOINT"])) psi.EnvironmentVariables["HF_ENDPOINT"] = "https://hf-mirror.com";
            // Entries in extraEnv are applied last, so they override the defaults above. A null or
            // empty value removes the variable instead. For example, {"HF_ENDPOINT": ""} drops the
            // mirror entirely.
            if (extraEnv != null)
            {
                foreach (KeyValuePair<string, string> kv in extraEnv)
                {
                    if (string.IsNullOrEmpty(kv.Value)) { if (psi.EnvironmentVariables.ContainsKey(kv.Key)) psi.EnvironmentVariables.Remove(kv.Key); }
                    else psi.EnvironmentVariables[kv.Key] = kv.Value;
                }
            }
            return psi;
        }

        /// <summary>
        /// Blocks the calling thread until the child exits and then returns its exit code. While it
        /// runs, _initProc points at the child so that CancelInitialization and RequestFullExit can
        /// kill its tree. They pass dispose false because this using block owns and disposes the
        /// Process.
        /// </summary>
        private int RunHiddenProcessStreaming(string pyExe, string args, Dictionary<string, string> extraEnv)
        {
            using (Process proc = new Process())
            {
                proc.StartInfo = BuildHiddenPythonPsi(pyExe, args, extraEnv);
                proc.OutputDataReceived += OnProcessOutput;
                proc.ErrorDataReceived += OnProcessOutput;
                _initProc = proc;
                proc.Start();
                // Asynchronous line reading can only begin after Start. Both streams feed the same
                // handler, so stderr lines are classified the same way as stdout lines.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // The overload without a timeout also waits for the asynchronous output events to
                // finish, so the last lines are handed to OnProcessOutput before the exit code is
                // read.
                proc.WaitForExit();
                _initProc = null;
                return proc.ExitCode;
            }
        }

        /// <summary>
        /// Runs on a reader thread for each line. Empty data, which includes the null sent at end
        /// of stream, is dropped. ANSI colour codes and trailing spaces are removed, and a line
        /// that ends up blank is dropped too.
        /// </summary>
        private void OnProcessOutput(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data)) return;
            string clean = AnsiRegex.Replace(e.Data, "");
            clean = clean.TrimEnd();
            if (string.IsNullOrEmpty(clean)) return;

            string level = "normal";
            // The first rule that matches decides the level, in the order error, warn, wechat, ok,
            // info, then normal. For example, "[WARNING] 下载失败" becomes "error" because the failure
            // keyword is checked before the warning tag.
            if (clean.Contains("[ERROR]") || clean.Contains("Traceback") || clean.Contains("失败") || clean.Contains("异常")) level = "error";
            else if (clean.Contains("[WARNING]") || clean.Contains("警告")) level = "warn";
            else if (clean.Contains("收到消息") || clean.Contains("回复已发送") || clean.Contains("生成回复")) level = "wechat";
            else if (clean.Contains("✓") || clean.Contains("已就绪")) level = "ok";
            else if (clean.Contains("[步骤") || clean.Contains("-> [") || clean.Contains("⏳")) level = "info";

            AppendLogSafe(clean, level);
        }

        /// <summary>
        /// RichTextBox content may only be changed on the UI thread. BeginInvoke queues the work
        /// there without making the reader thread wait.
        /// </summary>
        private void AppendLogSafe(string line, string level)
        {
            Window.Dispatcher.BeginInvoke((Action)delegate
            {
                AppendLog(line, level);
            });
        }

        /// <summary>
        /// Must run on the UI thread; lines from child processes get here through AppendLogSafe.
        /// The timestamp is taken when the dispatcher runs this method, not when the child printed
        /// the line. An unknown level gets the default grey.
        /// </summary>
        private void AppendLog(string line, string level)
        {
            string color = "#CBD5E1";
            if (level == "error") color = "#F87171";
            else if (level == "warn") color = "#FBBF24";
            else if (level == "ok") color = "#34D399";
            else if (level == "wechat" || level == "info") color = "#38BDF8";

            LogEntry entry = new LogEntry();
            entry.TimeText = System.DateTime.Now.ToString("HH:mm:ss");
            entry.Message = line;
            entry.Level = level;
            entry.HexColor = color;

            _logEntries.Add(entry);
            // The history holds at most 600 entries. The 601st add removes the oldest one, so the
            // count settles back to 600.
            if (_logEntries.Count > 600) _logEntries.RemoveAt(0);

            // 同步刷入 极简仪表盘面板
            AppendLineToRtb(_rtbMiniLog, entry, 80);

            // 根据筛选状态刷入 全屏实时日志面板
            if (MatchesFilter(entry))
            {
                // The full view uses the same 600-paragraph cap as the history. A filter rebuild
                // therefore never trims entries that the history still holds, while the mini panel
                // keeps only the last 80.
                AppendLineToRtb(_rtbFullLog, entry, 600);
            }
        }

        /// <summary>
        /// The "wechat" filter matches either the wechat level or keywords in the message text, so
        /// a normal-level line that contains "回复" also shows. Any other filter value shows warn and
        /// error entries only.
        /// </summary>
        private bool MatchesFilter(LogEntry entry)
        {
            if (_logFilter == "all") return true;
            if (_logFilter == "wechat")
                return entry.Level == "wechat" || entry.Message.Contains("微信") || entry.Message.Contains("消息") || entry.Message.Contains("回复");
            return entry.Level == "warn" || entry.Level == "error";
        }

        /// <summary>
        /// Clears the full view and replays the whole history through the current filter. Since the
        /// history is capped at 600, this view never needs to be trimmed during a rebuild.
        /// </summary>
        private void RebuildFullLogView()
        {
            _rtbFullLog.Document.Blocks.Clear();
            foreach (LogEntry entry in _logEntries)
            {
                if (MatchesFilter(entry))
                {
                    AppendLineToRtb(_rtbFullLog, entry, 600);
                }
            }
        }

        /// <summary>
        /// Each entry becomes one paragraph: a grey timestamp run followed by the message run in
        /// its level colour. The oldest paragraphs are removed until no more than maxBlocks remain,
        /// and the view then scrolls so that the newest line is visible.
        /// </summary>
        private static void AppendLineToRtb(RichTextBox rtb, LogEntry entry, int maxBlocks)
        {
            System.Windows.Documents.Paragraph para = new System.Windows.Documents.Paragraph();
            para.Margin = new Thickness(0, 0, 0, 4);
            para.LineHeight = 18;

            System.Windows.Documents.Run timeRun = new System.Windows.Documents.Run(entry.TimeText + "  ");
            timeRun.Foreground = BrushFromHex("#64748B");
            para.Inlines.Add(timeRun);

            System.Windows.Documents.Run msgRun = new System.Windows.Documents.Run(entry.Message);
            msgRun.Foreground = BrushFromHex(entry.HexColor);
            para.Inlines.Add(msgRun);

            rtb.Document.Blocks.Add(para);
            while (rtb.Document.Blocks.Count > maxBlocks)
            {
                rtb.Document.Blocks.Remove(rtb.Document.Blocks.FirstBlock);
            }
            rtb.ScrollToEnd();
        }

        // ================= 系统与进程工具 =================
        private static bool IsPortListening(int port)
        {
            // Starts a loopback connect and waits at most 180 ms. The result is true only if the
            // connection actually completed in that time. A refused connection can finish within
            // the wait yet leave Connected false, and any exception also yields false. Disposing
            // the client closes the socket.
            try
            {
                using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect("127.0.0.1", port, null, null);
                    bool ok = ar.AsyncWaitHandle.WaitOne(180);
                    if (ok && client.Connected) { client.EndConnect(ar); return true; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// taskkill with /T /F also ends the child processes. Process.Kill, the fallback when
        /// taskkill cannot be started, ends only this process. The Process is disposed here unless
        /// dispose is false, as for _initProc and the service, which other threads still read.
        /// </summary>
        private static void KillProcessTree(Process proc, bool dispose = true)
        {
            // The outer finally disposes the Process on every path that allows it, including
            // failures. A process that has already exited is not signalled at all. taskkill gets
            // up to 3 s to finish, and if it cannot be started the inner catch falls back to Kill,
            // with any error from Kill ignored.
            try
            {
                try
                {
                    if (!proc.HasExited)
                    {
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = "taskkill.exe";
                        psi.Arguments = string.Format("/PID {0} /T /F", proc.Id);
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        using (Process tk = Process.Start(psi))
                        {
                            if (tk != null) tk.WaitForExit(3000);
                        }
                    }
                }
                catch
                {
                    try { proc.Kill(); } catch { }
                }
            }
            finally
            {
                if (dispose) { try { proc.Dispose(); } catch { } }
            }
        }

        /// <summary>
        /// A missing folder is created first so that Explorer has something to open. The path is
        /// quoted so that spaces survive. Any error is ignored.
        /// </summary>
        private static void OpenFolder(string path)
        {
            try
            {
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch { }
        }

        /// <summary>
        /// Hiding the window also removes its taskbar entry. The balloon appears for 2.5 s only if
        /// the tray icon exists.
        /// </summary>
        private void MinimizeToTray()
        {
            Window.Hide();
            if (_trayIcon != null)
            {
                _trayIcon.ShowBalloonTip(2500, "小语Chat 智能客服后台运行中", "主界面已收纳至系统托盘，双击右下角 XiaoYuChat 图标可随时打开。", Forms.ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Toggling Topmost on and then off brings the window in front of other windows without
        /// leaving it pinned above them.
        /// </summary>
        private void RestoreFromTray()
        {
            Window.Show();
            if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
            Window.Activate();
            Window.Topmost = true;
            Window.Topmost = false;
            Window.Focus();
        }

        /// <summary>
        /// Asks for confirmation only while the service process is alive; any answer other than Yes
        /// cancels the exit. The order of teardown matters. _allowExit is set before _showEvent is
        /// signalled so the listener stops. A running init process is killed without disposing it,
        /// since its runner owns it. The service is stopped, resources are released, and only then
        /// does the application shut down.
        /// </summary>
        private void RequestFullExit()
        {
            if (IsServerRunning())
            {
                if (System.Windows.MessageBox.Show(Window, "小语Chat 智能客服正在值守微信消息，彻底退出将停止自动回复。\n\n确认退出吗？（如只需隐藏窗口请点「最小化到托盘」）", "退出确认",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            _allowExit = true;
            try { _showEvent.Set(); } catch { }
            if (_initProc != null) KillProcessTree(_initProc, false);
            StopXiService(false);
            DisposeResources();
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Preview mode closes with no teardown at all. Once _allowExit is true, for example during
        /// the shutdown started by RequestFullExit, the close goes ahead untouched. Otherwise a
        /// running service or an unfinished initialization turns the close into a hide-to-tray.
        /// With neither of those, the close performs the same teardown as a full exit, minus
        /// killing any processes.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (_previewMode) return;
            if (!_allowExit)
            {
                if (IsServerRunning() || _isInitializing)
                {
                    e.Cancel = true;
                    MinimizeToTray();
                }
                else
                {
                    _allowExit = true;
                    try { _showEvent.Set(); } catch { }
                    DisposeResources();
                    System.Windows.Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// Parses a "#RRGGBB" string into a new brush on each call. For example, "#1E293B" becomes
        /// a solid dark slate brush.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush BrushFromHex(string hex)
        {
            return (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Runs the gradient diagonally from the top-left corner (c1) to the bottom-right corner
        /// (c2).
        /// </summary>
        private static System.Windows.Media.LinearGradientBrush CreateLinearBrush(string c1, string c2)
        {
            System.Windows.Media.LinearGradientBrush brush = new System.Windows.Media.LinearGradientBrush();
            brush.StartPoint = new Point(0, 0);
            brush.EndPoint = new Point(1, 1);
            brush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c1), 0));
            brush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c2), 1));
            return brush;
        }

        // ================= 环境与 Python 加载 =================
        private void LoadPythonList(string selectPath)
        {
            // Refills the combo box from the candidates found under _root and selects the one
            // whose path matches selectPath, ignoring case. If none matches, index 0 is selected,
            // and if several match, the last one wins. When the selected interpreter lacks wxauto,
            // wxauto mode is switched off to match. An empty list leaves no selection.
            List<PythonCandidate> list = PythonLocator.Discover(_root);
            _cmbPython.Items.Clear();
            int selIndex = 0;
            for (int i = 0; i < list.Count; i++)
            {
                _cmbPython.Items.Add(list[i]);
                if (!string.IsNullOrEmpty(selectPath) && string.Equals(list[i].ExePath, selectPath, StringComparison.OrdinalIgnoreCase)) selIndex = i;
            }
            if (_cmbPython.Items.Count > 0)
            {
                _cmbPython.SelectedIndex = selIndex;
                PythonCandidate sel = _cmbPython.SelectedItem as PythonCandidate;
                if (sel != null && !sel.HasWxauto && _useWxauto)
                {
                    _useWxauto = false;
                    UpdateModeSegmentVisuals();
                }
            }
        }

        /// <summary>
        /// The filter only accepts files named python.exe. After the choice is pinned, the list is
        /// reloaded with it preselected; if discovery does not return that path, the first
        /// candidate is selected instead.
        /// </summary>
        private void OnBrowsePython()
        {
            using (Forms.OpenFileDialog dlg = new Forms.OpenFileDialog())
            {
                dlg.Title = "选择已安装 wxautox4 的 python.exe";
                dlg.Filter = "Python 解释器 (python.exe)|python.exe";
                if (dlg.ShowDialog() == Forms.DialogResult.OK && File.Exists(dlg.FileName))
                {
                    PythonLocator.SavePinnedPython(_root, dlg.FileName);
                    LoadPythonList(dlg.FileName);
                    RefreshEnvironmentStatus();
                    AppendLog("已锁定自定义 Python 环境: " + dlg.FileName, "ok");
                }
            }
        }

        private bool IsServerRunning()
        {
            return _serverProc != null && !_serverProc.HasExited;
        }

        /// <summary>
        /// Only integers from 1024 to 65535 are accepted, with surrounding spaces ignored. " 9001 "
        /// gives 9001, while "80" and "abc" both give 8000.
        /// </summary>
        private int GetPort()
        {
            int p;
            if (int.TryParse(_txtPort.Text.Trim(), out p) && p >= 1024 && p <= 65535) return p;
            return 8000;
        }

        /// <summary>
        /// Readiness here means only that the database file exists. Its contents are not checked.
        /// </summary>
        private bool HasSqliteReady()
        {
            return File.Exists(System.IO.Path.Combine(_root, "data", "wxbot.db"));
        }

        private bool HasQdrantReady()
        {
            return HasAnyEntry(System.IO.Path.Combine(_root, "data", "qdrant"));
        }

        /// <summary>
        /// Both folders must qualify. The sparse folder needs a file ending in config.json, and the
        /// reranker folder needs a file ending in .onnx.
        /// </summary>
        private bool HasModelsReady()
        {
            string sparse = System.IO.Path.Combine(_root, "data", "models", "sparse");
            string reranker = System.IO.Path.Combine(_root, "data", "models", "reranker");
            return HasCompletedModelIn(sparse, "config.json") && HasCompletedModelIn(reranker, ".onnx");
        }

        /// <summary>
        /// Searches every subfolder. Any file ending in .ms_ready makes the folder count as ready,
        /// whatever the suffix. Otherwise a file must end in markerSuffix and its full path must
        /// not contain ".chunks_". For example, model.onnx counts, but x.chunks_3\model.onnx does
        /// not. Any IO error while listing gives false.
        /// </summary>
        private static bool HasCompletedModelIn(string dir, string markerSuffix)
        {
            if (!Directory.Exists(dir)) return false;
            try
            {
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // .ms_ready 标记 或 完整的核心文件（非分片、非未完成下载）
                    if (f.EndsWith(".ms_ready", StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (f.EndsWith(markerSuffix, StringComparison.OrdinalIgnoreCase) &&
                        !f.Contains(".chunks_") &&
                        !f.EndsWith(".incomplete", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True only when the database file, the vector store folder and both model folders all
        /// pass their checks.
        /// </summary>
        private bool AreModelsAndDbInitialized()
        {
            return HasSqliteReady() && HasQdrantReady() && HasModelsReady();
        }

        /// <summary>
        /// Any file or subfolder counts as an entry. A missing or unreadable folder counts as
        /// empty.
        /// </summary>
        private static bool HasAnyEntry(string dir)
        {
            if (!Directory.Exists(dir)) return false;
            try { return Directory.GetFileSystemEntries(dir).Length > 0; } catch { return false; }
        }

        /// <summary>
        /// True when at least one process with either of the two names is running. An error during
        /// enumeration counts as not running.
        /// </summary>
        private static bool IsWechatRunning()
        {
            try
            {
                return Process.GetProcessesByName("WeChat").Length > 0 || Process.GetProcessesByName("Weixin").Length > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Recomputes every status indicator and button from scratch on the UI thread. It reads the
        /// disk, lists processes and inspects the licence on each call. The service card follows
        /// this priority: initializing first, then running and listening, then running only, then
        /// stopped.
        /// </summary>
        private void RefreshEnvironmentStatus()
        {
            bool running = IsServerRunning();
            int port = GetPort();

            if (_isInitializing)
            {
                _kpiServiceVal.Text = "正在初始化";
                _kpiServiceSub.Text = "正在后台配置依赖与本地 AI 模型…";
                SetPill(_kpiServicePill, _kpiServicePillText, "执行中", "#E0F2FE", "#0369A1");
                _sideStatusDot.Background = BrushFromHex("#38BDF8");
                _txtSideStatus.Text = "正在初始化环境…";
            }
            else if (running && _serverListening)
            {
                _kpiServiceVal.Text = "运行值守中";
                _kpiServiceSub.Text = string.Format("本地监听 127.0.0.1:{0}", port);
                SetPill(_kpiServicePill, _kpiServicePillText, "在线", "#DCFCE7", "#15803D");
                _sideStatusDot.Background = BrushFromHex("#10B981");
                _txtSideStatus.Text = string.Format("运行中 · :{0}", port);
            }
            else if (running)
            {
                _kpiServiceVal.Text = "正在启动…";
                _kpiServiceSub.Text = "正在验证授权并加载加密内核";
                SetPill(_kpiServicePill, _kpiServicePillText, "启动中", "#FEF3C7", "#B45309");
                _sideStatusDot.Background = BrushFromHex("#F59E0B");
                _txtSideStatus.Text = "正在启动内核…";
            }
            else
            {
                // Once the process is gone, the listening flag is cleared so that a stale true
                // cannot make SyncWorkbenchViewState load the workbench.
                _serverListening = false; // 强制同步状态
                _kpiServiceVal.Text = "待机未启动";
                _kpiServiceSub.Text = "点击下方「启动 XiaoYuChat 服务」一键拉起";
                SetPill(_kpiServicePill, _kpiServicePillText, "未启动", "#F1F5F9", "#475569");
                _sideStatusDot.Background = BrushFromHex("#64748B");
                _txtSideStatus.Text = "服务待机中";
            }

            _wbOnlineDot.Visibility = (running && _serverListening) ? Visibility.Visible : Visibility.Collapsed;

            bool wechatOk = IsWechatRunning();
            _kpiWechatVal.Text = wechatOk ? "已登录运行" : "未检测到微信";
            _kpiWechatSub.Text = wechatOk ? "请保持桌面微信主窗口打开可见" : "真机值守前请先打开电脑版微信";
            SetPill(_kpiWechatPill, _kpiWechatPillText, wechatOk ? "已就绪" : "待打开", wechatOk ? "#DCFCE7" : "#FEF3C7", wechatOk ? "#15803D" : "#B45309");

            // The interpreter counts only if one is selected and its file still exists. The
            // dependency and wxauto flags count only when that holds.
            PythonCandidate pc = _cmbPython.SelectedItem as PythonCandidate;
            bool pyValid = (pc != null && File.Exists(pc.ExePath));
            bool depsOk = (pyValid && pc.HasCoreDeps);
            bool wxautoOk = (pyValid && pc.HasWxauto);
            bool dbOk = HasSqliteReady();
            bool qdrantOk = HasQdrantReady();
            bool modelsOk = HasModelsReady();

            // 授权状态
            LocalLicenseStatus lic = LicenseLocalHelper.InspectLocalLicense(_root);
            if (_txtLicenseSummary != null)
            {
                if (lic.IsValid)
                {
                    _txtLicenseSummary.Text = string.Format("✓ 已激活（{0} · {1}）  |  本机机器码：{2}", lic.Customer, lic.ExpiresAt, lic.MachineCode);
                    _txtLicenseSummary.Foreground = BrushFromHex("#047857");
                }
                else
                {
                    _txtLicenseSummary.Text = string.Format("未激活（付费激活后可一键自动激活 wxautox4）  |  本机机器码：{0}", lic.MachineCode);
                    _txtLicenseSummary.Foreground = BrushFromHex("#B45309");
                }
            }

            // 后台探测 wxautox4 的激活状态（每个解释器只探测一次）
            if (wxautoOk && !_previewMode && !_isInitializing && !_isCheckingWxautoAct)
            {
                if (!string.Equals(_wxautoCheckedPyExe, pc.ExePath, System.StringComparison.OrdinalIgnoreCase))
                {
                    TriggerAsyncWxautoActivationProbe(pc.ExePath);
                }
            }
            // A cache that is still null, meaning no probe has finished, counts as not activated.
            bool wxautoActivated = wxautoOk && (_wxautoActivatedCache ?? false) == true;

            // Six checks decide the model card: the interpreter, dependencies, wxauto, the
            // database, the vector store and the models. Activation status is not part of it.
            bool allReady = pyValid && depsOk && wxautoOk && dbOk && qdrantOk && modelsOk;
            _kpiModelVal.Text = allReady ? "全部就绪" : "待一键初始化";
            _kpiModelSub.Text = allReady ? "离线直读模式 · 上传知识库秒入库" : "首次请点「一键初始化环境与模型」";
            SetPill(_kpiModelPill, _kpiModelPillText, allReady ? "离线秒启" : "建议初始化", allReady ? "#DCFCE7" : "#FFEDD5", allReady ? "#15803D" : "#C2410C");

            _envAlertDot.Visibility = allReady ? Visibility.Collapsed : Visibility.Visible;

            if (_chkPythonStatus != null) SetCheckText(_chkPythonStatus, pyValid, "已就绪 ✓", "未安装（初始化自动下载）");
            SetCheckText(_chkDepsStatus, depsOk, "已安装 ✓", "待自动补齐");
            // 已安装但未激活时以橙色提示
            if (wxautoActivated)
            {
                SetCheckText(_chkWxautoStatus, true, "已安装并激活 ✓", "");
            }
            else if (wxautoOk)
            {
                // While the cache is null the label says the check is in progress; once it is
                // false the label shows that activation is still pending.
                _chkWxautoStatus.Text = (_wxautoActivatedCache == null) ? "已安装（检测激活状态…）" : "已安装 · 待付费自动激活";
                _chkWxautoStatus.Foreground = BrushFromHex("#D97706");
            }
            else
            {
                SetCheckText(_chkWxautoStatus, false, "", "未安装（初始化自动下载并激活）");
            }
            SetCheckText(_chkSqliteStatus, dbOk, "表结构已就绪 ✓", "待初始化");
            SetCheckText(_chkQdrantStatus, qdrantOk, "混合检索集合已建 ✓", "待初始化");
            SetCheckText(_chkModelsStatus, modelsOk, "三大模型已缓存 ✓", "待下载预热（约 1.2GB）");

            if (running)
            {
                _txtToggleStartLabel.Text = "停止 XiaoYuChat 服务";
                _icoToggleStart.Data = System.Windows.Media.Geometry.Parse("M 4,4 L 12,4 L 12,12 L 4,12 Z");
                _btnToggleStart.Background = CreateLinearBrush("#EF4444", "#DC2626");
            }
            else
            {
                _txtToggleStartLabel.Text = "启动 XiaoYuChat 服务";
                _icoToggleStart.Data = System.Windows.Media.Geometry.Parse("M 4,2.5 L 13.5,8 L 4,13.5 Z");
                _btnToggleStart.Background = CreateLinearBrush("#10B981", "#059669");
            }

            // While the service runs, initialization and every control that changes the
            // interpreter or the port are locked. The toggle button is locked only during
            // initialization.
            _btnToggleStart.IsEnabled = !_isInitializing;
            _btnQuickInit.IsEnabled = !running;
            _btnRunInit.IsEnabled = !running;
            _btnQuickInit.ToolTip = _isInitializing ? "点击可随时安全中止（已下分片自动保留断点续传）" : "一键补齐依赖、建库并高速下载本地模型";
            _btnRunInit.Content = _isInitializing ? "中止初始化（保留断点）" : "立即执行一键初始化";
            _btnOpenUi.IsEnabled = (running && _serverListening);
            _btnWbStartNow.IsEnabled = (!_isInitializing && !running);
            _cmbPython.IsEnabled = (!_isInitializing && !running);
            _btnBrowsePy.IsEnabled = (!_isInitializing && !running);
            _btnRescanPy.IsEnabled = (!_isInitializing && !running);
            _txtPort.IsEnabled = (!_isInitializing && !running);

            // The dashboard progress bar and banner cover both initialization and a
            // started-but-not-yet-listening service. The environment progress bar covers
            // initialization only. When neither case applies, the banner keeps its old text, but
            // it is hidden.
            bool showProgress = _isInitializing || (running && !_serverListening);
            _dashProgress.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            _envProgress.Visibility = _isInitializing ? Visibility.Visible : Visibility.Collapsed;
            _txtBusyBanner.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            if (_isInitializing)
            {
                _txtBusyBanner.Text = "正在后台静默初始化依赖、数据库与本地模型（无黑框），请留意下方实时进度…";
            }
            else if (running && !_serverListening)
            {
                _txtBusyBanner.Text = "正在拉起本地加密引擎，端口就绪后将自动切换至内置「运营工作台与模型配置」页面…";
            }
        }

        /// <summary>
        /// Restyles one status pill in place, given the pill border, its label, the new text and
        /// two hex colours.
        /// </summary>
        private static void SetPill(Border border, TextBlock label, string text, string bgHex, string fgHex)
        {
            border.Background = BrushFromHex(bgHex);
            label.Text = text;
            label.Foreground = BrushFromHex(fgHex);
        }

        /// <summary>
        /// Green shows the ok text, amber shows the pending text.
        /// </summary>
        private static void SetCheckText(TextBlock tb, bool ok, string okText, string pendingText)
        {
            tb.Text = ok ? okText : pendingText;
            tb.Foreground = ok ? BrushFromHex("#059669") : BrushFromHex("#D97706");
        }

        /// <summary>
        /// _initProc is copied first because the runner thread sets it to null when the child
        /// exits. The tree is killed without disposing it, since the runner's using block disposes
        /// it. The kill ends the runner's WaitForExit, so the runner then returns the exit code.
        /// </summary>
        private void CancelInitialization()
        {
            Process p = _initProc;
            if (p != null)
            {
                AppendLog("正在安全中止初始化任务（已完成的模型分片将保留在本地，下次可断点续传）...", "warn");
                KillProcessTree(p, false);
            }
        }

        /// <summary>
        /// The busy flag and the probed path are set on the calling thread before the thread
        /// starts, so a refresh in the meantime cannot start a second probe. Any exception in the
        /// probe counts as not activated. After the cache is stored and the flag cleared, the
        /// status view is refreshed on the UI thread.
        /// </summary>
        private void TriggerAsyncWxautoActivationProbe(string pyExe)
        {
            _isCheckingWxautoAct = true;
            _wxautoCheckedPyExe = pyExe;
            new Thread(() =>
            {
                bool act = false;
                try { act = BootstrapManager.IsWxautox4Activated(pyExe, _root); } catch { }
                _wxautoActivatedCache = act;
                _isCheckingWxautoAct = false;
                try { Window.Dispatcher.BeginInvoke((Action)(() => RefreshEnvironmentStatus())); } catch { }
            })
            { IsBackground = true }.Start();
        }
    }
}
