// Stand-in for the maker's licence library (TaldeLio.Licensing), which is not to be had here.
// MachineCode() is computed from this machine; Verify(...) always refuses: no block, key, setting or date
// makes a licence valid, so the product runs unlicensed, with its watermark.
using System;
using System.Security.Cryptography;
using System.Text;

namespace TaldeLio.Licensing
{
    public sealed class LicenseData
    {
        public bool SignatureValid;
        public string Error;
        public string Email = "";
        public bool NoLimit;
        public DateTime ExpiryDate;
    }

    public static class LicenseCore
    {
        public static string MachineCode()
        {
            string seed = Environment.MachineName + "|" + Environment.OSVersion.VersionString + "|" + Environment.ProcessorCount;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
            string hex = Convert.ToHexString(hash, 0, 8);
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        }

        public static LicenseData Verify(string block, string productId, string machineCode, object publicKey, object options)
        {
            return new LicenseData
            {
                SignatureValid = false,
                Error = "本机无法验证授权（授权库不可用）",
            };
        }
    }
}
