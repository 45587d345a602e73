using System;

namespace IPISKrypt
{
    /// <summary>
    /// Contains parameters retrieved by ConfigurationServie
    /// </summary>
    public class IPTilCYDELIADocumentTemplateParamVO
    {
        /// <summary>
        /// Version of IP_LOS.
        /// </summary>
        public string IplosVersion { get; set; }

        /// <summary>
        /// Name of key holding the symmetrical private key used by IP_LOS.
        /// </summary>
        public string IplosKeyNameStr { get; set; }

        /// <summary>
        /// Symmetrical key used by IP_LOS.
        /// </summary>
        public string EncryptedSymmetricalIplosKey { get; set; }

        /// <summary>
        /// Message senders email address.
        /// </summary>
        public string SenderEmailAddress { get; set; }

        /// <summary>
        /// Messages sender name.
        /// </summary>
        public string SenderName { get; set; }

        /// <summary>
        /// Messages sender phone number.
        /// </summary>
        public string SenderTlf { get; set; }

        /// <summary>
        /// Message contents. Contains namespace information about the message to be sent.
        /// </summary>
        public string InnhInfoXml { get; set; }

        /// <summary>
        /// Datetime for message processing start. 
        /// </summary>
        public DateTime ProcessingStart { get; set; }

        /// <summary>
        /// Version of the IPTPFKrypt program.
        /// </summary>
        public string IpisKryptVersion { get; set; }

        /// <summary>
        /// The amount of parts the finished message will consist of. 
        /// </summary>
        public Int32 TotalDocumentParts { get; set; }
    }
}
