using System;
using System.Linq;
using System.Text;
using Cydelia.Kryptografi.Distribusjon;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace IPISKrypt {
    public class IplosKrypteringsUtil {
        public const string ns = "http://www.daldatia.no/CYDELIA";

        public IplosKrypteringsUtil() {
        }

        /// <summary>
        /// Krypterer xml 
        /// </summary>
        /// <param name="iplosFil">Xml-dokument som datainnholdet kommer fra.</param>
        /// <param name="iplosNokkelNavn">Navn på IPLOS-krypteringsnøkkelen.</param>
        /// <param name="iplosNokkel">IPLOS-krypteringsnøkkelen.</param>
        /// <param name="cydeliaNokkelNavn">Navn på CYDELIA-krypteringsnøkkelen.</param>
        /// <param name="cydeliaNokkel">CYDELIA-krypteringsnøkkelen.</param>
        /// <param name="avsenderEpost">Avsenderens epostadresse.</param>
        /// <param name="mottaker">Mottakeren av TPFmeldingen.</param>
        public static XmlDocument KrypterFil(XmlDocument iplosFil, string iplosNokkelNavn, string iplosNokkel, string cydeliaNokkelNavn, string cydeliaNokkel, string avsenderEpost, string mottaker) {
            string iplosFilNapperID = HentNapperID(iplosFil);

            // Setter opp en krypteringsnøkkel og et krypteringsobjekt
            string iplosSymmetriskNokkel = null;
            Kryptering iplosKryptObj = LagKryptering("IPLOS", iplosNokkelNavn, iplosNokkel, out iplosSymmetriskNokkel);

            // Krypterer sensitive felt i iploslogg-filen (personkopieringsfila)
            XmlDocument iplosFilMedKryptertePersonerOgNapperID = null;
            try {
                iplosFilMedKryptertePersonerOgNapperID = IplosKrypteringsUtil.KrypterIplosFil(iplosFil, iplosNokkelNavn, iplosKryptObj, iplosSymmetriskNokkel, avsenderEpost);
            }
            catch (Exception) {
                throw new IPISKryptException("Kryptering av IplosFil feilet.");
            }
            finally {
                if (iplosKryptObj != null) {
                    iplosKryptObj.Dispose();
                }
            }
#if DEBUG
            // Kun for feilsøking - lagrer filen med kryptert data
            using (StreamWriter iplosXmlFile = File.CreateText("C:/Dev/iplosKryptEksempel.xml")) {
                iplosXmlFile.Write(iplosFilMedKryptertePersonerOgNapperID.OuterXml);
            }
#endif

            // Setter opp CYDELIA-nøkkelen
            String cydeliaSymmetriskNokkel = null;
            Kryptering cydeliaKryptObj = LagKryptering("CYDELIA", cydeliaNokkelNavn, cydeliaNokkel, out cydeliaSymmetriskNokkel);

            // Krypterer hele filen mha. CYDELIA krypteringsnøkkel
            XmlDocument krypterteIplosData = null;
            try {
                krypterteIplosData = IplosKrypteringsUtil.KrypterCydeliaFil(iplosFilMedKryptertePersonerOgNapperID, cydeliaNokkelNavn, cydeliaKryptObj, cydeliaSymmetriskNokkel, iplosFilNapperID, avsenderEpost, mottaker);
            }
            catch (Exception) {
                throw new IPISKryptException("Kryptering av CydeliaFil feilet.");
            }
            finally {
                if (cydeliaKryptObj != null) {
                    cydeliaKryptObj.Dispose();
                }
            }

            return krypterteIplosData;
        }

        /// <summary>
        /// Henter avsenderen (iiKomnr + iiBydelsnr) fra INNHINFO i IPLOS-fila.
        /// </summary>
        /// <param name="iplosFil">Xml-dokument som datainnholdet kommer fra.</param>
        internal static string HentNapperID(XmlDocument iplosFil) {
            try {
                return iplosFil["IPLOS"]["INNHINFO"]["iiKomnr"].InnerText
                    + iplosFil["IPLOS"]["INNHINFO"]["iiBydelsnr"].InnerText;
            }
            catch (NullReferenceException e) {
                string errorMsg = "";
                if (iplosFil["IPLOS"] == null) {
                    errorMsg = "\"IPLOS\"";
                }
                else if (iplosFil["IPLOS"]["INNHINFO"] == null) {
                    errorMsg = "\"IPLOS\\INNHINFO\"";
                }
                else
                {
                    if (iplosFil["IPLOS"]["INNHINFO"]["iiKomnr"] == null)
                    {
                        errorMsg = "\"IPLOS\\INNHINFO\\iiKomnr\"";
                    }
                    if (iplosFil["IPLOS"]["INNHINFO"]["iiBydelsnr"] == null)
                    {
                        if (errorMsg.Length > 0)
                            errorMsg += ", \"IPLOS\\INNHINFO\\iiBydelsnr\"";
                        else
                            errorMsg += "\"IPLOS\\INNHINFO\\iiBydelsnr\"";
                            
                    }
                }

                
                if (errorMsg.Length > 0) {
                    throw new Exception("Følgende felt mangler: " + errorMsg);
                }
                else {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Setter opp en krypteringsnøkkel og et krypteringsobjekt, og lager en kryptert symmetrisk nøkkel.
        /// </summary>
        /// <param name="hvilken">Hvilken nøkkel det er ("IPLOS" eller "CYDELIA"), brukt i feilmeldingene.</param>
        /// <param name="nokkelNavn">Navn på krypteringsnøkkelen.</param>
        /// <param name="nokkel">Krypteringsnøkkelen.</param>
        /// <param name="symmetriskNokkel">Den symmetriske nøkkelen, kryptert.</param>
        internal static Kryptering LagKryptering(string hvilken, string nokkelNavn, string nokkel, out string symmetriskNokkel) {
            Kryptering kryptObj = null;
            try {
                kryptObj = new Kryptering(new Krypteringsnøkkel(nokkelNavn, nokkel, null));
                symmetriskNokkel = kryptObj.LagSymmetriskNøkkel();
                return kryptObj;
            }
            catch (FormatException) {
                kryptObj.Dispose();
                throw new IPISKryptException(hvilken + "-nøkkelen er ikke på et gyldig format");
            }
            catch {
                if (kryptObj != null) {
                    kryptObj.Dispose();
                }
                throw new IPISKryptException(hvilken + "-nøkkelen kunne ikke brukes");
            }
        }

        /// <summary>
        /// Lager PERSON-elementet for en person i IPLOS-fila: peFnr i klartekst og CipherData med
        /// PERSONDATA (pePeID og de andre feltene) kryptert. Er krypterer null, legges PERSONDATA inn ukryptert.
        /// </summary>
        /// <param name="iplosFilMedKryptertedata">Dokumentet elementet lages i.</param>
        /// <param name="person">PERSON-elementet fra IPLOS-fila.</param>
        /// <param name="personNr">Personens nummer i fila, brukt i feilmeldingen.</param>
        /// <param name="krypterer">Krypteringsobjektet, eller null.</param>
        internal static XmlElement KrypterPerson(XmlDocument iplosFilMedKryptertedata, XmlNode person, int personNr, Kryptering krypterer) {
            // Hvis person mangler fødselsnummer (peFnr) oppgis dette som en feil.
            if (person["peFnr"] == null) {
                throw new IPISKryptException("Person nummer " + personNr + " i IPLOS-fila mangler fødselsnummer (peFnr).");
            }

            XmlNode krypteringsfelt = iplosFilMedKryptertedata.CreateElement("PERSONDATA", ns);
            krypteringsfelt.InnerXml = person.InnerXml;


            XmlNode kryptertData = krypteringsfelt["peFnr"].Clone(); // peFnr, som står i klartekst

            krypteringsfelt.RemoveChild(krypteringsfelt["peFnr"]);

            XmlElement el = iplosFilMedKryptertedata.CreateElement("pePeID", ns);
            el.InnerText = person.Attributes["pePeID"].Value;
            krypteringsfelt.InsertBefore(el, krypteringsfelt.FirstChild);

            string dataStr = krypteringsfelt.OuterXml.Replace("xmlns=\"\"", "");
            dataStr = dataStr.Replace(" xmlns=\"" + ns + "\"", "");

            // krypter (ikke når krypterer er null)
            string pdata = krypterer != null ? krypterer.Krypter(dataStr) : dataStr;

            // opprett og fyll innhold i element for person
            // <PERSON>
            //  <peFnr>11111199999</peFnr>
            //  <CipherData>some crypted data</CipherData>
            // </PERSON>


            el = iplosFilMedKryptertedata.CreateElement("PERSON", ns);

            el.AppendChild(iplosFilMedKryptertedata.ImportNode(kryptertData, true));

            kryptertData = iplosFilMedKryptertedata.CreateElement("CipherData", ns);
            kryptertData.InnerText = pdata;
            el.AppendChild(kryptertData);

            return el;
        }

        /// <summary>
        /// Krypterer XmlDocument med angitt nøkkel og ekstra informasjon. Returnerer resultatet som en ny 
        /// XmlDocument.
        /// </summary>
        /// <param name="cydeliaFil">Xml-dokument som datainnholdet kommer fra.</param>
        /// <param name="nokkelNavn">Navn på krypteringsnøkkelen.</param>
        /// <param name="krypterer">Krypteringsobjektet.</param>
        /// <param name="symNok">Symmetrisk krypteringsnøkkel, kryptert.</param>
        /// <param name="avsender">Blir avsender-feltet i meldingen.</param>
        /// <param name="avsenderEpost">Avsenderens epostadresse.</param>
        /// <param name="mottaker">Mottakeren av TPFmeldingen.</param>
        private static XmlDocument KrypterCydeliaFil(XmlDocument cydeliaFil, string nokkelNavn, Kryptering krypterer, string symNok, string avsender, string avsenderEpost, string mottaker) {
            try {
                string ukryptertIplosData = cydeliaFil.OuterXml;
                string meldingsType = cydeliaFil.DocumentElement.LocalName;

                // Krypt data i fil og opprett krypteringsmelding
                MemoryStream stream = new MemoryStream();
                XmlTextWriter xmlWriter = new XmlTextWriter(stream, System.Text.Encoding.Unicode);

                GenererKryptertMelding(ukryptertIplosData, meldingsType, mottaker, avsender, avsenderEpost, ns, nokkelNavn, krypterer, symNok, xmlWriter);

                // Find position in stream
                stream.Seek(0, SeekOrigin.Begin);
                // Read the stream
                StreamReader reader = new StreamReader(stream);
                string data = reader.ReadToEnd();

                // The xml document that contains the encrypted message.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(data);

                return doc;
            }
            catch (IPISKryptException) {
                throw;
            }
            catch (Exception e) {
                throw new IPISKryptException("Kryptering av IPIS-fil feilet:\n" + e.Message, e);
            }
        }

        private static XmlDocument KrypterIplosFil(XmlDocument iplosFil, string nøkkelNavn, Kryptering krypterer, string symNok, string avsenderEpost) {
            try {
                // Forbereder dokument for IplosFilen med kryptert innhold
                XmlDocument iplosFilMedKryptertedata = new XmlDocument();

                iplosFilMedKryptertedata.AppendChild(iplosFilMedKryptertedata.CreateElement("IPTilCYDELIA", ns));


                XmlElement el = iplosFilMedKryptertedata.CreateElement("AvsenderEpost", ns);
                el.InnerText = avsenderEpost;
                iplosFilMedKryptertedata["IPTilCYDELIA"].AppendChild(el);

                el = iplosFilMedKryptertedata.CreateElement("KeyName", ns);
                el.InnerText = nøkkelNavn;
                iplosFilMedKryptertedata["IPTilCYDELIA"].AppendChild(el);

                el = iplosFilMedKryptertedata.CreateElement("KeyCipherValue", ns);
                el.InnerText = symNok;
                iplosFilMedKryptertedata["IPTilCYDELIA"].AppendChild(el);

                iplosFilMedKryptertedata["IPTilCYDELIA"].AppendChild(iplosFilMedKryptertedata.CreateElement("IPLOS", ns));
                iplosFilMedKryptertedata["IPTilCYDELIA"]["IPLOS"].Attributes.Append((XmlAttribute)
                                                            iplosFilMedKryptertedata.ImportNode(
                                                                iplosFil["IPLOS"].Attributes["versjon"], true));

                XmlElement innhinfo = iplosFilMedKryptertedata.CreateElement("INNHINFO", ns);
                int antallPersoner = 0;

                // Kopier INNHINFO fra iplosfilen uten å kryptere den
                innhinfo.InnerXml = iplosFil["IPLOS"]["INNHINFO"].InnerXml;

                // Legg INNHINFO til i dokumentet
                iplosFilMedKryptertedata["IPTilCYDELIA"]["IPLOS"].AppendChild(iplosFilMedKryptertedata.ImportNode(
                    innhinfo, true));


                // Her hentes personene fra iploslogg.
                System.Xml.XmlNode person = iplosFil["IPLOS"].FirstChild; // Hent første element
                int personNr = 0;

                while (person != null) {
                    // Kun personer tas hånd om.
                    if (person.Name.Equals("PERSON")) {
                        personNr++;

                        el = KrypterPerson(iplosFilMedKryptertedata, person, personNr, krypterer);
                        iplosFilMedKryptertedata["IPTilCYDELIA"]["IPLOS"].AppendChild(el);

                        antallPersoner = antallPersoner + 1;
                    }

                    // fortsett til neste element
                    person = person.NextSibling;
                }

                el = iplosFilMedKryptertedata.CreateElement("AntallElementer");
                el.InnerText = "" + antallPersoner;
                iplosFilMedKryptertedata["IPTilCYDELIA"].AppendChild(el);

                string temp = iplosFilMedKryptertedata.OuterXml;
                iplosFilMedKryptertedata.LoadXml(temp.Replace(" xmlns=\"\"", ""));

                return iplosFilMedKryptertedata;
            }
            catch (IPISKryptException) {
                throw;
            }
            catch (NullReferenceException) {
                throw new IPISKryptException("Feil format i IPLOS-filen?");
            }
            catch (Exception e) {
                throw new IPISKryptException("Kryptering av IPLOS-fil feilet:\n" + e.Message, e);
            }
        }

        public static void GenererKryptertMelding(String ukryptertMelding, String meldingsType, String mottaker, String avsenderNavn, String avsenderEpost, String navnerom, String nøkkelNavn, Kryptering kryptering, String kryptertSymmetriskNøkkel, XmlWriter xmlWriter) {
            String data = kryptering.Krypter(ukryptertMelding);

            xmlWriter.WriteRaw("<?xml version=\"1.0\" encoding=\"UTF-16\"?>");
            xmlWriter.WriteStartElement("KryptertMelding");
            xmlWriter.WriteAttributeString("xmlns", null, navnerom);
            xmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");

            xmlWriter.WriteElementString("MeldingsType", meldingsType);
            xmlWriter.WriteElementString("Avsender", avsenderNavn);
            xmlWriter.WriteElementString("AvsenderEpost", avsenderEpost);
            xmlWriter.WriteElementString("Mottaker", mottaker);
            xmlWriter.WriteRaw("<KeyName Id=\"EncryptedBody\">");
            xmlWriter.WriteRaw(nøkkelNavn);
            xmlWriter.WriteRaw("</KeyName><KeyCipherValue>");

            xmlWriter.WriteRaw(kryptertSymmetriskNøkkel);

            xmlWriter.WriteRaw("</KeyCipherValue><RetrievalMethod URI=\"#EncryptedBody\">");
            xmlWriter.WriteRaw(nøkkelNavn);
            xmlWriter.WriteRaw("</RetrievalMethod><CipherValue>");
            xmlWriter.WriteRaw(data);
            xmlWriter.WriteRaw("</CipherValue>");
            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
        }
    }
}
