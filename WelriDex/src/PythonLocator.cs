/*
 * Finds Python interpreters on this machine, checks which packages each has installed, and ranks
 * them so the best candidate comes first. Discover gathers paths from the pinned-path file, the
 * WXBOT_PYTHON variable, folders under the root, conda installs and PATH, dropping duplicates by
 * full path. InspectPython then checks each one's site-packages, and ScoreCandidate orders them.
 * SavePinnedPython writes the file that Discover reads first, which gives the chosen interpreter
 * the top score on later runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelriDex
{
    internal static class PythonLocator
    {
        public static void SavePinnedPython(string root, string exePath)
        {
            string dataDir = Path.Combine(root, "data");
            if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
            string pinned = Path.Combine(dataDir, "python_path.txt");
            // Stored as a single trimmed line without a byte-order mark; Discover reads only the
            // first non-empty line.
            File.WriteAllText(pinned, exePath.Trim(), new UTF8Encoding(false));
        }

        public static List<PythonCandidate> Discover(string root)
        {
            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string[] pinnedFiles =
            {
                Path.Combine(root, "data", "python_path.txt"),
                Path.Combine(root, "python_path.txt")
            };
            string pinnedPath = null;
            // The data-folder file is checked before the one at the root. The search stops at the
            // first file whose line points to an existing file. Surrounding quotes are stripped,
            // and a path that no longer exists is ignored rather than pinned.
            foreach (string pf in pinnedFiles)
            {
                if (!File.Exists(pf)) continue;
                string line = ReadFirstNonEmptyLine(pf);
                if (!string.IsNullOrEmpty(line))
                {
                    line = line.Trim().Trim('"');
                    if (File.Exists(line))
                    {
                        pinnedPath = Path.GetFullPath(line);
                        AddCandidatePath(list, seen, pinnedPath);
                        break;
                    }
                }
            }

            string envPython = Environment.GetEnvironmentVariable("WXBOT_PYTHON");
            if (!string.IsNullOrEmpty(envPython) && File.Exists(envPython))
                AddCandidatePath(list, seen, envPython);

            // Bundled and project-local interpreters are added only when the files exist, since
            // AddCandidatePath checks for that.
            AddCandidatePath(list, seen, Path.Combine(root, "data", "python312", "python.exe"));
            AddCandidatePath(list, seen, Path.Combine(root, "runtime", "python.exe"));
            AddCandidatePath(list, seen, Path.Combine(root, ".venv", "Scripts", "python.exe"));

            // For each conda root, every environment under envs becomes a candidate, followed by
            // the root's own interpreter.
            foreach (string cr in GetCondaRoots())
            {
                string envs = Path.Combine(cr, "envs");
                if (Directory.Exists(envs))
                {
                    try
                    {
                        foreach (string dir in Directory.GetDirectories(envs))
                            AddCandidatePath(list, seen, Path.Combine(dir, "python.exe"));
                    }
                    catch { }
                }
                AddCandidatePath(list, seen, Path.Combine(cr, "python.exe"));
            }

            string pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
            // PATH is split on semicolons and quotes are trimmed from each entry. Entries under a
            // WindowsApps folder are skipped, and the lowercase comparison makes that check
            // case-insensitive.
            foreach (string dir in pathVar.Split(';'))
            {
                string d = dir.Trim().Trim('"');
                if (string.IsNullOrEmpty(d)) continue;
                try
                {
                    string cand = Path.Combine(d, "python.exe");
                    if (File.Exists(cand))
                    {
                        string low = cand.ToLowerInvariant();
                        if (!low.Contains("windowsapps")) // 排除 Windows Store stub
                            AddCandidatePath(list, seen, cand);
                    }
                }
                catch { }
            }

            var result = new List<PythonCandidate>();
            foreach (string exe in list)
                result.Add(InspectPython(exe, pinnedPath));

            // Sorted by descending score. List.Sort is not stable, so candidates with equal scores
            // have no guaranteed order.
            result.Sort((a, b) =>
            {
                int sa = ScoreCandidate(a, pinnedPath);
                int sb = ScoreCandidate(b, pinnedPath);
                return sb.CompareTo(sa);
            });
            return result;
        }

        public static PythonCandidate InspectPython(string exePath, string pinnedPath)
        {
            string full = Path.GetFullPath(exePath);
            string dir = Path.GetDirectoryName(full) ?? "";
            // An interpreter inside a Scripts folder belongs to a virtual environment, so its
            // packages live one level up. For example, root\.venv\Scripts\python.exe is checked
            // against root\.venv\Lib\site-packages.
            string baseDir = string.Equals(Path.GetFileName(dir), "Scripts", StringComparison.OrdinalIgnoreCase)
                ? (Path.GetDirectoryName(dir) ?? dir)
                : dir;
            string sitePackages = Path.Combine(baseDir, "Lib", "site-packages");
            bool hasWxauto = Directory.Exists(Path.Combine(sitePackages, "wxautox4"));
            // Core dependencies count only when all four package folders exist.
            bool hasCore =
                Directory.Exists(Path.Combine(sitePackages, "fastapi")) &&
                Directory.Exists(Path.Combine(sitePackages, "qdrant_client")) &&
                Directory.Exists(Path.Combine(sitePackages, "fastembed")) &&
                Directory.Exists(Path.Combine(sitePackages, "cryptography"));

            bool isPinned = !string.IsNullOrEmpty(pinnedPath) &&
                string.Equals(full, pinnedPath, StringComparison.OrdinalIgnoreCase);

            string tag;
            if (hasWxauto && hasCore)
                tag = "· 推荐（已装 wxautox4 + 核心依赖）";
            else if (hasWxauto)
                tag = "· 已装 wxautox4（首次点初始化补齐依赖）";
            else if (hasCore)
                tag = "· 已装核心依赖（沙盒可用 / 未装 wxautox4）";
            else
                tag = "· 基础 Python 环境";
            if (isPinned) tag = "★ 已锁定 " + tag;

            return new PythonCandidate
            {
                ExePath = full,
                HasWxauto = hasWxauto,
                HasCoreDeps = hasCore,
                Tag = tag
            };
        }

        /// <summary>
        /// The weights make the pinned interpreter dominate: a pinned bare install scores 1000,
        /// above the best unpinned bundled one with every package at 350 + 400 + 200 = 950. The
        /// path checks use the lowercased full path, so case does not matter.
        /// </summary>
        private static int ScoreCandidate(PythonCandidate c, string pinnedPath)
        {
            int s = 0;
            if (!string.IsNullOrEmpty(pinnedPath) &&
                string.Equals(c.ExePath, pinnedPath, StringComparison.OrdinalIgnoreCase))
                s += 1000;
            if (c.ExePath.ToLowerInvariant().Contains(@"\data\python312\"))
                s += 350;
            if (c.HasWxauto) s += 400;
            if (c.HasCoreDeps) s += 200;
            if (c.ExePath.ToLowerInvariant().Contains(@"\wxbot\")) s += 80;
            if (c.ExePath.ToLowerInvariant().Contains(@"\wxauto")) s += 60;
            return s;
        }

        /// <summary>
        /// Returns existing conda install folders, deduplicated case-insensitively, from a fixed
        /// list of common locations plus the active CONDA_PREFIX.
        /// </summary>
        private static List<string> GetCondaRoots()
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] common =
            {
                @"D:\develop\conda",
                @"D:\miniconda3",
                @"D:\anaconda3",
                @"C:\miniconda3",
                @"C:\anaconda3",
                @"C:\ProgramData\miniconda3",
                @"C:\ProgramData\anaconda3",
                Path.Combine(userProfile, "miniconda3"),
                Path.Combine(userProfile, "anaconda3"),
                Path.Combine(localAppData, "miniconda3"),
                Path.Combine(localAppData, "anaconda3")
            };
            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in common)
            {
                if (string.IsNullOrEmpty(p)) continue;
                if (Directory.Exists(p) && seen.Add(p)) list.Add(p);
            }
            string envPrefix = Environment.GetEnvironmentVariable("CONDA_PREFIX");
            if (!string.IsNullOrEmpty(envPrefix) && Directory.Exists(envPrefix))
            {
                if (seen.Add(envPrefix)) list.Add(envPrefix);
                DirectoryInfo parent = Directory.GetParent(envPrefix);
                // When the active prefix is an environment such as X\envs\bot, its base install X
                // is added too, so sibling environments are found.
                if (parent != null && parent.Name.Equals("envs", StringComparison.OrdinalIgnoreCase)
                    && parent.Parent != null && seen.Add(parent.Parent.FullName))
                    list.Add(parent.Parent.FullName);
            }
            return list;
        }

        /// <summary>
        /// Skips empty or missing paths and adds each file only once, keyed by its full path. Any
        /// exception leaves the list unchanged.
        /// </summary>
        private static void AddCandidatePath(List<string> list, HashSet<string> seen, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (!File.Exists(path)) return;
                string full = Path.GetFullPath(path);
                if (seen.Add(full)) list.Add(full);
            }
            catch { }
        }

        /// <summary>
        /// Returns the first line with non-whitespace content, trimmed, or null when the file is
        /// blank or cannot be read.
        /// </summary>
        private static string ReadFirstNonEmptyLine(string path)
        {
            try
            {
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        return line.Trim();
                }
            }
            catch { }
            return null;
        }
    }
}
