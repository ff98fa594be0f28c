/*
 * Checks a JSON release manifest for a newer desktop package, downloads it, checks its size,
 * SHA-256 and an Ed25519 signature over a canonical payload, and unpacks it into a staging folder
 * under data/.update. LaunchUpdaterHandoff then copies the running entry assembly to a temp folder
 * and starts that copy with a Base64 JSON payload. In the copy, RunApplyUpdateMode waits for the
 * old process, and ApplyStagedFilesTransactional backs up each file it will overwrite, copies the
 * staged files over the app directory and restores the backups if anything throws. Extraction and
 * apply both skip the top-level names in ProtectedTopEntries. On success a just_updated.json
 * marker is written, which ConsumeJustUpdatedRecord reads once and deletes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// 桌面端自动更新服务。
///
/// 设计要点：
/// 1. 检查更新：拉取 releases.json 更新清单，比较版本号，决定是否需要升级；
/// 2. 充分校验：下载安装包后对比 SHA-256 哈希 + 服务端 Ed25519 数字签名，防止中间人攻击或包损坏；
/// 3. 外挂接管：解压后由独立的外挂更新进程在 GUI 主进程退出后执行文件替换；
/// 4. 极简安全：严格保留 data / .env，备份机制、自动回滚。
/// </summary>
namespace WelriDex
{
    /// <summary>
    /// All members are static and hold no mutable state; the steps pass information to each other
    /// through return objects, the Base64 command-line payload and files under data/.update.
    /// </summary>
    internal static class UpdateService
    {
        /// <summary>
        /// Base64url-encoded public key handed to Ed25519Verifier; DownloadVerifyAndStage refuses
        /// to run if this constant is empty.
        /// </summary>
        private const string OfficialPublicKeyB64Url = "W9wMILN8IKCgzrUsdBO_5bOBc81qQn37pBQmkJBwtpQ";

        // Protected user-data resources in the root directory
        private static readonly string[] ProtectedTopEntries = new[]
        {
            "data", ".env", "测试导入资料", "python_path.txt"
        };

        // ====================== 检查更新 ======================

        /// <summary>获取版本检查清单 URL，支持用环境变量注入离线演练地址</summary>
        public static string GetManifestUrl()
        {
            // A non-blank value of this variable replaces the built-in manifest address; a value
            // made only of whitespace falls through to the default.
            string env = Environment.GetEnvironmentVariable("LORLAREN_UPDATE_URL");
            if (!string.IsNullOrEmpty(env) && !string.IsNullOrEmpty(env.Trim()))
            {
                return env.Trim();
            }
            return "https://updates.example/downloads/releases.json";
        }

        /// <summary>比较云端版本与本地版本：返回正数(云端更新)、0(版本一致)、负数(无需升级)</summary>
        public static int CompareVersions(string left, string right)
        {
            // Components are compared numerically from left to right and a missing trailing
            // component counts as zero, so "1.2" equals "1.2.0"; for "v1.10.0" against "1.9.3" the
            // second component gives 10 > 9 and the result is positive.
            int[] lv = ParseVersionParts(left);
            int[] rv = ParseVersionParts(right);
            int max = Math.Max(lv.Length, rv.Length);
            for (int i = 0; i < max; i++)
            {
                int lp = i < lv.Length ? lv[i] : 0;
                int rp = i < rv.Length ? rv[i] : 0;
                if (lp != rp)
                {
                    return lp.CompareTo(rp);
                }
            }
            return 0;
        }

        /// <summary>
        /// Empty or null input yields three zeros; a leading "v" and anything from the first dash
        /// on are dropped, so "2.0.0-beta" parses the same as "2.0.0"; the array has at least three
        /// slots so short versions compare with zeros.
        /// </summary>
        private static int[] ParseVersionParts(string ver)
        {
            if (string.IsNullOrEmpty(ver)) return new int[3];
            string v = ver.Trim();
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
            int dash = v.IndexOf('-');
            if (dash >= 0) v = v.Substring(0, dash);
            string[] segs = v.Split('.');
            int[] parts = new int[Math.Max(3, segs.Length)];
            for (int i = 0; i < segs.Length; i++)
            {
                int val;
                // TryParse leaves val at 0 when a segment is not numeric, so "1.x.3" becomes [1,
                // 0, 3] instead of throwing.
                int.TryParse(segs[i], out val);
                parts[i] = val;
            }
            return parts;
        }

        /// <summary>显式开启现代 TLS，防止老旧 .NET 客户端遇到 TLS 握手拒绝/中断</summary>
        private static void EnsureModernTls()
        {
            try
            {
                // SecurityProtocol is process-wide and affects every later HttpWebRequest; if this
                // combination is rejected, TLS 1.2 alone is tried and a second failure is ignored.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
            }
            catch
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            }
        }

        /// <summary>拉取更新清单 JSON 并解析</summary>
        public static UpdateReleaseInfo CheckForUpdate(string currentVersion)
        {
            EnsureModernTls();
            string url = GetManifestUrl();
            // The Unix-seconds value appended as parameter t, together with the NoCacheNoStore
            // policy below, makes each check request a distinct URL; "&" is used when the manifest
            // address already has a query string.
            string sep = url.Contains("?") ? "&" : "?";
            long t = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string finalUrl = url + sep + "t=" + t;

            // Both timeouts are 10 seconds; network errors and non-success HTTP statuses raised by
            // GetResponse are not caught here and reach the caller.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(finalUrl);
            req.Method = "GET";
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            req.UserAgent = "LorlaRen-Desktop/" + currentVersion;
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

            string text;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream stream = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
            {
                text = sr.ReadToEnd();
            }

            // The address without the t parameter is passed on, because ParseManifest uses it as
            // the base for resolving a relative package URL.
            return ParseManifest(text, url, currentVersion);
        }

        /// <summary>解析版本清单：无更新返回 null，清单格式非法抛 InvalidOperationException</summary>
        public static UpdateReleaseInfo ParseManifest(string jsonText, string manifestUrl, string currentVersion)
        {
            // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and arrays
            // into ArrayList, which is why every later cast uses those two types; text that is not
            // valid JSON throws from Deserialize itself.
            JavaScriptSerializer ser = new JavaScriptSerializer();
            Dictionary<string, object> doc = ser.Deserialize<Dictionary<string, object>>(jsonText);
            if (doc == null)
            {
                throw new InvalidOperationException("更新清单格式无效。");
            }

            string latest = GetStr(doc, "latest_version");
            string releaseDate = GetStr(doc, "release_date");
            string minSupported = GetStr(doc, "min_supported_version");
            if (string.IsNullOrEmpty(latest))
            {
                throw new InvalidOperationException("更新清单缺少 latest_version 字段。");
            }

            // Returning null before the packages are inspected means a manifest without a desktop
            // package is only rejected when its version is newer than the current one.
            if (CompareVersions(latest, currentVersion) <= 0)
            {
                return null;
            }

            ArrayList pkgs = doc.ContainsKey("packages") ? doc["packages"] as ArrayList : null;
            Dictionary<string, object> desktop = null;
            if (pkgs != null)
            {
                foreach (object item in pkgs)
                {
                    Dictionary<string, object> p = item as Dictionary<string, object>;
                    // The id is matched case-insensitively and the first matching package wins;
                    // later duplicates are ignored.
                    if (p != null && string.Equals(GetStr(p, "id"), "desktop-win-x64", StringComparison.OrdinalIgnoreCase))
                    {
                        desktop = p;
                        break;
                    }
                }
            }
            if (desktop == null)
            {
                throw new InvalidOperationException("更新清单未包含 desktop-win-x64 发行包。");
            }

            string pkgUrl = GetStr(desktop, "url");
            // manifestUrl must be absolute or the Uri constructor throws; a relative package url
            // such as "files/pkg.zip" under a manifest at .../downloads/releases.json resolves to
            // .../downloads/files/pkg.zip, and an absolute one is kept as is.
            Uri baseUri = new Uri(manifestUrl);
            string fullUrl = new Uri(baseUri, pkgUrl).AbsoluteUri;

            UpdateReleaseInfo info = new UpdateReleaseInfo
            {
                Version = latest,
                ReleaseDate = releaseDate,
                MinSupportedVersion = minSupported,
                Filename = GetStr(desktop, "filename"),
                DownloadUrl = fullUrl,
                SizeBytes = GetLong(desktop, "size_bytes"),
                SizeDisplay = GetStr(desktop, "size_display"),
                Sha256 = GetStr(desktop, "sha256").ToLowerInvariant(),
                Ed25519Sig = GetStr(desktop, "ed25519_sig")
            };
            // The update is mandatory only when a minimum is given and the running version is
            // below it; current 1.2.0 with minimum 1.3.0 compares negative and sets IsMandatory.
            info.IsMandatory = !string.IsNullOrEmpty(minSupported) && CompareVersions(currentVersion, minSupported) < 0;

            ArrayList changelog = doc.ContainsKey("changelog") ? doc["changelog"] as ArrayList : null;
            if (changelog != null)
            {
                foreach (object entryObj in changelog)
                {
                    Dictionary<string, object> entry = entryObj as Dictionary<string, object>;
                    if (entry == null) continue;
                    string ver = GetStr(entry, "version");
                    // The first changelog entry fills Summary and Highlights while Highlights is
                    // still empty, and an entry whose version equals latest overwrites them and
                    // ends the loop; with entries for 1.4 and 1.5 and latest 1.5, the 1.4 text is
                    // replaced by the 1.5 text. An entry with no usable highlights leaves the list
                    // empty, so the next entry overwrites it again.
                    if (CompareVersions(ver, latest) == 0 || info.Highlights.Count == 0)
                    {
                        info.Summary = GetStr(entry, "summary");
                        info.Highlights.Clear();
                        ArrayList hl = entry.ContainsKey("highlights") ? entry["highlights"] as ArrayList : null;
                        if (hl != null)
                        {
                            foreach (object h in hl)
                            {
                                // Null items and items that are blank after trimming are left out
                                // of the highlight list.
                                if (h != null && !string.IsNullOrEmpty(h.ToString().Trim()))
                                {
                                    info.Highlights.Add(h.ToString().Trim());
                                }
                            }
                        }
                        if (CompareVersions(ver, latest) == 0)
                        {
                            break; // 已找到最新匹配版本的 Changelog
                        }
                    }
                }
            }

            // Filename and hash are checked last, so a missing value is reported only after the
            // version, package and changelog have been read.
            if (string.IsNullOrEmpty(info.Filename) || string.IsNullOrEmpty(info.Sha256))
            {
                throw new InvalidOperationException("更新清单缺少安装包文件名或 SHA-256 校验值。");
            }
            return info;
        }

        // ====================== 下载与校验 ======================

        /// <summary>构造 Ed25519 签名校验用的规范化载荷（XIUPD1）</summary>
        public static string BuildCanonicalSignedPayload(string version, string filename, long sizeBytes, string sha256Lower)
        {
            // Fields are joined with "|" after trimming and the hash is lowercased; for version
            // 1.5.0, file pkg.zip, 1024 bytes and hash h the string is
            // "XIUPD1|1.5.0|pkg.zip|1024|h", and the signer must produce these exact UTF-8 bytes.
            return string.Format("XIUPD1|{0}|{1}|{2}|{3}",
                version.Trim(), filename.Trim(), sizeBytes, sha256Lower.Trim().ToLowerInvariant());
        }

        /// <summary>下载发行包、SHA-256 哈希校验 + Ed25519 数字签名验签、备份并安全解压到暂存目录。失败抛 InvalidOperationException</summary>
        public static StagedUpdatePackage DownloadVerifyAndStage(string appDir, UpdateReleaseInfo info, Action<int, string> onProgress)
        {
            // Argument checks, the key check and the signature check all run before any directory
            // is created or any network request is made.
            if (info == null) throw new ArgumentNullException("info");
            if (string.IsNullOrEmpty(OfficialPublicKeyB64Url))
            {
                throw new InvalidOperationException("客户端未内置官方验证公钥，拒绝执行自动更新。");
            }
            // 安全加固：强制校验服务端 Ed25519 数字签名，防止恶意篡改更新包下发远程代码执行攻击
            if (string.IsNullOrEmpty(info.Ed25519Sig))
            {
                throw new InvalidOperationException("远端更新清单缺少官方 Ed25519 数字签名，已拒绝安装以保障安全。");
            }

            EnsureModernTls();

            // Working files live in appDir/data/.update; because "data" is a protected top-level
            // name, the apply step never copies staged content into that folder.
            string updateDir = Path.Combine(appDir, "data", ".update");
            Directory.CreateDirectory(updateDir);

            // Only letters, digits, dot, dash and underscore survive, so the tag used in the file
            // names below contains no path separators; "1.5.0/x" becomes "1.5.0x".
            string tag = SanitizeFileName(info.Version);
            string zipTmp = Path.Combine(updateDir, "download-" + tag + ".zip.part");
            string zipStage = Path.Combine(updateDir, "stage-" + tag + ".zip");
            string stageDir = Path.Combine(updateDir, "staged-" + tag);
            // Leftovers from an earlier attempt at the same version are removed first, since
            // File.Move below throws if zipStage already exists; deletion failures are swallowed.
            SafeDeleteFile(zipTmp);
            SafeDeleteFile(zipStage);
            SafeDeleteDir(stageDir);

            if (onProgress != null) onProgress(5, "正在连接官方更新源下载 v" + info.Version + "...");

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(info.DownloadUrl);
            req.Method = "GET";
            req.Timeout = 20000;
            req.ReadWriteTimeout = 30000;
            req.UserAgent = "LorlaRen-Desktop/" + AppBuildInfo.Version;

            long downloaded = 0;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream src = resp.GetResponseStream())
            using (FileStream fs = File.Create(zipTmp))
            {
                // Content-Length is preferred and the manifest size is the fallback; progress maps
                // bytes onto 5..70, so half the bytes gives 5 + 65*0.5 truncated to 32, i.e. 37,
                // and Math.Min keeps it at 70 if more bytes arrive than expected.
                long total = resp.ContentLength > 0 ? resp.ContentLength : info.SizeBytes;
                byte[] buf = new byte[32768];
                int read;
                while ((read = src.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, read);
                    downloaded += read;
                    if (total > 0 && onProgress != null)
                    {
                        int pct = 5 + (int)Math.Min(65L, (downloaded * 65L / total));
                        onProgress(pct, string.Format("正在下载 v{0} ({1:0} KB)...", info.Version, downloaded / 1024.0));
                    }
                }
            }

            // A manifest size of 0 skips this check; otherwise any difference deletes the partial
            // file and aborts.
            if (info.SizeBytes > 0 && downloaded != info.SizeBytes)
            {
                SafeDeleteFile(zipTmp);
                throw new InvalidOperationException(
                    string.Format("下载文件大小不一致（期望 {0} 字节，实际 {1} 字节）。", info.SizeBytes, downloaded));
            }

            if (onProgress != null) onProgress(75, "正在校验 SHA-256 哈希与官方 Ed25519 数字签名...");
            // The hash is computed on the .part file, before it is renamed, and compared
            // case-insensitively with the lowercase manifest value.
            string actual = ComputeFileSha256(zipTmp);
            if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                SafeDeleteFile(zipTmp);
                throw new InvalidOperationException("SHA-256 完整性校验失败，安装包可能已损坏或被篡改。");
            }

            // Ed25519 数字签名校验
            string canonical = BuildCanonicalSignedPayload(info.Version, info.Filename, downloaded, actual);
            // The signed payload uses the manifest version and filename but the byte count
            // actually downloaded and the computed hash, so changing any of these in the manifest
            // breaks verification; since the hash already equals info.Sha256, the signature also
            // covers the manifest hash.
            bool isSigOk = Ed25519Verifier.VerifyBase64Url(OfficialPublicKeyB64Url, Encoding.UTF8.GetBytes(canonical), info.Ed25519Sig);
            if (!isSigOk)
            {
                SafeDeleteFile(zipTmp);
                throw new InvalidOperationException("官方 Ed25519 数字签名验签失败！为确保安全，已拒绝应用此更新包。");
            }

            // Only a file that passed the size, hash and signature checks receives the stage-*.zip
            // name; failing downloads are deleted under their .part name.
            File.Move(zipTmp, zipStage);

            if (onProgress != null) onProgress(88, "签名验证通过，正在安全解压更新包...");
            // Exceptions from extraction, including the path check, are not caught here and reach
            // the caller.
            ExtractZipSafely(zipStage, stageDir);
            string exeStaged = Path.Combine(stageDir, "LorlaRen工作台.exe");
            string pakStaged = Path.Combine(stageDir, "runtime", "xi_core.pak");
            // Both the main executable and runtime/xi_core.pak must be present in the stage; if
            // either is missing the staged folder is removed and the update stops.
            if (!File.Exists(exeStaged) || !File.Exists(pakStaged))
            {
                SafeDeleteDir(stageDir);
                throw new InvalidOperationException("更新包结构不完整（缺少主程序或加密核心包），已中止更新。");
            }

            // This flag travels through the handoff payload into just_updated.json so the next
            // start can see whether runtime/requirements.txt changed.
            bool depsChanged = HaveRequirementsChanged(appDir, stageDir);
            if (onProgress != null) onProgress(100, "v" + info.Version + " 已验证就绪，等待重启生效");

            return new StagedUpdatePackage
            {
                Info = info,
                ZipPath = zipStage,
                StageDir = stageDir,
                DepsChanged = depsChanged
            };
        }

        /// <summary>安全解压：路径遍历防护 + 保护用户配置目录不被覆盖</summary>
        private static void ExtractZipSafely(string zipPath, string destDir)
        {
            Directory.CreateDirectory(destDir);
            // Appending exactly one separator keeps the prefix check below from accepting a
            // sibling folder whose name merely starts with the same text, such as staged-1.5.0x
            // next to staged-1.5.0.
            string destFull = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            destFull = destFull + Path.DirectorySeparatorChar;

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.FullName)) continue;
                    string rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    // Entries ending in a separator are directory records and carry no data;
                    // folders are created on demand for the files inside them.
                    if (rel.EndsWith(Path.DirectorySeparatorChar.ToString())) continue;

                    string firstSeg = rel.Split(Path.DirectorySeparatorChar)[0];
                    // Entries under a protected top-level name are never written into the stage,
                    // and ApplyStagedFilesTransactional skips them again when copying.
                    if (IsProtectedTopEntry(firstSeg)) continue;

                    string dst = Path.GetFullPath(Path.Combine(destDir, rel));
                    // GetFullPath resolves ".." segments, so an entry such as "../x.dll" ends up
                    // outside destFull and aborts the whole extraction with this exception.
                    if (!dst.StartsWith(destFull, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("安全拦截：检测到异常压缩包路径（Zip-Slip）。");
                    }

                    string parent = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }
                    // Overwrite is enabled, so when an archive holds the same name twice the later
                    // entry's content is kept.
                    entry.ExtractToFile(dst, true);
                }
            }
        }

        // ====================== 静默外挂更新接管进程 ======================

        /// <summary>比对新旧 runtime/requirements.txt 的哈希，判断依赖是否变化</summary>
        private static bool HaveRequirementsChanged(string appDir, string stageDir)
        {
            string oldReq = Path.Combine(appDir, "runtime", "requirements.txt");
            string newReq = Path.Combine(stageDir, "runtime", "requirements.txt");
            // No requirements file in the new build counts as unchanged; a new file with no old
            // one counts as changed; otherwise the SHA-256 hashes of the two files decide.
            if (!File.Exists(newReq)) return false;
            if (!File.Exists(oldReq)) return true;
            string oldHash = ComputeFileSha256(oldReq);
            string newHash = ComputeFileSha256(newReq);
            return !string.Equals(oldHash, newHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>生成外挂 Updater 副本并传递 Base64 Payload 唤起它</summary>
        public static void LaunchUpdaterHandoff(string appDir, StagedUpdatePackage staged, bool restartServiceAfter)
        {
            // The helper is a copy of the running entry assembly placed outside appDir, so it can
            // keep running while the files in appDir are replaced; ten hex characters of a new
            // GUID name its folder.
            string clientExe = Assembly.GetEntryAssembly().Location;
            string helperDir = Path.Combine(Path.GetTempPath(), "LorlaRen-Updater-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(helperDir);
            string helperExe = Path.Combine(helperDir, "LorlaRenUpdater.exe");
            File.Copy(clientExe, helperExe, true);

            // These keys must match the ones RunApplyUpdateMode reads; pid lets the helper wait
            // for this process to exit before it touches any file.
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload["pid"] = Process.GetCurrentProcess().Id;
            payload["appDir"] = appDir;
            payload["stageDir"] = staged.StageDir;
            payload["zipPath"] = staged.ZipPath ?? "";
            payload["fromVersion"] = AppBuildInfo.Version;
            payload["toVersion"] = staged.Info.Version;
            payload["depsChanged"] = staged.DepsChanged;
            payload["restartService"] = restartServiceAfter;
            payload["helperDir"] = helperDir;

            JavaScriptSerializer ser = new JavaScriptSerializer();
            string json = ser.Serialize(payload);
            // Base64 output contains only letters, digits, '+', '/' and '=', so the payload passes
            // as one argument without quoting even when the paths contain spaces.
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = helperExe;
            psi.Arguments = "--apply-update " + b64;
            psi.WorkingDirectory = helperDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = false;
            // The method returns as soon as the helper starts; the caller is expected to exit,
            // because the helper waits at most 15 seconds for this pid.
            Process.Start(psi);
        }

        /// <summary>外挂接管进程的 Headless / GUI 入口（--apply-update）。返回进程退出码。</summary>
        public static int RunApplyUpdateMode(string payloadB64, bool headlessTest)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            Dictionary<string, object> pl = ser.Deserialize<Dictionary<string, object>>(
                Encoding.UTF8.GetString(Convert.FromBase64String(payloadB64)));

            // The pid is read as a long and narrowed to int; a missing value becomes 0, which
            // turns off the wait in ApplyStagedFilesTransactional.
            int oldPid = (int)GetLong(pl, "pid");
            string appDir = GetStr(pl, "appDir");
            string stageDir = GetStr(pl, "stageDir");
            string zipPath = GetStr(pl, "zipPath");
            string fromVer = GetStr(pl, "fromVersion");
            string toVer = GetStr(pl, "toVersion");
            bool depsChanged = GetBool(pl, "depsChanged");
            bool restartService = GetBool(pl, "restartService");
            string helperDir = GetStr(pl, "helperDir");

            // Headless mode applies without waiting for the old pid and without any window, writes
            // one line prefixed APPLY_ERR| to stderr or APPLY_OK| to stdout, and returns 1 or 0;
            // it neither relaunches the client nor deletes the helper folder.
            if (headlessTest)
            {
                string err;
                bool ok = ApplyStagedFilesTransactional(oldPid, appDir, stageDir, zipPath, fromVer, toVer, depsChanged, false, out err, null);
                if (!ok)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes("APPLY_ERR|" + err + "\n");
                    using (Stream so = Console.OpenStandardError()) so.Write(bytes, 0, bytes.Length);
                    return 1;
                }
                byte[] okBytes = Encoding.UTF8.GetBytes("APPLY_OK|" + fromVer + "->" + toVer + "\n");
                using (Stream so = Console.OpenStandardOutput()) so.Write(okBytes, 0, okBytes.Length);
                return 0;
            }

            Application app = new Application();
            // With OnExplicitShutdown the application stays alive while the splash closes or a
            // message box opens, and it ends only at app.Shutdown in the dispatcher callback.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            TextBlock txtStep;
            Window splash = BuildUpdaterSplashWindow(fromVer, toVer, out txtStep);
            splash.Show();

            // File work runs on a separate thread so the dispatcher loop started by app.Run stays
            // responsive; status text is marshalled through BeginInvoke because txtStep belongs to
            // the UI thread.
            Thread worker = new Thread(() =>
            {
                string errMsg;
                bool ok = ApplyStagedFilesTransactional(oldPid, appDir, stageDir, zipPath, fromVer, toVer, depsChanged, true, out errMsg, st =>
                {
                    splash.Dispatcher.BeginInvoke(new Action(() => { txtStep.Text = st; }));
                });

                // The final step runs on the UI thread: it shows the rollback message on failure,
                // relaunches the client in either case, passes --auto-start only on success when
                // requested, and schedules deletion of the helper folder.
                splash.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (!ok)
                        {
                            MessageBox.Show(splash,
                                "自动更新未能完成，已安全回滚至原版本 v" + fromVer + "，您的配置、知识库与激活授权完好无损。\n\n原因：" + errMsg,
                                "garnoRen 自动更新回滚提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        LaunchUpdatedClient(appDir, ok && restartService);
                        ScheduleHelperSelfDelete(helperDir);
                    }
                    finally
                    {
                        splash.Close();
                        // The finally block guarantees the application shuts down even if the
                        // relaunch throws; the code passed here becomes the return value of
                        // app.Run.
                        app.Shutdown(ok ? 0 : 1);
                    }
                }));
            });
            // A background thread does not keep the process alive after Shutdown.
            worker.IsBackground = true;
            worker.Start();
            return app.Run();
        }

        // ====================== 安全备份与无缝替换 ======================

        public static bool ApplyStagedFilesTransactional(int oldPid, string appDir, string stageDir, string zipPath,
            string fromVer, string toVer, bool depsChanged, bool waitPid, out string errorMessage, Action<string> onStatus = null)
        {
            errorMessage = "";
            string updateDir = Path.Combine(appDir, "data", ".update");
            Directory.CreateDirectory(updateDir);
            // Backups go to a folder named after the local time to the second; backedUpRel and
            // newCreated record relative paths so the catch block knows what to restore and what
            // to delete.
            string backupDir = Path.Combine(updateDir, "backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            List<string> newCreated = new List<string>();
            List<string> backedUpRel = new List<string>();

            try
            {
                // After waiting up to 15 seconds and pausing 350 ms, the copy continues even if
                // the old process is still running; files it still locks are then handled by the
                // retries in CopyWithRetry.
                if (waitPid && oldPid > 0)
                {
                    if (onStatus != null) onStatus("正在等待旧版工作台安全退出...");
                    WaitForProcessExit(oldPid, 15000);
                    Thread.Sleep(350);
                }
                if (!Directory.Exists(stageDir))
                {
                    throw new DirectoryNotFoundException("更新暂存目录不存在: " + stageDir);
                }

                if (onStatus != null) onStatus("正在备份当前程序文件（保护 data 与 .env 不变）...");
                Directory.CreateDirectory(backupDir);

                // When both the old and the new knowledge folders exist, every old file is backed
                // up first; after copying, old files with no counterpart in the stage are deleted,
                // so the folder matches the new build.
                string oldKnow = Path.Combine(appDir, "src", "wxbot", "static", "knowledge");
                string newKnow = Path.Combine(stageDir, "src", "wxbot", "static", "knowledge");
                if (Directory.Exists(oldKnow) && Directory.Exists(newKnow))
                {
                    foreach (string f in Directory.GetFiles(oldKnow, "*", SearchOption.AllDirectories))
                    {
                        string rel = MakeRelativePath(appDir, f);
                        BackupFile(f, Path.Combine(backupDir, rel));
                        backedUpRel.Add(rel);
                    }
                }

                // Files are enumerated from the stage, so only files present in the new package
                // are written; files that exist only in the installed copy stay in place.
                string[] files = Directory.GetFiles(stageDir, "*", SearchOption.AllDirectories);
                if (onStatus != null) onStatus("正在无损写入新版程序文件 v" + toVer + "...");
                foreach (string src in files)
                {
                    string rel = MakeRelativePath(stageDir, src);
                    string firstSeg = rel.Split(Path.DirectorySeparatorChar)[0];
                    // Protected top-level entries are skipped here too, so data, .env and the
                    // other listed names in appDir are left as they are.
                    if (IsProtectedTopEntry(firstSeg)) continue;

                    string dst = Path.Combine(appDir, rel);
                    // An existing target is backed up only once, so a knowledge file already saved
                    // above is not copied again; a target that does not exist yet is recorded for
                    // deletion on rollback.
                    if (File.Exists(dst))
                    {
                        string bk = Path.Combine(backupDir, rel);
                        if (!File.Exists(bk))
                        {
                            BackupFile(dst, bk);
                            backedUpRel.Add(rel);
                        }
                    }
                    else
                    {
                        newCreated.Add(rel);
                    }

                    string dstDir = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(dstDir) && !Directory.Exists(dstDir))
                    {
                        Directory.CreateDirectory(dstDir);
                    }
                    // Up to 15 attempts 300 ms apart, roughly 4.5 seconds, before an IOException
                    // sends control to the rollback.
                    CopyWithRetry(src, dst, 15, 300);
                }

                if (Directory.Exists(oldKnow) && Directory.Exists(newKnow))
                {
                    foreach (string f in Directory.GetFiles(oldKnow, "*", SearchOption.AllDirectories))
                    {
                        string rel = MakeRelativePath(appDir, f);
                        string newPathCheck = Path.Combine(stageDir, rel);
                        if (!File.Exists(newPathCheck))
                        {
                            SafeDeleteFile(f);
                        }
                    }
                }

                // The marker is written only after every copy has succeeded, and any error log
                // from an earlier failed attempt is removed.
                Dictionary<string, object> justDoc = new Dictionary<string, object>();
                justDoc["fromVersion"] = fromVer;
                justDoc["toVersion"] = toVer;
                justDoc["depsChanged"] = depsChanged;
                justDoc["updatedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                JavaScriptSerializer ser = new JavaScriptSerializer();
                File.WriteAllText(Path.Combine(updateDir, "just_updated.json"), ser.Serialize(justDoc), new UTF8Encoding(false));
                SafeDeleteFile(Path.Combine(updateDir, "last_update_error.txt"));

                if (onStatus != null) onStatus("更新完成，正在启动新版小语Chat v" + toVer + "...");
                // Cleanup uses the swallowing delete helpers, so a leftover stage folder or zip
                // cannot turn a finished update into a rollback.
                SafeDeleteDir(stageDir);
                if (!string.IsNullOrEmpty(zipPath)) SafeDeleteFile(zipPath);
                // Only the backup folder from this run is kept; every older backup-* folder is
                // removed.
                PruneOldBackups(updateDir, backupDir);
                return true;
            }
            catch (Exception ex)
            {
                // Rollback restores each backed-up file and deletes each newly created one, then
                // writes the exception to last_update_error.txt; any error during rollback is
                // swallowed so the method still returns false with the original message.
                errorMessage = ex.Message;
                if (onStatus != null) onStatus("更新出现异常，正在自动回滚至原版本...");

                try
                {
                    foreach (string rel in backedUpRel)
                    {
                        string bk = Path.Combine(backupDir, rel);
                        string dst = Path.Combine(appDir, rel);
                        if (File.Exists(bk))
                        {
                            string dstDir = Path.GetDirectoryName(dst);
                            if (!string.IsNullOrEmpty(dstDir) && !Directory.Exists(dstDir))
                            {
                                Directory.CreateDirectory(dstDir);
                            }
                            // Restores use 10 attempts 250 ms apart, and any backup file that is
                            // missing is skipped.
                            CopyWithRetry(bk, dst, 10, 250);
                        }
                    }
                    foreach (string rel in newCreated)
                    {
                        string dst = Path.Combine(appDir, rel);
                        SafeDeleteFile(dst);
                    }
                    File.WriteAllText(Path.Combine(updateDir, "last_update_error.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + ex.ToString(), new UTF8Encoding(false));
                }
                catch { }
                return false;
            }
        }

        public static JustUpdatedRecord ConsumeJustUpdatedRecord(string appDir)
        {
            // The record is consumed once: the file is deleted right after reading, before
            // parsing, and deleted again if parsing throws, so at most one start sees it; null
            // means no record or an unreadable one.
            string path = Path.Combine(appDir, "data", ".update", "just_updated.json");
            if (!File.Exists(path)) return null;
            try
            {
                string txt = File.ReadAllText(path, Encoding.UTF8);
                SafeDeleteFile(path);
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> doc = ser.Deserialize<Dictionary<string, object>>(txt);
                if (doc == null) return null;
                return new JustUpdatedRecord
                {
                    FromVersion = GetStr(doc, "fromVersion"),
                    ToVersion = GetStr(doc, "toVersion"),
                    DepsChanged = GetBool(doc, "depsChanged"),
                    UpdatedAt = GetStr(doc, "updatedAt")
                };
            }
            catch
            {
                SafeDeleteFile(path);
                return null;
            }
        }

        // ====================== GUI 助手 ======================

        private static Window BuildUpdaterSplashWindow(string fromVer, string toVer, out TextBlock txtStep)
        {
            // A borderless, transparent, topmost window whose only visible part is the rounded
            // Border below, centred on screen.
            Window win = new Window();
            win.Title = "garnoRen 自动更新";
            win.Width = 430;
            win.Height = 176;
            win.WindowStyle = WindowStyle.None;
            win.ResizeMode = ResizeMode.NoResize;
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.AllowsTransparency = true;
            win.Background = Brushes.Transparent;
            win.Topmost = true;

            Border border = new Border();
            border.CornerRadius = new CornerRadius(14);
            border.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"));
            border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
            border.BorderThickness = new Thickness(1);
            border.Padding = new Thickness(24, 22, 24, 22);
            border.Margin = new Thickness(10);

            StackPanel stack = new StackPanel();
            TextBlock txtTitle = new TextBlock();
            txtTitle.Text = string.Format("正在升级小语Chat（v{0} → v{1}）", fromVer, toVer);
            txtTitle.Foreground = Brushes.White;
            txtTitle.FontFamily = new FontFamily("Microsoft YaHei UI");
            txtTitle.FontSize = 15.5;
            txtTitle.FontWeight = FontWeights.Bold;
            stack.Children.Add(txtTitle);

            // The step line is returned through the out parameter so the worker thread can replace
            // its text; the bar stays indeterminate because the apply step reports only text.
            txtStep = new TextBlock();
            txtStep.Text = "正在安全替换程序文件，您的知识库、配置与授权完整保留…";
            txtStep.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
            txtStep.FontFamily = new FontFamily("Microsoft YaHei UI");
            txtStep.FontSize = 12.5;
            txtStep.Margin = new Thickness(0, 10, 0, 18);
            txtStep.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(txtStep);

            ProgressBar bar = new ProgressBar();
            bar.Height = 6;
            bar.IsIndeterminate = true;
            bar.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            bar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
            bar.BorderThickness = new Thickness(0);
            stack.Children.Add(bar);

            border.Child = stack;
            win.Content = border;
            return win;
        }

        private static void LaunchUpdatedClient(string appDir, bool autoStartService)
        {
            // Does nothing when the main executable is absent from appDir; the working directory
            // is set to appDir for the new process.
            string exe = Path.Combine(appDir, "LorlaRen工作台.exe");
            if (!File.Exists(exe)) return;
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exe;
            psi.Arguments = autoStartService ? "--auto-start" : "";
            psi.WorkingDirectory = appDir;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }

        private static void ScheduleHelperSelfDelete(string helperDir)
        {
            if (string.IsNullOrEmpty(helperDir) || !Directory.Exists(helperDir)) return;
            // Paths containing a double quote or a percent sign are rejected, because they would
            // break the quoted rmdir argument or be expanded as variables by cmd.
            if (helperDir.IndexOf('"') >= 0 || helperDir.IndexOf('%') >= 0) return;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                // Pinging the local address four times delays about three seconds, giving the
                // helper time to exit before rmdir removes its own folder, which Windows will not
                // delete while the executable is running.
                psi.Arguments = string.Format("/C ping 127.0.0.1 -n 4 >NUL & rmdir /S /Q \"{0}\"", helperDir);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);
            }
            catch { }
        }

        private static void WaitForProcessExit(int pid, int maxMs)
        {
            try
            {
                // If the process has already exited, GetProcessById throws and the catch returns
                // at once; otherwise the wait ends after maxMs even if the process is still
                // running.
                Process p = Process.GetProcessById(pid);
                if (p != null && !p.HasExited)
                {
                    p.WaitForExit(maxMs);
                }
            }
            catch { }
        }

        private static void CopyWithRetry(string src, string dst, int maxAttempts, int delayMs)
        {
            Exception last = null;
            // Every kind of exception is retried and each failure is followed by a sleep, so total
            // delay is maxAttempts × delayMs before the final IOException carries the last error
            // message.
            for (int i = 0; i < maxAttempts; i++)
            {
                try
                {
                    File.Copy(src, dst, true);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Thread.Sleep(delayMs);
                }
            }
            throw new IOException("无法覆写文件 " + Path.GetFileName(dst) + "（可能被其他程序占用）：" + (last != null ? last.Message : ""));
        }

        private static void BackupFile(string src, string bkPath)
        {
            // Missing parent folders of the backup path are created, and an existing backup file
            // is overwritten.
            string dir = Path.GetDirectoryName(bkPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.Copy(src, bkPath, true);
        }

        private static void PruneOldBackups(string updateRoot, string keepBackupDir)
        {
            try
            {
                // Only direct subfolders named backup-* are matched, and full paths are compared
                // case-insensitively so the kept folder is recognised whatever its casing.
                string[] dirs = Directory.GetDirectories(updateRoot, "backup-*");
                foreach (string d in dirs)
                {
                    if (!string.Equals(Path.GetFullPath(d), Path.GetFullPath(keepBackupDir), StringComparison.OrdinalIgnoreCase))
                    {
                        SafeDeleteDir(d);
                    }
                }
            }
            catch { }
        }

        private static bool IsProtectedTopEntry(string topSeg)
        {
            foreach (string p in ProtectedTopEntries)
            {
                // Only the first path segment is compared, case-insensitively, so "DATA/x" is
                // protected but "src/data/x" is not.
                if (string.Equals(topSeg, p, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string MakeRelativePath(string rootDir, string fullPath)
        {
            // The root gets one trailing separator so the prefix test matches whole folder names;
            // with root C:\app, C:\app\src\a.py gives src\a.py, and a path outside the root falls
            // back to its bare file name.
            string rootFull = Path.GetFullPath(rootDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            rootFull = rootFull + Path.DirectorySeparatorChar;
            string pFull = Path.GetFullPath(fullPath);
            if (pFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                return pFull.Substring(rootFull.Length);
            }
            return Path.GetFileName(pFull);
        }

        public static string ComputeFileSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                // Lowercase two-digit hex per byte gives a 64-character string, the same form
                // ParseManifest stores for the manifest hash.
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(64);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private static string SanitizeFileName(string v)
        {
            StringBuilder sb = new StringBuilder();
            // Null becomes "0.0.0" before filtering, and input with no allowed characters becomes
            // "latest".
            string text = v ?? "0.0.0";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_')
                {
                    sb.Append(c);
                }
            }
            return sb.Length > 0 ? sb.ToString() : "latest";
        }

        private static void SafeDeleteFile(string path)
        {
            // File and directory deletion errors are swallowed, so callers use these helpers where
            // a cleanup failure must not stop the flow.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private static void SafeDeleteDir(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        // ---------- JSON 解析工具 ----------

        private static string GetStr(Dictionary<string, object> d, string key)
        {
            // A missing key or a null value gives an empty string, never null; other values go
            // through Convert.ToString and are trimmed, so numeric JSON values can be read as
            // text.
            if (d == null || !d.ContainsKey(key) || d[key] == null) return "";
            return Convert.ToString(d[key]).Trim();
        }

        private static long GetLong(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return 0;
            // Missing, null or non-convertible values give 0, so an absent size_bytes turns off
            // the size check in DownloadVerifyAndStage.
            try { return Convert.ToInt64(d[key]); } catch { return 0; }
        }

        private static bool GetBool(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return false;
            // Missing, null or non-convertible values give false; a JSON string "true" also
            // converts.
            try { return Convert.ToBoolean(d[key]); } catch { return false; }
        }
    }
}
