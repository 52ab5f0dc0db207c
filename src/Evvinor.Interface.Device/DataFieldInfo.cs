using System;

namespace Evvinor.Interface.Device
{
    /// <summary>
    /// One &lt;Data type="" value="" maxLength="" count="" charset="" category="" /&gt; entry of a device profile.
    /// </summary>
    [Serializable]
    public class DataFieldInfo
    {
        public string value = string.Empty;
        public string charset = string.Empty;
        public string dataType = string.Empty;
        public int maxLength;
        public int count;
    }
}
