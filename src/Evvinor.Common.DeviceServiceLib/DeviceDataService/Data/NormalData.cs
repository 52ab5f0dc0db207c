using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// One typed text entry of a contact: e-mail, URL, messenger, memo or relation.
    /// </summary>
    [Serializable]
    public class NormalData : CommonTypeElement
    {
        /// <summary>
        /// Starts as empty text, not null, when nothing is assigned.
        /// </summary>
        public string Value = string.Empty;
    }
}
