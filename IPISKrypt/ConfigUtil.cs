using System;
using System.Linq;
using System.Xml;
using System.Configuration;

namespace IPISKrypt
{
    /// <summary>
    /// Simple class for managing an XML config file.
    /// </summary>
    public class ConfigUtil
    {
        /// <summary>
        /// The base name (for XML) that the configfile will use. By default the word "Config" (without quotes).
        /// All parameters will be listed between <CONFIG></CONFIG> tags in the XML format.
        /// </summary>
        public const string BASE_NAME = "Config";

        private string realName;
        private XmlDocument loaded;
        private static int LOWEST_IPLOS_VERSION_ACCEPTED = 3;

        /// <summary>
        /// A missing or non-numeric setting leaves val at 0, which the property maps to the
        /// default.
        /// </summary>
        private static int getMaxNumberOfPersonsPerDocumentPart() {
            int val;
            int.TryParse(ConfigurationManager.AppSettings["MaksAntallPersonerPerDeldokument"], out val);
            return val;
        }

        /// <summary>
        /// Read once when the type initialises, so later changes to app settings are not seen.
        /// </summary>
        private static int maxNumberOfPersonsPerDocumentPart = getMaxNumberOfPersonsPerDocumentPart();

        public static int MaxNumberOfPersonsPerDocumentPart {
            get {
                // Zero or a negative value falls back to 1000 persons per part.
                if (maxNumberOfPersonsPerDocumentPart <= 0) {
                    return 1000; // Default
                } 
                else {
                    return maxNumberOfPersonsPerDocumentPart;
                }
            }
        }

        public static int LowestIplosVersionAccepted {
            get {
                return ConfigUtil.LOWEST_IPLOS_VERSION_ACCEPTED;
            }
        }

        public ConfigUtil(string filename)
        {
            realName = filename;
            loaded = loadConfigDocument();
         }

        /// <summary>
        /// Reads a single value from the config, given the key.
        /// </summary>
        /// <param name="key">The key that specifies the value to get</param>
        /// <returns>The value associated with the specified key. Empty string if no value with given key is found.</returns>
        public string ReadSetting(string key)
        {
            try
            {
                // A missing Config root or key throws on the null indexer result, and that becomes
                // an empty string. An empty value and an absent key therefore look the same.
                return loaded[BASE_NAME][key].InnerText;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Adds or replaces a setting to the table to be saved.
        /// NOTE: Parameter value cannot contain the '"' character, as this would corrupt the inifile.
        /// </summary>
        /// <param name="key">The key for the setting.</param>
        /// <param name="value">The value to be associated with the key. Supplying null as an argument will cause the setting with the given key to be removed from the inifile</param>
        public void AddSetting(string key, string value) {
            if (value == null) {
                RemoveSetting(key);
                return;
            }

            //Hvis verdien finnes allerede, er det bare å oppdatere.
            try {
                // An absent key makes the indexer return null and throw, which sends control to
                // the catch that creates the element.
                loaded[BASE_NAME][key].InnerText = value;
            }
            catch { //Hvis verdien ikke fantes
                    // CreateElement throws if key is not a valid XML name, and that exception
                    // escapes.
                    XmlNode n = loaded.CreateElement(key);
                    n.InnerText = value;
                    loaded[BASE_NAME].AppendChild(n);
            }
        }

        /// <summary>
        /// Removes a setting from the table of settings to be saved. This doesn't take effect until the next call to SaveConfig.
        /// </summary>
        /// <param name="key">The key pointing to the setting to remove.</param>
        public void RemoveSetting(string key)
        {
            try
            {
                // The Config element is found by name, as a declaration or comment may precede it.
                loaded[BASE_NAME].RemoveChild(loaded[BASE_NAME][key]);
            }
            catch (NullReferenceException e)
            {
                throw new Exception(String.Format("The key {0} does not exist.", key), e);
            }
        }


        private XmlDocument loadConfigDocument() {
            XmlDocument doc = null;
            try {
                doc = new XmlDocument();
                doc.Load(getConfigFilePath());
                return doc;
            }
            catch (System.IO.FileNotFoundException) {
                doc = new XmlDocument();
                doc.AppendChild(doc.CreateElement(BASE_NAME));
                return doc;
            }
        }

        private string getConfigFilePath() {
            return this.realName;
        }
        
        /// <summary>
        /// Commit changes made to config in memory to the physical file specified in the constructor
        /// </summary>
        public void SaveConfig() {
            loaded.Save(getConfigFilePath());
        }

        /// <summary>
        /// Commit changes made to config in memory to a physical file specified in the filepath parameter. This method also sets the file to be saved to when using SaveConfig without arguments.
        /// </summary>
        /// <param name="filepath">The path to the file where the settings are to be saved.</param>
        public void SaveConfig(string filepath) {
            // The new path is kept, so later parameterless SaveConfig calls also write here.
            realName = filepath;
            loaded.Save(getConfigFilePath());
        }
    }
}
