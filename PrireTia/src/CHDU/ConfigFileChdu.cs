using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.IO;

namespace PrireTia.CHDU
{
    /// <summary>
    /// Subor nastaveni CHDU. Z tohto suboru sa nacita inicializacia CHEU vrcane portu na ktory sa pripaja.
    /// Vid dokumentacia
    /// </summary>
    public class ConfigFileChdu : ConfigFile
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="fileName">Nazov suboru s nastavenim</param>
        public ConfigFileChdu(string fileName)
            : base(fileName, true)
        {

        }

        /// <summary>
        /// Vytvori novy suber s defaultnym nastavenim ak subor neexistuje
        /// </summary>
        /// <param name="fileName">Nazov suboru na vytvorenie</param>
        /// <returns></returns>
        protected override bool CreateDefaultConfig(string fileName)
        {
            // Returns true only when the file was written; any I/O failure is swallowed, so
            // callers see false rather than an exception.
            bool retVal = false;
            StringBuilder content = new StringBuilder();
            // The skeleton holds only the section elements; every getter below falls back to its
            // own default when its leaf element is missing, so an empty file still yields a usable
            // port setup.
            content.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            content.AppendLine("<EKasaDriver>");
            content.AppendLine("  <Chdu>");
            content.AppendLine("    <Inicialization>");
            content.AppendLine("      <Port>");
            content.AppendLine("      </Port>");
            content.AppendLine("      <Printer>");
            content.AppendLine("      </Printer>");
            content.AppendLine("      <EBox>");
            content.AppendLine("      </EBox>");
            content.AppendLine("    </Inicialization>");
            content.AppendLine("    <Cache>");
            content.AppendLine("    </Cache>");
            content.AppendLine("  </Chdu>");
            content.AppendLine("</EKasaDriver>");

            try
            { 
                // Passing false truncates an existing file instead of appending to it.
                using (TextWriter tw = new StreamWriter(fileName, false))
                {
 	                tw.Write( content.ToString() );
                }
                retVal = true;
            }
            catch (Exception)
	        {
	        }
            
            return retVal;
        }

        /// <summary>
        /// SQL-like match where "%" is a wildcard only as the first or last character. For example
        /// "%CP210x%" means contains, "Silicon%" means starts with, "%Bridge" means ends with, and
        /// text with no "%" must be equal. A lone "%" becomes an empty pattern, and that matches
        /// any input.
        /// </summary>
        public bool LikeString(string input, string compareText, StringComparison comparisonType)
        {
            bool startsWithPercent = compareText.StartsWith("%");
            bool endWithPercent = compareText.EndsWith("%");

            // Remove %
            if (startsWithPercent) compareText = compareText.Substring(1);
            // This runs after the leading "%" is already removed, so "%%" ends up empty instead of
            // failing on a one-character string, and a lone "%" stays empty.
            if (endWithPercent && compareText.Length > 0) compareText = compareText.Substring(0, compareText.Length - 1);

            // Start & End = contains
            if (startsWithPercent && endWithPercent)
                return input.IndexOf(compareText, comparisonType) >= 0;

            // Start = ends with
            if (startsWithPercent)
                return input.EndsWith(compareText, comparisonType);

            // End = starts with
            if (endWithPercent)
                return input.StartsWith(compareText, comparisonType);

            // Otherwise equal
            return input.Equals(compareText, comparisonType);
        }

        /// <summary>
        /// Vrati popis prostredia aktualneho USB portu
        /// </summary>
        /// <returns></returns>
        public string GetPortDescription()
        {
            // The stored description is a LikeString pattern, so it may carry leading or trailing
            // "%" wildcards.
            string retVal = GetValue("/EKasaDriver/Chdu/Inicialization/Port/PortDescription");
            if (string.IsNullOrEmpty(retVal))
            {
                retVal = "Silicon Labs CP210x USB to UART Bridge";
            }
            return retVal;
        }

        /// <summary>
        /// Vrati nazoc A Port pre komunikaciu s CHDU 
        /// </summary>
        /// <returns></returns>
        public string GetPortName()
        {
            string val = GetValue("/EKasaDriver/Chdu/Inicialization/Port/PortName");
            // The "default" check runs before the empty check, so a null value from GetValue would
            // throw here before the empty check is reached.
            if (val.Equals("default", StringComparison.CurrentCultureIgnoreCase) || string.IsNullOrEmpty(val) )
            {
                string portDesc = GetPortDescription();
                // The first serial device whose description matches wins; if none match, the raw
                // value ("default" or empty) is returned as the port name.
                foreach (var port in Devices.GetSerialDevices())
                {
                    if (LikeString( port.Description, portDesc, StringComparison.CurrentCultureIgnoreCase ))
                    {
                        return port.DeviceID;
                    }
                }
            }
            return val;
            
        }

        /// <summary>
        /// Vrati USB port BaudRate
        /// </summary>
        /// <returns></returns>
        public int GetBaudRate()
        {
            string val = GetValue("/EKasaDriver/Chdu/Inicialization/Port/BaudRate");
            int retVal;
            if (int.TryParse(val, out retVal))
            {
                return retVal;
            }
            // Any value that does not parse as an integer, including a missing one, falls back to
            // 115200; parsed values are not range-checked.
            return 115200;
        }

        /// <summary>
        /// Vrati USB port StopBits
        /// </summary>
        /// <returns></returns>
        public StopBits GetStopBits()
        {
            string val = GetValue("/EKasaDriver/Chdu/Inicialization/Port/StopBits");
            // StopBits and Parity are parsed by enum name with fallbacks One and None.
            return BConvert.ConvertToEnum(val, StopBits.One);
        }

        /// <summary>
        /// Vrati USB port Parity
        /// </summary>
        /// <returns></returns>
        public Parity GetParity()
        {
            string val = GetValue("/EKasaDriver/Chdu/Inicialization/Port/Parity");
            return BConvert.ConvertToEnum(val, Parity.None);
        }

        /// <summary>
        /// Vrati USB port DataBits
        /// </summary>
        /// <returns></returns>
        public int GetDataBits()
        {
            string val = GetValue("/EKasaDriver/Chdu/Inicialization/Port/DataBits");
            int retVal;
            if (int.TryParse(val, out retVal))
            {
                return retVal;
            }
            return 8;
        }
        /// <summary>
        /// Vrati USB port ReadTimeout Serial port resource timeout when read data (ms?)
        /// </summary>
        /// <returns></returns>
        public int GetReadTimeout()
        {
            string val = GetValue("/EKasaDriver/Chdu/Inicialization/Port/ReadTimeout");
            int retVal;
            if (int.TryParse(val, out retVal))
            {
                return retVal;
            }
            return 200;
        }

        /// <summary>
        /// Vrati USB port WriteTimeout
        /// </summary>
        /// <returns></returns>
        public int GetWriteTimeout()
        {
            string val = GetValue("/EKasaDriver/Chdu/Inicialization/Port/WriteTimeout");
            int retVal;
            if (int.TryParse(val, out retVal))
            {
                return retVal;
            }
            // -1 is used as the "not configured" result here and for both printer settings below.
            return -1;
        }

        /// <summary>
        /// Vrati BaudRate Rychlost pro komunikaci v rozsahu 1 - 6.
        /// </summary>
        /// <returns></returns>
        public int GetPrinterBaudRate()
        {
            string val = GetValue("/EKasaDriver/Chdu/Inicialization/Printer/BaudRate");
            int retVal;
            if (int.TryParse(val, out retVal))
            {
                return retVal;
            }
            return -1;
        }

        /// <summary>
        /// Vrati CheckReady Test stavu tiskarny: 1 - před tiskem, 2 - před i po tisku.
        /// </summary>
        /// <returns></returns>
        public int GetPrinterCheckReady()
        {
            string val = GetValue("/EKasaDriver/Chdu/Inicialization/Printer/CheckReady");
            int retVal;
            if (int.TryParse(val, out retVal))
            {
                return retVal;
            }
            return -1;
        }

        /// <summary>
        /// Vrati velkost bloku pre Eeprom
        /// </summary>
        /// <returns></returns>
        public int GetBlockSize()
        {
            string val = GetValue("/EKasaDriver/Chdu/Inicialization/EBox/BlockSize");
            int retVal;
            if (int.TryParse(val, out retVal))
            {
                return retVal;
            }
            return 500;
        }

        /// <summary>
        /// Vrati zoznam ostatnych inicializacnych parametrov CHDU
        /// </summary>
        /// <returns></returns>
        public IEnumerable<KeyValuePair<string, string>> GetAdvancedInitializations()
        {
            // Every child of Advanced is returned as a key/value pair. Enumeration is lazy, so the
            // file is read only when the caller iterates.
            foreach (var item in GetValues("/EKasaDriver/Chdu/Inicialization/Advanced"))
            {
                yield return item;
            }
        }

    }
}
