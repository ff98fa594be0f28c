/*
 * Exercises the client's environment setup on throwaway folders: writing .env from .env.example,
 * reading which Python packages an interpreter has from its site-packages folders, running a short
 * Python snippet under a timeout, and ordering discovered interpreters. Each test builds its own
 * TempDir, so no file state carries between tests. The one process-wide value touched, the
 * WXBOT_PYTHON variable, is put back in a finally block. The snippet test needs a python3 on PATH.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using WelriDex;
using Xunit;

namespace Program.Tests
{
    public class EnvironmentTests
    {
        [Fact]
        public void EnsureEnvFileWritesEnvFromTheExampleOnceAndKeepsAnExistingOne()
        {
            using (var root = new TempDir())
            {
                // The stand-in template that the build lays beside the client.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".env.example"), Path.Combine(root.Path, ".env.example"));
                // A leftover demo FAQ file; EnsureEnvFile must remove it, as an assertion below
                // checks.
                root.File("测试导入资料/示例店铺客服FAQ.md", "old demo");

                EnvBootstrap.EnsureEnvFile(root.Path);

                string env = File.ReadAllText(Path.Combine(root.Path, ".env"));
                // The secret must be 64 lowercase hex digits on a line of its own; \r? lets the
                // check pass whether the template uses LF or CRLF line endings.
                Assert.Matches(new Regex("(?m)^JWT_SECRET=[0-9a-f]{64}\r?$"), env);
                Assert.Contains("QDRANT_MODE=local", env);
                Assert.Contains("EMBEDDING_MODEL=BAAI/bge-small-zh-v1.5", env);
                Assert.Contains("REPLY_MAX_CHARS=72", env);
                Assert.Contains("WEB_SEARCH_ENABLED=false", env);
                // No KEY= line may be left blank, so every key in the template got a value.
                Assert.DoesNotMatch(new Regex("(?m)^[A-Z_]+=\r?$"), env);
                Assert.True(Directory.Exists(Path.Combine(root.Path, "data")));
                Assert.False(File.Exists(Path.Combine(root.Path, "测试导入资料", "示例店铺客服FAQ.md")));

                // A second call must leave the file byte for byte unchanged, so an existing .env,
                // secret included, is never regenerated.
                EnvBootstrap.EnsureEnvFile(root.Path);
                Assert.Equal(env, File.ReadAllText(Path.Combine(root.Path, ".env")));
            }
        }

        [Fact]
        public void InspectPythonReadsPackagesFromSitePackagesIncludingAVenv()
        {
            using (var root = new TempDir())
            {
                // The interpreter files are empty, so the inspection can only read folders, not
                // run Python; this layout has all five packages.
                string plain = root.File("py/python.exe", "");
                foreach (string pkg in new[] { "fastapi", "qdrant_client", "fastembed", "cryptography", "wxautox4" })
                    Directory.CreateDirectory(Path.Combine(root.Path, "py", "Lib", "site-packages", pkg));
                // The venv keeps python.exe under Scripts but site-packages under the venv root,
                // and has only fastapi and wxautox4, so fastapi alone does not make the core set.
                string venv = root.File("venv/Scripts/python.exe", "");
                Directory.CreateDirectory(Path.Combine(root.Path, "venv", "Lib", "site-packages", "fastapi"));
                Directory.CreateDirectory(Path.Combine(root.Path, "venv", "Lib", "site-packages", "wxautox4"));

                var full = PythonLocator.InspectPython(plain, null);
                Assert.True(full.HasCoreDeps);
                Assert.True(full.HasWxauto);

                var partial = PythonLocator.InspectPython(venv, null);
                Assert.False(partial.HasCoreDeps);
                Assert.True(partial.HasWxauto);
            }
        }

        [Fact]
        public void QuickPythonSnippetDrainsBothStreamsAndKeepsItsTimeout()
        {
            using (var root = new TempDir())
            {
                // More than a pipe buffer on stderr while stdout is still open.
                var run = Task.Run(() => (string)Run.Private(typeof(BootstrapManager), "RunQuickPythonSnippet",
                    "python3", root.Path, "import sys\nsys.stderr.write('x' * 200000)\nprint('WX_ACT=1')\n", null, 20000));
                // 15 s is below the 20 s snippet timeout, so a deadlock fails this Wait rather
                // than surfacing as a TimeoutException.
                Assert.True(run.Wait(15000));
                Assert.Contains("WX_ACT=1", run.Result);

                // A 20 s sleep against a 1000 ms limit must throw; reflection wraps the
                // TimeoutException in TargetInvocationException.
                var ex = Assert.Throws<TargetInvocationException>(() => Run.Private(typeof(BootstrapManager), "RunQuickPythonSnippet",
                    "python3", root.Path, "import time\ntime.sleep(20)\n", null, 1000));
                Assert.IsType<TimeoutException>(ex.InnerException);
            }
        }

        [Fact]
        public void DiscoverPutsThePinnedInterpreterFirstAndTakesWxbotPython()
        {
            using (var root = new TempDir())
            {
                string pinned = root.File("pinned/python.exe", "");
                string fromEnv = root.File("envpy/python.exe", "");
                string bundled = root.File("data/python312/python.exe", "");
                Directory.CreateDirectory(Path.Combine(root.Path, "envpy", "Lib", "site-packages", "wxautox4"));
                // The path is saved inside quotes; Discover must strip them and normalise with
                // GetFullPath for the comparison below to match.
                PythonLocator.SavePinnedPython(root.Path, "\"" + pinned + "\"");
                string before = Environment.GetEnvironmentVariable("WXBOT_PYTHON");
                Environment.SetEnvironmentVariable("WXBOT_PYTHON", fromEnv);
                try
                {
                    var found = PythonLocator.Discover(root.Path);
                    Assert.Equal(Path.GetFullPath(pinned), found[0].ExePath);
                    // Only the pinned entry carries the star tag; the WXBOT_PYTHON interpreter is
                    // listed unstarred, and the bundled data/python312 one is found too.
                    Assert.StartsWith("★ 已锁定", found[0].Tag);
                    Assert.Contains(found, c => c.ExePath == Path.GetFullPath(fromEnv) && !c.Tag.StartsWith("★"));
                    Assert.Contains(found, c => c.ExePath == Path.GetFullPath(bundled));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("WXBOT_PYTHON", before);
                }
            }
        }
    }
}
