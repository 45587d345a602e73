using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Cydelia.Kryptografi.Distribusjon
{
    [ComVisible(false)]
    public class RSA : IDisposable
    {
        private string m_publicKey;
        private string m_privateKey;
        private RSACryptoServiceProvider m_provider;

        public RSA()
        {
            m_publicKey = null;		// public key of encryption
            m_privateKey = null;	// private key of decryption
            m_provider = null;		// provider
            // initialize the provider to use the machine key store
            System.Security.Cryptography.RSACryptoServiceProvider.UseMachineKeyStore = true;

            // create the RSACryptoService image that should be
            // allocated in the machine key store
            System.Security.Cryptography.CspParameters param = new System.Security.Cryptography.CspParameters();
            param.Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore;

            // create a 2048-bit key pair as the default
            m_provider = new RSACryptoServiceProvider(2048, param);
        } // end RSA::RSA


        // generate the RSA keys
        public void CreateKeys()
        {
            m_publicKey = m_provider.ToXmlString(false);
            m_privateKey = m_provider.ToXmlString(true);
        } // end RSA::CreateKeys


        public string Encrypt(string data)
        {
            // load the public key XML
            m_provider.FromXmlString(m_publicKey);

            // convert the string to bytes in Unicode format
            byte[] plainTextBytes = new System.Text.UnicodeEncoding().GetBytes(data);

            // pass the data to be encrypted, and tell the framework NOT
            // to use OAEP padding (XP and lower do not support it)
            byte[] cipherTextBytes = m_provider.Encrypt(plainTextBytes, false);

            // return the base64 encoded cipher text
            return Convert.ToBase64String(cipherTextBytes);
        } // end RSA::Encrypt

        public string Decrypt(string data)
        {
            // load the private key XML
            m_provider.FromXmlString(m_privateKey);

            // convert the base64 encoded string to cipher text bytes
            byte[] cipherTextBytes = Convert.FromBase64String(data);

            // pass the data to be decrypted, and tell the framework NOT
            // to use OAEP padding (XP and lower do not support it)
            byte[] plainTextBytes = m_provider.Decrypt(cipherTextBytes, false);

            // return a string instance of the bytes, decoded in Unicode format
            return new System.Text.UnicodeEncoding().GetString(plainTextBytes);
        } // end RSA::Decrypt

        public string PublicKey
        {
            get { return m_publicKey; }
            set { m_publicKey = value; }
        } // end RSA::PublicKey

        public string PrivateKey
        {
            get { return m_privateKey; }
            set { m_privateKey = value; }
        } // end RSA::PrivateKey

        #region IDisposable Members

        public void Dispose()
        {
            m_provider.Dispose();
        }

        #endregion
    } // end class RSA
} // end namespace Cydelia.Kryptografi.Distribusjon
