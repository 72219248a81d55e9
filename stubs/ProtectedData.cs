// Sustituto (stand-in) de DPAPI (System.Security.Cryptography.ProtectedData) para compilar y correr
// SysaLor.Core fuera de Windows. Cifra de verdad con AES-GCM usando una clave aleatoria por usuario,
// creada en el primer uso en ~/.sysalor-dpapi.key. En Windows, Core usa el paquete real.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1
    }

    public static class ProtectedData
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// In this stub the scope argument is ignored and both values use the same per-user key
        /// file, unlike Windows DPAPI, where LocalMachine lets any user of the machine decrypt the
        /// data.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] tag = new byte[16];
            byte[] cipher = new byte[userData.Length];
            using var aes = new AesGcm(GetKey(), 16);
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
            byte[] result = new byte[nonce.Length + tag.Length + cipher.Length];
            nonce.CopyTo(result, 0);
            tag.CopyTo(result, nonce.Length);
            cipher.CopyTo(result, nonce.Length + tag.Length);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < 28) throw new CryptographicException("Datos protegidos no válidos.");
            byte[] plain = new byte[encryptedData.Length - 28];
            using var aes = new AesGcm(GetKey(), 16);
            aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
            return plain;
        }

        private static byte[] GetKey()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".sysalor-dpapi.key");
            lock (_lock)
            {
                if (!File.Exists(path))
                {
                    File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
                    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
                return File.ReadAllBytes(path);
            }
        }
    }
}
