/*
 * Compile-time constants for the application version, an Ed25519 public key string, and default
 * manifest and claim endpoints.
 */
using System;

namespace WelriDex
{
    internal static class AppBuildInfo
    {
        /// <summary>
        /// Const values are copied into callers when they compile.
        /// </summary>
        public const string Version = "1.5.0";
        public const string Ed25519PublicKeyB64 = "W9wMILN8IKCgzrUsdBO_5bOBc81qQn37pBQmkJBwtpQ";
        public const string DefaultManifestUrl = "https://lorlaren.example/downloads/releases.json";
        public const string DefaultClaimUrl = "https://lorlaren.example/api/v1/wxautox4/claim";
    }
}
