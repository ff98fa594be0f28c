/*
 * Checks that license activation refuses malformed or wrongly signed tokens without writing a
 * license file. It also checks that the machine code has a fixed, stable form that pasted variants
 * normalise to. The Ed25519 verifier must accept known test vectors and reject altered or wrongly
 * sized input. One test runs a copy of the client exe and compares its exact exit code and stderr
 * line.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using WelriDex;
using Xunit;

namespace Program.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void ClaimModeRefusesABadTokenBeforeAnyClaim()
        {
            using (var dir = new TempDir())
            {
                string stdout, stderr;
                // Exit code 1, a single pipe-separated CLAIM_ERR line on stderr and nothing on
                // stdout, so a calling process can parse the refusal.
                Assert.Equal(1, Run.Client(dir.Path, "--test-claim-wxautox4 XI1.e30.AAAA", out stdout, out stderr));
                Assert.Equal("CLAIM_ERR|INVALID_LOCAL|激活码数字签名校验失败，请确认未漏字或填错。\n", stderr);
                Assert.Equal("", stdout);
            }
        }

        [Theory]
        [InlineData("XI2.e30.AAAA", "应以 XI1. 开头")]
        [InlineData("XI1.onlyonepart", "结构不完整")]
        [InlineData("XI1.e30." + UpdateTests.ForeignSignature, "数字签名校验失败")]
        public void ActivateAndSaveRefusesABadTokenAndWritesNothing(string token, string reason)
        {
            using (var dir = new TempDir())
            {
                var result = LicenseLocalHelper.ActivateAndSave(dir.Path, token);
                Assert.False(result.IsValid);
                Assert.Contains(reason, result.ErrorReason);
                // The machine code is returned even when activation fails.
                Assert.Equal(LicenseLocalHelper.GetLocalMachineCode(), result.MachineCode);
                Assert.False(File.Exists(Path.Combine(dir.Path, "data", "license.key")));
                Assert.False(LicenseLocalHelper.InspectLocalLicense(dir.Path).IsValid);
            }
        }

        [Fact]
        public void MachineCodeHasItsFormAndAPastedCodeNormalises()
        {
            string mc = LicenseLocalHelper.GetLocalMachineCode();
            Assert.Matches(new Regex("^XI-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$"), mc);
            Assert.Equal(mc, LicenseLocalHelper.GetLocalMachineCode());
            // Lowercase, spaces in place of dashes and a leading space all normalise back to the
            // same code.
            Assert.Equal(mc, LicenseLocalHelper.NormalizeMachineCode(" " + mc.ToLowerInvariant().Replace("-", " ")));
            // Sixteen bare hex digits are uppercased, split into four groups of four and prefixed
            // with XI-.
            Assert.Equal("XI-AB12-CD34-EF56-7890", LicenseLocalHelper.NormalizeMachineCode("ab12cd34ef567890"));
            // Twelve hex digits are too few, so it throws rather than padding.
            Assert.Throws<InvalidOperationException>(() => LicenseLocalHelper.NormalizeMachineCode("XI-AB12-CD34-EF56"));
        }

        /// <summary>
        /// Decodes through the program's own private HexToBytes, so the vectors pass through the
        /// same decoder the client uses.
        /// </summary>
        private static byte[] Hex(string hex)
        {
            return (byte[])Run.Private(typeof(WelriDex.Program), "HexToBytes", hex);
        }

        [Theory]
        [InlineData("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a", "",
            "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b")]
        [InlineData("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c", "72",
            "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00")]
        public void Ed25519AcceptsRfc8032VectorsAndRefusesAChangedMessage(string pub, string msg, string sig)
        {
            Assert.True(Ed25519Verifier.Verify(Hex(pub), Hex(msg), Hex(sig)));
            Assert.False(Ed25519Verifier.Verify(Hex(pub), Encoding.ASCII.GetBytes("changed"), Hex(sig)));
            byte[] flipped = Hex(sig);
            // Flipping one bit of the first signature byte must also make verification fail.
            flipped[0] ^= 1;
            Assert.False(Ed25519Verifier.Verify(Hex(pub), Hex(msg), flipped));
        }

        [Fact]
        public void Ed25519RefusesWrongLengths()
        {
            byte[] pub = Hex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
            // A 31-byte key, a 63-byte signature, a null message or text that is not base64url all
            // return false rather than throw.
            Assert.False(Ed25519Verifier.Verify(new byte[31], new byte[0], new byte[64]));
            Assert.False(Ed25519Verifier.Verify(pub, new byte[0], new byte[63]));
            Assert.False(Ed25519Verifier.Verify(pub, null, new byte[64]));
            Assert.False(Ed25519Verifier.VerifyBase64Url("not*base64", new byte[0], "AAAA"));
        }
    }
}
