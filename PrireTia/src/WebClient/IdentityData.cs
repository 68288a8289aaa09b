/*
 * Parses an identity XML document into private string fields and serves them through GetParam keys
 * and getter methods. The constructor walks the XML as a forward-only stream of nodes; for each
 * non-empty element with a known local name it reads the following node's value into a field. A
 * flag set between the OrganizationUnit start and end tags sends Country, Municipality,
 * StreetName, BuildingNumber, PropertyRegistrationNumber and PostalCode to organization-unit
 * fields instead of corporate-body ones. A parse failure is rethrown as a
 * PrireTiaWebClientException, and a document without Dic or CashRegisterCode text is rejected.
 */
using System;
using System.Linq;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.IO;

namespace PrireTia.WebClient
{
    /// <summary>
    /// Identifikačné údaje zariadenia
    /// </summary>
    public class IdentityData
    {
        /// <summary>
        /// Not set by the constructor; it stays null unless assigned from outside.
        /// </summary>
        public PrireTiaPicture Logo;

        #region Private variables

       
        /// <summary>
        /// Each field stays null when its element is missing or self-closed, and holds an empty
        /// string for an element with separate start and end tags but no text.
        /// </summary>
        private string dic;
        private string ico;
        private string icDph;
        private string corporateBodyFullName;
        private string organizationUnitName;
        private string cashRegisterCode;
        private string cashRegisterType;
        private string country;
        private string municipality;
        private string streetName;
        private string buildingNumber;
        private string propertyRegistrationNumber;
        private string postalCode;
        private string organizationUnitMunicipality;
        private string organizationUnitStreetName;
        private string organizationUnitBuildingNumber;
        private string organizationUnitPropertyRegistrationNumber;
        private string organizationUnitPostalCode;
        private string organizationUnitCountry;
        #endregion

        #region Konstruktory
        /// <summary>
        /// A repeated element overwrites the earlier value; elements with unknown names are
        /// skipped, but known names nested inside them are still read.
        /// </summary>
        public IdentityData(string xml)
        {
            try
            {
                using (StringReader strRdr = new StringReader(xml))
                using (XmlTextReader txtReader = new XmlTextReader(strRdr))
                {
                    // Whitespace-only nodes between elements are not reported to the loop.
                    txtReader.WhitespaceHandling = WhitespaceHandling.None;
                    // With no resolver, external DTDs and entities are not fetched while parsing.
                    txtReader.XmlResolver = null;

                    // True between the OrganizationUnit start and end tags; it is a single flag,
                    // not a depth count.
                    bool organizationUnit = false;

                    while (txtReader.Read())
                    {
                        switch (txtReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // An empty element has no text to read; its field stays unset.
                                if (txtReader.IsEmptyElement)
                                    break;
                                // Matching uses the local name only, so a namespace prefix on the
                                // element does not change the result.
                                switch (txtReader.LocalName)
                                {
                                    // Only the flag changes here; the children are handled as the
                                    // loop reaches them.
                                    case "OrganizationUnit":
                                        organizationUnit = true;
                                        break;
                                    case "Dic":
                                        // This Read steps onto the element's content, expected to
                                        // be text, and the loop's next Read reaches the end tag;
                                        // if the content is another element, the field gets an
                                        // empty string.
                                        txtReader.Read();
                                        dic = txtReader.Value;
                                        break;
                                    case "Ico":
                                        txtReader.Read();
                                        ico = txtReader.Value;
                                        break;
                                    case "IcDph":
                                        txtReader.Read();
                                        icDph = txtReader.Value;
                                        break;
                                    case "CorporateBodyFullName":
                                        txtReader.Read();
                                        corporateBodyFullName = txtReader.Value;
                                        break;
                                    case "OrganizationUnitName":
                                        txtReader.Read();
                                        organizationUnitName = txtReader.Value;
                                        break;
                                    case "CashRegisterCode":
                                        txtReader.Read();
                                        cashRegisterCode = txtReader.Value;
                                        break;
                                    case "CashRegisterType":
                                        txtReader.Read();
                                        cashRegisterType = txtReader.Value;
                                        break;
                                    // Shared element names are routed by the flag: inside
                                    // OrganizationUnit they fill organizationUnitCountry,
                                    // elsewhere country, and the five cases below follow the same
                                    // rule.
                                    case "Country":
                                        txtReader.Read();
                                        if (organizationUnit)
                                            organizationUnitCountry = txtReader.Value;
                                        else
                                            country = txtReader.Value;
                                        break;
                                    case "Municipality":
                                        txtReader.Read();
                                        if (organizationUnit)
                                            organizationUnitMunicipality = txtReader.Value;
                                        else
                                            municipality = txtReader.Value;
                                        break;
                                    case "StreetName":
                                        txtReader.Read();
                                        if (organizationUnit)
                                            organizationUnitStreetName = txtReader.Value;
                                        else
                                            streetName = txtReader.Value;
                                        break;
                                    case "BuildingNumber":
                                        txtReader.Read();
                                        if (organizationUnit)
                                            organizationUnitBuildingNumber = txtReader.Value;
                                        else
                                            buildingNumber = txtReader.Value;
                                        break;
                                    case "PropertyRegistrationNumber":
                                        txtReader.Read();
                                        if (organizationUnit)
                                            organizationUnitPropertyRegistrationNumber = txtReader.Value;
                                        else
                                            propertyRegistrationNumber = txtReader.Value;
                                        break;
                                    case "PostalCode":
                                        txtReader.Read();
                                        if (organizationUnit)
                                            organizationUnitPostalCode = txtReader.Value;
                                        else
                                            postalCode = txtReader.Value;
                                        break;
                                }
                                break;
                            // Leaving OrganizationUnit sends later address elements back to the
                            // corporate-body fields.
                            case XmlNodeType.EndElement:
                                if (txtReader.LocalName == "OrganizationUnit")
                                    organizationUnit = false;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading, including malformed XML and a null argument to
                // StringReader, is wrapped with InputParseError.
                throw new PrireTiaWebClientException(PrireTiaErrorCode.WebClient.InputParseError, "Identity data", ex);
            }

            // This check runs outside the try, so its PrireTiaException is not wrapped; an element
            // with empty text fails it as well.
            if (string.IsNullOrEmpty(dic) || string.IsNullOrEmpty(cashRegisterCode))
                throw new PrireTiaException((int)PrireTiaErrorCode.WebClient.InputParseError, "Nesprávne nainicializované Identity data");
        }
        #endregion

        #region Methods from PrireTia.dll
        /// <summary>
        /// Maps fixed uppercase keys to fields; an unknown key returns null, as does a known key
        /// whose element was missing.
        /// </summary>
        public string GetParam(string param)
        {
            switch (param)
            {
                case "DKP": return cashRegisterCode;
                case "ICO": return ico;
                case "DIC": return dic;
                case "ICDPH": return icDph;
                case "OP_NAZOV": return corporateBodyFullName;
                // Joins the two numbers as "12/3" and trims slashes and spaces from its ends:
                // street S with 12 and 3 gives "S 12/3", with only 3 gives "S 3", and with neither
                // gives "S " because only the inner part is trimmed.
                case "OP_ULICA": return string.Format("{0} {1}", streetName, string.Format("{0}/{1}", propertyRegistrationNumber, buildingNumber).Trim(new char[] { '/', ' ' }));
                case "OP_MESTO": return municipality;
                case "OP_PSC": return postalCode;
                case "OP_KRAJINA": return country;
                case "MD_NAZOV": return organizationUnitName;
                case "MD_ULICA": return string.Format("{0} {1}", organizationUnitStreetName, string.Format("{0}/{1}", organizationUnitPropertyRegistrationNumber, organizationUnitBuildingNumber).Trim(new char[] { '/', ' ' }));
                case "MD_MESTO": return organizationUnitMunicipality;
                case "MD_PSC": return organizationUnitPostalCode;
                case "MD_KRAJINA": return organizationUnitCountry;
                // Exactly one of each property pair is true, so the result holds two flags without
                // a separator, such as "PLATCA DPHSTACIONARNA" or "NEPLATCA DPH MOBILNA".
                case "DEBUG": return (JePlatca ? "PLATCA DPH" : string.Empty) + (JeNeplatca ? "NEPLATCA DPH " : string.Empty) + (JeMobilna ? "MOBILNA" : string.Empty) + (JeStacionarna ? "STACIONARNA" : string.Empty);
                default: return null;
            }
        }

        /// <summary>
        /// JePlatca and JeNeplatca are exact opposites, decided only by whether icDph has text.
        /// </summary>
        public bool JePlatca { get { return !string.IsNullOrEmpty(icDph); } }
        public bool JeNeplatca { get { return string.IsNullOrEmpty(icDph); } }
        /// <summary>
        /// The comparison is case-sensitive, so any type other than exactly "PORTABLE", including a
        /// missing one, counts as JeStacionarna.
        /// </summary>
        public bool JeMobilna { get { return cashRegisterType == "PORTABLE"; } }
        public bool JeStacionarna { get { return cashRegisterType != "PORTABLE"; } }
        #endregion


        /// <summary>
        /// The getters return the raw parsed text; the organization-unit address fields are
        /// reachable only through GetParam.
        /// </summary>
        public string getDic()
        {
            return dic;
        }

        public string getIco()
        {
            return ico;
        }

        public string getIcDph()
        {
            return icDph;
        }

        public string getCorporateBodyFullName()
        {
            return corporateBodyFullName;
        }

        public string getOrganizationUnitName()
        {
            return organizationUnitName;
        }

        public string getCashRegisterCode()
        {
            return cashRegisterCode;
        }

        public string getCashRegisterType()
        {
            return cashRegisterType;
        }

        public string getCountry()
        {
            return country;
        }

        public string getMunicipality()
        {
            return municipality;
        }

        public string getStreetName()
        {
            return streetName;
        }

        public string getBuildingNumber()
        {
            return buildingNumber;
        }

        public string getPropertyRegistrationNumber()
        {
            return propertyRegistrationNumber;
        }

        public string getPostalCode()
        {
            return postalCode;
        }
    }
}
