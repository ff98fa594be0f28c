/*
 * Shared helpers for the tests. TempDir gives each test a throwaway folder. LocalServer serves
 * fixed bytes over HTTP on loopback, so update downloads need no network. Run reaches private
 * static methods by reflection, or starts a copy of the built client as a separate process and
 * collects its output and exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Program.Tests
{
    /// <summary>A fresh folder under the temp path, removed on dispose.</summary>
    sealed class TempDir : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps tests that run in parallel from sharing a folder.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lorlaren-test-" + Guid.NewGuid().ToString("N"));
        public TempDir() { Directory.CreateDirectory(Path); }
        /// <summary>
        /// Writes text at a path relative to the folder, creating any missing parent folders, and
        /// returns the full path.
        /// </summary>
        public string File(string rel, string text)
        {
            string p = System.IO.Path.Combine(Path, rel);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
            System.IO.File.WriteAllText(p, text);
            return p;
        }
        /// <summary>
        /// Delete failures, such as a file still held open, are swallowed, so cleanup never fails a
        /// test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
    }

    /// <summary>Serves fixed bodies by path on 127.0.0.1 until disposed.</summary>
    sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string BaseUrl;

        public LocalServer()
        {
            // Binding port 0 lets the OS pick a free loopback port, which is released and then
            // handed to HttpListener.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Close in Dispose makes GetContext throw, which ends this thread.
                try { ctx = _listener.GetContext(); } catch { return; }
                byte[] body;
                // Keys are paths without the leading slash, such as pkg/update.zip; an unknown
                // path gets 404 with an empty body.
                ctx.Response.StatusCode = Files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out body) ? 200 : 404;
                body = body ?? new byte[0];
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() { _listener.Close(); }
    }

    static class Run
    {
        /// <summary>Calls a private static method of the programs' own classes.</summary>
        public static object Private(Type type, string name, params object[] args)
        {
            // Exceptions thrown by the target reach the caller wrapped in
            // TargetInvocationException.
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        /// <summary>Runs a copy of the built client in its own folder (under Mono where there is no Windows).</summary>
        public static int Client(string dir, string args, out string stdout, out string stderr)
        {
            string exe = System.IO.Path.Combine(dir, "LorlaRen工作台.exe");
            // Copies the assembly holding WelriDex.Program into dir under the client's exe name,
            // so each run works in its own folder.
            File.Copy(typeof(WelriDex.Program).Assembly.Location, exe, true);
            // Mono.Runtime exists only under Mono, where the exe has to be started through the
            // mono command.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = dir
            };
            using (Process p = Process.Start(psi))
            {
                // stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill and stall the child.
                var err = p.StandardError.ReadToEndAsync();
                stdout = p.StandardOutput.ReadToEnd();
                stderr = err.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
