/*
 * Gives print parameters their own type over a string-to-string dictionary; all behavior comes
 * from SerializableDictionary.
 */
using System.Xml.Serialization;
using PrireTia.Tools;

namespace PrireTia
{        
    public class PrintParams : SerializableDictionary
    {
        
    }
}
