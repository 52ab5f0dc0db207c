using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;

namespace Evvinor.Plugin.SyncProviderLib.Utility
{
    /// <summary>
    /// Helpers over the parts of a PhonebookItem.
    /// </summary>
    public static class PhonebookItemHelper
    {
        /// <summary>
        /// The address on one line: its parts joined by blanks; "" when the address is empty.
        /// </summary>
        public static string ComposeFullAddressFromAddress(Addresses address)
        {
            // A null address gives an empty string; any other address is returned exactly as its
            // ToString() renders it.
            return address == null ? string.Empty : address.ToString();
        }
    }
}
