/*
 * Protects strings with Windows DPAPI scoped to the current user. Encrypt turns UTF-8 bytes into
 * Base64 ciphertext, and Decrypt reverses it. Data protected under one account can't be
 * unprotected under another, and empty input gives empty output in both directions.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SysaLor.Core.Security
{
    public static class DpapiHelper
    {
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return string.Empty;
            byte[] data = Encoding.UTF8.GetBytes(plainText);
            byte[] encryptedData = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedData);
        }

        public static string Decrypt(string encryptedBase64Text)
        {
            if (string.IsNullOrEmpty(encryptedBase64Text)) return string.Empty;
            try
            {
                byte[] encryptedData = Convert.FromBase64String(encryptedBase64Text);
                byte[] data = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                // Malformed Base64 or data protected for another user ends here, with the same
                // empty result as empty input.
                return string.Empty;
            }
        }
    }
}
