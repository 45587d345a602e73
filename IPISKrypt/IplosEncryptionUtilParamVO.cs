/*
 * Carries the settings for one encryption run as plain settable strings: source and destination
 * paths, IPLOS and CYDELIA key names and keys, sender details, recipient and module version.
 */
namespace IPISKrypt {
    public class IplosEncryptionUtilParamVO {
        public string SrcFilePath { get; set; }
        public string DstFilePath { get; set; }
        public string IplosKeyNameStr { get; set; }
        public string IplosKeyStr { get; set; }
        public string CydeliaKeyNameStr { get; set; }
        public string CydeliaKeyStr { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SenderName { get; set; }
        public string SenderTlf { get; set; }
        public string Recipient { get; set; }
        public string IpisKryptVersion { get; set; }
    }
}
