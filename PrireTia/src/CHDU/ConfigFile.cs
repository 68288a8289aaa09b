using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PrireTia.CHDU
{
    /// <summary>
    /// XML súbor nastavení. Hodnoty sa čítajú cez XPath pri každom volaní.
    /// </summary>
    public abstract class ConfigFile
    {
        /// <summary>
        /// File used when the caller names none: next to PrireTia.dll.
        /// </summary>
        public const string DEFAULT_FILE_NAME = "ChduConfig.xml";

        public ConfigFile(string fileName, bool createIfMissing)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = Path.Combine(Path.GetDirectoryName(typeof(ConfigFile).Assembly.Location), DEFAULT_FILE_NAME);
            }

            FileName = fileName;

            if (createIfMissing && !File.Exists(fileName))
            {
                CreateDefaultConfig(fileName);
            }
        }

        public string FileName { get; private set; }

        protected abstract bool CreateDefaultConfig(string fileName);

        private XmlDocument Load()
        {
            XmlDocument doc = new XmlDocument();
            if (File.Exists(FileName))
            {
                doc.Load(FileName);
            }
            return doc;
        }

        /// <summary>
        /// Returns the trimmed text of the node, or an empty string when it is missing.
        /// </summary>
        public string GetValue(string xpath)
        {
            XmlNode node = Load().SelectSingleNode(xpath);
            return node == null ? string.Empty : node.InnerText.Trim();
        }

        /// <summary>
        /// Returns the child elements of the node as name/value pairs.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetValues(string xpath)
        {
            XmlNode node = Load().SelectSingleNode(xpath);
            if (node == null)
            {
                yield break;
            }

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    yield return new KeyValuePair<string, string>(child.Name, child.InnerText.Trim());
                }
            }
        }
    }
}
