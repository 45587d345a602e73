/*
 * Builds the XML for an IPTilCYDELIA document in two prepared halves. The constructor renders the
 * header (sender, key and version values) and the INNHINFO element into start, and the closing
 * tags into end. INNHINFO is extended with a part-number placeholder, the total part count, the
 * split time and the module version, and end carries a person-count placeholder.
 * CreateIPTilCYDELIADocument fills both placeholders by string replacement and joins start, the
 * given person node strings as they are, and end. One template is built once and reused for every
 * document part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace IPISKrypt {
    class IPTilCYDELIADocumentTemplate {

        /// <summary>
        /// Tokens that are written into the template text and later swapped for numbers;
        /// string.Replace changes every occurrence, so the same text inside any other template
        /// value would be replaced too.
        /// </summary>
        public static string DOCUMENT_PART_NO = "[DocumentPartNo.]";
        public static string TOTAL_PERSON_ELEMENTS_FOR_DOCUMENTPART = "[TotalPersonElements]";

        // Start of IPTilCYDELIADocument
        private string start;

        // End of IPTilCYDELIADocument
        private string end;
        
        /// <summary>
        /// Throws IPISKryptException if InnhInfoXml fails to parse or its root is not INNHINFO.
        /// </summary>
        public IPTilCYDELIADocumentTemplate(IPTilCYDELIADocumentTemplateParamVO param) {
           
            StringBuilder sb = new StringBuilder();
            // Sender, key and version values are escaped, so a value containing '<' or '&' still
            // yields well-formed XML.
            sb.Append("<IPTilCYDELIA xmlns=\"http://www.daldatia.no/CYDELIA\">");
            sb.Append("<AvsenderEpost>");
            sb.Append(SecurityElement.Escape(param.SenderEmailAddress));
            sb.Append("</AvsenderEpost>");
            sb.Append("<AvsenderNavn>");
            sb.Append(SecurityElement.Escape(param.SenderName));
            sb.Append("</AvsenderNavn>");
            sb.Append("<AvsenderTlf>");
            sb.Append(SecurityElement.Escape(param.SenderTlf));
            sb.Append("</AvsenderTlf>");
            sb.Append("<KeyName>");
            sb.Append(SecurityElement.Escape(param.IplosKeyNameStr));
            sb.Append("</KeyName>");
            sb.Append("<KeyCipherValue>");
            sb.Append(SecurityElement.Escape(param.EncryptedSymmetricalIplosKey));
            sb.Append("</KeyCipherValue>");
            sb.Append("<IPLOS versjon=\"");
            sb.Append(SecurityElement.Escape(param.IplosVersion));
            sb.Append("\">");
            
            try {
                XmlDocument doc = new XmlDocument();
                // Whitespace-only nodes are dropped on load, so OuterXml below carries no layout
                // whitespace from the input.
                doc.PreserveWhitespace = false;
                doc.LoadXml(param.InnhInfoXml);

                // The absolute path matches only an un-namespaced INNHINFO document element;
                // otherwise it yields null, AppendChild throws, and the catch below reports it.
                XmlNode innhInfoNode = doc.SelectSingleNode("/INNHINFO");

                XmlElement el = doc.CreateElement("iiFilNr");
                // The token has no markup, so InnerXml turns it into plain text; GetDocumentStart
                // later swaps it for the part index.
                el.InnerXml = DOCUMENT_PART_NO;
                innhInfoNode.AppendChild(el);

                el = doc.CreateElement("iiAntallFiler");
                el.InnerXml = param.TotalDocumentParts.ToString();
                innhInfoNode.AppendChild(el);

                el = doc.CreateElement("iiTidSplitt");
                // Two-digit day and month, four-digit year and 24-hour time.
                el.InnerXml = param.ProcessingStart.ToString("dd.MM.yyyy HH:mm:ss");
                innhInfoNode.AppendChild(el);

                el = doc.CreateElement("iiKryptModVersjon");
                // Set through InnerXml, so the version is parsed as markup rather than escaped; a
                // '<' or '&' in it throws and ends in the catch below.
                el.InnerXml = param.IpisKryptVersion;
                innhInfoNode.AppendChild(el);

                sb.Append(doc.OuterXml);
            }
            catch {
                // Any failure above is reported under this one message, without the original
                // exception attached.
                throw new IPISKryptException("Problemer ved prosessering av INNHINFO-elementet.");
            }

            start = sb.ToString();

            // start has already been captured, so the builder can be cleared and reused to build
            // end.
            sb.Remove(0, sb.Length);
            sb.Append("</IPLOS>");
            sb.Append("<AntallElementer>");
            sb.Append(TOTAL_PERSON_ELEMENTS_FOR_DOCUMENTPART);
            sb.Append("</AntallElementer>");
            sb.Append("</IPTilCYDELIA>");
            
            end = sb.ToString();
        }

        private String GetDocumentStart(int documentPartIndex) {
            // For example, an index of 3 gives "<iiFilNr>3</iiFilNr>" inside INNHINFO.
            return this.start.Replace(DOCUMENT_PART_NO, documentPartIndex.ToString());
        }

        private String GetDocumentEnd(int totalPersonElementsForDocumentPart) {
            // For example, 250 gives "<AntallElementer>250</AntallElementer>".
            return this.end.Replace(TOTAL_PERSON_ELEMENTS_FOR_DOCUMENTPART, totalPersonElementsForDocumentPart.ToString());
        }

        /// <summary>
        /// Create an IP til CYDELIA document.
        /// </summary>
        /// <param name="documentPartIndex">The index of the document part. First index is 1.</param>
        /// <param name="totalPersonElementsForDocumentPart">The total number of person elements in this document part.</param>
        /// <param name="personNodes">List with the person node xmls, e.g. &lt;PERSONDATA&gt;...&lt;/PERSONDATA&gt;. This list contains the number of person elements given by totalPersonElementsForDocumentPart.</param>
        /// <returns>The document in xml format as a string.</returns>
        public string CreateIPTilCYDELIADocument(int documentPartIndex, int totalPersonElementsForDocumentPart, List<string> personNodes) {
            StringBuilder sb = new StringBuilder();
            // The count written is taken from totalPersonElementsForDocumentPart, not from
            // personNodes.Count, so the caller must keep the two in step.
            sb.Append(GetDocumentStart(documentPartIndex));
            // Nodes are appended verbatim in list order; an empty list leaves IPLOS holding only
            // INNHINFO.
            foreach (string personNode in personNodes) {
                sb.Append(personNode);
            }
            sb.Append(GetDocumentEnd(totalPersonElementsForDocumentPart));
            return sb.ToString();
        }
    }
}
