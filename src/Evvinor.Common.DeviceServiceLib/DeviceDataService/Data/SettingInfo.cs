using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// Which keys must agree for two contacts to count as duplicates in a first sync.
    /// </summary>
    [Serializable]
    public class SettingInfo
    {
        /// <summary>
        /// All three default to on: name, number and e-mail must all agree.
        /// </summary>
        public bool Name = true;
        public bool Tel = true;
        public bool Email = true;
    }
}
