/*
 * Tests the update path from manifest to installed files. The release manifest is parsed and
 * versions compared. A package downloaded from a LocalServer is refused on a size, hash or
 * signature mismatch, with no files left behind. Staged files are applied to an install folder as
 * a transaction that keeps user data, records the update once, and rolls back when a copy fails.
 * Packages are small in-memory zips whose hash is computed here, so for an otherwise correct
 * download only the signature check can fail.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using WelriDex;
using Xunit;

namespace Program.Tests
{
    public class UpdateTests
    {
        // RFC 8032 test 1: a real Ed25519 signature, but not by the official key nor over the update payload.
        internal const string ForeignSignature = "5VZDAMNgrHKQhuLMgG6CioSHfx645dl02HPgZSJJAVVfuIIVkKM7rMYeOXAc-bRr0lv18FlbviRlUUFDjnoQCw";

        private static byte[] PackageZip()
        {
            // leaveOpen true keeps the stream usable after the archive is disposed, which is when
            // the zip directory is written, so ToArray returns a complete zip.
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (string name in new[] { "LorlaRen工作台.exe", "runtime/xi_core.pak" })
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(name);
            }
            return ms.ToArray();
        }

        private static string Sha256(byte[] data)
        {
            // Gives 64 lowercase hex characters with no dashes, the form the manifest's sha256
            // field uses.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private static string Manifest(string latest, byte[] pkg, string sig)
        {
            // The package url is relative, so it must be resolved against the manifest's URL; size
            // and hash match pkg, so only the signature can fail.
            return "{\"latest_version\":\"" + latest + "\",\"packages\":[{\"id\":\"desktop-win-x64\",\"url\":\"pkg/update.zip\","
                + "\"filename\":\"update.zip\",\"size_bytes\":" + pkg.Length + ",\"sha256\":\"" + Sha256(pkg) + "\",\"ed25519_sig\":\"" + sig + "\"}]}";
        }

        [Fact]
        public void VerifyUpdateManifestModeChecksTheGivenManifest()
        {
            byte[] pkg = PackageZip();
            using (var server = new LocalServer())
            using (var dir = new TempDir())
            {
                server.Files["same.json"] = Encoding.UTF8.GetBytes(Manifest("1.5.0", pkg, ForeignSignature));
                server.Files["releases.json"] = Encoding.UTF8.GetBytes(Manifest("1.6.0", pkg, ForeignSignature));
                server.Files["pkg/update.zip"] = pkg;
                string stdout, stderr;

                Assert.Equal(0, Run.Client(dir.Path, "--verify-update-manifest " + server.BaseUrl + "same.json", out stdout, out stderr));
                Assert.Equal("UPDATE_STAGE_NONE|current=1.5.0\n", stdout);

                // For 1.6.0 the package downloads and matches size and hash, but the foreign
                // signature fails, so the exit code is 1 and no staged folder remains.
                Assert.Equal(1, Run.Client(dir.Path, "--verify-update-manifest " + server.BaseUrl + "releases.json", out stdout, out stderr));
                Assert.StartsWith("UPDATE_STAGE_ERR|", stderr);
                Assert.Contains("Ed25519 数字签名验签失败", stderr);
                Assert.False(Directory.Exists(Path.Combine(dir.Path, "data", ".update", "staged-1.6.0")));
            }
        }

        [Theory]
        [InlineData("size", "下载文件大小不一致")]
        [InlineData("sha256", "SHA-256 完整性校验失败")]
        [InlineData("signature", "缺少官方 Ed25519 数字签名")]
        public void DownloadVerifyAndStageRefusesABadPackage(string fault, string reason)
        {
            byte[] pkg = PackageZip();
            using (var server = new LocalServer())
            using (var dir = new TempDir())
            {
                server.Files["update.zip"] = pkg;
                // Exactly one field is wrong per case: a size one byte too large, an all-zero
                // hash, or an empty signature.
                var info = new UpdateReleaseInfo
                {
                    Version = "1.6.0",
                    Filename = "update.zip",
                    DownloadUrl = server.BaseUrl + "update.zip",
                    SizeBytes = fault == "size" ? pkg.Length + 1 : pkg.Length,
                    Sha256 = fault == "sha256" ? new string('0', 64) : Sha256(pkg),
                    Ed25519Sig = fault == "signature" ? "" : ForeignSignature
                };
                var ex = Assert.Throws<InvalidOperationException>(() => UpdateService.DownloadVerifyAndStage(dir.Path, info, null));
                Assert.Contains(reason, ex.Message);
                string updateDir = Path.Combine(dir.Path, "data", ".update");
                // After a refusal, none of the staged folder, the stage zip or the partial
                // download may remain.
                Assert.False(Directory.Exists(Path.Combine(updateDir, "staged-1.6.0")));
                Assert.False(File.Exists(Path.Combine(updateDir, "stage-1.6.0.zip")));
                Assert.False(File.Exists(Path.Combine(updateDir, "download-1.6.0.zip.part")));
            }
        }

        [Fact]
        public void ParseManifestReadsTheDesktopPackage()
        {
            const string url = "https://host.test/downloads/releases.json";
            string doc = "{\"latest_version\":\"1.6.0\",\"release_date\":\"2026-12-01\",\"min_supported_version\":\"1.5.1\","
                + "\"packages\":[{\"id\":\"other\",\"url\":\"x.zip\"},{\"id\":\"desktop-win-x64\",\"url\":\"pkg/d.zip\",\"filename\":\"d.zip\","
                + "\"size_bytes\":42,\"sha256\":\"ABCDEF\",\"ed25519_sig\":\"sig\"}],"
                + "\"changelog\":[{\"version\":\"1.5.5\",\"summary\":\"old\",\"highlights\":[\"a\"]},{\"version\":\"1.6.0\",\"summary\":\"new\",\"highlights\":[\" b \",\"\"]}]}";

            // A current version equal to latest means there is no update, so the result is null.
            Assert.Null(UpdateService.ParseManifest(doc, url, "1.6.0"));
            var info = UpdateService.ParseManifest(doc, url, "1.5.0");
            // The relative pkg/d.zip resolves against the manifest's folder, not the host root,
            // and the package with id other is skipped.
            Assert.Equal("https://host.test/downloads/pkg/d.zip", info.DownloadUrl);
            Assert.Equal(42, info.SizeBytes);
            // The hash is lowercased.
            Assert.Equal("abcdef", info.Sha256);
            // 1.5.0 is below min_supported_version 1.5.1, so the update is mandatory; at exactly
            // 1.5.1 it is not.
            Assert.True(info.IsMandatory);
            Assert.False(UpdateService.ParseManifest(doc, url, "1.5.1").IsMandatory);
            // Summary and highlights come from the changelog entry for the latest version 1.6.0,
            // not 1.5.5; " b " is trimmed to "b" and the empty highlight dropped.
            Assert.Equal("new", info.Summary);
            Assert.Equal(new[] { "b" }, info.Highlights);
        }

        [Theory]
        [InlineData("{\"packages\":[]}", "latest_version")]
        [InlineData("{\"latest_version\":\"2.0\",\"packages\":[{\"id\":\"other\"}]}", "desktop-win-x64")]
        [InlineData("{\"latest_version\":\"2.0\",\"packages\":[{\"id\":\"desktop-win-x64\",\"url\":\"a.zip\",\"sha256\":\"ab\"}]}", "文件名")]
        [InlineData("{\"latest_version\":\"2.0\",\"packages\":[{\"id\":\"desktop-win-x64\",\"url\":\"a.zip\",\"filename\":\"a.zip\"}]}", "SHA-256")]
        public void ParseManifestRefusesAnIncompleteManifest(string doc, string reason)
        {
            // The cases lack latest_version, a desktop-win-x64 package, a filename and a sha256 in
            // turn, and each message must name what is missing.
            var ex = Assert.Throws<InvalidOperationException>(() => UpdateService.ParseManifest(doc, "http://h.test/r.json", "1.5.0"));
            Assert.Contains(reason, ex.Message);
        }

        [Fact]
        public void CompareVersionsIgnoresPrefixSuffixAndMissingParts()
        {
            Assert.Equal(0, UpdateService.CompareVersions("v1.6.0-beta", "1.6.0"));
            Assert.Equal(0, UpdateService.CompareVersions("1.5", "1.5.0"));
            Assert.True(UpdateService.CompareVersions("1.10.0", "1.9.9") > 0);
            Assert.True(UpdateService.CompareVersions("1.5.0", "1.5.0.1") < 0);
        }

        [Fact]
        public void ApplyStagedFilesLaysNewFilesKeepsUserDataAndRecordsTheUpdateOnce()
        {
            using (var app = new TempDir())
            using (var stage = new TempDir())
            {
                app.File("LorlaRen工作台.exe", "old exe");
                app.File(".env", "AGENT_NAME=mine");
                app.File("data/license.key", "XI1.kept");
                stage.File("LorlaRen工作台.exe", "new exe");
                stage.File("runtime/new.py", "new");
                stage.File(".env", "AGENT_NAME=theirs");
                stage.File("data/license.key", "XI1.theirs");
                string err;

                // The stage carries its own .env and license.key, which must not replace the
                // user's copies.
                Assert.True(UpdateService.ApplyStagedFilesTransactional(0, app.Path, stage.Path, "", "1.5.0", "1.6.0", true, false, out err));

                Assert.Equal("new exe", File.ReadAllText(Path.Combine(app.Path, "LorlaRen工作台.exe")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(app.Path, "runtime", "new.py")));
                Assert.Equal("AGENT_NAME=mine", File.ReadAllText(Path.Combine(app.Path, ".env")));
                Assert.Equal("XI1.kept", File.ReadAllText(Path.Combine(app.Path, "data", "license.key")));
                // On success the stage folder is deleted.
                Assert.False(Directory.Exists(stage.Path));
                // The record is handed out once and then removed, so the second call returns null.
                var rec = UpdateService.ConsumeJustUpdatedRecord(app.Path);
                Assert.Equal("1.5.0", rec.FromVersion);
                Assert.Equal("1.6.0", rec.ToVersion);
                Assert.True(rec.DepsChanged);
                Assert.Null(UpdateService.ConsumeJustUpdatedRecord(app.Path));
            }
        }

        [Fact]
        public void ApplyStagedFilesRollsBackWhenACopyFails()
        {
            using (var app = new TempDir())
            using (var stage = new TempDir())
            {
                app.File("LorlaRen工作台.exe", "old exe");
                app.File("sub", "a file where the package has a folder");
                stage.File("LorlaRen工作台.exe", "new exe");
                stage.File("new.txt", "new");
                // Top-level files are laid before the sub-folder, whose place a file holds.
                stage.File("sub/blocked", "cannot be laid");
                string err;

                // Copying sub/blocked fails because the app holds a file named sub, and by then
                // the exe and new.txt have already been laid.
                Assert.False(UpdateService.ApplyStagedFilesTransactional(0, app.Path, stage.Path, "", "1.5.0", "1.6.0", false, false, out err));

                Assert.NotEmpty(err);
                // Rollback restores the old exe and removes the new file; the stage folder stays
                // and no update record is written.
                Assert.Equal("old exe", File.ReadAllText(Path.Combine(app.Path, "LorlaRen工作台.exe")));
                Assert.False(File.Exists(Path.Combine(app.Path, "new.txt")));
                Assert.True(Directory.Exists(stage.Path));
                Assert.Null(UpdateService.ConsumeJustUpdatedRecord(app.Path));
            }
        }
    }
}
