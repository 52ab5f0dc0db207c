using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// One company entry of a contact.
    /// </summary>
    [Serializable]
    public class Organization : CommonTypeElement
    {
        /// <summary>
        /// All three start as empty text, not null, when unset.
        /// </summary>
        public string Name = string.Empty;
        public string Department = string.Empty;
        public string Position = string.Empty;
    }
}
