/*
 * Prepares a project-local Python interpreter and the wxautox4 activation for the desktop app
 * without showing console windows. DownloadAndInstallPython312 reuses data\python312\python.exe
 * when it exists. Otherwise it downloads the installer from each entry of PythonMirrorUrls in turn
 * into data\.bootstrap, installs it quietly into that folder and pins the result through
 * PythonLocator. ClaimWxautox4Code posts the local license token and machine code to the claim
 * endpoint and returns the code that ActivateWxautox4WithCode then applies. IsWxautox4Activated
 * and ActivateWxautox4WithCode both pipe a Python script through RunQuickPythonSnippet and judge
 * success only by marker strings in the combined output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace WelriDex
{
    /// <summary>
    /// 一键工作台 - 底层静默环境自动化引擎
    /// 
    /// 核心使命：实现“免 CMD、免环境、开箱即用”的最佳用户体验。
    /// 本管理器会自动接管底层 Python 运行环境：
    /// 1. 启用 TLS 1.1 / 1.2，保证镜像与官方源可正常下载。
    /// 2. 国内镜像优先：华为云/npmmirror/阿里云国内镜像 -> Python 官方源，失败自动切换下一个源，
    ///    安装到项目目录并锁定该解释器。
    /// 3. 静默激活：依靠底层调用 authenticate API 或 CLI fallback 来进行静默激活并校验结果。
    /// </summary>
    internal static class BootstrapManager
    {
        /// <summary>当前工作台内嵌 Python 运行时版本（可升级时只改此常量 + PythonMirrorUrls）</summary>
        private const string PythonVersion = "3.12.8";

        /// <summary>
        /// 领取接口地址，可通过 LORLAREN_CLAIM_URL 环境变量覆盖。
        /// </summary>
        public static string GetClaimApiUrl()
        {
            var overrideUrl = Environment.GetEnvironmentVariable("LORLAREN_CLAIM_URL");
            // An override that is empty or only whitespace is ignored and the built-in address is
            // used; otherwise the trimmed value wins.
            if (!string.IsNullOrEmpty(overrideUrl) && !string.IsNullOrEmpty(overrideUrl.Trim()))
                return overrideUrl.Trim();
            return "https://claim-service.example/api/v1/wxautox4/claim";
        }

        /// <summary>
        /// 强制开启现代化的安全 TLS 1.1 / 1.2（绕过 .NET Framework 老旧版本默认仅支持 TLS 1.0 的限制）
        /// </summary>
        private static void EnsureModernTls()
        {
            try
            {
                // This setting is process-wide, so it affects every later HttpWebRequest in the
                // program, and the assignment replaces any flags that were set before.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch
            {
                // If the combined flags are rejected, TLS 1.2 alone is tried; a second failure is
                // swallowed, so the request that follows may fail on its own instead.
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                catch { }
            }
        }

        /// <summary>
        /// 获取本软件包内置的绿色 Python 3.12.8 解释器路径
        /// </summary>
        public static string GetManagedPythonExe(string appDir)
        {
            // Must stay identical to managedExe in DownloadAndInstallPython312, because both name
            // the same installed interpreter.
            return Path.Combine(appDir, "data", "python312", "python.exe");
        }

        /// <summary>
        /// 从国内高速镜像静默拉取安装包并装入项目目录（免管理员权限）。
        /// </summary>
        public static string DownloadAndInstallPython312(string appDir, Action<string, string> logSafe, Action<Process> registerActiveProc)
        {
            string managedDir = Path.Combine(appDir, "data", "python312");
            string managedExe = Path.Combine(managedDir, "python.exe");
            // An existing python.exe is accepted as is, without running it or checking its
            // version, and it is pinned again on every call.
            if (File.Exists(managedExe))
            {
                PythonLocator.SavePinnedPython(appDir, managedExe);
                return managedExe;
            }

            // Called before any download because the mirror requests below are HTTPS.
            EnsureModernTls();
            string bootstrapDir = Path.Combine(appDir, "data", ".bootstrap");
            Directory.CreateDirectory(bootstrapDir);
            // The cached installer name carries PythonVersion, so changing the constant makes old
            // cached installers go unused.
            string tempFile = Path.Combine(bootstrapDir, "python-" + PythonVersion + "-amd64.exe");

            // A cached installer smaller than 20971520 bytes is treated as truncated and
            // downloaded again; one at or above that size is reused without any hash check, which
            // skips the network entirely.
            if (!File.Exists(tempFile) || new FileInfo(tempFile).Length < 20971520)
            {
                // Bytes are written to a .part file first, and tempFile only appears through the
                // rename after a complete transfer, so an interrupted download never passes the
                // size check above.
                string tempPart = tempFile + ".part";
                bool downloaded = false;
                Exception lastEx = null;

                // Mirrors are tried in array order: any exception, timeouts included, moves on to
                // the next entry, and the break after a success ends the loop.
                foreach (string mirrorUrl in PythonMirrorUrls)
                {
                    try
                    {
                        if (logSafe != null)
                            logSafe("正在从国内高速镜像下载 Python " + PythonVersion + " (64位, 约 26MB)...", "info");

                        // 采用更稳妥的显式连接超时(20s)和读写超时(30s)，防止超时无法触发切换下一源
                        var req = (HttpWebRequest)WebRequest.Create(mirrorUrl);
                        req.Method = "GET";
                        req.Timeout = 20000;        // 连接超时 20s
                        req.ReadWriteTimeout = 30000; // 读写超时 30s
                        // Network failures anywhere in this block end up in the catch below.
                        req.UserAgent = "LorlaRen-Desktop/" + AppBuildInfo.Version;

                        using (var resp = (HttpWebResponse)req.GetResponse())
                        using (var inStream = resp.GetResponseStream())
                        using (var fs = File.Create(tempPart))
                        {
                            // ContentLength is -1 when the server sends no length; the fallback of
                            // 27043760 then only scales the progress messages, and the
                            // completeness check below is skipped.
                            long totalLen = resp.ContentLength > 0 ? resp.ContentLength : 27043760L;
                            long bytesRead = 0L;
                            int lastPercent = 0;
                            byte[] buffer = new byte[65536];
                            int len;
                            while ((len = inStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fs.Write(buffer, 0, len);
                                bytesRead += len;
                                // Capped at 100 because the fallback total can be smaller than the
                                // real file; for example, 13521880 of 27043760 bytes gives 50.
                                int pct = (int)Math.Min(100L, (bytesRead * 100L / totalLen));
                                // A line is logged only once progress is at least 25 points past
                                // the last logged value, so a download usually produces about four
                                // progress lines.
                                if (pct >= lastPercent + 25 && logSafe != null)
                                {
                                    lastPercent = pct;
                                    logSafe(string.Format("  Python {0} 下载进度: {1}% ({2:0.0} MB)",
                                        PythonVersion, pct, bytesRead / (1024.0 * 1024.0)), "normal");
                                }
                            }
                            // A body shorter than announced is treated like any other mirror
                            // failure and is caught below.
                            if (resp.ContentLength > 0 && bytesRead < resp.ContentLength)
                                throw new IOException("Python 安装包下载不完整");
                        }

                        // File.Move fails when the target exists, so an undersized cached
                        // installer is removed before the rename.
                        if (File.Exists(tempFile)) File.Delete(tempFile);
                        File.Move(tempPart, tempFile);
                        downloaded = true;
                    }
                    catch (Exception ex)
                    {
                        // Only the last exception is kept, so the final error names the failure of
                        // the last mirror tried.
                        lastEx = ex;
                        // The partial file is removed so the next mirror starts from an empty
                        // .part.
                        try { if (File.Exists(tempPart)) File.Delete(tempPart); } catch { }
                        if (logSafe != null)
                            logSafe("镜像下载超时或失败，自动切换下一个国内源...", "warn");
                        continue;
                    }
                    // Reached only after a successful download.
                    break;
                }

                // Every mirror failed, so nothing is installed and the caller gets an IOException.
                if (!downloaded)
                {
                    throw new IOException("无法下载 Python " + PythonVersion + " 安装包：" + (lastEx != null ? lastEx.Message : "网络不可用"));
                }
            }

            // 静默安装至本地 data/python312 目录（免管理员权限）
            if (logSafe != null)
                logSafe("正在静默安装内置 Python " + PythonVersion + " 至 data\\python312（免管理员权限，约 20~40 秒）...", "info");

            Directory.CreateDirectory(managedDir);

            var psi = new ProcessStartInfo();
            psi.FileName = tempFile;
            // These installer switches install per user and skip the launcher, docs, tests, file
            // associations, shortcuts and PATH changes, with TargetDir pointing at managedDir;
            // quotes keep a path with spaces intact.
            psi.Arguments = "/quiet " +
                "InstallAllUsers=0 " +
                "Include_pip=1 " +
                "Include_tcltk=1 " +
                "Include_test=0 " +
                "Include_doc=0 " +
                "Include_launcher=0 " +
                "AssociateFiles=0 " +
                "Shortcuts=0 " +
                "PrependPath=0 " +
                "TargetDir=\"" + managedDir + "\"";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;

            using (var proc = new Process())
            {
                proc.StartInfo = psi;
                // The Process is handed to the caller before Start so it can track or stop the
                // installer while WaitForExit blocks; passing null afterwards clears that
                // registration.
                if (registerActiveProc != null) registerActiveProc(proc);
                proc.Start();
                // There is no timeout here, so the calling thread blocks until the installer
                // exits.
                proc.WaitForExit();
                if (registerActiveProc != null) registerActiveProc(null);

                // Success needs both a zero exit code and python.exe in place; otherwise the
                // installer file stays cached for the next attempt.
                if (proc.ExitCode != 0 || !File.Exists(managedExe))
                {
                    throw new InvalidOperationException(
                        "内置 Python " + PythonVersion + " 静默安装失败（退出码 " + proc.ExitCode + "）。");
                }

                // 清理 3.12.8 安装包
                try { File.Delete(tempFile); } catch { }
                // 强制固定版本
                PythonLocator.SavePinnedPython(appDir, managedExe);
                if (logSafe != null)
                    logSafe("✓ 内置 Python " + PythonVersion + " 安装并锁定完成: " + managedExe, "ok");
                return managedExe;
            }
        }

        /// <summary>
        /// wxautox4 激活状态校验器：
        /// 1. 优先调用底层 check_license()。
        /// 2. fallback 嗅探 CLI check 输出判定。
        /// </summary>
        public static bool IsWxautox4Activated(string pyExe, string appDir)
        {
            // A missing interpreter counts as not activated rather than as an error.
            if (string.IsNullOrEmpty(pyExe) || !File.Exists(pyExe))
                return false;

            // The script uses check_license only when it returns a real bool; otherwise it runs
            // the package's --check command and accepts only output that contains the activated
            // text and not the not-activated text. Every path prints exactly one WX_ACT marker.
            string code =
                "import sys, subprocess\n" +
                "try:\n" +
                "    from wxautox4.utils import useful\n" +
                "    fn = getattr(useful, 'check_license', None)\n" +
                "    if callable(fn):\n" +
                "        res = fn()\n" +
                "        if isinstance(res, bool):\n" +
                "            print('WX_ACT=1' if res else 'WX_ACT=0')\n" +
                "            sys.exit(0)\n" +
                "except Exception:\n" +
                "    pass\n" +
                "try:\n" +
                "    p = subprocess.run([sys.executable, '-m', 'wxautox4', '--check'], capture_output=True, text=True, timeout=15)\n" +
                "    txt = (p.stdout or '') + (p.stderr or '')\n" +
                "    ok = ('已激活' in txt) and ('未激活' not in txt)\n" +
                "    print('WX_ACT=1' if ok else 'WX_ACT=0')\n" +
                "except Exception:\n" +
                "    print('WX_ACT=0')\n";

            try
            {
                // The 20000 ms limit leaves room for the script's own 15 s CLI timeout; any
                // exception, including a TimeoutException, falls through to false.
                string output = RunQuickPythonSnippet(pyExe, appDir, code, null, 20000);
                return output.Contains("WX_ACT=1");
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Asks the claim endpoint for a wxautox4 code on behalf of a valid local license.
        /// alreadyAssigned mirrors the server's already_assigned field, and server or parsing
        /// problems surface as InvalidOperationException.
        /// </summary>
        public static string ClaimWxautox4Code(LocalLicenseStatus license, out bool alreadyAssigned)
        {
            // Starts as false, so callers see false whenever the server omits the flag or sends a
            // value that cannot be converted.
            alreadyAssigned = false;
            if (license == null || !license.IsValid || string.IsNullOrEmpty(license.Token))
            {
                throw new InvalidOperationException("必须先激活有效的小语Chat 付费授权码后才能领取 wxautox4 激活码。");
            }

            EnsureModernTls();
            string url = GetClaimApiUrl();

            var requestObj = new Dictionary<string, object>();
            requestObj["license_token"] = license.Token;
            requestObj["machine_code"] = license.MachineCode;

            var jss = new System.Web.Script.Serialization.JavaScriptSerializer();
            byte[] bodyData = System.Text.Encoding.UTF8.GetBytes(jss.Serialize(requestObj));

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.UserAgent = "LorlaRen-Desktop/" + AppBuildInfo.Version;
            // Must equal the UTF-8 byte count of the body, not the string length, because Chinese
            // characters take several bytes each.
            req.ContentLength = bodyData.Length;

            // This call sits outside the try below, so a connection failure here propagates as a
            // raw WebException instead of going through the message extraction.
            using (var reqStream = req.GetRequestStream())
            {
                reqStream.Write(bodyData, 0, bodyData.Length);
            }

            string respText;
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var respStream = resp.GetResponseStream())
                using (var sr = new StreamReader(respStream, System.Text.Encoding.UTF8))
                {
                    respText = sr.ReadToEnd();
                }
            }
            catch (WebException webEx)
            {
                // A non-success HTTP status arrives as a WebException; its body is read so the
                // server's JSON message can replace the generic exception text.
                string errResp = "";
                try
                {
                    if (webEx.Response != null)
                    {
                        using (var errStream = webEx.Response.GetResponseStream())
                        using (var errSr = new StreamReader(errStream, System.Text.Encoding.UTF8))
                        {
                            errResp = errSr.ReadToEnd();
                        }
                    }
                }
                catch { }
                // If the error body is empty or not JSON, deserialization throws and is ignored,
                // and webEx.Message is kept.
                string errMsg = webEx.Message;
                try
                {
                    var errJss = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var dict = errJss.Deserialize<Dictionary<string, object>>(errResp);
                    if (dict != null && dict.ContainsKey("message") && dict["message"] != null)
                    {
                        errMsg = Convert.ToString(dict["message"]);
                    }
                }
                catch { }
                throw new InvalidOperationException(errMsg);
            }

            var jss2 = new System.Web.Script.Serialization.JavaScriptSerializer();
            var data = jss2.Deserialize<Dictionary<string, object>>(respText);
            // A reply without a non-null wxautox4_code counts as a failure even when the HTTP call
            // succeeded; a body that is not JSON already throws from the serializer above.
            if (data == null || !data.ContainsKey("wxautox4_code") || data["wxautox4_code"] == null)
            {
                throw new InvalidOperationException("服务器未返回有效的 wxautox4 激活码。");
            }

            if (data.ContainsKey("already_assigned") && data["already_assigned"] != null)
            {
                try
                {
                    // A value that Convert.ToBoolean cannot handle is ignored and leaves
                    // alreadyAssigned false.
                    alreadyAssigned = Convert.ToBoolean(data["already_assigned"]);
                }
                catch { }
            }

            // A non-string code is converted to its text form; a whitespace-only code becomes
            // empty and is rejected next.
            string code = Convert.ToString(data["wxautox4_code"]).Trim();
            if (string.IsNullOrEmpty(code))
            {
                throw new InvalidOperationException("服务器返回的 wxautox4 激活码为空。");
            }
            return code;
        }

        public static void ActivateWxautox4WithCode(string pyExe, string appDir, string wxautox4Code)
        {
            // The code reaches the script through the XI_WXAUTOX4_ACT_CODE environment variable,
            // not the script text, and the pop removes it so the CLI child processes do not
            // inherit it. The script tries authenticate and then two CLI forms, each followed by
            // _is_ok. It prints WX_ACTIVATE_OK on the first verified success; otherwise it prints
            // ERR: with the errors joined and cut to 300 characters.
            string code =
                "import os, sys, subprocess\n" +
                "code = os.environ.pop('XI_WXAUTOX4_ACT_CODE', '').strip()\n" +
                "if not code:\n" +
                "    print('ERR:EMPTY_CODE')\n" +
                "    sys.exit(2)\n" +
                "def _is_ok():\n" +
                "    try:\n" +
                "        from wxautox4.utils import useful\n" +
                "        fn = getattr(useful, 'check_license', None)\n" +
                "        if callable(fn) and fn() is True:\n" +
                "            return True\n" +
                "    except Exception:\n" +
                "        pass\n" +
                "    try:\n" +
                "        p = subprocess.run([sys.executable, '-m', 'wxautox4', '--check'], capture_output=True, text=True, timeout=15)\n" +
                "        t = (p.stdout or '') + (p.stderr or '')\n" +
                "        if '已激活' in t and '未激活' not in t:\n" +
                "            return True\n" +
                "    except Exception:\n" +
                "        pass\n" +
                "    return False\n" +
                "errors = []\n" +
                "try:\n" +
                "    import wxautox4\n" +
                "    auth_fn = getattr(wxautox4, 'authenticate', None)\n" +
                "    if callable(auth_fn):\n" +
                "        auth_fn(code)\n" +
                "        if _is_ok():\n" +
                "            print('WX_ACTIVATE_OK:API')\n" +
                "            sys.exit(0)\n" +
                "except Exception as e:\n" +
                "    errors.append('api:' + str(e))\n" +
                "for cli_args in (['-m', 'wxautox4', 'auth', 'activate', code], ['-m', 'wxautox4', '-a', code]):\n" +
                "    try:\n" +
                "        p = subprocess.run([sys.executable] + cli_args, capture_output=True, text=True, timeout=30)\n" +
                "        if _is_ok():\n" +
                "            print('WX_ACTIVATE_OK:CLI')\n" +
                "            sys.exit(0)\n" +
                "        msg = ((p.stdout or '') + ' ' + (p.stderr or '')).strip()\n" +
                "        if msg:\n" +
                "            errors.append(msg[:180])\n" +
                "    except Exception as e:\n" +
                "        errors.append('cli:' + str(e))\n" +
                "print('ERR:' + ' | '.join(errors)[:300])\n" +
                "sys.exit(1)\n";

            var extraEnv = new Dictionary<string, string>();
            extraEnv["XI_WXAUTOX4_ACT_CODE"] = wxautox4Code;

            // Going past 45000 ms throws a TimeoutException from RunQuickPythonSnippet instead of
            // the summary error below.
            string output = RunQuickPythonSnippet(pyExe, appDir, code, extraEnv, 45000);
            // Only the marker counts; a zero exit code without it is still a failure.
            if (!output.Contains("WX_ACTIVATE_OK"))
            {
                // The activation code is masked in whatever the script printed before that text
                // becomes part of the exception message.
                string summary = (output ?? "").Replace(wxautox4Code, "***").Trim();
                throw new InvalidOperationException("wxautox4 激活未成功：" + (string.IsNullOrEmpty(summary) ? "请检查网络或激活码状态" : summary));
            }
        }

        /// <summary>
        /// Runs a script by piping it to the interpreter's standard input, so no script file is
        /// written. It returns stdout followed by stderr, trimmed, or throws TimeoutException once
        /// timeoutMs passes.
        /// </summary>
        private static string RunQuickPythonSnippet(string pyExe, string appDir, string code, Dictionary<string, string> extraEnv, int timeoutMs)
        {
            var psi = new ProcessStartInfo();
            psi.FileName = pyExe;
            // The "-" argument tells Python to read the program from standard input.
            psi.Arguments = "-";
            psi.WorkingDirectory = appDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            // These variables make the child write UTF-8, matching the decoding set above, so the
            // markers and Chinese text survive the pipe.
            psi.EnvironmentVariables["PYTHONUTF8"] = "1";
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            if (extraEnv != null)
            {
                foreach (var kv in extraEnv)
                {
                    psi.EnvironmentVariables[kv.Key] = kv.Value;
                }
            }

            using (var proc = new Process())
            {
                proc.StartInfo = psi;
                proc.Start();
                // UTF8Encoding(false) writes no byte order mark, so Python's first bytes are
                // script text; disposing the writer closes stdin, which signals end of input so
                // Python runs the script.
                using (var sw = new StreamWriter(proc.StandardInput.BaseStream, new UTF8Encoding(false)))
                {
                    sw.Write(code);
                }
                // Both pipes are drained asynchronously before the wait, so a child that writes a
                // lot cannot stall on a full pipe buffer during WaitForExit.
                var output = proc.StandardOutput.ReadToEndAsync();
                var err = proc.StandardError.ReadToEndAsync();
                // On timeout the child is killed and any partial output is discarded.
                if (!proc.WaitForExit(timeoutMs))
                {
                    try { proc.Kill(); } catch { }
                    throw new TimeoutException("Python 子进程执行超时");
                }
                // Result waits for both readers to reach end of stream once the process has
                // exited.
                return (output.Result + "\n" + err.Result).Trim();
            }
        }

        /// <summary>
        /// Entries are tried in this order; each URL hard-codes the version, so every entry must
        /// match PythonVersion.
        /// </summary>
        private static readonly string[] PythonMirrorUrls = new string[]
        {
            "https://mirrors.huaweicloud.com/python/3.12.8/python-3.12.8-amd64.exe",
            "https://registry.npmmirror.com/-/binary/python/3.12.8/python-3.12.8-amd64.exe",
            "https://mirrors.aliyun.com/python-release/windows/python-3.12.8-amd64.exe",
            "https://www.python.org/ftp/python/3.12.8/python-3.12.8-amd64.exe"
        };
    }
}
