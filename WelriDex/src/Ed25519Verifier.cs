/*
 * Verifies Ed25519 signatures offline with BigInteger arithmetic on extended coordinates. Verify
 * decodes the public key A and the R half of the signature, rejects an S half that is not below L,
 * and hashes R, A and the message with SHA-512 into k mod L. It accepts only when s·B equals R +
 * k·A. VerifyBase64Url also turns any decoding exception into false.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace WelriDex
{
    /// <summary>
    /// 桌面端 Ed25519 离线验签器（纯 .NET 内置，C# 版）。
    /// 用于离线验签服务器下发的签名数据。
    /// </summary>
    internal static class Ed25519Verifier
    {
        /// <summary>
        /// P is the field prime 2^255 − 19, and Mod keeps every coordinate in [0, P).
        /// </summary>
        private static readonly BigInteger P = (BigInteger.One << 255) - 19;
        // 基点阶数 L = 2^252 + 27742317777372353535851937790883648493
        private static readonly BigInteger L = (BigInteger.One << 252) +
            BigInteger.Parse("27742317777372353535851937790883648493");
        // d = -121665 * inverse(121666) mod P
        private static readonly BigInteger D = Mod(new BigInteger(-121665) * ModInv(new BigInteger(121666), P), P);
        /// <summary>
        /// Precomputed for the T-product term of PointAdd.
        /// </summary>
        private static readonly BigInteger TwoD = Mod(D * 2, P);
        /// <summary>
        /// 2^((P−1)/4) mod P is a square root of −1; DecodePoint uses it when the first root
        /// candidate squares to −u/v.
        /// </summary>
        private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - BigInteger.One) >> 2, P);
        // (p-5)/8，等价于 p % 8 == 5 时的 sqrt 指数
        private static readonly BigInteger PMinus5Div8 = (P - 5) >> 3;

        /// <summary>
        /// Represents the affine point (X/Z, Y/Z) with T = X·Y/Z, so additions need no modular
        /// inversion.
        /// </summary>
        private struct ExtPoint
        {
            public BigInteger X, Y, Z, T;
            public ExtPoint(BigInteger x, BigInteger y, BigInteger z, BigInteger t)
            {
                X = x; Y = y; Z = z; T = t;
            }
        }

        private static ExtPoint CreateBasePoint()
        {
            BigInteger x = BigInteger.Parse(
                "15112221349535400772501151409588531511454012693041857206046113283949847762202");
            BigInteger y = BigInteger.Parse(
                "46316835694926478169428394003475163141307993866256225615783033603165251855960");
            // With Z = 1, T is just x·y.
            return new ExtPoint(x, y, BigInteger.One, Mod(x * y, P));
        }

        private static readonly ExtPoint BasePoint = CreateBasePoint();
        /// <summary>
        /// The neutral point (0, 1), used as the start of ScalarMult and the placeholder output of
        /// DecodePoint.
        /// </summary>
        private static readonly ExtPoint Identity = new ExtPoint(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);

        /// <summary>
        /// Maps the URL-safe alphabet back to standard Base64 and restores padding; a 43-character
        /// string gets (4 − 3) % 4 = 1 '=', and a 44-character string gets none. Null or empty
        /// input gives an empty array, which Verify rejects by length.
        /// </summary>
        public static byte[] Base64UrlDecode(string input)
        {
            if (string.IsNullOrEmpty(input)) return new byte[0];
            string s = input.Trim().Replace('-', '+').Replace('_', '/');
            int pad = (4 - s.Length % 4) % 4;
            if (pad > 0) s += new string('=', pad);
            return Convert.FromBase64String(s);
        }

        public static bool VerifyBase64Url(string publicKeyB64Url, byte[] message, string signatureB64Url)
        {
            try
            {
                byte[] pub = Base64UrlDecode(publicKeyB64Url);
                byte[] sig = Base64UrlDecode(signatureB64Url);
                return Verify(pub, message, sig);
            }
            catch
            {
                return false;
            }
        }

        public static bool Verify(byte[] publicKey32, byte[] message, byte[] signature64)
        {
            if (publicKey32 == null || publicKey32.Length != 32) return false;
            if (signature64 == null || signature64.Length != 64) return false;
            // An empty message is valid; only null is rejected.
            if (message == null) return false;

            ExtPoint A;
            if (!DecodePoint(publicKey32, out A)) return false;

            byte[] rEnc = new byte[32];
            Buffer.BlockCopy(signature64, 0, rEnc, 0, 32);
            ExtPoint R;
            if (!DecodePoint(rEnc, out R)) return false;

            byte[] sBytes = new byte[32];
            Buffer.BlockCopy(signature64, 32, sBytes, 0, 32);
            BigInteger s = FromLittleEndianUnsigned(sBytes);
            // Accepting only S below L gives each signature a single valid S encoding.
            if (s.Sign < 0 || s >= L) return false;

            // The hash input uses the raw encodings of R and the key, then the message, in that
            // order.
            byte[] prefix = new byte[64 + message.Length];
            Buffer.BlockCopy(rEnc, 0, prefix, 0, 32);
            Buffer.BlockCopy(publicKey32, 0, prefix, 32, 32);
            if (message.Length > 0)
            {
                Buffer.BlockCopy(message, 0, prefix, 64, message.Length);
            }

            byte[] hashBytes;
            using (SHA512 sha = SHA512.Create())
            {
                hashBytes = sha.ComputeHash(prefix);
            }
            // The 64-byte digest is read as a little-endian integer and reduced mod L.
            BigInteger k = Mod(FromLittleEndianUnsigned(hashBytes), L);

            ExtPoint leftPt = ScalarMult(BasePoint, s);
            ExtPoint rightPt = PointAdd(R, ScalarMult(A, k));
            // Compares s·B with R + k·A directly, with no cofactor multiplication.
            return PointEquals(leftPt, rightPt);
        }

        private static bool DecodePoint(byte[] enc32, out ExtPoint pt)
        {
            pt = Identity;
            if (enc32 == null || enc32.Length != 32) return false;
            byte[] copy = new byte[32];
            Buffer.BlockCopy(enc32, 0, copy, 0, 32);
            // Bit 7 of byte 31 carries the parity of x; clearing it leaves the 255-bit y.
            int signBit = (copy[31] >> 7) & 1;
            copy[31] = (byte)(copy[31] & 0x7F);

            BigInteger y = FromLittleEndianUnsigned(copy);
            // A y of P or more is a non-canonical encoding and is rejected.
            if (y >= P) return false;

            BigInteger y2 = Mod(y * y, P);
            // From the curve equation, x² = u/v with u = y² − 1 and v = d·y² + 1.
            BigInteger u = Mod(y2 - 1, P);
            BigInteger v = Mod(D * y2 + 1, P);
            BigInteger v2 = Mod(v * v, P);
            BigInteger v3 = Mod(v2 * v, P);
            BigInteger v7 = Mod(BigInteger.ModPow(v, 7, P), P);

            // candidate = u * v3 * (u*v7)^PMinus5Div8 mod P  ≡  (u/v)^((p+3)/8)
            BigInteger candidate = Mod(u * v3 * BigInteger.ModPow(Mod(u * v7, P), PMinus5Div8, P), P);
            BigInteger check = Mod(v * Mod(candidate * candidate, P), P);

            // If v·candidate² equals u, the candidate is a root; if it equals −u, the candidate
            // times √−1 is a root; anything else means no x exists, so the bytes are not a curve
            // point.
            if (check != u)
            {
                if (check == Mod(-u, P))
                {
                    candidate = Mod(candidate * SqrtM1, P);
                }
                else
                {
                    return false;
                }
            }

            // x = 0 has no odd counterpart, so a set sign bit with x = 0 is invalid.
            if (candidate.IsZero && signBit == 1) return false;
            int parity = candidate.IsEven ? 0 : 1;
            if (parity != signBit)
            {
                // P is odd, so P − candidate flips the parity and picks the other root.
                candidate = Mod(P - candidate, P);
            }
            pt = new ExtPoint(candidate, y, BigInteger.One, Mod(candidate * y, P));
            return true;
        }

        /// <summary>
        /// Unified addition for this curve form, so it also handles doubling and the identity;
        /// ScalarMult relies on that.
        /// </summary>
        private static ExtPoint PointAdd(ExtPoint p1, ExtPoint p2)
        {
            BigInteger aVal = Mod((p1.Y - p1.X) * (p2.Y - p2.X), P);
            BigInteger bVal = Mod((p1.Y + p1.X) * (p2.Y + p2.X), P);
            BigInteger cVal = Mod(p1.T * TwoD * p2.T, P);
            BigInteger dVal = Mod(p1.Z * 2 * p2.Z, P);

            BigInteger e = Mod(bVal - aVal, P);
            BigInteger f = Mod(dVal - cVal, P);
            BigInteger g = Mod(dVal + cVal, P);
            BigInteger h = Mod(bVal + aVal, P);

            BigInteger x3 = Mod(e * f, P);
            BigInteger y3 = Mod(g * h, P);
            BigInteger t3 = Mod(e * h, P);
            BigInteger z3 = Mod(f * g, P);

            return new ExtPoint(x3, y3, z3, t3);
        }

        /// <summary>
        /// Right-to-left double-and-add: acc2 runs through pt, 2·pt, 4·pt and is added into acc for
        /// each set bit. For scalar 6 (binary 110), bit 0 is skipped, bit 1 adds 2·pt, and bit 2
        /// adds 4·pt, giving 6·pt. A zero scalar returns Identity.
        /// </summary>
        private static ExtPoint ScalarMult(ExtPoint pt, BigInteger scalar)
        {
            ExtPoint acc = Identity;
            ExtPoint acc2 = pt;
            BigInteger n = scalar;
            while (n.Sign > 0)
            {
                // 提取第 0 位，判断是否奇数
                if (!n.IsEven) acc = PointAdd(acc, acc2);
                acc2 = PointAdd(acc2, acc2);
                n >>= 1;
            }
            return acc;
        }

        private static bool PointEquals(ExtPoint a, ExtPoint b)
        {
            // Cross-multiplying compares X1/Z1 with X2/Z2 without any inversion; T is not compared
            // because it follows from X, Y and Z.
            BigInteger left = Mod(a.X * b.Z - b.X * a.Z, P);
            if (!left.IsZero) return false;
            left = Mod(a.Y * b.Z - b.Y * a.Z, P);
            return left.IsZero;
        }

        private static BigInteger FromLittleEndianUnsigned(byte[] bytes)
        {
            // 末尾补一位 0 保证解析为非负数（BigInteger 默认按补码解析首位符号）
            byte[] work = new byte[bytes.Length + 1];
            Buffer.BlockCopy(bytes, 0, work, 0, bytes.Length);
            // For example, the byte {0xFF} alone would parse as −1, but with the extra zero it
            // reads as 255.
            work[bytes.Length] = 0;
            return new BigInteger(work);
        }

        private static BigInteger Mod(BigInteger val, BigInteger mod)
        {
            // C# % keeps the sign of the dividend, so −3 % 7 gives −3, which is returned as 4.
            BigInteger m = val % mod;
            return m.Sign >= 0 ? m : m + mod;
        }

        private static BigInteger ModInv(BigInteger val, BigInteger mod)
        {
            // Fermat inverse val^(mod−2), which relies on mod being prime; a zero input yields 0
            // rather than an error.
            return BigInteger.ModPow(Mod(val, mod), mod - 2, mod);
        }
    }
}
