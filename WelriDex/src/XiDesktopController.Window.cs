/*
 * Builds and drives the main desktop window. The constructor parses the window from XAML, resolves
 * its named elements into fields and wires handlers. Outside preview mode it also sets up the
 * tray, a single-instance listener and a two-second status poll. Navigation goes through
 * SelectTab, which records the active tab, shows one of four views, sets the header texts and then
 * reapplies the layout. ApplyResponsiveLayout reads that tab and the window size to choose sidebar
 * width, margins and stacked or side-by-side arrangements, and it runs on every resize and tab
 * change. Handlers share fields such as _useWxauto, the Python check cache and _logEntries with
 * the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WinForms = System.Windows.Forms;

namespace WelriDex
{
    internal sealed partial class XiDesktopController
    {
        /// <summary>
        /// Every log entry kept in memory; the copy button reads it in order and the clear button
        /// empties it together with both log views.
        /// </summary>
        private readonly List<LogEntry> _logEntries = new List<LogEntry>();
        /// <summary>
        /// Chosen connection mode, true by default; the two mode buttons flip it only while no
        /// initialization or server run is active, so the mode cannot change mid-run.
        /// </summary>
        private bool _useWxauto = true;
        /// <summary>
        /// Key of the visible tab; ApplyResponsiveLayout reads it, so SelectTab must set it before
        /// the layout is recomputed.
        /// </summary>
        private string _activeTab = "dashboard";
        private string _logFilter = "all";
        /// <summary>
        /// Python executable the wxauto check last ran against; the rescan button and a new combo
        /// selection reset it to empty, together with _wxautoActivatedCache, so the next status
        /// refresh checks again.
        /// </summary>
        private string _wxautoCheckedPyExe = "";

        public Window Window { get; private set; }

        /// <summary>
        /// Convenience overload that never auto-starts the service; it forwards false to the full
        /// constructor.
        /// </summary>
        public XiDesktopController(string root, string showEventName, bool previewMode)
            : this(root, showEventName, previewMode, false)
        {
        }

        /// <summary>
        /// Sets up the whole window in a fixed order; autoStartService is only passed on to the
        /// updater at the very end, after the UI and the first log lines exist.
        /// </summary>
        public XiDesktopController(string root, string showEventName, bool previewMode, bool autoStartService)
        {
            _root = root;
            _previewMode = previewMode;
            // A named, auto-reset wait handle that starts unsignaled; because it has a name,
            // another process can open the same handle by that name.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, showEventName);

            // Runs before any UI is created, so it takes effect before the status checks below
            // run.
            EnvBootstrap.EnsureEnvFile(_root);

            // The window is created from a XAML string, not compiled markup, so every element is
            // later found by name with FindName.
            Window = (Window)XamlReader.Parse(MAIN_WINDOW_XAML);
            // Must follow parsing, since it reads the Width, Height and minimum sizes given in the
            // XAML.
            ClampInitialWindowToWorkArea();
            // Fills the element fields; everything below, including the workbench host that needs
            // _wbHostContainer and all event wiring, depends on these fields being set first.
            BindElements();
            BindUpdateElements();
            _workbenchHost = new EmbeddedWorkbenchHost(_root, _wbHostContainer, AppendLogSafe);

            ApplyWindowIcon();
            WireEvents();
            WireUpdateEvents();

            // Preview mode skips the tray icon and the single-instance listener.
            if (!_previewMode)
            {
                SetupTrayIcon();
                StartSingleInstanceListener();
            }

            // Initial state is applied in order: Python list, mode button look, dashboard tab,
            // environment check, then a layout pass for the starting size.
            LoadPythonList(null);
            UpdateModeSegmentVisuals();
            SelectTab("dashboard");
            RefreshEnvironmentStatus();
            ApplyResponsiveLayout(Window.Width, Window.Height);

            // The status poll runs on the dispatcher, so RefreshEnvironmentStatus is called on the
            // UI thread every two seconds; preview mode never starts it.
            if (!_previewMode)
            {
                _statusTimer = new DispatcherTimer();
                _statusTimer.Interval = TimeSpan.FromSeconds(2);
                _statusTimer.Tick += delegate { RefreshEnvironmentStatus(); };
                _statusTimer.Start();
            }

            AppendLog("小语Chat 一体化桌面客户端 v" + AppBuildInfo.Version + " 已就绪（模型配置/知识库/会话监控/在线无损更新全部内置）。", "ok");
            // Which hint is logged depends on whether the databases and models already count as
            // ready.
            if (!AreModelsAndDbInitialized())
            {
                AppendLog("首次使用建议先点击「一键初始化环境与模型」，提前准备好全部数据库与离线 AI 引擎。", "warn");
            }
            else
            {
                AppendLog("检测到本地数据库、Qdrant 向量索引与离线模型均已就绪，点击「启动小语Chat 服务」立即进入内置运营工作台。", "ok");
            }

            // Last step, after the window, handlers and log are ready.
            InitAutoUpdater(autoStartService);
        }

        /// <summary>
        /// Shrinks the starting size so the window fits inside the desktop work area with a
        /// 36-pixel margin, never below the window's minimum size. Example: a work area of 1366 by
        /// 728 and a window of 1200 by 800 keeps the width (1200 is not above 1330) and cuts the
        /// height to 692, unless MinHeight is larger. Any failure is ignored and the XAML size
        /// stays.
        /// </summary>
        private void ClampInitialWindowToWorkArea()
        {
            try
            {
                Rect workArea = SystemParameters.WorkArea;
                // A work area with zero width or height is skipped, so the size is never clamped
                // against a zero area.
                if (workArea.Width > 0 && workArea.Height > 0)
                {
                    if (Window.Width > workArea.Width - 36)
                    {
                        Window.Width = Math.Max(Window.MinWidth, workArea.Width - 36);
                    }
                    if (Window.Height > workArea.Height - 36)
                    {
                        Window.Height = Math.Max(Window.MinHeight, workArea.Height - 36);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the icon tied to the entry executable as the window icon; if the entry assembly,
        /// its path or the icon cannot be read, the exception is swallowed and the window keeps its
        /// default icon.
        /// </summary>
        private void ApplyWindowIcon()
        {
            try
            {
                string exePath = System.Reflection.Assembly.GetEntryAssembly().Location;
                System.Drawing.Icon sysIcon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (sysIcon != null)
                {
                    // Converts the GDI icon handle into a WPF bitmap over its full area.
                    Window.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        sysIcon.Handle,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up each named element and stores it in a field. FindName returns null for a name
        /// it cannot find, and that null only surfaces later, when the field is used. An element
        /// whose type differs from the cast throws InvalidCastException here, which aborts the
        /// constructor.
        /// </summary>
        private void BindElements()
        {
            _rootOuterBorder = (Border)Window.FindName("RootOuterBorder");
            _colSidebar = (ColumnDefinition)Window.FindName("ColSidebar");
            _brandHeader = (StackPanel)Window.FindName("BrandHeader");
            _brandTextPanel = (StackPanel)Window.FindName("BrandTextPanel");
            _navSectionTitle = (TextBlock)Window.FindName("NavSectionTitle");
            _navTextDashboard = (TextBlock)Window.FindName("NavTextDashboard");
            _navTextWorkbench = (TextBlock)Window.FindName("NavTextWorkbench");
            _navTextEnv = (TextBlock)Window.FindName("NavTextEnv");
            _navTextLogs = (TextBlock)Window.FindName("NavTextLogs");
            _sideStatusCard = (Border)Window.FindName("SideStatusCard");
            _txtSideStatus = (TextBlock)Window.FindName("TxtSideStatus");
            _txtSideDocs = (TextBlock)Window.FindName("TxtSideDocs");
            _txtSideTray = (TextBlock)Window.FindName("TxtSideTray");
            _txtSideExit = (TextBlock)Window.FindName("TxtSideExit");
            _btnWinMax = (Button)Window.FindName("BtnWinMax");
            _icoWinMax = (Path)Window.FindName("IcoWinMax");
            _workbenchTopActions = (StackPanel)Window.FindName("WorkbenchTopActions");
            _workspaceContainer = (Grid)Window.FindName("WorkspaceContainer");
            _kpiGrid = (UniformGrid)Window.FindName("KpiGrid");
            _kpiCard1 = (Border)Window.FindName("KpiCard1");
            _kpiCard2 = (Border)Window.FindName("KpiCard2");
            _kpiCard3 = (Border)Window.FindName("KpiCard3");
            _miniLogCard = (Border)Window.FindName("MiniLogCard");
            _heroTopGrid = (Grid)Window.FindName("HeroTopGrid");
            _heroControlsPanel = (StackPanel)Window.FindName("HeroControlsPanel");
            _pySelectGrid = (Grid)Window.FindName("PySelectGrid");
            _pyBtnPanel = (StackPanel)Window.FindName("PyBtnPanel");
            _envHeaderGrid = (Grid)Window.FindName("EnvHeaderGrid");
            _navDashboard = (Button)Window.FindName("NavDashboard");
            _navWorkbench = (Button)Window.FindName("NavWorkbench");
            _navEnv = (Button)Window.FindName("NavEnv");
            _navLogs = (Button)Window.FindName("NavLogs");
            _envAlertDot = (Border)Window.FindName("EnvAlertDot");
            _wbOnlineDot = (Border)Window.FindName("WbOnlineDot");
            _viewDashboard = (FrameworkElement)Window.FindName("ViewDashboard");
            _viewWorkbench = (Grid)Window.FindName("ViewWorkbench");
            _wbHostContainer = (Grid)Window.FindName("WbHostContainer");
            _wbEmptyOverlay = (Border)Window.FindName("WbEmptyOverlay");
            _wbEmptyTitle = (TextBlock)Window.FindName("WbEmptyTitle");
            _wbEmptyDesc = (TextBlock)Window.FindName("WbEmptyDesc");
            _btnWbStartNow = (Button)Window.FindName("BtnWbStartNow");
            _btnWbExternalFallback = (Button)Window.FindName("BtnWbExternalFallback");
            _viewEnv = (FrameworkElement)Window.FindName("ViewEnv");
            _viewLogs = (FrameworkElement)Window.FindName("ViewLogs");
            _txtHeaderTitle = (TextBlock)Window.FindName("TxtHeaderTitle");
            _txtHeaderSub = (TextBlock)Window.FindName("TxtHeaderSub");
            _sideStatusDot = (Border)Window.FindName("SideStatusDot");

            // Each KPI card has a value text, a sub text and a coloured pill with its own label.
            _kpiServiceVal = (TextBlock)Window.FindName("KpiServiceVal");
            _kpiServiceSub = (TextBlock)Window.FindName("KpiServiceSub");
            _kpiServicePill = (Border)Window.FindName("KpiServicePill");
            _kpiServicePillText = (TextBlock)Window.FindName("KpiServicePillText");

            _kpiWechatVal = (TextBlock)Window.FindName("KpiWechatVal");
            _kpiWechatSub = (TextBlock)Window.FindName("KpiWechatSub");
            _kpiWechatPill = (Border)Window.FindName("KpiWechatPill");
            _kpiWechatPillText = (TextBlock)Window.FindName("KpiWechatPillText");

            _kpiModelVal = (TextBlock)Window.FindName("KpiModelVal");
            _kpiModelSub = (TextBlock)Window.FindName("KpiModelSub");
            _kpiModelPill = (Border)Window.FindName("KpiModelPill");
            _kpiModelPillText = (TextBlock)Window.FindName("KpiModelPillText");

            _btnModeWxauto = (Button)Window.FindName("BtnModeWxauto");
            _btnModeMock = (Button)Window.FindName("BtnModeMock");

            _txtPort = (TextBox)Window.FindName("TxtPort");
            _btnToggleStart = (Button)Window.FindName("BtnToggleStart");
            _txtToggleStartLabel = (TextBlock)Window.FindName("TxtToggleStartLabel");
            _icoToggleStart = (Path)Window.FindName("IcoToggleStart");
            _btnOpenUi = (Button)Window.FindName("BtnOpenUi");
            _btnQuickInit = (Button)Window.FindName("BtnQuickInit");
            _dashProgress = (ProgressBar)Window.FindName("DashProgress");
            _txtBusyBanner = (TextBlock)Window.FindName("TxtBusyBanner");

            _cmbPython = (ComboBox)Window.FindName("CmbPython");
            _btnBrowsePy = (Button)Window.FindName("BtnBrowsePy");
            _btnRescanPy = (Button)Window.FindName("BtnRescanPy");
            _btnRunInit = (Button)Window.FindName("BtnRunInit");
            _envProgress = (ProgressBar)Window.FindName("EnvProgress");
            _txtLicenseSummary = (TextBlock)Window.FindName("TxtLicenseSummary");
            _btnCopyMachineCode = (Button)Window.FindName("BtnCopyMachineCode");
            _btnActivateLicense = (Button)Window.FindName("BtnActivateLicense");

            // One text per environment check, from Python through to the models.
            _chkPythonStatus = (TextBlock)Window.FindName("ChkPythonStatus");
            _chkDepsStatus = (TextBlock)Window.FindName("ChkDepsStatus");
            _chkWxautoStatus = (TextBlock)Window.FindName("ChkWxautoStatus");
            _chkSqliteStatus = (TextBlock)Window.FindName("ChkSqliteStatus");
            _chkQdrantStatus = (TextBlock)Window.FindName("ChkQdrantStatus");
            _chkModelsStatus = (TextBlock)Window.FindName("ChkModelsStatus");

            // The same log is shown in two places: a short view on the dashboard and a full view
            // on the logs tab.
            _rtbMiniLog = (RichTextBox)Window.FindName("RtbMiniLog");
            _rtbFullLog = (RichTextBox)Window.FindName("RtbFullLog");
            _btnFilterAll = (Button)Window.FindName("BtnFilterAll");
            _btnFilterWechat = (Button)Window.FindName("BtnFilterWechat");
            _btnFilterWarn = (Button)Window.FindName("BtnFilterWarn");
        }

        /// <summary>
        /// Attaches all window, title bar, navigation and control handlers. It uses the fields from
        /// BindElements and also looks some buttons up directly, so it must run after BindElements.
        /// </summary>
        private void WireEvents()
        {
            // Once the native handle exists, DWM attribute 33 is set to the value 2 for this
            // window; any failure, for example on a system without that attribute, is ignored.
            Window.SourceInitialized += delegate
            {
                try
                {
                    IntPtr hwnd = new WindowInteropHelper(Window).Handle;
                    int cornerPref = 2;
                    DwmSetWindowAttribute(hwnd, 33, ref cornerPref, Marshal.SizeOf(typeof(int)));
                }
                catch { }
            };

            // Every size change runs the layout again with the new size.
            Window.SizeChanged += (s, e) =>
            {
                ApplyResponsiveLayout(e.NewSize.Width, e.NewSize.Height);
            };

            // Keeps the maximize button and border in step with state changes from any source,
            // including the system menu and keyboard shortcuts.
            Window.StateChanged += delegate
            {
                UpdateMaximizeStateVisuals();
            };

            Window.Closing += OnWindowClosing;

            Border topDragBar = (Border)Window.FindName("TopDragBar");
            // The custom title bar handles a double-click as maximize or restore and a single
            // press as a window drag.
            topDragBar.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                if (e.ClickCount == 2)
                {
                    ToggleMaximize();
                }
                else if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // Dragging a maximized window first restores it and keeps the cursor at the
                    // same horizontal fraction of the window. Example: on a 1920-wide window with
                    // the cursor at x 960, the ratio is 0.5; after restoring to a width of 1200,
                    // Left becomes the cursor's screen X minus 600. Top is set 24 above the cursor
                    // and never below 0.
                    if (Window.WindowState == WindowState.Maximized)
                    {
                        Point mousePos = e.GetPosition(Window);
                        double ratio = Window.ActualWidth > 0 ? mousePos.X / Window.ActualWidth : 0.5;
                        Point screenPos = Window.PointToScreen(mousePos);
                        Window.WindowState = WindowState.Normal;
                        Window.Left = screenPos.X - Window.Width * ratio;
                        Window.Top = Math.Max(0, screenPos.Y - 24);
                    }
                    // DragMove throws when the left button is no longer pressed, so that exception
                    // is caught and ignored.
                    try
                    {
                        Window.DragMove();
                    }
                    catch { }
                }
            };

            Button btnWinTray = (Button)Window.FindName("BtnWinTray");
            btnWinTray.Click += delegate
            {
                MinimizeToTray();
            };

            Button btnWinMin = (Button)Window.FindName("BtnWinMin");
            btnWinMin.Click += delegate
            {
                Window.WindowState = WindowState.Minimized;
            };

            _btnWinMax.Click += delegate
            {
                ToggleMaximize();
            };

            Button btnWinClose = (Button)Window.FindName("BtnWinClose");
            btnWinClose.Click += delegate
            {
                Window.Close();
            };

            Button btnWbReload = (Button)Window.FindName("BtnWbReload");
            btnWbReload.Click += delegate { _workbenchHost.Reload(); };

            Button btnWbPopout = (Button)Window.FindName("BtnWbPopout");
            // Opens the same local address as the embedded workbench, built from the current port,
            // in an external window.
            btnWbPopout.Click += delegate { BrowserLauncher.OpenExternalWindow(string.Format("http://127.0.0.1:{0}", GetPort())); };

            _navDashboard.Click += delegate { SelectTab("dashboard"); };
            _navWorkbench.Click += delegate { SelectTab("workbench"); };
            _navEnv.Click += delegate { SelectTab("env"); };
            _navLogs.Click += delegate { SelectTab("logs"); };

            Button btnSideDocs = (Button)Window.FindName("BtnSideDocs");
            btnSideDocs.Click += delegate { OpenFolder(System.IO.Path.Combine(_root, "测试导入资料")); };

            Button btnSideTray = (Button)Window.FindName("BtnSideTray");
            btnSideTray.Click += delegate { MinimizeToTray(); };

            Button btnSideExit = (Button)Window.FindName("BtnSideExit");
            btnSideExit.Click += delegate { RequestFullExit(); };

            // Mode buttons do nothing while initialization runs or the server is up.
            _btnModeWxauto.Click += delegate
            {
                if (!_isInitializing && !IsServerRunning())
                {
                    _useWxauto = true;
                    UpdateModeSegmentVisuals();
                }
            };

            _btnModeMock.Click += delegate
            {
                if (!_isInitializing && !IsServerRunning())
                {
                    _useWxauto = false;
                    UpdateModeSegmentVisuals();
                }
            };

            // One button starts or stops the service, depending on whether the server is running
            // at the moment of the click.
            _btnToggleStart.Click += delegate
            {
                if (IsServerRunning())
                {
                    StopXiService(true);
                }
                else
                {
                    StartXiService();
                }
            };

            _btnOpenUi.Click += delegate { OpenEmbeddedWorkbench(); };
            _btnWbStartNow.Click += delegate { StartXiService(); };
            _btnWbExternalFallback.Click += delegate { BrowserLauncher.OpenExternalWindow(string.Format("http://127.0.0.1:{0}", GetPort())); };

            // This button and the one in the environment tab act the same: they cancel a running
            // initialization or else start a new one.
            _btnQuickInit.Click += delegate
            {
                if (_isInitializing)
                {
                    CancelInitialization();
                }
                else
                {
                    StartInitialization(false);
                }
            };

            Button dashJumpLogs = (Button)Window.FindName("BtnJumpLogs");
            dashJumpLogs.Click += delegate { SelectTab("logs"); };

            _btnBrowsePy.Click += delegate { OnBrowsePython(); };
            // Rescanning also clears the cached wxauto result so the environment status is checked
            // again against the new list.
            _btnRescanPy.Click += delegate { LoadPythonList(null); _wxautoCheckedPyExe = ""; _wxautoActivatedCache = null; RefreshEnvironmentStatus(); };
            _btnCopyMachineCode.Click += delegate
            {
                // The machine code is copied and also written in full into the log.
                string machineCode = LicenseLocalHelper.GetLocalMachineCode();
                System.Windows.Clipboard.SetText(machineCode);
                AppendLog("已复制本机机器码到剪贴板: " + machineCode + " ✓", "ok");
            };
            _btnActivateLicense.Click += delegate
            {
                // The status is refreshed only when the activation dialog returns true.
                if (ShowLicenseActivationDialog(false))
                {
                    RefreshEnvironmentStatus();
                }
            };
            _btnRunInit.Click += delegate
            {
                if (_isInitializing)
                {
                    CancelInitialization();
                }
                else
                {
                    StartInitialization(false);
                }
            };
            // Any change of the selected Python clears the cached wxauto result before the status
            // is refreshed.
            _cmbPython.SelectionChanged += delegate { _wxautoCheckedPyExe = ""; _wxautoActivatedCache = null; RefreshEnvironmentStatus(); };

            _btnFilterAll.Click += delegate { SetLogFilter("all"); };
            _btnFilterWechat.Click += delegate { SetLogFilter("wechat"); };
            _btnFilterWarn.Click += delegate { SetLogFilter("warn"); };

            Button openLogsDataDir = (Button)Window.FindName("BtnOpenDataDir");
            openLogsDataDir.Click += delegate { OpenFolder(System.IO.Path.Combine(_root, "data")); };

            Button copyLogsBtn = (Button)Window.FindName("BtnCopyLogs");
            // Copies each entry as "[time] message", one per line. When there are no entries,
            // nothing is copied and nothing is logged. The confirmation line is added after the
            // text is built, so it is not part of the copy.
            copyLogsBtn.Click += delegate
            {
                StringBuilder sb = new StringBuilder();
                foreach (LogEntry entry in _logEntries)
                {
                    sb.AppendFormat("[{0}] {1}{2}", entry.TimeText, entry.Message, Environment.NewLine);
                }
                if (sb.Length > 0)
                {
                    System.Windows.Clipboard.SetText(sb.ToString());
                    AppendLog("已复制全部运行日志到剪贴板 ✓", "ok");
                }
            };

            Button clearLogsBtn = (Button)Window.FindName("BtnClearLogs");
            // Clears the stored entries and both views together so they stay in step.
            clearLogsBtn.Click += delegate
            {
                _logEntries.Clear();
                _rtbMiniLog.Document.Blocks.Clear();
                _rtbFullLog.Document.Blocks.Clear();
            };
        }

        /// <summary>
        /// Flips between maximized and normal. It updates the visuals directly as well, although
        /// the StateChanged handler also does this.
        /// </summary>
        private void ToggleMaximize()
        {
            Window.WindowState = Window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            UpdateMaximizeStateVisuals();
        }

        /// <summary>
        /// In the maximized state the outer border gets 7 of padding and no border line, and the
        /// icon becomes two overlapping squares with a restore tooltip. In the normal state it has
        /// a 1-wide border and a single-square icon.
        /// </summary>
        private void UpdateMaximizeStateVisuals()
        {
            bool isMax = Window.WindowState == WindowState.Maximized;
            _rootOuterBorder.Padding = isMax ? new Thickness(7.0) : new Thickness(0.0);
            _rootOuterBorder.BorderThickness = isMax ? new Thickness(0.0) : new Thickness(1.0);
            _icoWinMax.Data = isMax
                ? Geometry.Parse("M 4,5.5 L 10.5,5.5 L 10.5,12 L 4,12 Z M 6,5.5 L 6,3.5 L 12.5,3.5 L 12.5,10 L 10.5,10")
                : Geometry.Parse("M 3,3 L 12,3 L 12,12 L 3,12 Z");
            _btnWinMax.ToolTip = isMax ? "还原窗口" : "最大化";
        }

        /// <summary>
        /// Public entry so code outside this class can force a layout pass for a given size.
        /// </summary>
        public void ForceResponsiveRefresh(double width, double height)
        {
            ApplyResponsiveLayout(width, height);
        }

        /// <summary>
        /// Recomputes sidebar, spacing and stacking from the window size and the active tab. Each
        /// breakpoint uses the content width, which is the window width minus the sidebar, with a
        /// floor of 360. Example on the dashboard: at a width of 1000 the sidebar is 224 and the
        /// content is 776, so everything stays side by side; at 900 the content is 676, so the hero
        /// controls (below 760) and the Python buttons (below 680) stack, but the environment
        /// header (660 or more) does not.
        /// </summary>
        private void ApplyResponsiveLayout(double winW, double winH)
        {
            // NaN or a non-positive size falls back to the window's set Width or Height.
            if (double.IsNaN(winW) || winW <= 0) winW = Window.Width;
            if (double.IsNaN(winH) || winH <= 0) winH = Window.Height;

            // The workbench tab always uses the narrow sidebar to give the embedded page room;
            // other tabs use it only below a width of 880.
            bool compactSidebar = (_activeTab == "workbench") || winW < 880;

            // 1) Adapt Left Sidebar width and items visibility
            _colSidebar.Width = new GridLength(compactSidebar ? 68 : 224);
            Visibility txtVisible = compactSidebar ? Visibility.Collapsed : Visibility.Visible;
            _brandTextPanel.Visibility = txtVisible;
            _navSectionTitle.Visibility = txtVisible;
            _navTextDashboard.Visibility = txtVisible;
            _navTextWorkbench.Visibility = txtVisible;
            _navTextEnv.Visibility = txtVisible;
            _navTextLogs.Visibility = txtVisible;
            _txtSideStatus.Visibility = txtVisible;
            // This text may still be null here, so it is checked before use.
            if (_txtSideUpdate != null) _txtSideUpdate.Visibility = txtVisible;
            _txtSideDocs.Visibility = txtVisible;
            _txtSideTray.Visibility = txtVisible;
            _txtSideExit.Visibility = txtVisible;

            // Center brand icon beautifully in collapsed mode
            _brandHeader.Margin = compactSidebar ? new Thickness(14, 18, 0, 14) : new Thickness(20, 22, 18, 18);
            _sideStatusCard.Padding = compactSidebar ? new Thickness(0, 10, 0, 10) : new Thickness(12, 10, 12, 10);

            // 2) Adapt spacing
            double contentWidth = Math.Max(360, winW - (compactSidebar ? 68 : 224));
            // The workbench view fills the whole content area with no margin.
            if (_activeTab == "workbench")
            {
                _workspaceContainer.Margin = new Thickness(0);
            }
            else
            {
                // Other tabs get tighter margins when the content is under 700 wide or the window
                // is under 580 high.
                bool compactSpace = contentWidth < 700 || winH < 580;
                _workspaceContainer.Margin = compactSpace ? new Thickness(16, 14, 16, 14) : new Thickness(24, 20, 24, 20);
            }

            // 3) KPI Grid adapts: 3 cols (wide) or 1 col (narrow)
            bool kpiIsStacked = contentWidth < 540;
            _kpiGrid.Columns = kpiIsStacked ? 1 : 3;
            // When stacked, the cards are separated by bottom margins; side by side, they share a
            // horizontal gap split across the three cards.
            if (kpiIsStacked)
            {
                _kpiCard1.Margin = new Thickness(0, 0, 0, 10);
                _kpiCard2.Margin = new Thickness(0, 0, 0, 10);
                _kpiCard3.Margin = new Thickness(0, 0, 0, 0);
            }
            else
            {
                _kpiCard1.Margin = new Thickness(0, 0, 10, 0);
                _kpiCard2.Margin = new Thickness(5, 0, 5, 0);
                _kpiCard3.Margin = new Thickness(10, 0, 0, 0);
            }

            // 4) Quick Controls Panel moves down gracefully if width < 760
            bool heroIsStacked = contentWidth < 760;
            Grid.SetRow(_heroControlsPanel, heroIsStacked ? 1 : 0);
            Grid.SetColumn(_heroControlsPanel, heroIsStacked ? 0 : 1);
            _heroControlsPanel.HorizontalAlignment = heroIsStacked ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            _heroControlsPanel.Margin = heroIsStacked ? new Thickness(0, 12, 0, 0) : new Thickness(14, 0, 0, 0);
            // While stacked, the second column is set to width 0, so the panel in row 1, column 0
            // can use the full width.
            _heroTopGrid.ColumnDefinitions[1].Width = heroIsStacked ? new GridLength(0) : GridLength.Auto;

            // 5) Python Selection elements stack gracefully
            bool pyIsStacked = contentWidth < 680;
            Grid.SetRow(_pyBtnPanel, pyIsStacked ? 1 : 0);
            Grid.SetColumn(_pyBtnPanel, pyIsStacked ? 0 : 1);
            _pyBtnPanel.Margin = pyIsStacked ? new Thickness(0, 10, 0, 0) : new Thickness(10, 0, 0, 0);
            _pySelectGrid.ColumnDefinitions[1].Width = pyIsStacked ? new GridLength(0) : GridLength.Auto;

            // 6) Env Header elements stack
            bool envIsStacked = contentWidth < 660;
            Grid.SetRow(_btnRunInit, envIsStacked ? 1 : 0);
            Grid.SetColumn(_btnRunInit, envIsStacked ? 0 : 1);
            _btnRunInit.HorizontalAlignment = envIsStacked ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            _btnRunInit.Margin = envIsStacked ? new Thickness(0, 12, 0, 0) : new Thickness(14, 0, 0, 0);
            _envHeaderGrid.ColumnDefinitions[1].Width = envIsStacked ? new GridLength(0) : GridLength.Auto;

            // 7) Mini Log Card min height scaling
            double usedHeight = (kpiIsStacked ? 520 : 410) + (heroIsStacked ? 44 : 0);
            double allowedH = winH - usedHeight;
            _miniLogCard.MinHeight = 165;
            _miniLogCard.Height = allowedH > 185 ? allowedH : 185;
        }

        /// <summary>
        /// Any tab key other than the four known ones hides all four views, but still takes the
        /// final branch: it shows the logs header and rebuilds the full log.
        /// </summary>
        public void SelectTab(string tab)
        {
            _activeTab = tab;
            _viewDashboard.Visibility = tab == "dashboard" ? Visibility.Visible : Visibility.Collapsed;
            _viewWorkbench.Visibility = tab == "workbench" ? Visibility.Visible : Visibility.Collapsed;
            _viewEnv.Visibility = tab == "env" ? Visibility.Visible : Visibility.Collapsed;
            _viewLogs.Visibility = tab == "logs" ? Visibility.Visible : Visibility.Collapsed;

            StyleNavButton(_navDashboard, tab == "dashboard");
            StyleNavButton(_navWorkbench, tab == "workbench");
            StyleNavButton(_navEnv, tab == "env");
            StyleNavButton(_navLogs, tab == "logs");

            // The workbench toolbar shows only on the workbench tab and only while the server is
            // listening.
            _workbenchTopActions.Visibility = (tab == "workbench" && _serverListening) ? Visibility.Visible : Visibility.Collapsed;

            if (tab == "dashboard")
            {
                _txtHeaderTitle.Text = "总控台";
                _txtHeaderSub.Text = "一键启停本地引擎、切换微信连接模式与实时动态总览";
            }
            else if (tab == "workbench")
            {
                _txtHeaderTitle.Text = "运营工作台与模型配置";
                _txtHeaderSub.Text = "算力 API Key / 模型选择 · 知识库与 FAQ · 会话监控 · 客服试聊 · 策略风控 · 商业授权";
                // Syncs the workbench view's state with the service each time the workbench tab is
                // shown.
                SyncWorkbenchViewState();
            }
            else if (tab == "env")
            {
                _txtHeaderTitle.Text = "环境与本地模型库";
                _txtHeaderSub.Text = "选择 wxautox4 对应的 Python 环境并一次性预热数据库与三大离线 AI 模型";
            }
            else
            {
                _txtHeaderTitle.Text = "实时运行日志";
                _txtHeaderSub.Text = "无黑框后台流式输出，支持筛选微信消息收发与系统状态";
                // The full log view is rebuilt each time the logs tab is opened.
                RebuildFullLogView();
            }

            // ActualWidth and ActualHeight are 0 until the first layout pass, for example during
            // the constructor, so the set size is used then.
            ApplyResponsiveLayout(Window.ActualWidth > 0 ? Window.ActualWidth : Window.Width, Window.ActualHeight > 0 ? Window.ActualHeight : Window.Height);
        }
    }
}
