/*
 * Registry of print definitions keyed by their Type and loaded from one directory. Every *.xml
 * file except print_settings.xml becomes a PrintDefinition. That file, matched regardless of case,
 * becomes the shared Settings. Loading fails on a second file for a type that is already loaded,
 * and when no settings file was found. Lookups for unsent receipts use the UNSENT_ prefix, and
 * templates can also be read from the assembly's embedded resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PrireTia.Print
{
    public class PrintDefinitions : Dictionary<string,PrintDefinition> 
    {
        public PrintSettings Settings { get; set; }

        public void LoadFromDirectory(string path)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            // Only the top directory is searched. Entries accumulate in this dictionary, so
            // loading the same directory twice into one instance throws the duplicate error.
            foreach (FileInfo fi in di.GetFiles("*.xml"))
            {
                string fileNameUpper = fi.Name.ToUpper();

                if (fileNameUpper == "PRINT_SETTINGS.XML") //centralny konfiguracny subor
                {
                    Settings = new PrintSettings(System.IO.File.ReadAllText(fi.FullName));
                                      
                }
                else
                {
                    PrintDefinition pd = new PrintDefinition(fi.FullName,System.IO.File.ReadAllText(fi.FullName));
                    if (this.ContainsKey(pd.Type))
                    {
                        string duplicitFileName = this[pd.Type].FileName;
                        throw new PrireTiaException((int)PrireTiaErrorCode.PrintEngine.DuplicateDefinitionFile, "Duplicitný definičný súbor pre typ " + pd.Type + "(" + fileNameUpper + " vs " + duplicitFileName + ")");
                    }
                    else
                        this.Add(pd.Type, pd);
                }

            }

            // Checked after the loop, so the settings file may come anywhere in the file listing.
            if (this.Settings == null)
                throw new PrireTiaException((int)PrireTiaErrorCode.PrintEngine.MissingSettingsFile, "Chýba definičný súbor print_settings.xml");

        }    

        public string GetTemplateFromResources(string fileName)
        {
            string ret = string.Empty;
            // A missing resource yields a null stream, which StreamReader rejects with an
            // exception.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PrireTia.Resources.PrintDefinitions." + fileName))
            using (StreamReader reader = new StreamReader(stream))
            {
                ret = reader.ReadToEnd();
            }
            return ret;
        }

        public PrintDefinition GetUnsentDefinition(string type)
        {
            // For example, type PD looks up UNSENT_PD.
            string key = "UNSENT_" + type;

            if (this.ContainsKey(key))
                return this[key];
            else
                throw new PrireTiaException((int)PrireTiaErrorCode.PrintEngine.DefinitionNotExist, "Neexistuje definícia pre typ " + key);
        }
    }
}
