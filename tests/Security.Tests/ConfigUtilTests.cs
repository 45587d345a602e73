/*
 * Checks that ConfigUtil writes a setting to its file, reads it back through a new instance, and
 * returns an empty string for keys that are absent or removed.
 */
using System;
using System.IO;
using IPISKrypt;
using Xunit;

namespace Security.Tests
{
    public class ConfigUtilTests
    {
        [Fact]
        public void ConfigUtil_LagretInnstillingLesesTilbakeOgManglendeErTom()
        {
            // A fresh, unique file name is used so the test starts with no config file present.
            string fil = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            try
            {
                ConfigUtil config = new ConfigUtil(fil);
                Assert.Equal("", config.ReadSetting("AvsenderMail"));
                config.AddSetting("AvsenderMail", "iplos@kommune.no");
                config.SaveConfig();

                // A second instance reads the same file, showing that SaveConfig persisted the
                // value.
                ConfigUtil lest = new ConfigUtil(fil);
                Assert.Equal("iplos@kommune.no", lest.ReadSetting("AvsenderMail"));
                Assert.Equal("", lest.ReadSetting("IplosDir"));
            }
            finally
            {
                File.Delete(fil);
            }
        }

        [Fact]
        public void RemoveSetting_FjernerNokkelOgsaEtterXmlDeklarasjon()
        {
            string fil = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            try
            {
                // The file starts with an XML declaration, so the setting element is not the
                // document's first node.
                File.WriteAllText(fil, "<?xml version=\"1.0\" encoding=\"utf-8\"?><Config><AvsenderMail>iplos@kommune.no</AvsenderMail></Config>");
                ConfigUtil config = new ConfigUtil(fil);
                // Passing null is expected to remove the key, after which reading it gives "".
                config.AddSetting("AvsenderMail", null);
                Assert.Equal("", config.ReadSetting("AvsenderMail"));
            }
            finally
            {
                File.Delete(fil);
            }
        }
    }
}
