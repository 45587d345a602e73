/*
 * Runs IplosEncryptionUtil.EncryptAndStoreFile on generated IPLOS files in a per-test temporary
 * folder. The tests decrypt both layers with the private keys from Nokler, check the part split
 * with encryption switched off, and check that faulty input fails without leaving an output file.
 * The constructor resets DebugManager's static switches, because one test turns them off.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using IPISKrypt;
using Xunit;

namespace Security.Tests
{
    public class IplosEncryptionUtilTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string mappe = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public IplosEncryptionUtilTests()
        {
            Directory.CreateDirectory(mappe);
            // These are static, so they are set again here after any earlier test switched them
            // off.
            DebugManager.EncryptIplosData = true;
            DebugManager.EncryptCydeliaData = true;
        }

        public void Dispose()
        {
            Directory.Delete(mappe, true);
        }

        /// <summary>
        /// The version is passed as a whole attribute text with a leading space, so "" drops the
        /// attribute. Person i gets the fødselsnummer "0101010000" + i, which gives "01010100002"
        /// for person 2.
        /// </summary>
        private static string iplosXml(int antallPersoner, string versjon = " versjon=\"3\"", string komnr = "<iiKomnr>0301</iiKomnr>")
        {
            StringBuilder sb = new StringBuilder("<IPLOS" + versjon + "><INNHINFO>" + komnr +
                "<iiBydelsnr>01</iiBydelsnr><iiAar>2026</iiAar></INNHINFO>");
            for (int i = 1; i <= antallPersoner; i++)
            {
                sb.Append("<PERSON pePeID=\"" + i + "\"><peFnr>0101010000" + i + "</peFnr><peMerknad>Bør få hjelp " + i + "</peMerknad></PERSON>");
            }
            return sb.Append("</IPLOS>").ToString();
        }

        /// <summary>
        /// Writes the content to iplos.xml in the test folder and encrypts it with the public test
        /// keys. It returns the person count reported by EncryptAndStoreFile.
        /// </summary>
        private int krypter(string innhold, string utfil)
        {
            string innfil = Path.Combine(mappe, "iplos.xml");
            File.WriteAllText(innfil, innhold);
            IplosEncryptionUtilParamVO vo = new IplosEncryptionUtilParamVO();
            vo.SrcFilePath = innfil;
            vo.DstFilePath = utfil;
            vo.IplosKeyNameStr = "IPLOS-1";
            vo.IplosKeyStr = Nokler.IplosOffentlig;
            vo.CydeliaKeyNameStr = "CYDELIA-1";
            vo.CydeliaKeyStr = Nokler.CydeliaOffentlig;
            vo.SenderEmailAddress = "iplos@kommune.no";
            vo.SenderName = "Pleie & Omsorg";
            vo.SenderTlf = "12345678";
            vo.Recipient = "CYDELIA";
            vo.IpisKryptVersion = "1.4";
            return IplosEncryptionUtil.EncryptAndStoreFile(vo);
        }

        private static XmlElement last(string fil)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fil);
            return doc.DocumentElement;
        }

        private static XmlElement lastXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void EncryptAndStoreFile_KryptererBeggeLagSlikAtDeKanDekrypteres()
        {
            string utfil = Path.Combine(mappe, "kryptert.xml");
            Assert.Equal(3, krypter(iplosXml(3), utfil));

            XmlElement melding = last(utfil);
            Assert.Equal("IPTilCYDELIA", melding["MeldingsType"].InnerText);
            // The sender is the iiKomnr value "0301" followed by the iiBydelsnr value "01".
            Assert.Equal("030101", melding["Avsender"].InnerText);
            Assert.Equal("CYDELIA", melding["Mottaker"].InnerText);
            Assert.Equal("Pleie & Omsorg", melding["AvsenderNavn"].InnerText);
            // The outer layer opens with the CYDELIA private key and the outer KeyCipherValue.
            XmlElement ipTilCydelia = lastXml(Nokler.Dekrypter(Nokler.CydeliaPrivat,
                melding["KeyCipherValue"].InnerText, melding["CipherValue"].InnerText));
            Assert.Equal("Pleie & Omsorg", ipTilCydelia["AvsenderNavn"].InnerText);
            Assert.Equal("3", ipTilCydelia["AntallElementer"].InnerText);
            XmlElement iplos = ipTilCydelia["IPLOS"];
            Assert.Equal("3", iplos.GetAttribute("versjon"));
            Assert.Equal("1", iplos["INNHINFO"]["iiFilNr"].InnerText);
            Assert.Equal("1", iplos["INNHINFO"]["iiAntallFiler"].InnerText);
            Assert.Equal("2026", iplos["INNHINFO"]["iiAar"].InnerText);

            XmlNodeList personer = iplos.GetElementsByTagName("PERSON");
            Assert.Equal(3, personer.Count);
            for (int i = 1; i <= 3; i++)
            {
                XmlElement person = (XmlElement)personer[i - 1];
                Assert.Equal("0101010000" + i, person["peFnr"].InnerText);
                // Every person is opened with the one KeyCipherValue of the inner document,
                // because one IPLOS key serves the whole run.
                XmlElement data = lastXml(Nokler.Dekrypter(Nokler.IplosPrivat,
                    ipTilCydelia["KeyCipherValue"].InnerText, person["CipherData"].InnerText));
                Assert.Equal("PERSONDATA", data.Name);
                Assert.Equal("" + i, data["pePeID"].InnerText);
                Assert.Equal("Bør få hjelp " + i, data["peMerknad"].InnerText);
                // The fødselsnummer stays readable on the PERSON element and is not part of the
                // encrypted data.
                Assert.Null(data["peFnr"]);
            }
        }

        [Fact]
        public void EncryptAndStoreFile_DelerPersoneneIDeler()
        {
            // With both layers off, each part can be read as it is.
            DebugManager.EncryptIplosData = false;
            DebugManager.EncryptCydeliaData = false;
            int maks = ConfigUtil.MaxNumberOfPersonsPerDocumentPart;
            string utfil = Path.Combine(mappe, "kryptert.xml");
            Assert.Equal(maks + 1, krypter(iplosXml(maks + 1), utfil));

            // With more than one part, only the numbered files exist.
            Assert.False(File.Exists(utfil));
            for (int del = 1; del <= 2; del++)
            {
                // With the CYDELIA layer off, CipherValue holds the IPTilCYDELIA document as XML
                // children rather than text.
                XmlElement ipTilCydelia = last(Path.Combine(mappe, "kryptert_" + del + ".xml"))["CipherValue"]["IPTilCYDELIA"];
                XmlElement innhinfo = ipTilCydelia["IPLOS"]["INNHINFO"];
                Assert.Equal("" + del, innhinfo["iiFilNr"].InnerText);
                Assert.Equal("2", innhinfo["iiAntallFiler"].InnerText);
                int antall = del == 1 ? maks : 1;
                Assert.Equal("" + antall, ipTilCydelia["AntallElementer"].InnerText);
                Assert.Equal(antall, ipTilCydelia["IPLOS"].GetElementsByTagName("PERSON").Count);
            }
            XmlElement sistePerson = last(Path.Combine(mappe, "kryptert_2.xml"))["CipherValue"]["IPTilCYDELIA"]["IPLOS"]["PERSON"];
            // With the IPLOS layer off, CipherData holds the person data as plain XML. Its pePeID
            // of maks + 1 shows that the persons keep their file order across parts.
            Assert.Equal("" + (maks + 1), lastXml(sistePerson["CipherData"].InnerText)["pePeID"].InnerText);
        }

        [Theory]
        [InlineData("", "<iiKomnr>0301</iiKomnr>", false, "\"IPLOS\"-feltet mangler attributten \"versjon\"")]
        [InlineData(" versjon=\"2\"", "<iiKomnr>0301</iiKomnr>", false, "IPLOS-versjon \"2\" godtas ikke")]
        [InlineData(" versjon=\"3\"", "", false, "Følgende felt mangler: \"IPLOS\\INNHINFO\\iiKomnr\"")]
        [InlineData(" versjon=\"3\"", "<iiKomnr>0301</iiKomnr>", true, "Person nummer 2 i IPLOS-fila mangler fødselsnummer (peFnr).")]
        public void EncryptAndStoreFile_AvviserMangelfullIplosFil(string versjon, string komnr, bool person2UtenFnr, string feil)
        {
            string innhold = iplosXml(2, versjon, komnr);
            if (person2UtenFnr)
            {
                // This removes person 2's fødselsnummer element.
                innhold = innhold.Replace("<peFnr>01010100002</peFnr>", "");
            }
            string utfil = Path.Combine(mappe, "kryptert.xml");
            Exception e = Assert.ThrowsAny<Exception>(() => krypter(innhold, utfil));
            Assert.Contains(feil, e.Message);
            Assert.False(File.Exists(utfil));
        }

        [Fact]
        public void EncryptAndStoreFile_FeilerPaUgyldigXmlOgPaLagring()
        {
            // Malformed XML surfaces as the XmlException from loading, not as an
            // IPISKryptException.
            Assert.Throws<XmlException>(() => krypter("<IPLOS versjon=\"3\"><INNHINFO></IPLOS>", Path.Combine(mappe, "a.xml")));
            // The folder does not exist, so the write fails and is reported as IPISKryptException.
            string utfil = Path.Combine(mappe, "finnes-ikke", "kryptert.xml");
            IPISKryptException e = Assert.Throws<IPISKryptException>(() => krypter(iplosXml(1), utfil));
            Assert.StartsWith("Kunne ikke lagre resultatet", e.Message);
        }
    }
}
