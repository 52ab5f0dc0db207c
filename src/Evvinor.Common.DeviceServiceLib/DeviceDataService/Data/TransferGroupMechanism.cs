using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// A contact-group change; Uri is the group's key (its name).
    /// </summary>
    [Serializable]
    public class TransferGroupMechanism : TransferMechanism
    {
        public TransferGroupMechanism(PhoneBookGroupItem group, string uri)
        {
            ItemData = group;
            Uri = uri;
        }

        public string Uri { get; set; }
    }
}
