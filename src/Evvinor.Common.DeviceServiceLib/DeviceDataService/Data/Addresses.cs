using System;
using System.Text;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// One postal address of a contact. Type is a CommonTypeElement.TYPE (Addresses.TYPE names the same enum).
    /// </summary>
    [Serializable]
    public class Addresses : CommonTypeElement, ICloneable
    {
        public enum DOMESTIC_TYPE
        {
            DOMESTIC = 0,
            DEFAULT = DOMESTIC,
            DOMESTIC_TYPE_DOM = DOMESTIC,
            TYPE_HOME = DOMESTIC,
            WORKADR = 1,
            POSTAL = 2,
        }

        public DOMESTIC_TYPE DomesticType;
        public string AddrPobox = string.Empty;
        public string AddrExt = string.Empty;
        public string AddrStreet = string.Empty;
        public string AddrLocality = string.Empty;
        public string AddrRegion = string.Empty;
        public string AddrPostalCode = string.Empty;
        public string AddrCountry = string.Empty;

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// The parts joined by blanks; "" when the address is empty (callers test emptiness this way).
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string part in new string[] { AddrPobox, AddrExt, AddrStreet, AddrLocality, AddrRegion, AddrPostalCode, AddrCountry })
            {
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(part);
            }
            return sb.ToString();
        }
    }
}
