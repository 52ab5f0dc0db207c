/*
 * Turns a device profile's charset name into a code page number. Fixed answers cover the UCS-2 and
 * KSC5601 spellings, and the framework's encoding lookup handles the rest.
 */
using System;
using System.Text;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    public class ImportPrePIMSData
    {
        /// <summary>
        /// Code page of a device profile charset name ("UCS2", "UTF-8", "KSC5601", ...); 0 when unknown.
        /// </summary>
        public static int Charset2CodePage(string charset)
        {
            if (string.IsNullOrEmpty(charset))
            {
                return 0;
            }

            // Trimming and upper-casing let " utf-16 " match "UTF-16" and return 1200; any other
            // name falls through to Encoding.GetEncoding.
            switch (charset.Trim().ToUpper())
            {
                case "UCS2":
                case "UCS-2":
                case "UTF16":
                case "UTF-16":
                case "UNICODE":
                    return 1200;
                case "KSC5601":
                case "KS_C_5601":
                    return 949;
            }

            try
            {
                return Encoding.GetEncoding(charset.Trim()).CodePage;
            }
            catch (ArgumentException)
            {
                return 0;
            }
        }
    }
}
