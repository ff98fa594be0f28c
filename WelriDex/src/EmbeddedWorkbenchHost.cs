/*
 * Shows the workbench web page inside a WPF Panel through a WebView2 control, with the browser
 * profile kept under data\webview2_cache. The browser environment is created lazily on the first
 * Navigate. _initializing, _initialized and _failed form a small state machine: during setup,
 * later Navigate calls only replace _pendingUrl; success navigates to the latest address; any
 * failure sets _failed for good. Setup continuations run on the scheduler captured in Navigate, so
 * Navigate must be called from the UI thread.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace WelriDex
{
    /// <summary>
    /// 工作台内嵌 Web 主渲染通道（WebView2）。
    /// 
    /// 设计要点：
    /// - 主方案：Microsoft WebView2 内核，用户数据目录落在项目 data/ 下（绿色化）。
    /// - 绝不扫描、绝不清理系统中任何其它浏览器的文件/缓存目录。
    /// - 系统未安装 WebView2 运行时（Win7 等）时静默降级：由调用方回退到独立窗口模式，
    ///   程序不弹报错、创建流程不受影响。
    /// - 始终只渲染当前新工作台；本类不做任何旧版备用 UI。
    /// </summary>
    internal sealed class EmbeddedWorkbenchHost
    {
        private readonly string _cacheDir;
        private readonly Panel _hostPanel;
        private readonly Action<string, string> _log;

        private WebView2 _webView;
        private bool _initialized;
        private bool _initializing;
        private bool _failed;
        /// <summary>
        /// Latest requested address; once setup finishes, only this one is loaded.
        /// </summary>
        private string _pendingUrl;

        public EmbeddedWorkbenchHost(string root, Panel hostPanel, Action<string, string> log)
        {
            _cacheDir = Path.Combine(root, "data", "webview2_cache");
            _hostPanel = hostPanel;
            _log = log;
        }

        /// <summary>检测系统是否已安装 WebView2 运行时，返回版本号；未安装返回空串（降级判定用）。</summary>
        public static string DetectRuntimeVersion()
        {
            try
            {
                // Null folder and options query the installed runtime; its absence throws, which
                // is reported as an empty string.
                return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch
            {
                return "";
            }
        }

        public bool IsFailed { get { return _failed; } }

        /// <summary>导航到工作台地址。首次调用时才初始化内核（延迟初始化，避免冷启动变慢）。</summary>
        public void Navigate(string url, Action<string> onError)
        {
            // Stored before any check, so a call made during setup still decides which page loads
            // once the core is ready.
            _pendingUrl = url;
            // _failed is never reset, so after one failure every Navigate goes straight to
            // onError.
            if (_failed)
            {
                if (onError != null) onError("当前系统未检测到 WebView2 内核组件");
                return;
            }

            if (_initialized && _webView != null && _webView.CoreWebView2 != null)
            {
                _webView.Visibility = Visibility.Visible;
                _webView.CoreWebView2.Navigate(url);
                return;
            }

            // A call that arrives during setup only updates _pendingUrl; its onError is never
            // called, because the continuations captured the first call's callback.
            if (_initializing) return;
            _initializing = true;

            try
            {
                if (!Directory.Exists(_cacheDir)) Directory.CreateDirectory(_cacheDir);

                if (_webView == null)
                {
                    _webView = new WebView2();
                    _webView.DefaultBackgroundColor = Color.FromArgb(244, 247, 250);
                    // Existing children are removed so the WebView2 is the panel's only content.
                    _hostPanel.Children.Clear();
                    _hostPanel.Children.Add(_webView);
                }

                // Captured here so both continuations can touch the control on the UI thread;
                // without a synchronization context this throws and lands in the catch below.
                var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                // Passing _cacheDir as the user data folder keeps the profile inside the project's
                // data folder.
                System.Threading.Tasks.Task<CoreWebView2Environment> createTask = CoreWebView2Environment.CreateAsync(null, _cacheDir, null);

                createTask.ContinueWith(delegate (System.Threading.Tasks.Task<CoreWebView2Environment> t)
                {
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        _initializing = false;
                        _failed = true;
                        string m = (t.Exception != null && t.Exception.InnerException != null)
                            ? t.Exception.InnerException.Message : "WebView2 环境初始化失败";
                        _log("内嵌视图初始化失败（已自动回退独立窗口模式）: " + m, "warn");
                        if (onError != null) onError(m);
                        return;
                    }

                    // Faulted and canceled tasks returned above, so reading t.Result here does not
                    // throw.
                    System.Threading.Tasks.Task ensureTask = _webView.EnsureCoreWebView2Async(t.Result);
                    ensureTask.ContinueWith(delegate (System.Threading.Tasks.Task t2)
                    {
                        _initializing = false;
                        if (t2.IsFaulted || t2.IsCanceled)
                        {
                            _failed = true;
                            string m2 = (t2.Exception != null && t2.Exception.InnerException != null)
                                ? t2.Exception.InnerException.Message : "WebView2 引擎加载失败";
                            _log("内嵌视图加载失败: " + m2, "warn");
                            if (onError != null) onError(m2);
                            return;
                        }

                        // Set before the settings block, so a swallowed settings failure still
                        // lets navigation proceed.
                        _initialized = true;
                        try
                        {
                            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                            _webView.CoreWebView2.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs ev)
                            {
                                // 新窗口请求不在内嵌视图中打开，交由系统默认程序打开
                                ev.Handled = true;
                                if (!string.IsNullOrEmpty(ev.Uri))
                                {
                                    try
                                    {
                                        // Any failure to open the address is ignored, so the link
                                        // simply does nothing.
                                        Process.Start(ev.Uri);
                                    }
                                    catch { }
                                }
                            };
                        }
                        catch { }

                        _webView.Visibility = Visibility.Visible;
                        // Uses _pendingUrl rather than this call's url, so the newest request
                        // wins.
                        if (!string.IsNullOrEmpty(_pendingUrl))
                        {
                            _webView.CoreWebView2.Navigate(_pendingUrl);
                        }
                    }, uiScheduler);
                }, uiScheduler);
            }
            catch (Exception ex)
            {
                // Covers synchronous failures such as creating the cache folder or the control.
                _initializing = false;
                _failed = true;
                _log("内嵌视图初始化异常: " + ex.Message, "warn");
                if (onError != null) onError(ex.Message);
            }
        }

        public void Reload()
        {
            try
            {
                // Before setup completes, Reload does nothing.
                if (_initialized && _webView != null && _webView.CoreWebView2 != null)
                {
                    _webView.CoreWebView2.Reload();
                }
            }
            catch { }
        }

        /// <summary>停止工作台页面运行并隐藏内嵌区域（软件退出/开启新页面时调用，避免残留音频/轮询）。</summary>
        public void ShowBlank()
        {
            try
            {
                if (_webView != null)
                {
                    _webView.Visibility = Visibility.Collapsed;
                    if (_initialized && _webView.CoreWebView2 != null)
                    {
                        // Loading about:blank unloads the current page and stops its scripts,
                        // while the hidden control keeps its core for the next Navigate.
                        _webView.CoreWebView2.Navigate("about:blank");
                    }
                }
            }
            catch { }
        }

        /// <summary>释放 WebView2 资源（仅本实例占用的内核进程，不影响任何其它应用/其它 WebView2 进程）。</summary>
        public void Dispose()
        {
            try
            {
                // After this, _webView is null, so a later Navigate builds a new control and a new
                // environment.
                if (_webView != null)
                {
                    _webView.Dispose();
                    _webView = null;
                }
            }
            catch { }
        }
    }
}
