/*
 * Prepares the working folders under the given root and, on first run only, writes a .env file
 * derived from .env.example. On each call two fixed demo files are removed from the import folder
 * and the data folder is ensured. The .env is then built by copying the example line by line,
 * replacing a fixed set of keys with preset values and a freshly generated JWT secret. An existing
 * .env, or a missing example, stops the method before anything is written, so later runs never
 * change those settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WelriDex
{
    internal static class EnvBootstrap
    {
        public static void EnsureEnvFile(string root)
        {
            string testDir = Path.Combine(root, "测试导入资料");
            if (!Directory.Exists(testDir)) Directory.CreateDirectory(testDir);
            string[] oldDemos = { "智微客服产品介绍与使用注意事项.md", "示例店铺客服FAQ.md" };
            foreach (string d in oldDemos)
            {
                string p = Path.Combine(testDir, d);
                // Deletion failures, such as a locked file, are ignored so startup continues.
                if (File.Exists(p)) { try { File.Delete(p); } catch { } }
            }
            string dataDir = Path.Combine(root, "data");
            if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);

            string envPath = Path.Combine(root, ".env");
            // An existing .env wins outright, so the overrides below apply only when the file is
            // first created.
            if (File.Exists(envPath)) return;
            string example = Path.Combine(root, ".env.example");
            if (!File.Exists(example)) return;
            string jwtSecret = GenerateHexSecret(32);
            string[] lines = File.ReadAllLines(example, Encoding.UTF8);
            var output = new List<string>(lines.Length + 4);
            foreach (string line in lines)
            {
                // Matching is by exact prefix at the start of the line, so a commented line such
                // as "# JWT_SECRET=..." is copied unchanged. Only the first matching branch
                // applies to each line.
                if (line.StartsWith("JWT_SECRET="))
                    output.Add("JWT_SECRET=" + jwtSecret);
                else if (line.StartsWith("QDRANT_MODE="))
                    output.Add("QDRANT_MODE=local");
                else if (line.StartsWith("EMBEDDING_PROVIDER="))
                    output.Add("EMBEDDING_PROVIDER=fastembed");
                else if (line.StartsWith("EMBEDDING_MODEL="))
                    output.Add("EMBEDDING_MODEL=BAAI/bge-small-zh-v1.5");
                else if (line.StartsWith("RAG_RERANK_MODEL="))
                    output.Add("RAG_RERANK_MODEL=BAAI/bge-reranker-v2-m3-int8");
                else if (line.StartsWith("RAG_RERANK_REQUIRED="))
                    output.Add("RAG_RERANK_REQUIRED=false");
                else if (line.StartsWith("RAG_MIN_RELEVANCE_SCORE="))
                    output.Add("RAG_MIN_RELEVANCE_SCORE=0.35");
                else if (line.StartsWith("RAG_FUSED_CANDIDATE_LIMIT="))
                    output.Add("RAG_FUSED_CANDIDATE_LIMIT=8");
                else if (line.StartsWith("MODEL_API_STYLE="))
                    output.Add("MODEL_API_STYLE=chat_completions");
                else if (line.StartsWith("WECHAT_POLL_TIMEOUT_SECONDS="))
                    output.Add("WECHAT_POLL_TIMEOUT_SECONDS=1.5");
                else if (line.StartsWith("WECHAT_DEBOUNCE_SECONDS="))
                    output.Add("WECHAT_DEBOUNCE_SECONDS=1.5");
                else if (line.StartsWith("REPLY_MAX_CHARS="))
                    output.Add("REPLY_MAX_CHARS=72");
                else if (line.StartsWith("AGENT_NAME="))
                    output.Add("AGENT_NAME=小语Chat助手");
                else if (line.StartsWith("WECHAT_BOT_NAMES="))
                    output.Add("WECHAT_BOT_NAMES=小语Chat,小语,小语助手,客服助手");
                else if (line.StartsWith("WEB_SEARCH_ENABLED="))
                    output.Add("WEB_SEARCH_ENABLED=false");
                else
                    output.Add(line);
            }
            // Written as UTF-8 without a byte-order mark, so no invisible prefix lands in front of
            // the first key.
            File.WriteAllLines(envPath, output.ToArray(), new UTF8Encoding(false));
        }

        private static string GenerateHexSecret(int byteCount)
        {
            byte[] bytes = new byte[byteCount];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            var sb = new StringBuilder(byteCount * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte becomes two lowercase hex digits, so 32 random bytes give a
                // 64-character secret.
                sb.Append(bytes[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
