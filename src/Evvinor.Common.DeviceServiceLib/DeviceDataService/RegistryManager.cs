using System.Globalization;
using Microsoft.Win32;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    /// <summary>
    /// The suite's settings: values under the registry key Root (HKCU).
    /// </summary>
    public static class RegistryManager
    {
        public static string Root = @"HKEY_CURRENT_USER\Software\Quavilor\Evvinor2.0";

        /// <summary>
        /// The installed UI language, e.g. "ko-KR": the "LanguageCulture" value under Root, else the current UI culture.
        /// </summary>
        public static string LanguageCulture
        {
            get
            {
                string culture = Registry.GetValue(Root, "LanguageCulture", null) as string;
                return string.IsNullOrEmpty(culture) ? CultureInfo.CurrentUICulture.Name : culture;
            }
        }
    }
}
