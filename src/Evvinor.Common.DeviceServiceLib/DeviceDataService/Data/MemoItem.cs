using System;
using System.Collections.Generic;
using System.Globalization;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Interface.Device;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// One text memo (phone memo, Outlook note). Written with BinaryFormatter.
    /// A field left null is not written by the phone's UPDATE, so Content and CreateDate start null.
    /// </summary>
    [Serializable]
    public class MemoItem
    {
        public MemoEnumType MemoType;
        public string Content;
        public string CreateDate;

        /// <summary>True when the phone keeps a creation date (CREATE_DATE column).</summary>
        public bool SupportCreateDate;

        /// <summary>
        /// The fields two stores compare and merge: "Content" and "Createtime" (the latter only when the store keeps it), in that order.
        /// </summary>
        public Dictionary<string, string> GetDataDictionary()
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("Content", Content ?? string.Empty);
            dic.Add("Createtime", SupportCreateDate ? (CreateDate ?? string.Empty) : string.Empty);
            return dic;
        }

        /// <summary>
        /// INSERT text for the phone's MEMOS table: DETAIL, CREATE_DATE (when the item has a date),
        /// MEMOTYPE, TWOPHONE_MODE (in two-phone mode: twoPhoneMode, or the phone's current mode when CLEAN
        /// is given) and SYNC_MODIFIED_TYPE 1 (made on the PC; the phone sets 0 when it takes the memo).
        /// Only the columns of the model's "Memo.schema.MEMOS.createTable" list are written. The stand-in
        /// model has no column for the phone's own memo id, so supportAndroidId changes nothing.
        /// </summary>
        public static string CreateMemoQuery(MemoItem item, bool supportAndroidId, IDeviceConnection connection, TwoPhoneMode twoPhoneMode)
        {
            MirrorDBRow row = new MirrorDBRow(MirrorDBRow.GetCreateTable(connection, "Memo", "MEMOS"));
            row.Set("DETAIL", item.Content);

            DateTime created;
            if (!string.IsNullOrEmpty(item.CreateDate)
                && (DateTime.TryParse(item.CreateDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out created)
                    || DateTime.TryParse(item.CreateDate, out created)))
            {
                row.Set("CREATE_DATE", created);
            }

            row.Set("MEMOTYPE", (int)item.MemoType);

            string mode = MirrorDBRow.GetTwoPhoneMode(connection);
            if (mode != null && twoPhoneMode != TwoPhoneMode.CLEAN)
            {
                mode = twoPhoneMode.ToString().ToLower();
            }

            row.SetIfAny("TWOPHONE_MODE", mode);
            row.Set("SYNC_MODIFIED_TYPE", 1);
            return row.GetInsertQuery("MEMOS");
        }
    }
}
