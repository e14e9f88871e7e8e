/*
 * Encrypts or decrypts exactly one 16-byte block with AES-CBC under the key and IV fixed at
 * construction. Both public methods share Transform, which rejects any other length before doing
 * any work and makes a fresh Aes object for each call.
 */
using System;
using System.Security.Cryptography;

namespace CoolTools
{
    /// <summary>
    /// AES-128 on one 16-byte block with no padding; null on failure.
    /// </summary>
    public class AESUtility
    {
        private readonly byte[] key;
        private readonly byte[] iv;

        public AESUtility(byte[] key, byte[] iv)
        {
            this.key = key;
            this.iv = iv;
        }

        public byte[] EncryptData(byte[] data)
        {
            return Transform(data, true);
        }

        public byte[] DecryptData(byte[] data)
        {
            return Transform(data, false);
        }

        private byte[] Transform(byte[] data, bool encrypt)
        {
            if (data == null || data.Length != 16)
            {
                return null;
            }
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    // With a single block, CBC encrypts data XOR iv, so the same block under
                    // another IV gives another result; PaddingMode.None keeps the output at 16
                    // bytes.
                    return encrypt ? aes.EncryptCbc(data, iv, PaddingMode.None) : aes.DecryptCbc(data, iv, PaddingMode.None);
                }
            }
            catch (CryptographicException e)
            {
                Console.WriteLine("aes failed: " + e.Message);
                return null;
            }
        }
    }
}
