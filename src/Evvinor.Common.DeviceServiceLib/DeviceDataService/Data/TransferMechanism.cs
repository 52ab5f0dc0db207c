using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// The change data a provider hands on from LoadChangeData: the item now, and the item as last synced.
    /// </summary>
    [Serializable]
    public class TransferMechanism
    {
        public object ItemData { get; set; }
        public object OldItemData { get; set; }
    }
}
