/*
 * Stores a SecureString password as text and turns it back. EncryptString reads the secret out as
 * a plain string, encrypts its UTF-16 bytes with Windows DPAPI under the current user's scope plus
 * a fixed entropy, and Base64-encodes the result. DecryptString reverses those steps and returns a
 * read-only SecureString. Scope and entropy must match on both sides, so another Windows user
 * cannot decrypt the value.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace WelviRio.Extensions
{
    /// <summary>
    /// The stored SMTP password: encrypted for the current Windows user (DPAPI) and kept as Base64.
    /// </summary>
    public static class CryptingExtensions
    {
        /// <summary>
        /// Protect and Unprotect get the same bytes, so changing this text makes every stored
        /// password undecryptable.
        /// </summary>
        private static readonly byte[] entropy = Encoding.Unicode.GetBytes("WelviRio SMTP password");

        public static string EncryptString(this SecureString input)
        {
            byte[] encrypted = ProtectedData.Protect(Encoding.Unicode.GetBytes(input.ToInsecureString()), entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// The empty default of a new configuration gives an empty password.
        /// </summary>
        public static SecureString DecryptString(this string encryptedData)
        {
            if (string.IsNullOrEmpty(encryptedData)) return new SecureString();
            byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), entropy, DataProtectionScope.CurrentUser);
            return Encoding.Unicode.GetString(decrypted).ToSecureString();
        }

        public static SecureString ToSecureString(this string input)
        {
            var secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(this SecureString input)
        {
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // ZeroFreeBSTR wipes the unmanaged copy before freeing it, even when the
                // conversion throws.
                Marshal.ZeroFreeBSTR(ptr);
            }
        }
    }
}
