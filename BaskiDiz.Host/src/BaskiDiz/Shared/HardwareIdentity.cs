/*
 * Derives a stable per-machine identifier. The registry machine GUID, or the machine name when
 * that cannot be read, is joined with a fixed prefix and the machine name and hashed to 64
 * lowercase hex characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BaskiDiz.Shared
{
    internal static class HardwareIdentity
    {
        internal static string GetHwid()
        {
            string raw = ReadMachineGuid();
            string nonce = "raldatix-win:" + (raw ?? System.Environment.MachineName) + ":" + System.Environment.MachineName;
            return Sha256Hex(Encoding.UTF8.GetBytes(nonce));
        }

        private static string ReadMachineGuid()
        {
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same value as
                // a 64-bit one, not the redirected branch.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return key?.GetValue("MachineGuid") as string;
                }
            }
            catch { return null; }
        }

        internal static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                var chars = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) chars.Append(b.ToString("x2"));
                return chars.ToString();
            }
        }
    }
}
