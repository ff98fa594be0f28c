/*
 * Outcome of a license check, holding either license details or a failure reason.
 */
namespace WelriDex
{
    sealed class LocalLicenseStatus
    {
        public bool IsValid;
        public string MachineCode;
        public string Token;
        public string Customer;
        public string ExpiresAt;
        public string ErrorReason;
    }
}
