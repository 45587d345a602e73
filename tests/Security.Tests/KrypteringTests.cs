/*
 * Tests DistribProvider's round trip. The sender encrypts a symmetric key for a public key and
 * encrypts the text. The receiver loads that key with the matching private key and decrypts the
 * text. The tests also cover use without a key, the wrong private key, and
 * IplosKrypteringsUtil.KrypterFil building the two-layer message in memory.
 */
using System;
using System.Xml;
using Cydelia.Kryptografi.Distribusjon;
using IPISKrypt;
using Xunit;

namespace Security.Tests
{
    public class KrypteringTests
    {
        /// <summary>
        /// The text contains æøå, so the round trip must also carry non-ASCII characters.
        /// </summary>
        private const string Tekst = "Melding med æøå";

        [Fact]
        public void DistribProvider_TekstenKommerTilbakeMedPrivatNokkelOgKryptertNokkel()
        {
            using (DistribProvider avsender = new DistribProvider())
            using (DistribProvider mottaker = new DistribProvider())
            {
                // The encrypted key string is the only thing passed from sender to receiver
                // besides the cipher text.
                string kryptertNokkel = avsender.CreateEncryptedKey(Nokler.IplosOffentlig);
                string kryptert = avsender.EncryptBody(Tekst);
                // The cipher text must not contain the plain words.
                Assert.DoesNotContain("Melding", kryptert);
                mottaker.LoadKey(Nokler.IplosPrivat, kryptertNokkel);
                Assert.Equal(Tekst, mottaker.DecryptBody(kryptert));
            }
        }

        [Fact]
        public void DistribProvider_KreverNokkelForKrypteringOgDekryptering()
        {
            using (DistribProvider provider = new DistribProvider())
            {
                // Without a created or loaded key, both directions throw a plain Exception with
                // the same message start.
                Exception e = Assert.Throws<Exception>(() => provider.EncryptBody(Tekst));
                Assert.StartsWith("Symmetrisk Nøkkel ikke opprettet korrekt", e.Message);
                e = Assert.Throws<Exception>(() => provider.DecryptBody(Tekst));
                Assert.StartsWith("Symmetrisk Nøkkel ikke opprettet korrekt", e.Message);
            }
        }

        [Fact]
        public void DistribProvider_FeilPrivatNokkelGirIkkeTekstenTilbake()
        {
            using (DistribProvider avsender = new DistribProvider())
            using (DistribProvider mottaker = new DistribProvider())
            {
                string kryptertNokkel = avsender.CreateEncryptedKey(Nokler.IplosOffentlig);
                string kryptert = avsender.EncryptBody(Tekst);
                // A wrong private key may either throw, which is ignored here, or produce other
                // text. Either outcome passes as long as the original text does not come back.
                string tilbake = null;
                try
                {
                    mottaker.LoadKey(Nokler.CydeliaPrivat, kryptertNokkel);
                    tilbake = mottaker.DecryptBody(kryptert);
                }
                catch (Exception)
                {
                }
                Assert.NotEqual(Tekst, tilbake);
            }
        }

        [Fact]
        public void KrypterFil_GirKryptertMeldingMedBeggeLag()
        {
            XmlDocument iplosFil = new XmlDocument();
            iplosFil.LoadXml("<IPLOS versjon=\"3\"><INNHINFO><iiKomnr>0301</iiKomnr><iiBydelsnr>01</iiBydelsnr></INNHINFO>" +
                "<PERSON pePeID=\"7\"><peFnr>01010100007</peFnr><peMerknad>Bør få hjelp</peMerknad></PERSON></IPLOS>");

            // KrypterFil returns the finished outer document rather than writing a file.
            XmlElement melding = IplosKrypteringsUtil.KrypterFil(iplosFil, "IPLOS-1", Nokler.IplosOffentlig,
                "CYDELIA-1", Nokler.CydeliaOffentlig, "iplos@kommune.no", "CYDELIA").DocumentElement;

            Assert.Equal("KryptertMelding", melding.Name);
            Assert.Equal("030101", melding["Avsender"].InnerText);
            XmlDocument ipTilCydelia = new XmlDocument();
            ipTilCydelia.LoadXml(Nokler.Dekrypter(Nokler.CydeliaPrivat, melding["KeyCipherValue"].InnerText, melding["CipherValue"].InnerText));
            XmlElement rot = ipTilCydelia.DocumentElement;
            Assert.Equal("IPTilCYDELIA", rot.Name);
            Assert.Equal("1", rot["AntallElementer"].InnerText);
            XmlElement person = rot["IPLOS"]["PERSON"];
            Assert.Equal("01010100007", person["peFnr"].InnerText);
            XmlDocument data = new XmlDocument();
            // The person data is opened with the inner KeyCipherValue and the IPLOS private key.
            data.LoadXml(Nokler.Dekrypter(Nokler.IplosPrivat, rot["KeyCipherValue"].InnerText, person["CipherData"].InnerText));
            Assert.Equal("7", data.DocumentElement["pePeID"].InnerText);
            Assert.Equal("Bør få hjelp", data.DocumentElement["peMerknad"].InnerText);
        }
    }
}
