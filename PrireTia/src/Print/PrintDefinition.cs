/*
 * Builds one print definition from its XML text in a single forward pass. The root's attributes
 * give Type, Width and the system flag. Each known child element is handed, with the reader
 * positioned on it, to a section constructor. Any exception while reading is rethrown as a
 * definition parse error that names the file. After reading, the required parts are checked, and
 * non-system definitions also have their header validated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PrireTia.Print
{
    /// <summary>
    /// Tlačová definícia jedného typu dokladu:
    /// &lt;bobi:PrintDefinition xmlns:bobi="..." Type="PD" Width="" System="false"&gt;
    ///   BeforeHeader, Header, AfterHeader, Item Type="K,Z", BeforeFooter, Footer, AfterFooter
    /// &lt;/bobi:PrintDefinition&gt;
    /// Header and Footer are required; an Item's Type may list several item types.
    /// </summary>
    public class PrintDefinition
    {
        public PrintDefinition(string fileName, string xml)
        {
            FileName = fileName;

            try
            {
                using (XmlTextReader xr = new XmlTextReader(new StringReader(xml)))
                {
                    // No external DTDs or entities are resolved while the definition is read.
                    xr.XmlResolver = null;
                    // Moves to the root element, so the GetAttribute calls below read the root's
                    // attributes.
                    xr.MoveToContent();

                    Type = xr.GetAttribute("Type");
                    Width = xr.GetAttribute("Width");
                    // A missing System attribute gives null, which counts as false.
                    SystemDefinition = "true".Equals(xr.GetAttribute("System"), StringComparison.OrdinalIgnoreCase);

                    while (xr.Read())
                    {
                        // Empty elements are skipped, so a self-closing Header leaves Header null
                        // and fails the check below.
                        if (xr.NodeType != XmlNodeType.Element || xr.IsEmptyElement)
                            continue;

                        // A repeated section element replaces the earlier one, and unknown element
                        // names are ignored.
                        switch (xr.LocalName)
                        {
                            case "BeforeHeader": BeforeHeader = new PrintSection(xr); break;
                            case "Header": Header = new PrintHeader(xr); break;
                            case "AfterHeader": AfterHeader = new PrintSection(xr); break;
                            case "BeforeFooter": BeforeFooter = new PrintSection(xr); break;
                            case "Footer": Footer = new PrintSection(xr); break;
                            case "AfterFooter": AfterFooter = new PrintSection(xr); break;
                            case "Item":
                                // A missing Type attribute makes Split throw, which surfaces as a
                                // parse error. "K, Z" yields the keys "K" and "Z", both pointing
                                // to the same section object. A later Item with a type already
                                // used replaces the earlier entry.
                                string[] types = xr.GetAttribute("Type").Split(',');
                                PrintSection item = new PrintSection(xr);
                                foreach (string type in types)
                                    Items[type.Trim()] = item;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the inner message text is carried into the new exception, prefixed with the
                // file name.
                throw new PrireTiaException((int)PrireTiaErrorCode.PrintEngine.DefinitionFileParseError, "Chyba v tlačovej definícii " + fileName + ": " + ex.Message);
            }

            // This check sits outside the try, so its exception is not rewrapped by the catch
            // above.
            if (string.IsNullOrEmpty(Type) || Header == null || Footer == null)
                throw new PrireTiaException((int)PrireTiaErrorCode.PrintEngine.DefinitionFileParseError, "Tlačová definícia " + fileName + " musí mať Type, Header a Footer");

            // System lists (unsent receipts) are not receipts, so only receipt headers must carry
            // the identity fields.
            string missing = SystemDefinition ? string.Empty : Header.Validate();
            // Any non-empty text from Validate is reported as the missing parameters. System
            // definitions skip validation and always pass here.
            if (missing.Length > 0)
                throw new PrireTiaException((int)PrireTiaErrorCode.PrintEngine.DefinitionParamsRequired, "V hlavičke definície " + fileName + " chýbajú parametre " + missing);
        }

        public string FileName { get; private set; }

        public string Type { get; private set; }

        public string Width { get; private set; }

        public bool SystemDefinition { get; private set; }

        public PrintSection BeforeHeader { get; private set; }

        public PrintHeader Header { get; private set; }

        public PrintSection AfterHeader { get; private set; }

        public PrintSection BeforeFooter { get; private set; }

        public PrintSection Footer { get; private set; }

        public PrintSection AfterFooter { get; private set; }

        /// <summary>
        /// Keyed by the trimmed item type taken from each Item's Type list.
        /// </summary>
        public Dictionary<string, PrintSection> Items { get; } = new Dictionary<string, PrintSection>();
    }
}
