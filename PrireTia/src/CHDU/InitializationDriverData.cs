/*
 * Holds a key record with a timestamp, serialized under the root element CHDU. Create encrypts the
 * text '<blockCount-1>#<passwd>' with passwd. IsValidKey decrypts Key with the given password and
 * accepts it only when the first '#' part equals BlockID-1 and the second equals the password.
 * BlockID is not serialized, so the caller must set it before validating. Example: Create(pw, 5)
 * stores the encryption of '4#pw', which validates once BlockID is 5.
 */
using System;
using System.Xml.Serialization;

namespace PrireTia.CHDU
{
    [Serializable]
    [XmlRootAttribute("CHDU")]
    public class InitializationDriverData
    {
        public InitializationDriverData()
        {
            Date = DateTime.Now;
        }

        [XmlElement("KEY")]
        public string Key { get; set; }

        [XmlElement("DT")]
        public DateTime Date { get; set; }

        [XmlIgnore]
        public long BlockID { get; set; }

       

        public bool IsValidKey(string passwd)
        {
            // A null or empty Key is rejected without calling Decrypt.
            if (!string.IsNullOrEmpty(Key))
            {
                string key = BFunctions.Decrypt(Key, passwd);
                string[] delkey = key.Split('#');
                if (delkey.Length >= 2)
                {
                    if(delkey[0]!=(BlockID-1).ToString())
                        return false;

                    if (delkey[1] != passwd)
                        return false;
                    return true;
                }
            }
            return false;
           
        }

        public static InitializationDriverData Create(string passwd, long blockCount)
        {
            return new InitializationDriverData() { Date = DateTime.Now,Key = BFunctions.Encrypt((blockCount-1).ToString()+"#"+passwd ,passwd)
            };
        }

        public byte[] GetBytes()
        {
            return BConvert.GetObjectBytes(this);
        }

    }
}
