/*
 * Looks for an installed browser that accepts the --app switch and, through OpenExternalWindow,
 * opens a URL with it in a standalone app-style window. Candidates are probed in a fixed order and
 * the first existing file wins. If none exists, or starting it throws, the URL is handed to the
 * shell's default handler instead.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace WelriDex
{
    internal static class BrowserLauncher
    {
        /// <summary>
        /// 优先返回支持 --app 模式的浏览器（Edge / Chrome）。失败返回 null。
        /// </summary>
        public static string FindAppCapableBrowser()
        {
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // Probe order matters: both install folders of the first browser come before the
            // second, and a per-user install under LocalAppData is tried last.
            string[] candidates =
            {
                Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(local, @"Google\Chrome\Application\chrome.exe")
            };
            foreach (string c in candidates)
                if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c;
            return null;
        }

        /// <summary>用浏览器 --app 模式开独立窗口；找不到浏览器则回退默认浏览器。</summary>
        public static void OpenExternalWindow(string url)
        {
            string browser = FindAppCapableBrowser();
            if (!string.IsNullOrEmpty(browser))
            {
                try
                {
                    // Starts the executable directly, without the shell. A failure here is caught
                    // and falls through to the default-handler path below.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = browser,
                        Arguments = "--app=" + url,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    Process.Start(psi);
                    return;
                }
                catch { /* fallthrough */ }
            }
            try
            {
                Process.Start(url);
            }
            catch { }
        }
    }
}
