using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// A contact group (a phone group, an Outlook category, a Google or Yahoo group).
    /// </summary>
    [Serializable]
    public class PhoneBookGroupItem
    {
        public int RecordID;
        public string GroupName = string.Empty;
        public string DisplayGroupName = string.Empty;

        /// <summary>
        /// "READ_ONLY" for a group the user may not change.
        /// </summary>
        public string Attribute = string.Empty;

        /// <summary>
        /// Sets the group's property for one column of a PB_GROUP row (ID, NAME, DISPLAY_NAME, ATTRIBUTE);
        /// other columns are ignored.
        /// </summary>
        public static void SetItemField(PhoneBookGroupItem item, string column, string value)
        {
            if (item == null || column == null || value == null)
            {
                return;
            }

            switch (column.ToUpperInvariant())
            {
                case "ID":
                    int id;
                    if (int.TryParse(value, out id))
                    {
                        item.RecordID = id;
                    }
                    break;
                case "NAME":
                    item.GroupName = value;
                    break;
                case "DISPLAY_NAME":
                    item.DisplayGroupName = value;
                    break;
                case "ATTRIBUTE":
                    item.Attribute = value;
                    break;
            }
        }
    }
}
