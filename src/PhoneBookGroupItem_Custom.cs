/*
 * Wraps a phone book group item together with a separate, settable OriginalName string.
 */
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class PhoneBookGroupItem_Custom
    {
        public PhoneBookGroupItem GroupItem;
        public string OriginalName { get; set; }
    }
}
