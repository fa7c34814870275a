// Stand-in for the maker's Agilent.PhysicsServices.Logging file encryption, which keeps the calibration
// cache. A file is the salt, the nonce and the tag, then the AES-GCM cipher text, the key derived from the
// password and the salt with PBKDF2.
using System;
using System.IO;
using System.Security.Cryptography;

namespace Agilent.PhysicsServices.Logging
{
    public static class FileEncryption
    {
        private const int SaltSize = 16;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int Iterations = 100000;

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        }

        /// <summary>
        /// Writes nothing when the destination is null.
        /// </summary>
        public static void EncryptFile(string source, string destination, string password)
        {
            if (destination == null)
            {
                return;
            }
            byte[] plain = File.ReadAllBytes(source);
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] tag = new byte[TagSize];
            byte[] cipher = new byte[plain.Length];
            using (AesGcm aes = new AesGcm(DeriveKey(password, salt), TagSize))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }
            using (FileStream output = File.Create(destination))
            {
                output.Write(salt);
                output.Write(nonce);
                output.Write(tag);
                output.Write(cipher);
            }
        }

        /// <summary>
        /// Returns false, and writes nothing, on a wrong password or a damaged file.
        /// </summary>
        public static bool DecryptFile(string source, string destination, string password)
        {
            byte[] data = File.ReadAllBytes(source);
            int header = SaltSize + NonceSize + TagSize;
            if (data.Length < header)
            {
                return false;
            }
            byte[] plain = new byte[data.Length - header];
            try
            {
                using (AesGcm aes = new AesGcm(DeriveKey(password, data[..SaltSize]), TagSize))
                {
                    aes.Decrypt(data.AsSpan(SaltSize, NonceSize), data.AsSpan(header), data.AsSpan(SaltSize + NonceSize, TagSize), plain);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
            File.WriteAllBytes(destination, plain);
            return true;
        }
    }
}
