using System;
using System.Linq;
using System.Security;
using System.Text;

namespace IPISKrypt {
    /// <summary>
    /// Produces the outer encrypted message by splicing a cipher value between a precomputed start
    /// and end. The template can be reused for many cipher values.
    /// </summary>
    class CYDELIADocumentTemplate {
        
        // Start of the CYDELIA document containing data up until the CipherValue
        private string start;

        // End of the CYDELIA document being only the end of the CipherValue and the Document
        private string end;

        /// <summary>
        /// Template for a CYDELIA document prepared with encryption parameters etc. Use CreateCYDELIADocument to create a finished CYDELIA document.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        /// <param name="cydeliaKeyNameStr">The name of the encryption key.</param>
        /// <param name="encryptedSymmetricalCydeliaKey">The encrypted symmetric key used to encrypt the CYDELIA document.</param>
        /// <param name="sender">The sender.</param>
        /// <param name="senderEmailAddress">The sender's email.</param>
        /// <param name="senderName">The sender's name.</param>
        /// <param name="senderTlf">The sender's telephone.</param>
        /// <param name="recipient">The recipient.</param>
        /// <param name="nameSpace">The namespace the document must comply to.</param>
        public CYDELIADocumentTemplate(String messageType, String cydeliaKeyNameStr, String encryptedSymmetricalCydeliaKey, String sender, String senderEmailAddress, String senderName, String senderTlf, String recipient, String nameSpace) {
            
            StringBuilder document = new StringBuilder();
            document.Append("<KryptertMelding");
            // Every parameter is escaped, so a '<', '&' or quote in it does not break the document.
            document.Append(" xmlns=\"" + SecurityElement.Escape(nameSpace) + "\"");
            document.Append(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            document.Append("<MeldingsType>" + SecurityElement.Escape(messageType) + "</MeldingsType>");
            document.Append("<Avsender>" + SecurityElement.Escape(sender) + "</Avsender>");
            document.Append("<AvsenderEpost>" + SecurityElement.Escape(senderEmailAddress) + "</AvsenderEpost>");
            document.Append("<AvsenderNavn>" + SecurityElement.Escape(senderName) + "</AvsenderNavn>");
            document.Append("<AvsenderTlf>" + SecurityElement.Escape(senderTlf) + "</AvsenderTlf>");
            document.Append("<Mottaker>" + SecurityElement.Escape(recipient) + "</Mottaker>");
            // The Id here is what the RetrievalMethod URI "#EncryptedBody" points to, so both
            // strings must change together.
            document.Append("<KeyName Id=\"EncryptedBody\">" + SecurityElement.Escape(cydeliaKeyNameStr) + "</KeyName>");
            document.Append("<KeyCipherValue>" + SecurityElement.Escape(encryptedSymmetricalCydeliaKey) + "</KeyCipherValue>");
            document.Append("<RetrievalMethod URI=\"#EncryptedBody\">" + SecurityElement.Escape(cydeliaKeyNameStr) + "</RetrievalMethod>");
            // start ends with an open CipherValue, and end closes it together with
            // KryptertMelding.
            document.Append("<CipherValue>");
            
            start = document.ToString();
            end = "</CipherValue></KryptertMelding>";
		}

        /// <summary>
        /// Creates a CYDELIA document from template by adding the given cipher value
        /// </summary>
        /// <param name="cipherValue">The encrypted data to put into the CYDELIA document.</param>
        /// <returns>The formatted CYDELIA document in xml format.</returns>
        public string CreateCYDELIADocument(String cipherValue)
        {
            // Capacity is presized to the exact output length, so appending a large cipher value
            // does not trigger buffer regrowth. A null cipherValue throws here.
            StringBuilder sb = new StringBuilder(this.start.Length + cipherValue.Length + this.end.Length);
            sb.Append(this.start);
            sb.Append(cipherValue);
            sb.Append(this.end);
            return sb.ToString();
        }
	}
}
