/*
 * Reads an IPLOS XML file, checks its version, and writes it out as one or more encrypted message
 * files. It encrypts in two layers. Each PERSON element is encrypted with the IPLOS key inside an
 * inner IPTilCYDELIA document. That whole document is then encrypted with the CYDELIA key and
 * wrapped in an outer CYDELIA document. The persons are split into consecutive parts, and each
 * part becomes its own output file. Both layers use one Kryptering each, created once before the
 * loop, so every part of a run shares the same two symmetric keys and the same encrypted key
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Cydelia.Kryptografi.Distribusjon;

namespace IPISKrypt {
    /// <summary>
    /// Encrypts an IPLOS file in two layers and stores it: each person's data with the IPLOS key, and
    /// each document part with the CYDELIA key. The persons are split into parts of at most
    /// ConfigUtil.MaxNumberOfPersonsPerDocumentPart.
    /// </summary>
    public class IplosEncryptionUtil {

        /// <summary>
        /// Encrypts the IPLOS file param.SrcFilePath and stores it in param.DstFilePath. With several
        /// parts, part N is stored under the same name with "_N" before the extension.
        /// DebugManager.EncryptIplosData and EncryptCydeliaData decide whether each layer is encrypted.
        /// </summary>
        /// <param name="param">Paths, keys and sender details for the run.</param>
        /// <returns>The number of persons in the file.</returns>
        public static int EncryptAndStoreFile(IplosEncryptionUtilParamVO param) {
            // This is taken before the file is loaded, so the start time passed to the template
            // includes parsing.
            DateTime processingStart = DateTime.Now;
            XmlDocument iplosFil = new XmlDocument();
            // With no resolver, Load does not fetch external resources such as DTDs or entities
            // that the file refers to.
            iplosFil.XmlResolver = null;
            iplosFil.Load(param.SrcFilePath);

            // This runs before the version check, and its result becomes the sender of the outer
            // document.
            string sender = IplosKrypteringsUtil.HentNapperID(iplosFil);
            XmlElement iplos = iplosFil["IPLOS"];
            if (iplos.Attributes["versjon"] == null) {
                throw new IPISKryptException("Feil i IPLOS-fila:\n\n\"IPLOS\"-feltet mangler attributten \"versjon\".");
            }
            string iplosVersion = iplos.GetAttribute("versjon");
            double version;
            // The invariant culture makes the version string parse with '.' as decimal separator
            // whatever the machine's culture. A value that is not a number is rejected the same
            // way as one below the lowest accepted version.
            if (!double.TryParse(iplosVersion, NumberStyles.Number, CultureInfo.InvariantCulture, out version)
                || version < ConfigUtil.LowestIplosVersionAccepted) {
                throw new IPISKryptException("Feil i IPLOS-fila:\n\nIPLOS-versjon \"" + iplosVersion +
                    "\" godtas ikke. Laveste versjon som godtas er " + ConfigUtil.LowestIplosVersionAccepted + ".");
            }

            List<XmlNode> persons = new List<XmlNode>();
            // Only direct children whose name is exactly "PERSON" are taken, in document order.
            // That order decides which part a person lands in and the number passed for them.
            foreach (XmlNode node in iplos.ChildNodes) {
                if (node.Name.Equals("PERSON")) {
                    persons.Add(node);
                }
            }
            int maxPersons = ConfigUtil.MaxNumberOfPersonsPerDocumentPart;
            // This is ceiling division with a floor of 1. With maxPersons 100 and 250 persons,
            // (250 + 99) / 100 = 3 parts. With no persons it is 0, raised to 1, so an empty file
            // still yields one document with zero persons.
            int totalParts = Math.Max(1, (persons.Count + maxPersons - 1) / maxPersons);

            string encryptedIplosKey;
            string encryptedCydeliaKey;
            // Each call returns the encryptor and, through the out parameter, the symmetric key
            // already encrypted for the named key. The IPLOS one goes into the inner template and
            // the CYDELIA one into the outer template.
            using (Kryptering iplosKrypt = IplosKrypteringsUtil.LagKryptering("IPLOS", param.IplosKeyNameStr, param.IplosKeyStr, out encryptedIplosKey))
            using (Kryptering cydeliaKrypt = IplosKrypteringsUtil.LagKryptering("CYDELIA", param.CydeliaKeyNameStr, param.CydeliaKeyStr, out encryptedCydeliaKey)) {
                IPTilCYDELIADocumentTemplateParamVO templateParam = new IPTilCYDELIADocumentTemplateParamVO();
                templateParam.IplosVersion = iplosVersion;
                templateParam.IplosKeyNameStr = param.IplosKeyNameStr;
                templateParam.EncryptedSymmetricalIplosKey = encryptedIplosKey;
                templateParam.SenderEmailAddress = param.SenderEmailAddress;
                templateParam.SenderName = param.SenderName;
                templateParam.SenderTlf = param.SenderTlf;
                templateParam.InnhInfoXml = iplos["INNHINFO"].OuterXml;
                templateParam.ProcessingStart = processingStart;
                templateParam.IpisKryptVersion = param.IpisKryptVersion;
                templateParam.TotalDocumentParts = totalParts;
                IPTilCYDELIADocumentTemplate ipTemplate = new IPTilCYDELIADocumentTemplate(templateParam);

                CYDELIADocumentTemplate cydeliaTemplate = new CYDELIADocumentTemplate("IPTilCYDELIA", param.CydeliaKeyNameStr,
                    encryptedCydeliaKey, sender, param.SenderEmailAddress, param.SenderName, param.SenderTlf,
                    param.Recipient, IplosKrypteringsUtil.ns);

                // A null encryptor is passed through to KrypterPerson when the IPLOS layer is
                // switched off.
                Kryptering personKrypt = DebugManager.EncryptIplosData ? iplosKrypt : null;
                // This one document is shared as the owner for the person nodes built across all
                // parts.
                XmlDocument personDoc = new XmlDocument();
                for (int part = 1; part <= totalParts; part++) {
                    // Example with maxPersons 100 and 250 persons: part 3 gets first = 200 and
                    // count = 50.
                    int first = (part - 1) * maxPersons;
                    int count = Math.Min(maxPersons, persons.Count - first);
                    List<string> personNodes = new List<string>();
                    // i + 1 is the person's 1-based position in the whole file, not within the
                    // part.
                    for (int i = first; i < first + count; i++) {
                        // The person nodes go into IPTilCYDELIA, whose default namespace they share.
                        personNodes.Add(IplosKrypteringsUtil.KrypterPerson(personDoc, persons[i], i + 1, personKrypt)
                            .OuterXml.Replace(" xmlns=\"" + IplosKrypteringsUtil.ns + "\"", ""));
                    }
                    string document = ipTemplate.CreateIPTilCYDELIADocument(part, count, personNodes);
                    // The whole inner document string is encrypted with the CYDELIA key, after the
                    // persons were already encrypted with the IPLOS key.
                    if (DebugManager.EncryptCydeliaData) {
                        document = cydeliaKrypt.Krypter(document);
                    }

                    // With several parts, "kryptert.xml" becomes "kryptert_1.xml",
                    // "kryptert_2.xml" and so on, and no file is written under the plain name.
                    string fileName = totalParts == 1 ? param.DstFilePath
                        : Path.ChangeExtension(param.DstFilePath, null) + "_" + part + Path.GetExtension(param.DstFilePath);
                    try {
                        File.WriteAllText(fileName, cydeliaTemplate.CreateCYDELIADocument(document));
                    }
                    catch {
                        // The exception is raised for the part that failed. Parts written before
                        // it stay on disk.
                        throw new IPISKryptException(
                            "Kunne ikke lagre resultatet - mulig ugyldig filnavn eller " +
                            "manglende rettigheter.\n\n" + fileName);
                    }
                }
            }
            // This is the count of PERSON elements in the input, not of files written.
            return persons.Count;
        }
    }
}
