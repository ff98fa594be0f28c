/*
 * Derives a machine code from this computer's registry and volume details, checks signed
 * activation codes against it, and stores accepted codes in several license files.
 * GetLocalMachineCode hashes the collected values into an XI-xxxx-xxxx-xxxx-xxxx code. VerifyToken
 * checks, in this order, the XI1. prefix, the signature over the payload, the bound machine code
 * and the expiry date. ActivateAndSave verifies a user-entered code and persists it, while
 * InspectLocalLicense scans the stored files and re-saves the first valid one to every location.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace WelriDex
{
    internal static class LicenseLocalHelper
    {
        [DllImport(@"kernel32.dll", EntryPoint = "GetVolumeInformation", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(
            string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize,
            out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

        /// <summary>
        /// Strips everything except uppercase letters and digits, so callers uppercase first or
        /// lowercase input would be lost.
        /// </summary>
        private static readonly Regex CleanRe = new Regex("[^A-Z0-9]", RegexOptions.Compiled);

        /// <summary>
        /// Accepts a machine code in any case or separator style and returns the canonical form,
        /// throwing unless exactly 16 characters remain. Example: "xi ab12 cd34 ef56 7890" cleans
        /// to 18 characters starting with XI, the prefix is dropped, and the result is
        /// XI-AB12-CD34-EF56-7890. A 16-character value is grouped as is, even if it begins with
        /// XI.
        /// </summary>
        public static string NormalizeMachineCode(string raw)
        {
            string v = CleanRe.Replace((raw ?? "").ToUpperInvariant(), "");
            if (v.StartsWith("XI") && v.Length == 18)
                v = v.Substring(2);
            if (v.Length != 16)
                throw new InvalidOperationException("机器码格式无效");
            return string.Format("XI-{0}-{1}-{2}-{3}", v.Substring(0, 4), v.Substring(4, 4), v.Substring(8, 4), v.Substring(12, 4));
        }

        private static string GetSystemVolumeSerial()
        {
            try
            {
                // Builds a root path such as "C:\" from SYSTEMDRIVE, falling back to C: and
                // forcing exactly one trailing backslash, which the volume API requires.
                string drive = (Environment.GetEnvironmentVariable("SYSTEMDRIVE") ?? "C:").TrimEnd('\\', '/') + "\\";
                uint serial, maxLen, flags;
                // A zero serial is treated like a failure. In either case the empty string tells
                // the caller to leave the volume out of the fingerprint.
                if (GetVolumeInformation(drive, null, 0, out serial, out maxLen, out flags, null, 0) && serial != 0)
                    return serial.ToString("X8");
            }
            catch { }
            return "";
        }

        public static string GetLocalMachineCode()
        {
            var parts = new System.Collections.Generic.List<string>();
            // Each probe is a subkey path followed by the value names to read from it. Values that
            // are found become "Name=value" parts, added in this fixed order.
            var checks = new[] {
                new[] { @"SOFTWARE\Microsoft\Cryptography", "MachineGuid" },
                new[] { @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallDate" },
                new[] { @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString" },
                new[] { @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer", "BaseBoardProduct", "SystemManufacturer", "SystemProductName" }
            };
            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process reads the
                // same keys as a 64-bit one and produces the same code.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    foreach (var probe in checks)
                    {
                        // Failures are swallowed per probe and per value, so one unreadable key
                        // drops only its own parts, not the whole fingerprint.
                        try
                        {
                            using (var key = baseKey.OpenSubKey(probe[0], false))
                            {
                                if (key == null) continue;
                                for (var i = 1; i < probe.Length; i++)
                                {
                                    try
                                    {
                                        var val = key.GetValue(probe[i]);
                                        if (val == null) continue;
                                        string sv = Convert.ToString(val, CultureInfo.InvariantCulture).Trim();
                                        if (!string.IsNullOrEmpty(sv)) parts.Add(probe[i] + "=" + sv);
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            string vol = GetSystemVolumeSerial();
            if (!string.IsNullOrEmpty(vol))
                parts.Add("VolumeSerial=" + vol);

            // Fallback so the hash input is never empty; in that case the code depends only on the
            // computer name.
            if (parts.Count == 0)
                parts.Add("node=" + Environment.MachineName);

            string joined = string.Join("|", parts);
            using (var sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(joined));
                var sb = new StringBuilder(16);
                // Only the first 8 bytes of the SHA-256 digest are used. They give 16 uppercase
                // hex digits, grouped four by four, matching the shape NormalizeMachineCode
                // produces.
                for (int i = 0; i < 8; i++)
                    sb.Append(digest[i].ToString("X2"));
                string hex = sb.ToString();
                return string.Format("XI-{0}-{1}-{2}-{3}",
                    hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4));
            }
        }

        /// <summary>
        /// Returns 8 uppercase hex digits from the first 4 bytes of the SHA-256 of the embedded key
        /// string. The result is used only as a folder name for a mirrored license file.
        /// </summary>
        private static string GetPublicKeyFingerprint()
        {
            string raw = "W9wMILN8IKCgzrUsdBO_5bOBc81qQn37pBQmkJBwtpQ";
            if (string.IsNullOrEmpty(raw))
                return "";
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder(8);
                for (int i = 0; i < 4; i++)
                    sb.Append(hash[i].ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Lists license file locations in lookup order: the app's data folder, then a key-specific
        /// folder under LocalAppData, then a shared file under LocalAppData. An empty appDir drops
        /// the first location.
        /// </summary>
        private static System.Collections.Generic.List<string> GetLicenseFilePaths(string appDir)
        {
            var paths = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(appDir))
                paths.Add(Path.Combine(appDir, "data", "license.key"));
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(local))
            {
                string root = Path.Combine(local, "XI-Workbench");
                string fp = GetPublicKeyFingerprint();
                if (!string.IsNullOrEmpty(fp))
                    paths.Add(Path.Combine(root, fp, "license.key"));
                paths.Add(Path.Combine(root, "license.key"));
            }
            return paths;
        }

        /// <summary>
        /// 授权码写入客户端数据目录，并在 LocalAppData 下镜像保存。
        /// </summary>
        public static void PersistLicenseEverywhere(string appDir, string cleanToken)
        {
            foreach (string p in GetLicenseFilePaths(appDir))
            {
                try
                {
                    string parent = Path.GetDirectoryName(p);
                    if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                        Directory.CreateDirectory(parent);
                    // A file that already holds the same token after trimming is left untouched.
                    // Otherwise the token is written with one trailing newline and no byte-order
                    // mark. A failure on one path does not stop the others.
                    if (File.Exists(p) && File.ReadAllText(p, Encoding.UTF8).Trim() == cleanToken)
                        continue;
                    File.WriteAllText(p, cleanToken + "\n", new UTF8Encoding(false));
                }
                catch { }
            }
        }

        public static LocalLicenseStatus VerifyToken(string rawToken, string localMachineCode)
        {
            var result = new LocalLicenseStatus { MachineCode = localMachineCode };
            string token = (rawToken ?? "").Trim();
            if (!token.StartsWith("XI1."))
            {
                result.ErrorReason = "激活码格式无效，应以 XI1. 开头。";
                return result;
            }
            // After the 4-character prefix, the body must be exactly payload.signature; extra or
            // missing dots fail here.
            string body = token.Substring(4);
            string[] segs = body.Split('.');
            if (segs.Length != 2)
            {
                result.ErrorReason = "激活码结构不完整，请完整复制整段授权码。";
                return result;
            }

            string pubKey = "W9wMILN8IKCgzrUsdBO_5bOBc81qQn37pBQmkJBwtpQ";
            if (string.IsNullOrEmpty(pubKey))
            {
                result.ErrorReason = "客户端未内置验证公钥。";
                return result;
            }

            byte[] payload;
            try { payload = Ed25519Verifier.Base64UrlDecode(segs[0]); }
            catch { result.ErrorReason = "激活码编码解析失败。"; return result; }

            // The signature is checked over the decoded payload bytes before any JSON is parsed,
            // so the field checks below only ever see signed content.
            if (!Ed25519Verifier.VerifyBase64Url(pubKey, payload, segs[1]))
            {
                result.ErrorReason = "激活码数字签名校验失败，请确认未漏字或填错。";
                return result;
            }

            try
            {
                var serializer = new JavaScriptSerializer();
                var data = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
                if (data == null) throw new InvalidOperationException("empty payload");

                // A missing or malformed "m" makes NormalizeMachineCode throw. That exception
                // lands in the catch below and is reported as a parse failure with its message.
                string boundCode = NormalizeMachineCode(data.ContainsKey("m") ? Convert.ToString(data["m"]) : "");
                if (!string.Equals(boundCode, localMachineCode, StringComparison.OrdinalIgnoreCase))
                {
                    result.ErrorReason = string.Format("该激活码绑定的机器码为 {0}，与本机 ({1}) 不匹配。", boundCode, localMachineCode);
                    return result;
                }

                string expIso = data.ContainsKey("exp") && data["exp"] != null ? Convert.ToString(data["exp"]).Trim() : "";
                if (!string.IsNullOrEmpty(expIso))
                {
                    DateTime dt;
                    if (!DateTime.TryParseExact(expIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    {
                        result.ErrorReason = "激活码有效期格式无效。";
                        return result;
                    }
                    // Compared by date against today's UTC date, so a code stays valid through its
                    // whole expiry day and is rejected from the next day on.
                    if (dt.Date < DateTime.UtcNow.Date)
                    {
                        result.ErrorReason = "您的商业授权已于 " + expIso + " 到期，请联系客服续期。";
                        return result;
                    }
                    result.ExpiresAt = expIso;
                }
                else
                {
                    // A missing or empty "exp" field means no expiry check is made at all.
                    result.ExpiresAt = "永久授权";
                }

                result.Customer = data.ContainsKey("c") && data["c"] != null ? Convert.ToString(data["c"]).Trim() : "商业授权客户";
                // The trimmed token is kept so callers persist exactly what was verified.
                result.Token = token;
                result.IsValid = true;
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorReason = "解析授权信息失败：" + ex.Message;
                return result;
            }
        }

        public static LocalLicenseStatus InspectLocalLicense(string appDir)
        {
            string localCode = GetLocalMachineCode();
            string finalReason = "尚未激活小语Chat 商业授权。";

            // The first file holding a valid code wins and is re-saved to every location, which
            // restores any mirror that was deleted or stale. If no file is valid, the reason from
            // the last file that failed verification is reported.
            foreach (string path in GetLicenseFilePaths(appDir))
            {
                if (!File.Exists(path)) continue;
                try
                {
                    string stored = File.ReadAllText(path, Encoding.UTF8).Trim();
                    if (string.IsNullOrEmpty(stored)) continue;
                    var check = VerifyToken(stored, localCode);
                    if (check.IsValid)
                    {
                        PersistLicenseEverywhere(appDir, check.Token);
                        return check;
                    }
                    finalReason = check.ErrorReason;
                }
                catch { }
            }

            return new LocalLicenseStatus { IsValid = false, MachineCode = localCode, ErrorReason = finalReason };
        }

        /// <summary>
        /// Verifies a pasted code against this machine and saves it only when valid. Otherwise the
        /// returned status carries the error reason.
        /// </summary>
        public static LocalLicenseStatus ActivateAndSave(string appDir, string rawToken)
        {
            string localCode = GetLocalMachineCode();
            var check = VerifyToken(rawToken, localCode);
            if (check.IsValid)
            {
                PersistLicenseEverywhere(appDir, check.Token);
            }
            return check;
        }
    }
}
