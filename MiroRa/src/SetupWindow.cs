/*
 * Builds and runs a frameless WPF install wizard from an embedded XAML string. The constructor
 * parses the markup, binds the named controls to fields and wires their events. The primary button
 * starts the install on a background thread, which sends progress and its final result back to the
 * UI thread through the window's dispatcher. Two flags drive the flow: _installing blocks closing
 * and re-entry while the worker runs, and _completed turns the primary button into a finish action
 * that may start the installed program before closing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;

namespace MiroRa
{
    /// <summary>
    /// Owns the wizard window and all of its state; callers construct it and then show Window.
    /// Construction creates live WPF controls, so it has to run on a thread that can host WPF.
    /// </summary>
    internal sealed class SetupController
    {
        /// <summary>
        /// Parsed at runtime; each x:Name looked up in the constructor must exist here, or the
        /// field ends up null and the first use of it throws. The version text in this markup is
        /// replaced at startup.
        /// </summary>
        private const string SETUP_XAML = "\n<Window xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n        xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\n        Title=\"安装 小语Chat (LorlaRen)\"\n        Width=\"560\" SizeToContent=\"Height\"\n        WindowStartupLocation=\"CenterScreen\"\n        WindowStyle=\"None\"\n        ResizeMode=\"NoResize\"\n        Background=\"#FFFFFF\"\n        FontFamily=\"Microsoft YaHei UI, Segoe UI\"\n        UseLayoutRounding=\"True\"\n        SnapsToDevicePixels=\"True\"\n        TextOptions.TextFormattingMode=\"Display\"\n        TextOptions.TextRenderingMode=\"ClearType\">\n  <Border BorderBrush=\"#CBD5E1\" BorderThickness=\"1\" Background=\"#FFFFFF\">\n    <StackPanel>\n      <!-- Dark Brand Header -->\n      <Border x:Name=\"HeaderDrag\" Background=\"#0F172A\" Padding=\"26,22,18,22\">\n        <Grid>\n          <Grid.ColumnDefinitions>\n            <ColumnDefinition Width=\"*\"/>\n            <ColumnDefinition Width=\"Auto\"/>\n          </Grid.ColumnDefinitions>\n          <StackPanel Grid.Column=\"0\" Orientation=\"Horizontal\" VerticalAlignment=\"Center\">\n            <Border Width=\"44\" Height=\"44\" CornerRadius=\"12\">\n              <Border.Background>\n                <LinearGradientBrush StartPoint=\"0,0\" EndPoint=\"1,1\">\n                  <GradientStop Color=\"#10B981\" Offset=\"0\"/>\n                  <GradientStop Color=\"#047857\" Offset=\"1\"/>\n                </LinearGradientBrush>\n              </Border.Background>\n              <TextBlock Text=\"XY\" Foreground=\"#FFFFFF\" FontWeight=\"Bold\" FontSize=\"17\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/>\n            </Border>\n            <StackPanel Margin=\"14,0,0,0\" VerticalAlignment=\"Center\">\n              <TextBlock Text=\"安装 小语Chat 工作台\" Foreground=\"#FFFFFF\" FontSize=\"18\" FontWeight=\"Bold\"/>\n              <TextBlock x:Name=\"TxtVerBadge\" Text=\"v1.4.0 · Windows 64位 官方安装向导\" Foreground=\"#94A3B8\" FontSize=\"12\" Margin=\"0,3,0,0\"/>\n            </StackPanel>\n          </StackPanel>\n          <Button x:Name=\"BtnWinClose\" Grid.Column=\"1\" Width=\"32\" Height=\"32\" VerticalAlignment=\"Top\" Background=\"Transparent\" BorderThickness=\"0\" Foreground=\"#94A3B8\" FontSize=\"15\" Content=\"✕\" Cursor=\"Hand\"/>\n        </Grid>\n      </Border>\n\n      <!-- Main Body -->\n      <StackPanel Margin=\"26,22,26,22\">\n        <StackPanel x:Name=\"PnlOptions\">\n          <TextBlock Text=\"安装位置（无需管理员权限，支持应用内一键自动更新）\" FontSize=\"13\" FontWeight=\"SemiBold\" Foreground=\"#0F172A\"/>\n          <Grid Margin=\"0,8,0,0\">\n            <Grid.ColumnDefinitions>\n              <ColumnDefinition Width=\"*\"/>\n              <ColumnDefinition Width=\"Auto\"/>\n            </Grid.ColumnDefinitions>\n            <Border Grid.Column=\"0\" Background=\"#F8FAFC\" BorderBrush=\"#CBD5E1\" BorderThickness=\"1\" CornerRadius=\"9\" Padding=\"10,0\" Height=\"38\">\n              <TextBox x:Name=\"TxtDir\" BorderThickness=\"0\" Background=\"Transparent\" FontFamily=\"Consolas, Microsoft YaHei UI\" FontSize=\"13\" Foreground=\"#0F172A\" VerticalContentAlignment=\"Center\"/>\n            </Border>\n            <Button x:Name=\"BtnBrowse\" Grid.Column=\"1\" Content=\"更改目录...\" Height=\"38\" Padding=\"14,0\" Margin=\"10,0,0,0\" Background=\"#FFFFFF\" BorderBrush=\"#CBD5E1\" BorderThickness=\"1\" Foreground=\"#334155\" FontSize=\"12.5\" Cursor=\"Hand\"/>\n          </Grid>\n\n          <Border x:Name=\"UpgradeNotice\" Visibility=\"Collapsed\" Background=\"#ECFDF5\" BorderBrush=\"#A7F3D0\" BorderThickness=\"1\" CornerRadius=\"8\" Padding=\"12,8\" Margin=\"0,12,0,0\">\n            <TextBlock Text=\"✓ 检测到该目录已有配置与知识库，本次安装将自动保留 data 与 .env，免重新激活\" Foreground=\"#047857\" FontSize=\"12\" TextWrapping=\"Wrap\"/>\n          </Border>\n\n          <StackPanel Margin=\"0,18,0,0\">\n            <CheckBox x:Name=\"ChkDesktop\" IsChecked=\"True\" Content=\"创建桌面快捷方式（小语Chat）\" FontSize=\"13\" Foreground=\"#334155\" Margin=\"0,0,0,8\"/>\n            <CheckBox x:Name=\"ChkStartMenu\" IsChecked=\"True\" Content=\"创建「开始」菜单快捷方式与卸载入口\" FontSize=\"13\" Foreground=\"#334155\" Margin=\"0,0,0,8\"/>\n            <CheckBox x:Name=\"ChkLaunch\" IsChecked=\"True\" Content=\"安装完成后立即启动 小语Chat 工作台\" FontSize=\"13\" Foreground=\"#334155\"/>\n          </StackPanel>\n        </StackPanel>\n\n        <!-- Progress Section -->\n        <StackPanel x:Name=\"PnlProgress\" Visibility=\"Collapsed\" Margin=\"0,18,0,0\">\n          <ProgressBar x:Name=\"BarProgress\" Height=\"8\" Minimum=\"0\" Maximum=\"100\" Value=\"0\" Foreground=\"#059669\" Background=\"#E2E8F0\" BorderThickness=\"0\"/>\n          <TextBlock x:Name=\"TxtStep\" Text=\"准备开始安装...\" FontSize=\"12.5\" Foreground=\"#475569\" Margin=\"0,8,0,0\" TextWrapping=\"Wrap\"/>\n        </StackPanel>\n\n        <!-- Footer Bar -->\n        <Border Height=\"1\" Background=\"#F1F5F9\" Margin=\"0,22,0,16\"/>\n        <Grid>\n          <Grid.ColumnDefinitions>\n            <ColumnDefinition Width=\"*\"/>\n            <ColumnDefinition Width=\"Auto\"/>\n          </Grid.ColumnDefinitions>\n          <TextBlock Grid.Column=\"0\" Text=\"lorlaren.example · 100% 本地私有存储\" FontSize=\"11.5\" Foreground=\"#94A3B8\" VerticalAlignment=\"Center\"/>\n          <StackPanel Grid.Column=\"1\" Orientation=\"Horizontal\">\n            <Button x:Name=\"BtnCancel\" Content=\"取消\" Height=\"38\" Padding=\"18,0\" Margin=\"0,0,10,0\" Background=\"#F1F5F9\" Foreground=\"#334155\" BorderThickness=\"0\" FontSize=\"13\" Cursor=\"Hand\"/>\n            <Button x:Name=\"BtnPrimary\" Content=\"立即安装\" Height=\"38\" Padding=\"24,0\" Background=\"#059669\" Foreground=\"#FFFFFF\" BorderThickness=\"0\" FontSize=\"13.5\" FontWeight=\"SemiBold\" Cursor=\"Hand\"/>\n          </StackPanel>\n        </Grid>\n      </StackPanel>\n    </StackPanel>\n  </Border>\n</Window>\n";
        private readonly bool _preview;
        /// <summary>
        /// True from the start of an install until its dispatcher callback runs; while it is set,
        /// the corner close button, Cancel, window closing and a repeated primary click all do
        /// nothing.
        /// </summary>
        private volatile bool _installing;
        /// <summary>
        /// Set only after a successful install; from then on the primary button launches the
        /// program and closes instead of installing again.
        /// </summary>
        private bool _completed;
        private TextBlock _txtVerBadge;
        private TextBox _txtDir;
        private Button _btnBrowse;
        private Border _upgradeNotice;
        private CheckBox _chkDesktop;
        private CheckBox _chkStartMenu;
        private CheckBox _chkLaunch;
        private StackPanel _pnlOptions;
        private StackPanel _pnlProgress;
        private ProgressBar _barProgress;
        private TextBlock _txtStep;
        private Button _btnPrimary;
        private Button _btnCancel;
        public Window Window {
			get;
			private set;
		}
        /// <summary>
        /// Absolute install path, filled in only on success and used to find the executable to
        /// launch; it stays empty before that.
        /// </summary>
        private string _installedDir = "";
        public SetupController(bool preview)
		{
			_preview = preview;
			// XamlReader.Parse builds the whole control tree at once, and the cast requires the
			// root element to be a Window.
			Window = (Window)XamlReader.Parse(SETUP_XAML);
			ApplyIcon();
			_txtVerBadge = (TextBlock)Window.FindName("TxtVerBadge");
			_txtDir = (TextBox)Window.FindName("TxtDir");
			_btnBrowse = (Button)Window.FindName("BtnBrowse");
			_upgradeNotice = (Border)Window.FindName("UpgradeNotice");
			_chkDesktop = (CheckBox)Window.FindName("ChkDesktop");
			_chkStartMenu = (CheckBox)Window.FindName("ChkStartMenu");
			_chkLaunch = (CheckBox)Window.FindName("ChkLaunch");
			_pnlOptions = (StackPanel)Window.FindName("PnlOptions");
			_pnlProgress = (StackPanel)Window.FindName("PnlProgress");
			_barProgress = (ProgressBar)Window.FindName("BarProgress");
			_txtStep = (TextBlock)Window.FindName("TxtStep");
			_btnPrimary = (Button)Window.FindName("BtnPrimary");
			_btnCancel = (Button)Window.FindName("BtnCancel");
			// Overwrites the badge text from the markup, so the version shown comes from
			// SetupBuildInfo.
			_txtVerBadge.Text = "v" + SetupBuildInfo.Version + " · Windows 64位 官方安装向导";
			_txtDir.Text = SetupProgram.PickDefaultInstallDir();
			// Needed once here because Text was set above before the TextChanged handler is
			// attached further down, so that change triggered no refresh.
			RefreshUpgradeNotice();

			// Deferred to SourceInitialized, the first point at which the window has a native
			// handle.
			Window.SourceInitialized += delegate(object sender, EventArgs args) {
				SetupProgram.ApplyRoundCorners(Window);
			};

			Border headerDrag = (Border)Window.FindName("HeaderDrag");
			// With WindowStyle None there is no title bar, so the dark header serves as the drag
			// handle.
			headerDrag.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
				if (e.ButtonState == MouseButtonState.Pressed) {
					// DragMove throws if the left button is no longer down, and the empty catch
					// keeps a very quick click from crashing the wizard.
					try {
						Window.DragMove();
					} catch {
					}
				}
			};

			Button btnWinClose = (Button)Window.FindName("BtnWinClose");
			// This button and Cancel close only when no install is running; the Closing handler
			// below covers other close paths such as Alt+F4.
			btnWinClose.Click += delegate(object sender, RoutedEventArgs args) {
				if (!_installing) {
					Window.Close();
				}
			};
			_btnCancel.Click += delegate(object sender, RoutedEventArgs args) {
				if (!_installing) {
					Window.Close();
				}
			};
			// Refuses any close while installing, so the window and its controls stay alive for
			// the worker's dispatcher callbacks.
			Window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args) {
				if (_installing) {
					args.Cancel = true;
				}
			};
			// Runs on every edit, including the assignment made by the folder picker, so the
			// notice follows the path that would be installed to.
			_txtDir.TextChanged += delegate(object sender, TextChangedEventArgs args) {
				RefreshUpgradeNotice();
			};
			_btnBrowse.Click += delegate(object sender, RoutedEventArgs args) {
				OnBrowseDir();
			};
			_btnPrimary.Click += delegate(object sender, RoutedEventArgs args) {
				OnPrimaryClick();
			};
		}

        /// <summary>
        /// Uses the icon embedded in the running executable as the window icon. Any failure is
        /// swallowed and leaves the default icon.
        /// </summary>
        private void ApplyIcon()
		{
			try {
				Icon icon = Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location);
				if (icon != null) {
					Window.Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
				}
			} catch {
			}
		}
        /// <summary>
        /// Trims the path the same way the install click does; the notice shows only when the
        /// helper reports existing user data at that path.
        /// </summary>
        private void RefreshUpgradeNotice()
		{
			_upgradeNotice.Visibility = SetupProgram.HasExistingUserData(_txtDir.Text.Trim()) ? Visibility.Visible : Visibility.Collapsed;
		}
        /// <summary>
        /// Opens a WinForms folder picker and writes the result into the path box, appending the
        /// fixed subfolder name unless the chosen path already ends with it. The assignment fires
        /// TextChanged, which refreshes the notice.
        /// </summary>
        private void OnBrowseDir()
		{
			using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog()) {
				folderBrowserDialog.Description = "选择小语Chat 安装目录（建议选非系统受限目录，如 D:\\LorlaRen）";
				// The picker starts at the current path if that directory exists, otherwise at the
				// root of drive D.
				folderBrowserDialog.SelectedPath = (Directory.Exists(_txtDir.Text.Trim()) ? _txtDir.Text.Trim() : "D:\\");
				if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(folderBrowserDialog.SelectedPath)) {
					// A trailing backslash is dropped so the suffix test works. Picking "D:\Apps\"
					// gives "D:\Apps\LorlaRen", while "D:\LorlaRen" stays as it is.
					string path = folderBrowserDialog.SelectedPath.TrimEnd(new char[] { '\\' });
					// The test only looks at the end of the string, so "D:\MyLorlaRen" is also
					// kept as it is.
					if (!path.EndsWith("LorlaRen", StringComparison.OrdinalIgnoreCase)) {
						path = Path.Combine(folderBrowserDialog.SelectedPath, "LorlaRen");
					}
					_txtDir.Text = path;
				}
			}
		}
        /// <summary>
        /// Acts as the install button before completion and as the finish button after it.
        /// </summary>
        private void OnPrimaryClick()
		{
			// The launch checkbox is read at click time. UseShellExecute false starts the
			// executable directly, with its own folder as the working directory. If the file is
			// missing, nothing starts, but the window still closes.
			if (_completed) {
				if (_chkLaunch.IsChecked == true) {
					string fileName = Path.Combine(_installedDir, "LorlaRen工作台.exe");
					if (File.Exists(fileName)) {
						Process.Start(new ProcessStartInfo {
							FileName = fileName,
							WorkingDirectory = _installedDir,
							UseShellExecute = false
						});
					}
				}
				Window.Close();
				return;
			}
			if (_installing) {
				return;
			}
			// An empty or whitespace-only path stops here with a warning; any other invalid path
			// is left for the install step to reject.
			string dir = _txtDir.Text.Trim();
			if (string.IsNullOrEmpty(dir)) {
				MessageBox.Show(Window, "请先选择安装目录。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
				return;
			}
			// Checkbox states are read here on the UI thread and passed to the worker as plain
			// values, because the worker thread cannot touch WPF controls.
			bool desktop = _chkDesktop.IsChecked == true;
			bool startMenu = _chkStartMenu.IsChecked == true;
			// The flag is set before the thread starts, so the close guards cover the whole run.
			_installing = true;
			_pnlOptions.IsEnabled = false;
			_pnlProgress.Visibility = Visibility.Visible;
			_btnPrimary.IsEnabled = false;
			_btnPrimary.Content = "正在安装...";
			_btnCancel.IsEnabled = false;
			// A background thread does not keep the process alive if the process ends some other
			// way.
			new Thread(() => RunInstall(dir, desktop, startMenu)) {
				IsBackground = true
			}.Start();
		}

        /// <summary>
        /// Runs on the worker thread and turns any exception into its message. The final UI update
        /// goes onto the dispatcher after any progress updates queued earlier at the same priority,
        /// so a late progress message cannot overwrite the result.
        /// </summary>
        private void RunInstall(string dir, bool desktop, bool startMenu)
		{
			string err = null;
			try {
				SetupProgram.ExecuteInstall(dir, desktop, startMenu, true, ReportProgress);
			} catch (Exception e) {
				err = e.Message;
			}
			Window.Dispatcher.BeginInvoke(new Action(() => {
				_installing = false;
				// On failure the controls become editable again and the button is relabelled for a
				// retry. _completed stays false, so the next click starts a fresh install through
				// the same path.
				if (!string.IsNullOrEmpty(err)) {
					_pnlOptions.IsEnabled = true;
					_btnPrimary.IsEnabled = true;
					_btnPrimary.Content = "重新安装";
					_btnCancel.IsEnabled = true;
					_txtStep.Text = "安装中断：" + err;
					MessageBox.Show(Window, "安装未能完成：\n\n" + err, "安装失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
					return;
				}
				_completed = true;
				// GetFullPath resolves a relative entry against the current directory, so the
				// executable can still be found at finish time.
				_installedDir = Path.GetFullPath(dir);
				// Sets the bar to 100 whatever percentage was last reported.
				_barProgress.Value = 100.0;
				_txtStep.Text = "✓ 小语Chat v" + SetupBuildInfo.Version + " 安装完成！后续版本支持应用内一键自动更新。";
				_txtStep.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#047857"));
				_btnPrimary.IsEnabled = true;
				// The label matches the launch checkbox, which can no longer change because the
				// options panel stays disabled after a successful run.
				_btnPrimary.Content = _chkLaunch.IsChecked == true ? "完成并启动小语Chat" : "完成";
				// Only Cancel is hidden; the corner close button works again because _installing
				// is now false.
				_btnCancel.Visibility = Visibility.Collapsed;
			}));
		}

        /// <summary>
        /// Progress callback for the installer, called from the worker thread. It only queues the
        /// update and does not wait, so the install is not held up by the UI. ProgressBar coerces
        /// values outside 0–100 to the nearest bound.
        /// </summary>
        private void ReportProgress(int pct, string msg)
		{
			Window.Dispatcher.BeginInvoke(new Action(() => {
				_barProgress.Value = pct;
				_txtStep.Text = msg;
			}));
		}
    }

    /// <summary>
    /// Single source of the version shown in the header badge and in the completion message.
    /// </summary>
    static class SetupBuildInfo
    {
        public const string Version = "1.5.0";
    }
}
