/*
 * Encrypts message bodies with a 256-bit symmetric key through the Chilkat Crypt component.
 * CreateKey fills the key from a cryptographic random generator, or the Key setter loads it from
 * Base64. Encrypt and Decrypt set the algorithm, key length and key again before each use, so
 * neither depends on earlier calls. Text is compressed before encryption, and the result is
 * Base64.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Chilkat;

namespace Cydelia.Kryptografi.Distribusjon
{
    [ ComVisible( false ) ]
    public class Rijndael : IDisposable
    {
        private byte[] m_key;
        private Chilkat.Crypt m_provider;

        public Rijndael()
        {
            m_key = null;
            m_provider = null;
            m_provider = new Chilkat.Crypt();
            m_provider.UnlockComponent("CHILKAT_UNLOCK_CODE");
        } // end Rijndael::Rijndael

        public void CreateKey()
        {
            // 32 bytes is 256 bits, which matches the KeyLength that Encrypt and Decrypt force.
            byte[] key = new byte[32];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(key);
            }
            m_key = key;
        } // end Rijndael::CreateKey

        public string Encrypt(string data)
        {
            m_provider.SetAlgorithmRijndael();
            m_provider.KeyLength = 256; // force to 256 bits
            m_provider.SecretKey = m_key;
            // Compresses and then encrypts, so Decrypt must use DecryptAndUnzipStr to undo both
            // steps in reverse.
            byte[] cipherTextBytes = m_provider.ZipAndEncryptStr(data);
            return m_provider.EncodeBase64(cipherTextBytes);
        } // end Rijndael::Encrypt

        public string Decrypt(string data)
        {
            m_provider.SetAlgorithmRijndael();
            m_provider.KeyLength = 256; // force to 256 bits
            m_provider.SecretKey = m_key;
            byte[] cipherTextBytes = m_provider.DecodeBase64(data);
            string plainText = m_provider.DecryptAndUnzipStr(cipherTextBytes);
            return plainText;
        } // end Rijndael::Decrypt

        /// <summary>
        /// Carries the key as Base64 text. DistribProvider RSA-encrypts this text and sets it back
        /// here after RSA decryption.
        /// </summary>
        public string Key
        {
            get { return m_provider.EncodeBase64(m_key); }
            set { m_key = m_provider.DecodeBase64(value); }
        } // end Rijndael::Key

        #region IDisposable Members

        /// <summary>
        /// The Crypt field is null afterwards, so any later Encrypt, Decrypt or Key call throws
        /// NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            m_provider.Dispose();
            m_provider = null;
        }

        #endregion
    } // end class Rijndael
} // end namespace Cydelia.Kryptografi.Distribusjon
