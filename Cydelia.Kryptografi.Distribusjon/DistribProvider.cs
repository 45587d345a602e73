/*
This is the main source module for the message distribution cryptographic provider.
*/

using System;
using System.Runtime.InteropServices;

namespace Cydelia.Kryptografi.Distribusjon
{
    internal enum EncryptDecrypt
    {
        None,
        Encrypt,
        Decrypt,
        Generate
    } // end enum EncryptDecrypt

    [
    System.Runtime.InteropServices.GuidAttribute("768A4B80-F0FF-4fb2-9F04-FAC9F92186F2")
    ]
    public interface IEncryption
    {
        string CreateEncryptedKey(string publicKey);

        string EncryptBody(string data);
    } // end interface IEncryption

    [
    System.Runtime.InteropServices.ComVisible(true)
    ]
    public interface IDecryption
    {
        void LoadKey(string privateKey, string encryptedKeyData);

        string DecryptBody(string encryptedData);
    } // end interface IDecryption

    [
    System.Runtime.InteropServices.ComVisible(true)
    ]
    public interface IKeyGeneration
    {
        void CreateKeys(out string publicKey, out string privateKey);
    } // end interface IKeyGeneration

    [
    System.Runtime.InteropServices.GuidAttribute("8A81BDFF-CBE6-4c3b-B8C3-663B12152856")
    ]
    public interface IAssemblyInformation
    {
        string GetAssemblyFullName();
    } // end interface IAssemblyInformation

    [
    System.Runtime.InteropServices.GuidAttribute("9C713149-5E38-411d-8C82-9DE0B549B572")
    ]
    public class DistribProvider : IEncryption, IDecryption, IKeyGeneration, IAssemblyInformation, IDisposable
    {
        private Rijndael m_symm;
        private EncryptDecrypt m_state;

        public DistribProvider()
        {
            m_state = EncryptDecrypt.None;
            m_symm = new Rijndael();
        } // end DistribProvider::DistribProvider

        public virtual string CreateEncryptedKey(string publicKey)
        {
            m_state = EncryptDecrypt.Encrypt;
            // create a symmetric key
            m_symm.CreateKey();

            // encrypt the key with the RSA public using Public Key
            using (RSA objRSA = new RSA())
            {
                objRSA.PublicKey = new System.Text.UnicodeEncoding().GetString(Convert.FromBase64String(publicKey));

                // return the encrypted key
                return objRSA.Encrypt(m_symm.Key);
            }
        } // end DistribProvider::CreateEncryptedKey

        public virtual string EncryptBody(string data)
        {
            if (m_state != EncryptDecrypt.Encrypt)
            {
                throw new Exception("Symmetrisk Nøkkel ikke opprettet korrekt. CreateXMLEncryptedKey må kalles før EncryptBody kalles.");
            }

            return m_symm.Encrypt(data);
        } // end DistribProvider::EncryptBody

        public virtual void LoadKey(
            string privateKey,
            string encryptedKeyData
            )
        {
            m_state = EncryptDecrypt.Decrypt;
            // get the RSA private key XML
            using (RSA objRSA = new RSA())
            {
                objRSA.PrivateKey = new System.Text.UnicodeEncoding().GetString(Convert.FromBase64String(privateKey));

                // decrypt the symmetric key with the RSA private key, store
                // it in the Rijandael class
                m_symm.Key = objRSA.Decrypt(encryptedKeyData);
            }
        } // end DistribProvider::LoadKey

        public virtual string DecryptBody(
            string encryptedData
            )
        {
            if (m_state != EncryptDecrypt.Decrypt)
            {
                throw new Exception("Symmetrisk Nøkkel ikke opprettet korrekt. LoadKey må kalles før DecryptBody kalles.");
            }

            // return the plaintext
            return m_symm.Decrypt(encryptedData);
        } // end DistribProvider::DecryptBody

        public virtual void CreateKeys(
                    out string publicKey,
                    out string privateKey
            )
        {
            // create a new RSA keypair
            using (RSA objRSA = new RSA())
            {
                objRSA.CreateKeys();

                // return the XML representation of the keys
                publicKey = Convert.ToBase64String(new System.Text.UnicodeEncoding().GetBytes(objRSA.PublicKey));
                privateKey = Convert.ToBase64String(new System.Text.UnicodeEncoding().GetBytes(objRSA.PrivateKey));
            }
        } // end DistribProvider::CreateKeys

        // IAssemblyInformation method
        public virtual string GetAssemblyFullName()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            return assembly.FullName;
        } // end DistribProvider::GetAssemblyFullName


        #region IDisposable Members

        public void Dispose()
        {
            m_symm.Dispose();
        }

        #endregion

    } // end class DistribProvider
} // end namespace Cydelia.Kryptografi.Distribusjon
