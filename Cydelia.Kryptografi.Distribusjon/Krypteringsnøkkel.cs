/*
 * Holds a named key pair as strings. Kryptering passes Offentlig to CreateEncryptedKey and Privat
 * to LoadKey, so each must be Base64 of UTF-16 key XML, as DistribProvider.CreateKeys produces.
 */
namespace Cydelia.Kryptografi.Distribusjon
{
    public class Krypteringsnøkkel
    {
        private string navn;
        private string offentlig;
        private string privat;

        /// <summary>
        /// This constructor leaves every field null, so Offentlig and Privat stay null unless a
        /// subclass sets them through the protected setters.
        /// </summary>
        public Krypteringsnøkkel() { }

        public Krypteringsnøkkel(string navn, string offentlig, string privat)
        {
            this.navn = navn;
            this.offentlig = offentlig;
            this.privat = privat;
        }

        public string Navn
        {
            get { return this.navn; } set { this.navn = value; }
        }

        public string Offentlig
        {
            get { return this.offentlig; }
        }

        /// <summary>
        /// For bruk fra innholdsstyringen
        /// </summary>
        protected void settOffentlig(string offentlig)
        {

            this.offentlig = offentlig;
        }

        public string Privat
        {
            get { return this.privat; }
        }

        /// <summary>
        /// For bruk fra innholdsstyringen
        /// </summary>
        protected void settPrivat(string privat)
        {
            this.privat = privat;
        }
    }
}
