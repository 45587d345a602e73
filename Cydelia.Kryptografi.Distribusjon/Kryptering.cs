/*
 * Wraps a DistribProvider around one stored key pair. A sender calls LagSymmetriskNøkkel and then
 * Krypter; a receiver calls LesSymmetriskNøkkel and then Dekrypter. Calling Krypter or Dekrypter
 * first makes the provider throw.
 */
using System;
using Chilkat;

namespace Cydelia.Kryptografi.Distribusjon
{
    public  class Kryptering : IDisposable
    {
        private DistribProvider provider;
        private Krypteringsnøkkel nøkkel;

        public Kryptering(Krypteringsnøkkel nøkkel)
        {
            this.provider = new DistribProvider();
            this.nøkkel = nøkkel;
        }

        /// <summary>
        /// Makes a new session key and returns it encrypted with the public key, to be sent along
        /// with the message.
        /// </summary>
        public string LagSymmetriskNøkkel()
        {
            return this.provider.CreateEncryptedKey(nøkkel.Offentlig);
        }
                        
        /// <summary>
        /// Expects the string that LagSymmetriskNøkkel returned; it is decrypted with the private
        /// key.
        /// </summary>
        public void LesSymmetriskNøkkel(string symmetriskNøkkel)
        {
            this.provider.LoadKey(this.nøkkel.Privat, symmetriskNøkkel);
        }

        public string Krypter(string ukryptertMelding)
        {
            return this.provider.EncryptBody(ukryptertMelding);
        }

        public string Dekrypter(string kryptertMelding)
        {
            return this.provider.DecryptBody(kryptertMelding);
        }


        #region IDisposable Members

        public void Dispose()
        {
            this.provider.Dispose();
        }

        #endregion
    }
}
