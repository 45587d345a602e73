// Stand-in for Chilkat.Crypt, the licensed encryption component that Rijndael.cs uses and that no
// package registry here serves. It holds only the members the project calls, written from those
// calls: it compresses (Deflate) and then encrypts with Rijndael at the set key length and key, and
// the reverse. The random IV is written before the cipher text. It unlocks for no code.

using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Chilkat
{
    public class Crypt : IDisposable
    {
        private SymmetricAlgorithm algorithm;

        public int KeyLength { get; set; }

        public byte[] SecretKey { get; set; }

        /// <summary>
        /// No unlock code is known to this stand-in, so every code is refused.
        /// </summary>
        public bool UnlockComponent(string unlockCode)
        {
            return false;
        }

        public void SetAlgorithmRijndael()
        {
            if (algorithm != null)
            {
                algorithm.Dispose();
            }
            algorithm = new RijndaelManaged();
        }

        public byte[] ZipAndEncryptStr(string str)
        {
            MemoryStream result = new MemoryStream();
            using (ICryptoTransform encryptor = prepare(null))
            {
                result.Write(algorithm.IV, 0, algorithm.IV.Length);
                using (CryptoStream crypto = new CryptoStream(result, encryptor, CryptoStreamMode.Write))
                using (DeflateStream zip = new DeflateStream(crypto, CompressionMode.Compress))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(str);
                    zip.Write(plain, 0, plain.Length);
                }
            }
            return result.ToArray();
        }

        public string DecryptAndUnzipStr(byte[] inData)
        {
            int ivLength = algorithm.BlockSize / 8;
            byte[] iv = new byte[ivLength];
            Array.Copy(inData, iv, ivLength);
            using (ICryptoTransform decryptor = prepare(iv))
            using (CryptoStream crypto = new CryptoStream(
                new MemoryStream(inData, ivLength, inData.Length - ivLength), decryptor, CryptoStreamMode.Read))
            using (StreamReader reader = new StreamReader(new DeflateStream(crypto, CompressionMode.Decompress), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public string EncodeBase64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public byte[] DecodeBase64(string str)
        {
            return Convert.FromBase64String(str);
        }

        public void Dispose()
        {
            if (algorithm != null)
            {
                algorithm.Dispose();
                algorithm = null;
            }
        }

        /// <summary>
        /// Sets the key length and key on the algorithm, with a new IV when iv is null, and returns
        /// the transform that encrypts (iv null) or decrypts (iv given).
        /// </summary>
        private ICryptoTransform prepare(byte[] iv)
        {
            algorithm.KeySize = KeyLength;
            algorithm.Key = SecretKey;
            if (iv == null)
            {
                algorithm.GenerateIV();
                return algorithm.CreateEncryptor();
            }
            algorithm.IV = iv;
            return algorithm.CreateDecryptor();
        }
    }
}
