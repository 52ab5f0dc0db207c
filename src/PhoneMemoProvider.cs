/*
 * Mirrors the phone's memo list, held in the MEMOS table of a local OleDb database, into a
 * Microsoft Sync Framework replica and writes incoming changes back. FindLocalChanges scans the
 * table and filters rows by memo type and lock attribute. It versions new or changed rows in the
 * metadata store and tombstones entries whose SUID the device no longer reports. LoadChangeData,
 * GetMetadataItem and CheckDuplicate turn stored rows and metadata into transfer objects for the
 * other replica. ApplyChangeData writes received changes to the mirror table, then queues or
 * immediately sends an Insert, Update or Delete action for the affected row ID. The data provider
 * and SQL builder come from the constructor; the metadata store and tick count are shared with the
 * base provider, and Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using System.Data.OleDb;
using System.Diagnostics;
using Evvinor.Common.DeviceServiceLib.SerialManagerService;
using Microsoft.Synchronization;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.Bio;
using Evvinor.Common.Util;
using Evvinor.Plugin.SyncProviderLib.SQLBuilder;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Common;
using Evvinor.Interface.Device;
using System.Collections;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Memo-specific provider. The metadata store, connection string, tick count, action buffer and
    /// request counters used here are not declared in this class and come from PhoneProvider.
    /// </summary>
    public class PhoneMemoProvider : PhoneProvider
    {
        #region public member
        public DateTime PhoneMinDate  
        {
            get;
            set;
        }

        public DateTime PhoneMaxDate  
        {
            get;
            set;
        }

        /// <summary>
        /// Binds the provider to the MEMOS table and to a memo data provider for the device
        /// connection. Creation or initialization failure becomes a CustomPhoneException, so a
        /// constructed instance always holds an initialized data provider.
        /// </summary>
        public PhoneMemoProvider(SYNC_DATASTORE datastore,
            Guid replicaId,
            string folderPath,
            string knowledgeFilePath,
            string metadataFilePath,
            string tickCountFilePath,
            IDeviceConnection connection,
            ActionResultHandler actionHandler,
            string sAccount)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection, actionHandler, sAccount)
        {
            _mirrorDBTableName = "MEMOS";

            // Every SQL statement in this class targets the table name set just above, so it must
            // be assigned before any query runs.
            _dataProvider = DeviceDataProvider.CreateMemoInstance(_deviceConnection);
            if (_dataProvider == null)
            {
                SetLastProcessMethodInfo("Data Provider is NULL");
                throw new CustomPhoneException("Data Provider is NULL!");
            }

            try
            {
                _dataProvider.Init(_deviceConnection);
            }
            catch (Exception ex)
            {
                SetLastProcessMethodInfo("Data Provider Init Fail");
                throw new CustomPhoneException(ex.Message);
            }

            // Two-phone mode applies only when the device both supports it and has the service
            // turned on. The mode name is stored lower-cased, which the OrdinalIgnoreCase
            // comparisons in FindLocalChanges tolerate.
            if (_deviceConnection.Parent.TwoPhoneSupport && _deviceConnection.Parent.TwoPhoneService)
            {
                _bIsTwoPhoneModeService = true;
                _sCurrentTwoPhoneMode = _deviceConnection.Parent.CurrentTwoPhoneMode.ToString().ToLower();
            }

            _sqlBuilder = SQLBuilderFactory.GetSQLBuidler(_deviceConnection);
            // Timestamp-based change detection is turned on only when a last-modification column
            // name is reported for memos; otherwise FindLocalChanges compares content hashes.
            LastModificationField = GetLastModificationFieldName(SYNC_DATASTORE.MEMO);
            if (!string.IsNullOrEmpty(LastModificationField))
                SupportLastModificationTime = true;
        }

        ~PhoneMemoProvider()
        {
        }
        #endregion

        #region SyncFramework Override fun
        /// <summary>
        /// The sequence number is passed through on every progress event. Every version written in
        /// this pass uses the tick count read once at the start, so all changes found in one scan
        /// share it.
        /// </summary>
        protected override void FindLocalChanges(int iSequence)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChanges");

            ulong ulTickcount = _tickCount;
            int itemCount = GetLocalItemCount(_mirrorDBTableName);
            // The full table count, taken before any filtering, is kept so ApplyChangeData can
            // enforce the phone's memo capacity.
            PhonePrevItemCount = itemCount;

            using (OleDbConnection con = new OleDbConnection(connectionString))
            {
                string sql = "SELECT * FROM " + _mirrorDBTableName;
                OleDbCommand cmd = new OleDbCommand(sql, con);
                con.Open();

                OleDbDataReader reader = cmd.ExecuteReader();
                int iItemNum = 0;
                while (reader.Read())
                {
                    // On cancel the scan stops; the deletion pass below checks the same flag and
                    // stops as well.
                    if (IsSyncCancel)
                    {
                        break;
                    }
                    var dateTime = DateTime.Now;
                    string stringDetail = "";
                    string stringAttribute = "";
                    int iMemoType = 0;
                    // Columns are matched by name, so the four values are found regardless of
                    // column order. Unmatched columns are ignored, and missing ones keep the
                    // defaults above: now, empty, empty and type 0.
                    for (int index = 0; index < reader.FieldCount; index++)
                    {
                        string stringValue = reader.GetValue(index) != DBNull.Value ? reader.GetValue(index).ToString() : "";
                        switch (reader.GetName(index))
                        {
                            case "DETAIL":
                                stringDetail = GetContent(reader);
                                break;
                            case "CREATE_DATE":
                                dateTime = GetCreateTime(reader);
                                break;
                            case "ATTRIBUTE":
                                stringAttribute = GetAttribute(reader);
                                break;
                            case "MEMOTYPE":
                                iMemoType = GetMemoType(reader);
                                break;
                            default:
                                break;
                        }
                    }

                    // Row filter. For info versions other than 2, unlocked rows of type Home,
                    // Business, Notsupport or Unknown are kept. In two-phone mode, Unknown rows
                    // are dropped while the mode is Home, and Business rows while it is Business.
                    // For version 2 only unlocked Home rows are kept. Skipped rows get neither
                    // metadata nor a progress event.
                    if (MemoPhoneinfoVersion != 2)
                    {
                        if ((stringAttribute != "LOCK") && (iMemoType == (int)MemoEnumType.Home || iMemoType == (int)MemoEnumType.Business || iMemoType == (int)MemoEnumType.Notsupport || iMemoType == (int)MemoEnumType.Unknown))
                        {
                            if (_bIsTwoPhoneModeService && ((string.Equals(_sCurrentTwoPhoneMode, "Home", StringComparison.OrdinalIgnoreCase) && iMemoType == (int)MemoEnumType.Unknown) ||
                                (string.Equals(_sCurrentTwoPhoneMode, "Business", StringComparison.OrdinalIgnoreCase) && iMemoType == (int)MemoEnumType.Business)))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if ((stringAttribute != "LOCK") && (iMemoType == (int)MemoEnumType.Home))
                        {
                        }
                        else
                        {
                            continue;
                        }
                    }
                    ItemMetadata item;
                    // Rows are keyed by SUID. A SUID without metadata becomes a new item;
                    // otherwise the stored item is checked for change.
                    if (!metadataStore.TryGetItem(reader["SUID"].ToString(), out item))
                    {
                        ItemMemoMetadata itemMemo = new ItemMemoMetadata();
                        itemMemo.Body = stringDetail;
                        itemMemo.CreateTime = dateTime;
                        itemMemo.IsTombstone = false;
                        // Each first-seen row gets a new global ID, and its creation and change
                        // versions are both this pass's tick count.
                        itemMemo.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
                        itemMemo.CreationVersion = new SyncVersion(0, ulTickcount);
                        itemMemo.ChangeVersion = itemMemo.CreationVersion;
                        // The device timestamp is used only when the column actually holds a
                        // DateTime; otherwise the local clock is used.
                        if (SupportLastModificationTime && reader[LastModificationField] is DateTime)
                            itemMemo.LastWriteTimeUtc = (DateTime)reader[LastModificationField];
                        else
                            itemMemo.LastWriteTimeUtc = DateTime.Now;

                        MemoItem memoItem = _sqlBuilder.GetMemoItem(reader);

                        itemMemo.Hash = GetHashString(reader);
                        itemMemo.Suid = reader["SUID"].ToString();
                        // The parsed row is kept as a snapshot of the phone data. CheckDuplicate,
                        // LoadChangeData and ApplyChangeData work with this snapshot.
                        itemMemo.ItemOldData = memoItem;

                        metadataStore.SetItemInfo(itemMemo);
                    }
                    else
                    {
                        MemoItem dataItem = _sqlBuilder.GetMemoItem(reader);
                        // A single missing, unparsable or pre-1900 timestamp switches the provider
                        // to hash comparison. The property is not set back here, so the remaining
                        // rows of this scan also use hashes.
                        if (SupportLastModificationTime)
                        {
                            DateTime lastModificationTime;
                            if (string.IsNullOrEmpty(LastModificationField) || reader[LastModificationField] == null || reader[LastModificationField].ToString() == string.Empty ||
                                !DateTime.TryParse(reader[LastModificationField].ToString(), out lastModificationTime) || lastModificationTime < new DateTime(1900, 1, 1))
                                SupportLastModificationTime = false;
                        }

                        string sGetHashString = string.Empty;
                        // The hash is computed only in hash mode. In timestamp mode it stays empty
                        // and is stored that way below.
                        if (!SupportLastModificationTime)
                            sGetHashString = GetHashString(reader);
                                               
                        // isModified is true when the stored timestamp or hash equals the current
                        // one, so the block below runs only on a mismatch. Example: stored
                        // LastWriteTimeUtc 10:00 and column value 10:05 give false, and the item
                        // gets a new change version.
                        bool isModified = false;
                        if (SupportLastModificationTime && !string.IsNullOrEmpty(reader[LastModificationField].ToString()))
                            isModified = (((DateTime)reader[LastModificationField]) == item.LastWriteTimeUtc);
                        else
                            isModified = sGetHashString.Equals(item.Hash);

                        if (!isModified)
                        {                            
                            item.ChangeVersion = new SyncVersion(0, ulTickcount);
                            if (SupportLastModificationTime)
                                item.LastWriteTimeUtc = (DateTime)reader[LastModificationField];
                            else
                                item.LastWriteTimeUtc = DateTime.Now;
                            item.Hash = sGetHashString;
                            metadataStore.SetItemInfo(item);
                        }
                    }
                    ++iItemNum;
                    // Progress counts only rows that passed the filter, against the unfiltered
                    // table count, so the last value can stay below the total.
                    ProgressEventArgs progressEventArgs = new ProgressEventArgs(iItemNum, itemCount, iSequence);
                    CallFindLocalChangeEvent(progressEventArgs);
                }
                reader.Close();
            }

            // A zero/zero event marks the end of the scan.
            ProgressEventArgs finalProgressEventArgs = new ProgressEventArgs(0, 0, iSequence);
            CallFindLocalChangeEvent(finalProgressEventArgs);

            List<string> lstCurrentSuid = new List<string>();
            // Deletion pass: the SUIDs the device currently holds are compared with every stored
            // item.
            GetCurrentItems(_dataProvider, "MEMOS", ref lstCurrentSuid);
            lstCurrentSuid.Sort();

            if (metadataStore == null)
            {
                return;
            }

            IList<ItemMetadata> removalItems = new List<ItemMetadata>();
            using (IEnumerator<ItemMetadata> e = metadataStore.GetEnumerator())
            {
                while (e.MoveNext())
                {
                    ItemMemoMetadata memo = e.Current as ItemMemoMetadata;
                    if (IsSyncCancel)
                    {
                        break;
                    }
                    // Find returns null when no SUID matches. That marks the item as deleted on
                    // the phone unless it is already a tombstone.
                    string attribute = lstCurrentSuid.Find(delegate(string lstItem) { return String.Equals(lstItem, memo.Suid); });

                    if (string.IsNullOrEmpty(attribute) && !memo.IsTombstone)
                    {
                       memo.IsTombstone = true;
                       memo.ChangeVersion = new SyncVersion(0, ulTickcount);
                       removalItems.Add(memo);
                    }
                }
            }

            // Tombstones are written after the enumerator is disposed, so the store isn't updated
            // while it is being enumerated.
            foreach (ItemMetadata item in removalItems)
            {
                metadataStore.SetItemInfo(item);
            }

            SetLastProcessMethodInfo("End : FindLocalChanges");
        }

        /// <summary>
        /// Returns the parsed mirror row for one SUID, or null when there is none. OleDb binds the
        /// ? placeholder by position, so the parameter name is only a label.
        /// </summary>
        private MemoItem GetMemoItem(string sSuid)
        {
            SetLastProcessMethodInfo("Begin : GetMemoItem");

            MemoItem result = null;
            using (OleDbConnection con = new OleDbConnection(connectionString))
            {
                string sql = string.Format("SELECT TOP 1 * FROM {0} WHERE SUID=?", _mirrorDBTableName);
                OleDbCommand cmd = new OleDbCommand(sql, con);
                cmd.Parameters.AddWithValue("@SUID", sSuid);
                con.Open();
                OleDbDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    result = _sqlBuilder.GetMemoItem(reader);
                }
                reader.Close();
            }

            SetLastProcessMethodInfo("End : GetMemoItem");

            return result;
        }

        private string GetContent(OleDbDataReader reader)
        {
            string detail = reader["DETAIL"].ToString();            
            return detail;
        }

        /// <summary>
        /// An unparsable value yields DateTime.MinValue instead of failing the scan.
        /// </summary>
        private DateTime GetCreateTime(OleDbDataReader reader)
        {
            DateTime time;
            if (DateTime.TryParse(reader["CREATE_DATE"].ToString(), out time))
            {
                return time;
            }

            return DateTime.MinValue;
        }

        private string GetAttribute(OleDbDataReader reader)
        {
            string attribute = reader["ATTRIBUTE"].ToString();            
            return attribute;
        }

        private int GetMemoType(OleDbDataReader reader)
        {
            return Convert.ToInt32(reader["MEMOTYPE"]);

        }

        /// <summary>
        /// Builds the payload for the other replica from the current mirror row, the body and times
        /// kept in metadata, and the phone snapshot from the last scan. It returns null when the
        /// item is not memo metadata or its row is gone. Tombstones cannot be loaded and throw.
        /// </summary>
        public override object LoadChangeData(LoadChangeContext context)
        {
            DebugPrint("Enter LoadChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("Begin : LoadChangeData");

            ItemMetadata item;
            metadataStore.TryGetItem(context.ItemChange.ItemId, out item);
            ItemMemoMetadata memo = item as ItemMemoMetadata;
            if (memo == null)
            {
                return null;
            }
            if (item.IsTombstone)
            {
                throw new InvalidOperationException("Cannot load change data for a deleted item.");
            }

            TransferMemoMechanism data = null;
            using (OleDbConnection con = new OleDbConnection(connectionString))
            {
                string sql = string.Format("SELECT TOP 1 * FROM {0} WHERE SUID = ?", _mirrorDBTableName);
                OleDbCommand cmd = new OleDbCommand(sql, con);
                cmd.Parameters.AddWithValue("@SUID", item.Suid);
                con.Open();
                OleDbDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    // Memo fields come from the current row, while body, create time and last time
                    // come from metadata.
                    data = new TransferMemoMechanism(_sqlBuilder.GetMemoItem(reader), memo.Body, memo.CreateTime, memo.LastTime);
                    data.OldMemo = memo.ItemOldData;
                }
                reader.Close();
            }

            DebugPrint("Leave LoadChangeData Function...", SYNC_TYPE.Outlook_Memo);
            SetLastProcessMethodInfo("End : LoadChangeData");

            return data;
        }

        /// <summary>
        /// Writes one received change into the mirror table and schedules the matching device
        /// action. There are three cases: a conflict merge; a create or update, including an update
        /// that revives a tombstone; and the delete of a tombstone with a non-empty body. Each case
        /// that finds its row increments _requestCount. The action is sent at once or buffered,
        /// depending on SupportDirectSendAction.
        /// </summary>
        public override void ApplyChangeData(SaveChangeAction saveAction,
            ItemChange change,
            ItemMetadata item,
            SaveChangeContext saveChangeContext)
        {
            DebugPrint("Enter ApplyChangeData Function...", SYNC_TYPE.Outlook_Memo);
            SetLastProcessMethodInfo("Begin : ApplyChangeData");
            
            TransferMemoMechanism transferMemo = saveChangeContext.ChangeData as TransferMemoMechanism;
            // A create without memo payload does nothing.
            if (saveAction == SaveChangeAction.Create && transferMemo == null)
            {
                return;
            }

            if (saveAction == SaveChangeAction.UpdateVersionAndMergeData)//CONFLICT => UPDATE
            {
                if (transferMemo == null)
                {
                    return;
                }

                MemoItem currentItem = GetMemoItem(item.Suid);
                // Only the fields reported by the merge helper are copied into an otherwise empty
                // MemoItem, so the update touches just Content and CreateDate. Content is cut to
                // _iMaxLengthDetail characters: with a limit of 10, a 25-character text keeps its
                // first 10.
                Dictionary<string, string> diff = SyncHelper.GetMergeItemSource2Target(transferMemo.Memo.GetDataDictionary(), currentItem.GetDataDictionary());
                MemoItem updateDiffInfo = new MemoItem();
                if (diff != null)
                {
                    foreach (KeyValuePair<string, string> d in diff)
                    {
                        if (d.Key == "Content")
                            updateDiffInfo.Content = transferMemo.Memo.Content.Substring(0, Math.Min(transferMemo.Memo.Content.Length, _iMaxLengthDetail));
                        else if (d.Key == "Createtime")
                            updateDiffInfo.CreateDate = transferMemo.Memo.CreateDate;
                    }
                }

                using (OleDbConnection con = new OleDbConnection(connectionString))
                {
                    con.Open();

                    // The mirror row is updated first, and its ID is read back afterwards because
                    // the device action refers to that ID.
                    _sqlBuilder.UpdateData(con, updateDiffInfo, item.Suid, _dataProvider);

                    string sqlSel = string.Format("SELECT ID FROM {0} where SUID=?", _mirrorDBTableName);
                    OleDbCommand cmdSel = new OleDbCommand(sqlSel, con);
                    cmdSel.Parameters.AddWithValue("@SUID", item.Suid);
                    try
                    {
                        OleDbDataReader readerSel = cmdSel.ExecuteReader();
                        if (readerSel.Read())
                        {
                            string strID = readerSel["ID"].ToString();
                            // From here the item's SUID is UnknownUri, and InsertID holds the
                            // mirror row ID.
                            item.Suid = UnknownUri;
                            item.InsertID = strID;
                            if (SupportDirectSendAction)
                            {
                                SendActionToPhoneImmediately(PhoneActionType.Update, (uint)int.Parse(strID),
                                    new ActionResultHandler(OnDeviceResponse));
                            }
                            else
                            {
                                phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (uint)int.Parse(strID)));
                            }
                            _requestCount++;
                        }
                        readerSel.Close();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                        // A failure while reading the ID is recorded in ErrorReason instead of
                        // being thrown, so the sync session continues.
                        ErrorReason = Error_Reason.OTHERERROR;
                    }
                }
            }

            else if ((change.ChangeKind != ChangeKind.Deleted && saveAction != SaveChangeAction.UpdateVersionOnly
                && !item.IsTombstone) || (change.ChangeKind == ChangeKind.Update && saveAction == SaveChangeAction.Create  && item.IsTombstone))
            {
                // Reached for a normal create or update, or for an update arriving as Create for a
                // tombstoned item, which brings that item back.
                if (transferMemo == null)
                {
                    return;
                }

                object phoneInfo = transferMemo.Memo;
                item.IsTombstone = false;
                using (OleDbConnection con = new OleDbConnection(connectionString))
                {
                    con.Open();
                    // Hash is set to a placeholder instead of a computed value, and the incoming
                    // memo becomes the stored phone snapshot.
                    item.Hash = "TempHash";
                    item.MappedItem = true;
                    (item as ItemMemoMetadata).ItemOldData = phoneInfo as MemoItem;

                    if (saveAction == SaveChangeAction.Create) //ADD
                    {
                        // Capacity check against the phone's limit. With 98 memos before sync, 2
                        // already added and a maximum of 100, 98 + 2 >= 100 rejects the insert and
                        // leaves the item a tombstone.
                        if (PhonePrevItemCount + PhoneRealAddedCount >= PhoneMaxItemCount)
                        {
                            item.IsTombstone = true;
                            return;
                        }
                        (phoneInfo as MemoItem).MemoType = MemoEnumType.Home;
                        // Memos written from the other replica are stored as Home type. An insert
                        // result of -1 marks failure.
                        if (_sqlBuilder.InsertData(con, phoneInfo as MemoItem, _dataProvider, "") == -1)
                        {
                            item.IsTombstone = true;
                            ErrorReason = Error_Reason.OTHERERROR;
                            return;
                        }
                        try
                        {
                            // The new row's ID is taken as the largest ID in the table. This read
                            // therefore has to follow the insert on the same connection, with no
                            // other insert in between.
                            string sqlSel = string.Format("SELECT MAX(ID) AS ID FROM {0}", _mirrorDBTableName);
                            OleDbCommand cmdSel = new OleDbCommand(sqlSel, con);
                            OleDbDataReader readerSel = cmdSel.ExecuteReader();
                            if (readerSel.Read())
                            {
                                string strID = readerSel["ID"].ToString();
                                DebugPrint(string.Format("New Memo ID = {0}", strID), SYNC_TYPE.Outlook_Memo);
                                item.InsertID = strID;

                                item.Suid = UnknownUri;
                                if (SupportDirectSendAction)
                                {
                                    SendActionToPhoneImmediately(PhoneActionType.Insert, (uint)int.Parse(strID),
                                        new ActionResultHandler(OnDeviceResponse));
                                }
                                else
                                {
                                    phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Insert, (uint)int.Parse(strID)));
                                }
                                _requestCount++;
                                // PhoneRealAddedCount grows only once the new ID has been read
                                // back, and it feeds the capacity check above.
                                PhoneRealAddedCount++;
                            }
                            readerSel.Close();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.Message);
                            // If the new ID can't be read, the item goes back to being a
                            // tombstone.
                            item.IsTombstone = true;
                            ErrorReason = Error_Reason.OTHERERROR;
                        }
                    }
                    else
                    {
                        (phoneInfo as MemoItem).MemoType = MemoEnumType.Home;
                        // The update addresses the row by the item's current SUID, before that
                        // SUID is replaced with UnknownUri.
                        _sqlBuilder.UpdateData(con, phoneInfo as MemoItem, item.Suid, _dataProvider);

                        string sqlSel = string.Format("SELECT ID FROM {0} where SUID=?", _mirrorDBTableName);
                        OleDbCommand cmdSel = new OleDbCommand(sqlSel, con);
                        cmdSel.Parameters.AddWithValue("@SUID", item.Suid);
                        try
                        {
                            OleDbDataReader readerSel = cmdSel.ExecuteReader();
                            if (readerSel.Read())
                            {
                                string strID = readerSel["ID"].ToString();
                                item.Suid = UnknownUri;
                                item.InsertID = strID;
                                if (SupportDirectSendAction)
                                {
                                    SendActionToPhoneImmediately(PhoneActionType.Update, (uint)int.Parse(strID),
                                        new ActionResultHandler(OnDeviceResponse));
                                }
                                else
                                {
                                    phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (uint)int.Parse(strID)));
                                }
                                _requestCount++;
                            }
                            readerSel.Close();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.Message);
                            ErrorReason = Error_Reason.OTHERERROR;
                        }
                    }
                }
            }

            else if (item.IsTombstone && (item as ItemMemoMetadata).Body != string.Empty)
            {
                // Only tombstones whose stored body is non-empty reach this branch. Their delete
                // time is the local clock. The mirror table is not changed here; only a Delete
                // action for the row ID is scheduled.
                using (OleDbConnection conTomb = new OleDbConnection(connectionString))
                {
                    conTomb.Open();

                    DateTime syncDeleteLocalTime = DateTime.Now;

                    item.LastWriteTimeUtc = syncDeleteLocalTime;

                    string sqlSel = string.Format("SELECT ID FROM {0} where SUID=?", _mirrorDBTableName);
                    OleDbCommand cmdSel = new OleDbCommand(sqlSel, conTomb);
                    cmdSel.Parameters.AddWithValue("@SUID", item.Suid);
                    OleDbDataReader readerSel = cmdSel.ExecuteReader();
                    if (readerSel.Read())
                    {
                        string strID = readerSel["ID"].ToString();

                        if (SupportDirectSendAction)
                        {
                            SendActionToPhoneImmediately(PhoneActionType.Delete, (uint)int.Parse(strID),
                                new ActionResultHandler(OnDeviceResponse));
                        }
                        else
                        {
                            phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Delete, (uint)int.Parse(strID)));
                        }
                        _requestCount++;
                    }
                    readerSel.Close();
                }
            }

            DebugPrint(string.Format("Request count = {0}", RequestCount), SYNC_TYPE.common);

            // TotalRequestCount keeps the highest request count seen across calls.
            if (_requestCount > TotalRequestCount)
                TotalRequestCount = _requestCount;

            DebugPrint("Leave ApplyChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("End : ApplyChangeData");
        }

        /// <summary>
        /// Supplies the metadata item for an incoming change. The stored item is used when found.
        /// Otherwise fresh memo metadata is built with the change's ID, plus the incoming body and
        /// create time, or an empty body when the change carries no data.
        /// </summary>
        public override void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
            SetLastProcessMethodInfo("Begin : GetMetadataItem");

            TransferMemoMechanism memo = data as TransferMemoMechanism;
            // UnknownItem is tested as a bit flag, so it matches even when combined with other
            // change kinds, and always yields fresh metadata.
            if ((change.ChangeKind & ChangeKind.UnknownItem) == ChangeKind.UnknownItem)//remote insert
            {
                item = new ItemMemoMetadata();     //judge remote insert item                           
                ItemMemoMetadata memoItem = item as ItemMemoMetadata;

                if (memoItem != null && memo != null)
                {
                    memoItem.ItemId = change.ItemId;
                    memoItem.Body = memo.Body;
                    memoItem.CreateTime = memo.CreateTime;
                }
            }
            else if (!(metadataStore.TryGetItem(change.ItemId, out item)))
            {
                item = new ItemMemoMetadata();
                ItemMemoMetadata memoItem = item as ItemMemoMetadata;
                if (memoItem != null)
                {
                    item.ItemId = change.ItemId;
                    if (data == null)
                    {
                        memoItem.Body = string.Empty;
                    }
                    else if (memo != null)
                    {
                        memoItem.Body = memo.Body;
                        memoItem.CreateTime = memo.CreateTime;
                    }
                }
            }
            SetLastProcessMethodInfo("End : GetMetadataItem");
        }

        /// <summary>
        /// First-sync duplicate matching for an item not yet in the store. A stored item is looked
        /// up by body, with _iMaxLengthDetail as the length argument. If found, the incoming
        /// metadata takes over its SUID, timestamp, hash and phone snapshot, replaces it in the
        /// store, and AddedCount is incremented. The return value then grades how the two copies
        /// differ.
        /// </summary>
        public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            SetLastProcessMethodInfo("Begin : CheckDuplicate");

            ItemMemoMetadata metaMemoItem = item as ItemMemoMetadata;
            MemoItem memoItem = sourceItem as MemoItem;
            targetItem = null;
            if (metaMemoItem == null)
            {
                return FirstSyncDuplicateState.NoDuplicate;
            }

            // Items already in the store are never treated as duplicates.
            if (!metadataStore.Has(metaMemoItem.ItemId))
            {
                ItemMetadata sameItem;
                int iLength = 0;
                iLength = _iMaxLengthDetail;
                if (metadataStore.TryGetDuplicateItem(metaMemoItem.Body == null ? "" : metaMemoItem.Body, iLength, out sameItem))
                {
                   
                    #region logic about same info merge
                    if (sameItem == null)
                    {
                        return FirstSyncDuplicateState.NoDuplicate;
                    }

                    Dictionary<string, string> diffBetweenSourceAndServer = null;
                    if (memoItem != null && (sameItem as ItemMemoMetadata).ItemOldData != null)
                    {
                        diffBetweenSourceAndServer = SyncHelper.GetDataDiff((sameItem as ItemMemoMetadata).ItemOldData.GetDataDictionary(), memoItem.GetDataDictionary());
                    }

                    metaMemoItem.Suid = sameItem.Suid;
                    metaMemoItem.LastWriteTimeUtc = sameItem.LastWriteTimeUtc;
                    metaMemoItem.Hash = sameItem.Hash;
                    metaMemoItem.MappedItem = true;
                    metaMemoItem.ItemOldData = (sameItem as ItemMemoMetadata).ItemOldData;
                    metadataStore.ChangeItemInfo(sameItem, metaMemoItem);

                    AddedCount += 1;
                    // An empty diff between the phone snapshot and the incoming memo means
                    // TotallySame. A null diff, from a missing memo or snapshot, falls through to
                    // the checks below.
                    if (diffBetweenSourceAndServer != null && diffBetweenSourceAndServer.Count == 0)
                    {
                        return FirstSyncDuplicateState.TotallySame;
                    }

                    // item now carries the matched SUID, so this reads that phone row. The store
                    // has already been changed even when NoDuplicate is returned next.
                    MemoItem phoneItem = GetMemoItem(item.Suid);
                    if (memoItem == null || phoneItem == null)
                    {
                        return FirstSyncDuplicateState.NoDuplicate;
                    }
                    Dictionary<string, string> diffBetweenPhoneAndServer = null;
                    diffBetweenPhoneAndServer = SyncHelper.GetMergeItemSource2Target(memoItem.GetDataDictionary(), phoneItem.GetDataDictionary());
                    // From the merge helper, null means SameButConflict, any differing field means
                    // SameCanMerge, and no fields mean NoItemMerge.
                    if (diffBetweenPhoneAndServer == null)
                        return FirstSyncDuplicateState.SameButConflict;
                    if (diffBetweenPhoneAndServer.Count > 0)
                        return FirstSyncDuplicateState.SameCanMerge;
                    return FirstSyncDuplicateState.NoItemMerge;
                    #endregion
                }
            }
            return FirstSyncDuplicateState.NoDuplicate;
        }

        /// <summary>
        /// The hash input joins the values of columns whose names contain DETAIL or CREATE_DATE,
        /// skipping the first column and any empty or "0" value. Example: DETAIL "Buy milk" with
        /// CREATE_DATE "0" hashes just "Buy milk".
        /// </summary>
        public override string GetHashString(OleDbDataReader myReader)
        {
            StringBuilder hash = new StringBuilder();
            for (int i = 1; i < myReader.FieldCount; i++)
            {
                if (myReader.GetName(i).Contains("DETAIL") || myReader.GetName(i).Contains("CREATE_DATE"))
                {
                    if (string.IsNullOrEmpty(myReader.GetValue(i).ToString()) || myReader.GetValue(i).ToString() == "0")
                        continue;
                    hash.Append(myReader.GetValue(i));
                }
            }

            return HashString(hash.ToString());
        }

        /// <summary>
        /// Memos yield an empty exception hash.
        /// </summary>
        public override string GetExceptionHashString(System.Data.OleDb.OleDbDataReader myReader)
        {
            return "";
        }

        /// <summary>
        /// Records from the in-memory store also hash to an empty string for memos.
        /// </summary>
        public override string GetHashString(MemDBRecord record)
        {
            return string.Empty;
        }

        /// <summary>
        /// Metadata is invalidated only when the sync was not cancelled. Then the data provider is
        /// disposed, references are dropped, the metadata store is closed and pending device
        /// actions are cleared.
        /// </summary>
        public override void Dispose()
        {
            if (!IsSyncCancel)
            {
                InvalidateMetadata();
            }

            if (_dataProvider != null)
            {
                _dataProvider.Dispose();
                _dataProvider = null;
            }

            if (_sqlBuilder != null)
                _sqlBuilder = null;

            if (_actionHandler != null)
                _actionHandler = null;

            if (_deviceConnection != null)
                _deviceConnection = null;
            if (_deviceProfile != null)
                _deviceProfile = null;

            if (metadataStore != null)
            {
                metadataStore.CloseStore();
                metadataStore = null;
            }
            ClearPhoneActionBuffer();
        }

        #endregion
    }
}
