/*
 * Finds the first of three directories under the application folder that holds the WebView2 WPF
 * assembly. It then sets that directory as the native DLL search directory and hooks assembly
 * resolution. Register must run before any WebView2 type loads. The chosen directory stays in a
 * static field that the resolve handler reads later.
 */
using System;
using System.IO;

namespace WelriDex
{
    /// <summary>
    /// 注册 WebView2 程序集及 WebView2Loader.dll 的探测路径。
    /// </summary>
    internal static class WebView2Resolver
    {
        private static string _wv2Dir;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        public static string Register(string appDir)
        {
            // 按优先级尝试多个候选路径
            string[] candidates = new[]
            {
                Path.Combine(appDir, "runtime", "webview2"),
                Path.Combine(appDir, "webview2"),
                Path.Combine(appDir, "..", "XI-License-Client", "vendor", "webview2")
            };

            // The first existing candidate wins, and a path that throws while being resolved is
            // skipped.
            foreach (string c in candidates)
            {
                try
                {
                    string full = Path.GetFullPath(c);
                    if (File.Exists(Path.Combine(full, "Microsoft.Web.WebView2.Wpf.dll")))
                    {
                        _wv2Dir = full;
                        break;
                    }
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(_wv2Dir))
            {
                // 方式一：将 DLL 目录加入进程加载路径（让 native WebView2Loader.dll 可被找到）
                try { SetDllDirectory(_wv2Dir); } catch { }

                // 方式二：Assembly 解析回退（让 .NET 互操作程序集可被找到）
                AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            }

            // Returns an empty string, not null, when nothing was found; in that case no hook was
            // added.
            return _wv2Dir ?? "";
        }

        private static System.Reflection.Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            if (string.IsNullOrEmpty(_wv2Dir)) { return null; }
            // Only the simple name is matched, so a request for any version of
            // Microsoft.Web.WebView2.Core maps to Microsoft.Web.WebView2.Core.dll in that
            // directory.
            string simpleName = new System.Reflection.AssemblyName(args.Name).Name + ".dll";
            string candidate = Path.Combine(_wv2Dir, simpleName);
            if (File.Exists(candidate))
            {
                return System.Reflection.Assembly.LoadFrom(candidate);
            }
            return null;
        }
    }
}
