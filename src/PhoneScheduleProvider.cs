/*
 * Synchronizes a phone's calendar events or tasks, held in the device table named by
 * _mirrorDBTableName, with Sync Framework item metadata kept in metadataStore. FindLocalChanges
 * scans the device rows through either the provider's in-memory MemDB table or an OleDb mirror
 * database. It compares each row's hash or last-modification time with its stored metadata,
 * versions new and edited rows, and in FindLocalChangesD tombstones metadata whose SUID is gone.
 * LoadChangeData turns a device row and its recurrence-exception rows into a
 * TransferScheduleMechanism, and ApplyChangeData routes each incoming change to a merge,
 * create/update or delete helper that writes the row and then sends or buffers phone actions. The
 * constructor also writes static QueryHelper fields, the MemDB readers depend on _exDateList that
 * only FindLocalChangeCUFromMemDB fills, and Dispose saves the MemDB table when it is in use and
 * closes the store.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Synchronization;
using System.Data;
using System.Data.OleDb;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using System.IO;
using System.ComponentModel;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using DeviceDataService = Evvinor.Common.DeviceServiceLib.DeviceDataService;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Adds calendar and task handling on top of PhoneProvider, whose members (_mirrorDBTableName,
    /// _dataProvider, _sqlBuilder, metadataStore, phoneActionBuffer, _requestCount and the Support*
    /// flags) carry the state used here. One instance handles either the TASK table or the
    /// CALENDAR_EVENT table, fixed at construction by the istask argument, and every query and
    /// MemDB lookup in this class goes to that one table.
    /// </summary>
    public class PhoneScheduleProvider : PhoneProvider
    {
        /// <summary>
        /// When true, change detection only considers items whose span overlaps _dtRangeStart to
        /// _dtRangeEnd, and deletion detection leaves items outside that window alone. Both bounds
        /// start at midnight today and are only replaced when the constructor gets both date
        /// strings, so range sync with a missing date keeps a window that starts and ends at the
        /// same instant.
        /// </summary>
        protected bool _rangeSync = false;
        protected DateTime _dtRangeStart = DateTime.Today;
        protected DateTime _dtRangeEnd = DateTime.Today;

        public DateTime PhoneMinDate { get; set; }
        public DateTime PhoneMaxDate { get; set; }


        /// <summary>
        /// Groups MemDB recurrence-exception records (EXTYPE "1" or "2") by the value of their UID
        /// field, so a master record can find its exceptions for hashing and for building ExItems.
        /// It is filled by ExtractExceptionDate and nothing in this class empties it, so MemDB
        /// lookups made before a FindLocalChangeCUFromMemDB pass see no exceptions. Keys are
        /// compared with the UID object's own Equals.
        /// </summary>
        private System.Collections.Generic.Dictionary<object, System.Collections.Generic.List<object>> _exDateList;
        /// <summary>
        /// Tells MakeFieldHashString how to normalize one MemDB field: Date values are reformatted
        /// with the "u" pattern when they parse, String values are kept even when they are "0"
        /// (DETAIL is simplified and stripped of spaces), and Value fields are dropped when empty
        /// or "0".
        /// </summary>
        enum FieldType
        {
            Date,
            String,
            Value,
        };
        /// <summary>
        /// Selects task mode: the TASK table and task data provider, CalendarEnumType.Task for
        /// scans, end times cut to their date in GetCalendarItemFromBuilder, and no phone actions
        /// for recurrence-exception rows. Task mode never uses the MemDB scan in FindLocalChanges,
        /// even when USEMemDBEx is set.
        /// </summary>
        private bool _IsTask = false;

        /// <summary>
        /// Order matters: the table name is chosen first, then the range, then the data provider is
        /// created and initialised on the base class's _deviceConnection, and only after that are
        /// the SQL builder, the QueryHelper statics and the last-modification field set up. A null
        /// provider or a failing Init records the step through SetLastProcessMethodInfo and throws
        /// CustomPhoneException, so no half-built instance is returned.
        /// </summary>
        public PhoneScheduleProvider(SYNC_DATASTORE datastore, Guid replicaId, string folderPath, string knowledgeFilePath, string metadataFilePath, string tickCountFilePath,
            IDeviceConnection connection, ActionResultHandler actionHandler, string sAccount, bool rangSync, string startDate, string endDate, bool istask)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection, actionHandler, sAccount)
        {
            _IsTask = istask;


            if (_IsTask)
                _mirrorDBTableName = "TASK";
            else
                _mirrorDBTableName = "CALENDAR_EVENT";

            _rangeSync = rangSync;
            if (_rangeSync)
            {
                if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                {
                    _dtRangeStart = DateTime.Parse(startDate);
                    // Makes the end bound inclusive for the whole last day: the parsed end date is
                    // moved to midnight of the following day and one second is taken off, so an
                    // end date of day D covers up to 23:59:59 on D. DateTime.Parse uses the
                    // current culture and throws on an unreadable string, which escapes the
                    // constructor.
                    _dtRangeEnd = (DateTime.Parse(endDate).AddDays(1).AddSeconds(-1));
                }
            }
            if (_IsTask)
                _dataProvider = DeviceDataProvider.CreateTaskInstance(_deviceConnection);
            else
                _dataProvider = DeviceDataProvider.CreateCalendarInstance(_deviceConnection);
            
            if (_dataProvider == null)
            {
                SetLastProcessMethodInfo("Data Provider is NULL");
                throw new CustomPhoneException("Data Provider is NULL!");
            }
            try
            {
                _dataProvider.Init(_deviceConnection);
            }
            catch (Exception e)
            {
                SetLastProcessMethodInfo("Data Provider Init Fail");
                // Only the inner message survives in the rethrown CustomPhoneException; the
                // original exception type and stack trace are not carried along.
                throw new CustomPhoneException(e.Message);
            }
            _sqlBuilder = SyncProviderLib.SQLBuilder.SQLBuilderFactory.GetSQLBuidler(_deviceConnection);
            // QueryHelper fields are static, so every provider in the process sees the connection,
            // DCA type and exception-support flag of the provider constructed last.
            QueryHelper._connection = _deviceConnection;
            QueryHelper.dcaTypeString = this._deviceConnection.Parent.GetModelDBProperty("DCAProgID");
            string isSupport = this._deviceConnection.Parent.GetDeviceProfile("Calendar").GetPropertyValue("Calendar/SupportRecurrenceException");
            // The profile value is compared case-insensitively to "true". The flag is only ever
            // set to true here, never back to false, so a device without exception support does
            // not clear a true value left by an earlier instance.
            if (!string.IsNullOrEmpty(isSupport) && isSupport.ToLower() == "true")
            {
                QueryHelper.IsSupportExceptionRecurrence = true;
            }

            // An empty field name means no last-modification column was found;
            // SupportLastModificationTime is then not set here and change detection compares
            // hashes instead. SCHEDULE is asked for even in task mode.
            this.LastModificationField = this.GetLastModificationFieldName(SYNC_DATASTORE.SCHEDULE);
            if (!string.IsNullOrEmpty(this.LastModificationField))
                this.SupportLastModificationTime = true;
            this._exDateList = new Dictionary<object, List<object>>();
        }

        ~PhoneScheduleProvider()
        {
        }

        #region OverRide
        /// <summary>
        /// Runs one change-detection pass: counts device rows, scans for creations and updates
        /// through MemDB (calendar events with USEMemDBEx) or the mirror database, fires a
        /// completing progress event, then finds deletions and stores the resulting tombstones.
        /// Every version written during the pass uses the same tick, read once from _tickCount at
        /// the start.
        /// </summary>
        protected override void FindLocalChanges(int iSequence)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChanges");
            ulong currentLocalTickCount = _tickCount;

            int iScheduleCount = 0;

            // The row count serves both as the progress total and as PhonePrevItemCount, the
            // baseline for the capacity check made before creating rows in the ApplyChangeDataCU
            // methods. The MemDB path overwrites PhonePrevItemCount with its own count.
            iScheduleCount = GetLocalItemCount(_mirrorDBTableName);
            int iTotalCount = iScheduleCount;

            PhonePrevItemCount = iTotalCount;
            // Only calendar events use the MemDB scan; tasks always go through the mirror
            // database, even when USEMemDBEx is on.
            if (this.USEMemDBEx && !_IsTask)
            {
                DebugPrint("UseMemDBEx : True ", SYNC_TYPE.common);
                FindLocalChangeCUFromMemDB(iSequence, ref currentLocalTickCount, DeviceDataService.Data.CalendarEnumType.Standard);
            }
            else
            {
                DebugPrint("UseMemDBEx : False ", SYNC_TYPE.common);

                if (_IsTask)
                    FindLocalChangesCUMirrorDB(iSequence, currentLocalTickCount, iTotalCount, iScheduleCount, DeviceDataService.Data.CalendarEnumType.Task);
                else
                    FindLocalChangesCUMirrorDB(iSequence, currentLocalTickCount, iTotalCount, iScheduleCount, DeviceDataService.Data.CalendarEnumType.Standard);
            }

            ProgressEventArgs eventArgs = new ProgressEventArgs(iTotalCount, iTotalCount, iSequence);
            CallFindLocalChangeEvent(eventArgs);

            List<ItemMetadata> toUpdate = new List<ItemMetadata>();
            // With sync history on and past the first history sync, calendar deletions come from
            // the base class's FindLocalChangeDFastSync; otherwise FindLocalChangesD compares
            // every stored item's SUID with the device's current SUID list. Tasks always take the
            // full comparison.
            if (this.SupportSyncHistory && !this.IsFirstSyncHistory && !_IsTask)
            {
                this.FindLocalChangeDFastSync(currentLocalTickCount, toUpdate);
            }
            else
            {
                FindLocalChangesD(currentLocalTickCount, toUpdate);
            }
            // Tombstones are collected first and stored here, after the deletion scan has finished
            // enumerating metadataStore, so the store is not written while that enumeration runs.
            foreach (ItemMetadata metadata in toUpdate)
            {
                metadataStore.SetItemInfo(metadata);
            }

            SetLastProcessMethodInfo("End : FindLocalChanges");
        }

        /// <summary>
        /// Deleted된 item을 찾아서 tombstone설정을 한다. 
        /// </summary>
        /// <param name="currentLocalTickCount"></param>
        /// <param name="toUpdate"></param>
        private void FindLocalChangesD(ulong currentLocalTickCount, List<ItemMetadata> toUpdate)
        {
            // Tombstones metadata whose SUID no longer appears in the device table. Only items of
            // this provider's calendar type are checked, and in range mode only those overlapping
            // the window, so tasks and calendar events sharing one store never tombstone each
            // other. Each new tombstone is returned through toUpdate rather than saved here.
            SetLastProcessMethodInfo("Begin : FindLocalChangesD");
            //lstItems에서 모든 item정보(모든 SUID)를 가져오고 SUID에 대한 정보가 없으면 해당 item을 Delete로 표시한다.
            List<string> lstItems = new List<string>();
            // Fills lstItems with the SUID of every current device row, as strings, so the
            // comparison below is by text.
            GetCurrentItems(_dataProvider, _mirrorDBTableName, ref lstItems);

            lstItems.Sort();
            // With no store there is nothing to compare, and toUpdate comes back empty.
            if (metadataStore == null)
            {
                return;
            }

            DeviceDataService.Data.CalendarEnumType calType = DeviceDataService.Data.CalendarEnumType.Standard;
            if (_IsTask)
            {
                calType = DeviceDataService.Data.CalendarEnumType.Task;
            }

            // Detect Deleted
            foreach (ItemScheduleMetadata item in metadataStore)
            {
                // A cancel stops the scan and leaves the remaining stored items untouched;
                // whatever was already added to toUpdate is still saved by the caller.
                if (IsSyncCancel)
                {
                    break;
                }

                if (item.ItemOldData.CalendarType == calType)
                {
                    if (_rangeSync == true)
                    {
                        DateTime checkTime = DateTime.MinValue;
                        // An AlterEndTime of DateTime.MinValue means none was recorded, so the
                        // ordinary EndTime decides whether the item falls inside the range.
                        if (item.AlterEndTime == DateTime.MinValue)
                        {
                            checkTime = item.EndTime;
                        }
                        else
                        {
                            checkTime = item.AlterEndTime;
                        }
                        if (SyncHelper.IsScheduleIncludeRange(_dtRangeStart, _dtRangeEnd, item.StartTime, checkTime) == false)
                            continue;
                    }
                    DebugPrint(string.Format("{0} {1} {2} {3}", item.ItemId, item.Suid, item.ChangeVersion, item.Subject), SYNC_TYPE.common);
                    //2010-08-23, suid를 비교해서 디비에 suid가 없는 아이템은 tombstone을 한다.
                    string suid;
                    // A linear search over the SUID strings; an empty result means the row is gone
                    // from the device.
                    suid = lstItems.Find(delegate(string lstItem) { return (lstItem == item.Suid); });
                    // Items that are already tombstones are skipped, so a deletion is versioned
                    // once and not again on later passes.
                    if (string.IsNullOrEmpty(suid) && item.IsTombstone == false)
                    {
                        item.IsTombstone = true;
                        // Replica key 0 in SyncVersion names the local replica, and the tick is
                        // the one read at the start of the pass.
                        item.ChangeVersion = new SyncVersion(0, currentLocalTickCount);
                        toUpdate.Add(item);
                    }
                }
            }
            SetLastProcessMethodInfo("End : FindLocalChangesD");
        }

        /// <summary>
        /// Reads one device row by SUID as a CalendarItem with its exception items, from MemDB when
        /// USEMemDBEx is set or from the mirror database otherwise. On the MemDB path a SUID that
        /// is not an unsigned integer returns null; on the mirror path a missing row also returns
        /// null. The calType argument is passed through to the builder.
        /// </summary>
        private DeviceDataService.Data.CalendarItem GetCalendarItem(string sSuid, DeviceDataService.Data.CalendarEnumType calType)
        {
            SetLastProcessMethodInfo("Begin : GetCalendarItem");
            DeviceDataService.Data.CalendarItem item = null;
            if (USEMemDBEx)
            {
                MemDBTable table = _dataProvider.GetMemDBTable(_mirrorDBTableName);

                uint uiSUID = 0;
                if (!uint.TryParse(sSuid, out uiSUID))
                {
                    return null;
                }

                MemDBRecord record = table.GetRecordBySuid(uiSUID);

                item = GetCalendarItemFromBuilder(record, calType);
            }
            else
            {
                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    // The SUID is placed into the SQL text as a bare number, so it has to be
                    // numeric for the query to run; TOP 1 limits the loop below to at most one
                    // row.
                    string query = string.Format("SELECT TOP 1 * FROM {0} WHERE SUID={1}", _mirrorDBTableName, sSuid);
                    OleDbCommand command = new OleDbCommand(query, connection);

                    connection.Open();
                    OleDbDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                       // The open connection is passed so GetCalendarItemFromBuilder can query the
                       // exception rows sharing this row's UID while this reader is still open.
                       item = GetCalendarItemFromBuilder(reader, calType, connection, sSuid);
                    }
                    reader.Close();
                }
            }
            SetLastProcessMethodInfo("End : GetCalendarItem");
            return item;
        }

        /// <summary>
        /// Picks the text that stands for the item's title: the SUBJECT column when the device has
        /// one, otherwise DETAIL.
        /// </summary>
        private string GetItemSubject(OleDbDataReader reader)
        {
            if (_isSupportSubjectField)
            {
                return reader["SUBJECT"].ToString();
            }
            else
            {
                //2010-08-16, 기기의 제목을 노트의 첫 라인으로 설정하기 위해 변경.
                return reader["DETAIL"].ToString();
            }
        }

        private DateTime GetStartTime(OleDbDataReader reader, DeviceDataService.Data.CalendarEnumType calType)
        {
            // The value is read as text and parsed again, so whatever the column holds must format
            // into a string DateTime.TryParse accepts in the current culture. For tasks an
            // unreadable or null date becomes 4501-01-01; for calendar events it becomes
            // DateTime.MinValue.
            if (calType == DeviceDataService.Data.CalendarEnumType.Task)
            {
                //목록형 테이블에는 날짜가 null 로 저장되어 있기땜에 이를 해결하기 위해 예외처리 하여 정해진 사용하는 date형식 최대날짜보다 큰 값을 리턴하도록 예외처리한다.
                DateTime time;
                if (DateTime.TryParse(reader["START_DATE"].ToString(), out time))
                {
                    return time;
                }
                else
                {
                    return new DateTime(4501, 1, 1);
                }
            }
            else
            {
                DateTime time;
                if (DateTime.TryParse(reader["START_DATE"].ToString(), out time))
                {
                    return time;
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
        }

        private DateTime GetEndTime(OleDbDataReader reader, DeviceDataService.Data.CalendarEnumType calType)
        {
            // Same rules as GetStartTime applied to END_DATE: tasks fall back to 4501-01-01 and
            // calendar events to DateTime.MinValue.
            if (calType == DeviceDataService.Data.CalendarEnumType.Task)
            {
                DateTime time;
                if (DateTime.TryParse(reader["END_DATE"].ToString(), out time))
                {
                    return time;
                }
                else
                {
                    return new DateTime(4501, 1, 1);
                }
            }
            else
            {
                DateTime time;
                if (DateTime.TryParse(reader["END_DATE"].ToString(), out time))
                {
                    return time;
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
        }

        private string GetContent(OleDbDataReader reader)
        {
            return reader["DETAIL"].ToString();
        }

        /// <summary>
        /// Supplies the change data Sync Framework asks for: it looks up the stored metadata by
        /// ItemId, reads the live device row by its SUID and wraps it, with the stored subject,
        /// times and old data, in a TransferScheduleMechanism. An item without schedule metadata
        /// yields null, a tombstoned item throws InvalidOperationException, and a device row that
        /// cannot be found also yields null.
        /// </summary>
        public override object LoadChangeData(LoadChangeContext context)
        {
            DebugPrint("Enter LoadChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("Begin : LoadChangeData");
            ItemMetadata item;
            // The TryGetItem result is not checked; a missing item leaves item null, the cast
            // below yields null and the method returns null.
            metadataStore.TryGetItem(context.ItemChange.ItemId, out item);
            ItemScheduleMetadata itemLocal = item as ItemScheduleMetadata;

            if (itemLocal == null)
            {
                return null;
            }

            // The calendar type comes from the stored old data, not from this provider's mode, so
            // the row is read with the type it was recorded with.
            DeviceDataService.Data.CalendarEnumType calType = itemLocal.ItemOldData.CalendarType;

            if (item.IsTombstone)
            {
                throw new InvalidOperationException("Cannot load change data for a deleted item.");
            }

            TransferScheduleMechanism transferMechanism = null;

            // The MemDB branch here depends on USEMemDBEx alone, also for tasks, whereas
            // FindLocalChanges only scans MemDB for calendar events.
            if (USEMemDBEx)
            {
                transferMechanism = LoadChangeDataFromMemDB(item, itemLocal, transferMechanism, calType);
            }
            else
            {
                transferMechanism = LoadChangeDataFromMirrorDB(item, itemLocal, transferMechanism, calType);
            }

            DebugPrint("Leave LoadChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("End : LoadChangeData");
            return transferMechanism;
        }

        /// <summary>
        /// Writes one incoming change to the device and sends or queues the matching phone action.
        /// UpdateVersionAndMergeData merges incoming fields into the current device row; a create
        /// or update, including an Update delivered as Create for a tombstoned item, writes the
        /// whole item; otherwise a tombstoned item is deleted. UpdateVersionOnly on a live item
        /// matches none of these and writes nothing. MemDB helpers are used only for calendar
        /// events; tasks always use the mirror helpers.
        /// </summary>
        public override void ApplyChangeData(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
            DebugPrint("Enter ApplyChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("Begin : ApplyChangeData");
            TransferScheduleMechanism data = saveChangeContext.ChangeData as TransferScheduleMechanism;

            // A Create with no transfer data has nothing to write and returns before any counter
            // changes.
            if (saveAction == SaveChangeAction.Create && data == null)
            {
                return;
            }

            // The incoming schedule's type wins; without data the stored metadata's old data
            // decides, so a delete relies on ItemOldData being present.
            DeviceDataService.Data.CalendarEnumType calType = data != null ? data.Schedule.CalendarType : (item as ItemScheduleMetadata).ItemOldData.CalendarType;
            if (saveAction == SaveChangeAction.UpdateVersionAndMergeData)
            {
                #region INSERT

                // The merge starts from the row as the device holds it now, so fields the other
                // side did not change keep their device values; a missing row ends the merge with
                // nothing written.
                CalendarItem oldItem = GetCalendarItem(item.Suid, calType);
                if (oldItem == null)
                {
                    return;
                }
                Dictionary<string, string> diffDic = null;
                // GetMergeItemSource2Target gives the fields that should flow from the incoming
                // item to the device item; with no data, or a null result, the device row is
                // written back as it was read.
                if (data != null)
                    diffDic = SyncHelper.GetMergeItemSource2Target(data.Schedule.GetDataDictionary(false), oldItem.GetDataDictionary(false));
                
                // No copy is made: updatedScheduleItem is oldItem, and GetCalendarItemFromDiffDic
                // edits it in place.
                CalendarItem updatedScheduleItem = oldItem;

                if (diffDic != null)
                {
                    GetCalendarItemFromDiffDic(diffDic, updatedScheduleItem, data);
                }

                if (USEMemDBEx && calType == DeviceDataService.Data.CalendarEnumType.Standard)
                {
                    ApplyChangeDataMergeFromMemDB(item, updatedScheduleItem);
                }
                else
                {
                    ApplyChangeDataMergeFromMirrorDB(item, updatedScheduleItem, calType);
                }

                #endregion
            }
            else if ((change.ChangeKind != ChangeKind.Deleted && saveAction != SaveChangeAction.UpdateVersionOnly && !item.IsTombstone) ||
                (change.ChangeKind == ChangeKind.Update && saveAction == SaveChangeAction.Create && item.IsTombstone))
            {
                #region Create or Update
                // Reached for any non-delete change that is not version-only on a live item, or
                // for an Update delivered as Create on a tombstoned item, which brings that item
                // back. Without transfer data there is nothing to write.
                if (data == null)
                    return;
                object updatedData = data.Schedule;
                // The tombstone flag is cleared before writing; the mirror create helper sets it
                // again when the device is full or the insert fails, and the MemDB one when the
                // device is full, which is how a rejected create is reported back.
                item.IsTombstone = false;
                
                if (USEMemDBEx && calType == DeviceDataService.Data.CalendarEnumType.Standard)
                {
                    ApplyChangeDataCUFromMemDB(saveAction, item, data, updatedData);
                }
                else
                {
                    ApplyChangeDataCUFromMirrorDB(saveAction, item, data, updatedData, calType);
                }
                #endregion
            }
            else if (item.IsTombstone)
            {
                #region Delete

                // Deletes only send a Delete action for the device row; the metadata keeps its
                // tombstone.
                if (USEMemDBEx && calType == DeviceDataService.Data.CalendarEnumType.Standard)
                {
                    ApplyChangeDataDeleteFromMemDB(item, calType);
                }
                else
                {
                    ApplyChangeDataDeleteFromMirrorDB(item, calType);
                }

                #endregion
            }
            
            DebugPrint(string.Format("Request count = {0}", RequestCount), SYNC_TYPE.common);
            // TotalRequestCount keeps the highest value _requestCount has reached, checked after
            // every applied change.
            if (_requestCount > TotalRequestCount)
            {
                TotalRequestCount = _requestCount;
            }
            DebugPrint("Leave ApplyChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("End : ApplyChangeData");
        }

        /// <summary>
        /// Supplies the metadata entry Sync Framework should use for an incoming change. For an
        /// unknown item, or one missing from the store, a fresh ItemScheduleMetadata gets the
        /// change's ItemId and the subject, start, end and alternate end from the transfer data; an
        /// item already in the store is returned as TryGetItem found it.
        /// </summary>
        public override void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
            SetLastProcessMethodInfo("Begin : GetMetadataItem");
            TransferScheduleMechanism scheduleTransfer = data as TransferScheduleMechanism;

            // UnknownItem is tested as a flag bit, so it matches even when combined with other
            // ChangeKind bits. In this branch a change without schedule transfer data leaves the
            // new entry without an ItemId.
            if ((change.ChangeKind & ChangeKind.UnknownItem) == ChangeKind.UnknownItem)
            {
                item = new ItemScheduleMetadata();

                ItemScheduleMetadata scheduleItem = item as ItemScheduleMetadata;
                if(scheduleItem != null && scheduleTransfer != null)
                {
                    scheduleItem.ItemId = change.ItemId;

                    scheduleItem.Subject = scheduleTransfer.Subject;
                    scheduleItem.StartTime = scheduleTransfer.StartTime;
                    scheduleItem.EndTime = scheduleTransfer.EndTime;
                    scheduleItem.AlterEndTime = scheduleTransfer.AlterEndTime;
                }
            }
            else if (!metadataStore.TryGetItem(change.ItemId, out item))
            {
                item = new ItemScheduleMetadata();

                ItemScheduleMetadata scheduleItem = item as ItemScheduleMetadata;
                if (scheduleItem != null)
                {
                    item.ItemId = change.ItemId;
                    // A missing transfer gives an empty subject, so later duplicate checks compare
                    // against an empty string rather than null.
                    if (data == null)
                    {
                        scheduleItem.Subject = string.Empty;
                    }
                    else if (scheduleTransfer != null)
                    {
                        scheduleItem.Subject = scheduleTransfer.Subject;
                        scheduleItem.StartTime = scheduleTransfer.StartTime;
                        scheduleItem.EndTime = scheduleTransfer.EndTime;
                        scheduleItem.AlterEndTime = scheduleTransfer.AlterEndTime;
                    }
                }
            }
            SetLastProcessMethodInfo("End : GetMetadataItem");
        }

        /// <summary>
        /// Decides, during first sync, whether an incoming item is already on the device. Only
        /// items not yet in the store are checked; a match by subject, start, end, all-day flag and
        /// type makes the incoming metadata take over the device item's SUID, hash and old data.
        /// The result then grades how far the two differ: TotallySame, NoItemMerge, SameCanMerge or
        /// SameButConflict.
        /// </summary>
        public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            SetLastProcessMethodInfo("Begin : CheckDuplicate");
            ItemScheduleMetadata scheduleItem = item as ItemScheduleMetadata;
            DeviceDataService.Data.CalendarItem scheduleSourceItem = sourceItem as DeviceDataService.Data.CalendarItem;
            DeviceDataService.Data.CalendarEnumType calType = scheduleSourceItem.CalendarType;

            targetItem = null;

            if (scheduleItem == null)
                return FirstSyncDuplicateState.NoDuplicate;

            if (metadataStore.Has(scheduleItem.ItemId) == false)
            {
                ItemMetadata outItem;
                int subjectLength = 0;
                int detailLength = 0;
                
                // Tasks and calendar events have separate device length limits for subject and
                // detail; the limits for the incoming item's type are handed to the duplicate
                // lookup.
                if (calType == DeviceDataService.Data.CalendarEnumType.Task)
                {
                    subjectLength = _iMaxLengthTaskSubject;
                    detailLength = _iMaxLengthTaskDetail;
                }
                else
                {
                    subjectLength = _iMaxLengthSubject;
                    detailLength = _iMaxLengthDetail;
                }

                if (metadataStore.TryGetDuplicateItem(scheduleItem.Subject == null ? "" : scheduleItem.Subject, scheduleItem.StartTime, scheduleItem.EndTime, scheduleSourceItem.IsAllDay, calType, subjectLength, detailLength, out outItem))
                {
                    // A successful lookup that returns no item is treated like no match.
                    if (outItem == null)
                    {
                        return FirstSyncDuplicateState.NoDuplicate;
                    }

                    Dictionary<string, string> diffDic = null;
                    // The stored old data and the incoming item are compared field by field; an
                    // empty difference set later means TotallySame.
                    if (scheduleSourceItem != null && (outItem as ItemScheduleMetadata).ItemOldData != null)
                    {
                        diffDic = DeviceDataService.Data.CalendarItem.GetDataDiff((outItem as ItemScheduleMetadata).ItemOldData.GetDataDictionary(true), scheduleSourceItem.GetDataDictionary(true));
                    }
                    // The incoming entry adopts the matched device item's identity, and
                    // ChangeItemInfo puts it into the store in place of the matched entry. This
                    // happens before the finer checks below, so even a NoDuplicate result from the
                    // re-read leaves the store changed. AddedCount counts every such adoption.
                    scheduleItem.Suid = outItem.Suid;
                    scheduleItem.LastWriteTimeUtc = outItem.LastWriteTimeUtc;
                    scheduleItem.Hash = outItem.Hash;
                    scheduleItem.MappedItem = true;
                    scheduleItem.ItemOldData = (outItem as ItemScheduleMetadata).ItemOldData;

                    metadataStore.ChangeItemInfo(outItem, scheduleItem);

                    AddedCount++;
                    DebugPrint(string.Format("Merged {0} {1} {2} {3}", scheduleItem.ItemId, scheduleItem.Suid, scheduleItem.ChangeVersion, scheduleItem.Subject), SYNC_TYPE.common);
                    if (diffDic != null)
                    {
                        if (diffDic.Count == 0)
                            return FirstSyncDuplicateState.TotallySame;
                    }

                    // The device row is re-read by the adopted SUID, so the merge test works on
                    // what the phone holds now rather than on the cached old data.
                    CalendarItem phoneScheduleItem = GetCalendarItem(item.Suid, scheduleSourceItem.CalendarType);
                    if (phoneScheduleItem == null)
                    {
                        return FirstSyncDuplicateState.NoDuplicate;
                    }
                    Dictionary<string, string> mergeDic = null;

                    // A null merge result means SameButConflict, a non-empty one SameCanMerge and
                    // an empty one NoItemMerge; for example, a dictionary with one entry gives
                    // SameCanMerge and one with zero entries gives NoItemMerge.
                    mergeDic = SyncHelper.GetMergeItemSource2Target(scheduleSourceItem.GetDataDictionary(true), phoneScheduleItem.GetDataDictionary(true));
                                       
                    if (mergeDic == null)
                    {
                        return FirstSyncDuplicateState.SameButConflict;
                    }
                    if (mergeDic.Count > 0)
                    {
                        return FirstSyncDuplicateState.SameCanMerge;
                    }
                    return FirstSyncDuplicateState.NoItemMerge;
                }
            }
            return FirstSyncDuplicateState.NoDuplicate;
        }

        /// <summary>
        /// Builds the change-detection hash for a mirror-database row from its schedule columns, in
        /// the reader's column order, and passes the joined text to HashString. The loop starts at
        /// index 1, so column 0 never contributes. START_DATE and END_DATE must match exactly; the
        /// other names match any column whose name contains them.
        /// </summary>
        public override string GetHashString(OleDbDataReader myReader)
        {
            StringBuilder sBuilder = new StringBuilder();
            for (int x = 1; x < myReader.FieldCount; x++)
            {
                if (myReader.GetName(x).Contains("SUBJECT") ||
                    myReader.GetName(x).Contains("DETAIL") ||
                    myReader.GetName(x).Contains("LOCATION") ||
                    myReader.GetName(x) == "START_DATE" ||
                    myReader.GetName(x) == "END_DATE" ||
                    myReader.GetName(x).Contains("ALARM_TYPE") ||
                    myReader.GetName(x).Contains("ALARM_TARGET_DATE") ||
                    myReader.GetName(x).Contains("ALARM_BEFORETARGET_VALUE") ||
                    myReader.GetName(x).Contains("ALARM_BEFORETARGET_TIME") ||
                    myReader.GetName(x).Contains("ALARM_BEFORETARGET_VALUE") ||
                    myReader.GetName(x).Contains("ALARM_VALUE") ||
                    myReader.GetName(x).Contains("ISALLDAY") ||
                    myReader.GetName(x).Contains("PRIORITY") ||
                    myReader.GetName(x).Contains("ALARM_TIME")  ||
                    myReader.GetName(x).Contains("DONE_STATE") ||
                    myReader.GetName(x).Contains("RECURRENCE_TYPE") ||
                    myReader.GetName(x).Contains("RECURRENCE_EVERY") ||
                    myReader.GetName(x).Contains("RECURRENCE_FLAG") ||
                    myReader.GetName(x).Contains("RECURRENCE_EXPIRE_TYPE") ||
                    myReader.GetName(x).Contains("RECURRENCE_EXPIRE_DATE")
                    )
                {
                    // Empty values and the literal "0" are left out, so an empty field and a field
                    // of 0 hash the same, and switching between them does not count as a change.
                    if (!string.IsNullOrEmpty(myReader.GetValue(x).ToString()) && myReader.GetValue(x).ToString() != "0")
                    {
                        object val = null;
                        val = myReader.GetValue(x);

                        // Date columns are rewritten with the "u" pattern when they parse, so the
                        // hash does not depend on how the provider formats dates; that pattern
                        // does not convert the time zone. A value that does not parse is used as
                        // it stands.
                        if (myReader.GetName(x).Contains("START_DATE") ||
                            myReader.GetName(x).Contains("END_DATE") ||
                            myReader.GetName(x).Contains("ALARM_TARGET_DATE") ||
                            myReader.GetName(x).Contains("RECURRENCE_EXPIRE_DATE")
                            )
                        {
                            DateTime temp = DateTime.MinValue;
                            if (DateTime.TryParse(val.ToString(), out temp))
                            {
                                val = temp.ToString("u");

                            }
                        }
                        if (myReader.GetName(x).Contains("DETAIL"))
                        {
                            // DETAIL is normalized with SimpleString and all spaces are removed,
                            // so spacing-only edits to the note do not change the hash.
                            val = SyncHelper.SimpleString(val.ToString()).Replace(" ", "");
                        }
                        // Values are appended with no separator, so only the concatenated text
                        // reaches HashString.
                        sBuilder.Append(val);
                    }
                }
            }
            return HashString(sBuilder.ToString());
        }
        /// <summary>
        /// Appends one MemDB field to sb in hash form; a field the record does not have counts as
        /// empty and adds nothing. For example, ALARM_TYPE "0" read as Value adds nothing, while
        /// SUBJECT "0" read as String is appended.
        /// </summary>
        private void MakeFieldHashString(MemDBRecord record, string fieldname, FieldType type, ref StringBuilder sb)
        {
            string val = null;
            DateTime temp;
            switch (type)
            {
                case FieldType.Date:
                    val = (record.GetField(fieldname) == null ? string.Empty : (record.GetField(fieldname)).ToString());
                    if (!string.IsNullOrEmpty(val) && val != "0")
                    {
                        temp = DateTime.MinValue;
                        if (DateTime.TryParse(val, out temp))
                        {
                            val = temp.ToString("u");
                        }
                        sb.Append(val);
                    }
                    break;
                case FieldType.String:
                    val = (record.GetField(fieldname) == null ? string.Empty : (record.GetField(fieldname)).ToString());
                    if (!string.IsNullOrEmpty(val))
                    {
                        if (fieldname.Equals("DETAIL"))
                        {
                            val = SyncHelper.SimpleString(val.ToString()).Replace(" ", "");
                        }
                        sb.Append(val);
                    }
                    break;
                case FieldType.Value:
                    val = (record.GetField(fieldname) == null ? string.Empty : (record.GetField(fieldname)).ToString());
                    if (!string.IsNullOrEmpty(val) && val != "0")
                    {
                        sb.Append(val);
                    }
                    break;
            }
        }

        /// <summary>
        /// Hashes one MemDB recurrence-exception record from a fixed list of fields. Fields are
        /// appended in the order of these calls, so reordering or adding a call changes the hash of
        /// every item with exceptions and makes them all look changed at the next hash-based scan.
        /// EXTYPE is included, so changing only an exception's kind still changes its master's
        /// hash.
        /// </summary>
        public override string GetExceptionHashString(MemDBRecord record)
        {
            StringBuilder sBuilder = new StringBuilder();
            MakeFieldHashString(record, "SUBJECT", FieldType.String, ref sBuilder);
            MakeFieldHashString(record, "DETAIL", FieldType.String, ref sBuilder);
            MakeFieldHashString(record, "LOCATION", FieldType.String, ref sBuilder);
            MakeFieldHashString(record, "START_DATE", FieldType.Date, ref sBuilder);
            MakeFieldHashString(record, "END_DATE", FieldType.Date, ref sBuilder);
            MakeFieldHashString(record, "ALARM_TYPE", FieldType.Value, ref sBuilder);
            MakeFieldHashString(record, "ALARM_TARGET_DATE", FieldType.Date, ref sBuilder);
            MakeFieldHashString(record, "RECURRENCE_EXPIRE_DATE", FieldType.Date, ref sBuilder);
            MakeFieldHashString(record, "ALARM_BEFORETARGET_VALUE", FieldType.Value, ref sBuilder);
            MakeFieldHashString(record, "ALARM_BEFORETARGET_TIME", FieldType.Value, ref sBuilder);
            MakeFieldHashString(record, "ALARM_BEFORETARGET_VALUE", FieldType.Value, ref sBuilder);
            MakeFieldHashString(record, "ALARM_VALUE", FieldType.Value, ref sBuilder);
            MakeFieldHashString(record, "ISALLDAY", FieldType.Value, ref sBuilder);
            MakeFieldHashString(record, "EXTYPE", FieldType.Value, ref sBuilder);

            return HashString(sBuilder.ToString());
        }
        /// <summary>
        /// The mirror-database counterpart of the MemDB exception hash: the same normalizing rules
        /// as GetHashString(OleDbDataReader), on a column set that adds EXTYPE and leaves out
        /// PRIORITY, ALARM_TIME, DONE_STATE and the recurrence columns. Column order comes from the
        /// reader, and column 0 is skipped.
        /// </summary>
        public override string GetExceptionHashString(OleDbDataReader myReader)
        {
            StringBuilder sBuilder = new StringBuilder();
            for (int x = 1; x < myReader.FieldCount; x++)
            {
                if (myReader.GetName(x).Contains("SUBJECT") ||
                    myReader.GetName(x).Contains("DETAIL") ||
                    myReader.GetName(x).Contains("LOCATION") ||
                    myReader.GetName(x) == "START_DATE" ||
                    myReader.GetName(x) == "END_DATE" ||
                    myReader.GetName(x).Contains("ALARM_TYPE") ||
                    myReader.GetName(x).Contains("ALARM_TARGET_DATE") ||
                    myReader.GetName(x).Contains("ALARM_BEFORETARGET_VALUE") ||
                    myReader.GetName(x).Contains("ALARM_BEFORETARGET_TIME") ||
                    myReader.GetName(x).Contains("ALARM_BEFORETARGET_VALUE") ||
                    myReader.GetName(x).Contains("ALARM_VALUE") ||
                    myReader.GetName(x).Contains("ISALLDAY") ||
                    myReader.GetName(x).Contains("EXTYPE")
                    )
                {
                    if (!string.IsNullOrEmpty(myReader.GetValue(x).ToString()) && myReader.GetValue(x).ToString() != "0")
                    {
                        object val = null;
                        val = myReader.GetValue(x);

                        if (myReader.GetName(x).Contains("START_DATE") ||
                            myReader.GetName(x).Contains("END_DATE") ||
                            myReader.GetName(x).Contains("ALARM_TARGET_DATE") ||
                            myReader.GetName(x).Contains("RECURRENCE_EXPIRE_DATE")
                            )
                        {
                            DateTime temp = DateTime.MinValue;
                            if (DateTime.TryParse(val.ToString(), out temp))
                            {
                                val = temp.ToString("u");

                            }
                        }

                        if (myReader.GetName(x).Contains("DETAIL"))
                        {
                            val = SyncHelper.SimpleString(val.ToString()).Replace(" ", "");
                        }
                        sBuilder.Append(val);
                    }
                }
            }
            return HashString(sBuilder.ToString());
        }
        /// <summary>
        /// The MemDB counterpart of GetHashString: fields are taken in the order record.Fields
        /// enumerates them, names are matched case-insensitively by substring (START_DATE and
        /// END_DATE included), and null values are skipped along with empty and "0". Dates and
        /// DETAIL are normalized as on the mirror path.
        /// </summary>
        public override string GetHashString(MemDBRecord record)
        {
            StringBuilder sBuilderTest = new StringBuilder();
            StringBuilder sBuilder = new StringBuilder();
            string val = null;
            DateTime temp;

            foreach (KeyValuePair<string, object> pair in record.Fields)
            {
                if (pair.Key.ToUpper().Contains("SUBJECT") ||
                    pair.Key.ToUpper().Contains("DETAIL") ||
                    pair.Key.ToUpper().Contains("LOCATION") ||
                    pair.Key.ToUpper().Contains("START_DATE") ||
                    pair.Key.ToUpper().Contains("END_DATE") ||
                    pair.Key.ToUpper().Contains("ALARM_TYPE") ||
                    pair.Key.ToUpper().Contains("ALARM_TARGET_DATE") ||
                    pair.Key.ToUpper().Contains("ALARM_BEFORETARGET_VALUE") ||
                    pair.Key.ToUpper().Contains("ALARM_BEFORETARGET_TIME") ||
                    pair.Key.ToUpper().Contains("ALARM_BEFORETARGET_VALUE") ||
                    pair.Key.ToUpper().Contains("ALARM_VALUE") ||
                    pair.Key.ToUpper().Contains("ISALLDAY") ||
                    pair.Key.ToUpper().Contains("PRIORITY") ||
                    pair.Key.ToUpper().Contains("ALARM_TIME") ||
                    pair.Key.ToUpper().Contains("DONE_STATE") ||
                    pair.Key.ToUpper().Contains("RECURRENCE_TYPE") ||
                    pair.Key.ToUpper().Contains("RECURRENCE_EVERY") ||
                    pair.Key.ToUpper().Contains("RECURRENCE_FLAG") ||
                    pair.Key.ToUpper().Contains("RECURRENCE_EXPIRE_TYPE") ||
                    pair.Key.ToUpper().Contains("RECURRENCE_EXPIRE_DATE")
                    )
                {
                    if (pair.Value != null && !string.IsNullOrEmpty(pair.Value.ToString()) && pair.Value.ToString() != "0")
                    {
                        val = pair.Value.ToString();

                        if (pair.Key.ToUpper().Contains("START_DATE") ||
                            pair.Key.ToUpper().Contains("END_DATE") ||
                            pair.Key.ToUpper().Contains("ALARM_TARGET_DATE") ||
                            pair.Key.ToUpper().Contains("RECURRENCE_EXPIRE_DATE")
                            )
                        {
                            temp = DateTime.MinValue;
                            if (DateTime.TryParse(pair.Value.ToString(), out temp))
                            {
                                val = temp.ToString("u");
                            }
                        }

                        if (pair.Key.ToUpper().Contains("DETAIL"))
                        {
                            val = SyncHelper.SimpleString(pair.Value.ToString()).Replace(" ", "");
                        }
                        sBuilder.Append(val);
                        // sBuilderTest holds the same values labelled with their field names and
                        // only feeds the debug output below; it plays no part in the hash.
                        sBuilderTest.Append(string.Format("[{0}]:{1},", pair.Key, val));
                    }
                }
            }

            string hkeyName = RegistryManager.Root;
            // A nonzero ViewHashString value under RegistryManager.Root prints both strings; the
            // value is read on every call, so it can be switched while a sync runs.
            int hash_view = (int)Microsoft.Win32.Registry.GetValue(hkeyName, "ViewHashString", 0);
            if (hash_view != 0)
            {
                DebugPrint("[sync2-test]" + sBuilderTest.ToString(), SYNC_TYPE.common);
                DebugPrint("[sync2]" + sBuilder.ToString(), SYNC_TYPE.common);
            }
            return HashString(sBuilder.ToString());
        }

        /// <summary>
        /// Scans the mirror-database table for new and edited rows. Each non-exception row is
        /// matched to stored metadata by SUID: unknown rows get new metadata, known rows are
        /// compared by last-modification time or by a hash that includes their exception rows, and
        /// only changed ones get a new version. Rows outside the sync range are skipped before
        /// anything is stored.
        /// </summary>
        private void FindLocalChangesCUMirrorDB(int iSequence, ulong currentLocalTickCount, int iTotalCount, int iScheduleCount, DeviceDataService.Data.CalendarEnumType calType)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChangesCUMirrorDB");
            string sMirrorDBTable = _mirrorDBTableName;

            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                string query = "SELECT * FROM " + sMirrorDBTable;

                // With an account set, only that account's rows are read; the value is bound as a
                // positional parameter below.
                if (!string.IsNullOrEmpty(_sCurrentAccount))
                {
                    query += " WHERE SYNCACCOUNT = ?";
                }
                // After the first history sync, calendar scans read only rows marked
                // ITEM_MODIFY_TYPE.UNCHANGE; tasks always read every row.
                if (this.SupportSyncHistory && !this.IsFirstSyncHistory && calType != DeviceDataService.Data.CalendarEnumType.Task)
                {
                    if (query.Contains("WHERE"))
                        query += string.Format(" AND SYNC_MODIFIED_TYPE = {0}", (int)ITEM_MODIFY_TYPE.UNCHANGE);
                    else
                        query += string.Format(" WHERE SYNC_MODIFIED_TYPE = {0}", (int)ITEM_MODIFY_TYPE.UNCHANGE);
                }

                OleDbCommand command = new OleDbCommand(query, connection);
                if (!string.IsNullOrEmpty(_sCurrentAccount))
                {
                    // OleDb binds ? placeholders by position, not by name, so parameters must be
                    // added in the order their ? marks appear in the query text.
                    command.Parameters.AddWithValue("@SYNCACCOUNT", _sCurrentAccount.Trim());
                }

                connection.Open();
                OleDbDataReader reader = command.ExecuteReader();
                int iCount = 0;
                while (reader.Read())
                {
                    if (IsSyncCancel)
                    {
                        break;
                    }

                    string subject = GetItemSubject(reader);

                    // With exception support on, rows whose EXTYPE is "1" or "2" are not tracked
                    // on their own; their content reaches the metadata through their master's
                    // hash. These rows also do not advance the progress count.
                    if (!SupportRecurrenceException || reader["EXTYPE"] == null ||
                        (reader["EXTYPE"].ToString() != "1" &&
                        reader["EXTYPE"].ToString() != "2"))
                    {
                        ItemMetadata outItem;
                        if (metadataStore.TryGetItemCalendar(reader["SUID"].ToString(), out outItem) == false)
                        {
                            ItemScheduleMetadata itemMetadata = new ItemScheduleMetadata();
                            itemMetadata.Subject = subject;
                            itemMetadata.StartTime = GetStartTime(reader, calType);
                            itemMetadata.EndTime = GetEndTime(reader, calType);
                            itemMetadata.IsTombstone = false;
                            // A newly seen row gets a global id made from a random GUID and a
                            // creation version at this pass's tick; its change version starts
                            // equal to it.
                            itemMetadata.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
                            itemMetadata.CreationVersion = new SyncVersion(0, currentLocalTickCount);
                            itemMetadata.ChangeVersion = itemMetadata.CreationVersion;
                            itemMetadata.LastWriteTimeUtc = DateTime.Now;

                            // Built before the range check because the check needs the whole item,
                            // including its exception items.
                            DeviceDataService.Data.CalendarItem item = GetCalendarItemFromBuilder(reader, calType, connection, reader["SUID"].ToString());
                            itemMetadata.AlterEndTime = GetAlterEndTime(item);

                            // An out-of-range new row gets no metadata and is not counted in
                            // progress; if it later falls inside the range, a later scan finds it
                            // as new.
                            if(_rangeSync == true && SyncHelper.IsScheduleIncludeRange(_dtRangeStart, _dtRangeEnd, item)== false)
                                continue;

                            if (SupportLastModificationTime)
                            {
                                itemMetadata.LastWriteTimeUtc = item.LastModificationTime;
                            }
                            else
                            {
                                itemMetadata.Hash = GetHashString(reader);
                                // With exception support, the hashes of all other rows sharing
                                // this row's UID (of the current account, when one is set) are
                                // appended, so editing one exception changes the master's hash. A
                                // cancel stops reading those rows and leaves the hash partial.
                                if (SupportRecurrenceException && !string.IsNullOrEmpty(reader["UID"].ToString()))
                                {
                                    string sQuery = "SELECT * FROM " + sMirrorDBTable;

                                    if (!string.IsNullOrEmpty(_sCurrentAccount))
                                    {
                                        sQuery += " WHERE SYNCACCOUNT = ?";
                                    }
                                    if (sQuery.Contains("WHERE"))
                                    {
                                        // The row's ID is written into the SQL text, while the
                                        // account and UID go in as parameters, account first,
                                        // matching the order of the ? marks.
                                        sQuery += string.Format(" AND NOT ID = {0} AND UID = ?", reader["ID"].ToString());
                                    }
                                    else
                                    {
                                        sQuery += string.Format(" WHERE NOT ID = {0} AND UID = ?", reader["ID"].ToString());
                                    }
                                    OleDbCommand sCommand = new OleDbCommand(sQuery, connection);
                                    if (!string.IsNullOrEmpty(_sCurrentAccount))
                                    {
                                        sCommand.Parameters.AddWithValue("@SYNCACCOUNT", _sCurrentAccount.Trim());
                                    }
                                    sCommand.Parameters.AddWithValue("@UID", reader["UID"].ToString());
                                    OleDbDataReader sReader = sCommand.ExecuteReader();
                                    while (sReader.Read())
                                    {
                                        if (IsSyncCancel)
                                        {
                                            break;
                                        }

                                        itemMetadata.Hash = itemMetadata.Hash + GetExceptionHashString(sReader);
                                    }
                                }
                            }
                            itemMetadata.Suid = reader["SUID"].ToString();

                            // The built item, with its exceptions, is kept as ItemOldData;
                            // CheckDuplicate, LoadChangeData and the delete helpers later read it.
                            itemMetadata.ItemOldData = item;
                            metadataStore.SetItemInfo(itemMetadata);
                        }
                        else
                        {
                            // The row is rebuilt here only for the range check; the stored
                            // ItemOldData of a known item is not replaced.
                            DeviceDataService.Data.CalendarItem item = GetCalendarItemFromBuilder(reader, calType, connection, reader["SUID"].ToString());
                            if (_rangeSync == true && SyncHelper.IsScheduleIncludeRange(_dtRangeStart, _dtRangeEnd, item) == false)
                                continue;

                            // In last-modification mode sHash stays empty, and a changed item then
                            // gets an empty Hash.
                            string sHash = string.Empty;
                            if (!SupportLastModificationTime)
                            {
                                sHash = GetHashString(reader);
                                if (SupportRecurrenceException && !string.IsNullOrEmpty(reader["UID"].ToString()))
                                {
                                    string sQuery = "SELECT * FROM " + sMirrorDBTable;

                                    if (!string.IsNullOrEmpty(_sCurrentAccount))
                                    {
                                        sQuery += " WHERE SYNCACCOUNT = ?";
                                    }
                                    if (sQuery.Contains("WHERE"))
                                    {
                                        sQuery += string.Format(" AND NOT ID = {0} AND UID = ?", reader["ID"].ToString());
                                    }
                                    else
                                    {
                                        sQuery += string.Format(" WHERE NOT ID = {0} AND UID = ?", reader["ID"].ToString());
                                    }
                                    OleDbCommand sCommand = new OleDbCommand(sQuery, connection);
                                    if (!string.IsNullOrEmpty(_sCurrentAccount))
                                    {
                                        sCommand.Parameters.AddWithValue("@SYNCACCOUNT", _sCurrentAccount.Trim());
                                    }
                                    sCommand.Parameters.AddWithValue("@UID", reader["UID"].ToString());
                                    OleDbDataReader sReader = sCommand.ExecuteReader();
                                    while (sReader.Read())
                                    {
                                        if (IsSyncCancel)
                                        {
                                            break;
                                        }

                                        sHash = sHash + GetExceptionHashString(sReader);
                                    }
                                }
                            }
                            bool bFlag = false;
                            if (SupportLastModificationTime)
                            {
                                // bFlag true means unchanged. An empty timestamp or the
                                // LASTMODIFIEDTIME_UNCHANGE value both count as unchanged;
                                // otherwise the row changed when its time differs from the stored
                                // LastWriteTimeUtc. The cast requires the column to hold a
                                // DateTime.
                                if (string.IsNullOrEmpty(reader[LastModificationField].ToString()))
                                {
                                    bFlag = true;
                                }
                                else if ((DateTime)reader[LastModificationField] == LASTMODIFIEDTIME_UNCHANGE)
                                {
                                    bFlag = true;
                                }
                                else
                                {

                                    bFlag = ((DateTime)reader[LastModificationField] == ((ItemScheduleMetadata)outItem).LastWriteTimeUtc) ? true : false;
                                }
                            }
                            else
                            {
                                bFlag = sHash.Equals((outItem as ItemScheduleMetadata).Hash);
                            }

                            // A changed row gets a new version at this pass's tick, the device
                            // time (or now, in hash mode), the new hash and a refreshed alternate
                            // end time, and is saved at once.
                            if (!bFlag)
                            {
                                (outItem as ItemScheduleMetadata).ChangeVersion = new SyncVersion(0, currentLocalTickCount);
                                if (SupportLastModificationTime)
                                {
                                    (outItem as ItemScheduleMetadata).LastWriteTimeUtc = (DateTime)reader[LastModificationField];
                                }
                                else
                                {
                                    (outItem as ItemScheduleMetadata).LastWriteTimeUtc = DateTime.Now;
                                }
                                (outItem as ItemScheduleMetadata).Hash = sHash;
                                (outItem as ItemScheduleMetadata).AlterEndTime = GetAlterEndTime(item);
                                metadataStore.SetItemInfo(outItem as ItemScheduleMetadata);
                            }
                        }

                        // Counts only rows that reached the metadata comparison; skipped exception
                        // and out-of-range rows leave iCount and the progress event untouched.
                        iCount = iCount + 1;
                        ProgressEventArgs eventArgs = new ProgressEventArgs(iCount, iTotalCount, iSequence);
                        CallFindLocalChangeEvent(eventArgs);
                    }
                }
                reader.Close();
            }
            SetLastProcessMethodInfo("End : FindLocalChangesCUMirrorDB");
        }

        /// <summary>
        /// Walks the whole MemDB table once and records every exception record under its UID in
        /// _exDateList. It moves the table's record cursor, which is why FindLocalChangeCUFromMemDB
        /// calls it before starting its own scan with LoadFirstRecord. An error on one record is
        /// logged and the walk goes on to the next.
        /// </summary>
        private void ExtractExceptionDate()
        {
            MemDBTable table = _dataProvider.GetMemDBTable(_mirrorDBTableName);
            MemDBRecord record = table.LoadFirstRecord();
            if (record != null)
            {
                while (record != null)
                {
                    try
                    {
                        // Without exception support nothing is collected, so no exception data
                        // reaches hashes or ExItems on the MemDB path.
                        if (SupportRecurrenceException && record.GetField("EXTYPE") != null)
                        {
                            if ((record.GetField("EXTYPE")).ToString() == "1" ||
                        (record.GetField("EXTYPE")).ToString() == "2")
                            {
                                List<object> lst;
                                object uid = record.GetField("UID");
                                // The first exception seen for a UID creates its list; later ones
                                // are appended in table order.
                                if (!_exDateList.TryGetValue(uid, out lst))
                                {
                                    lst = new List<object>();
                                    lst.Add(record);
                                    _exDateList.Add(uid, lst);
                                }
                                else
                                {
                                    lst.Add(record);
                                }
                            }
                        }
                    }
                    catch (Exception m)
                    {
                        DebugPrint("[exception] Make _exDateList Part" + m.ToString(), SYNC_TYPE.Outlook_Schedule);
                    }

                    record = table.LoadNextRecord();
                }
            }
        }
        /// <summary>
        /// The MemDB counterpart of FindLocalChangesCUMirrorDB, used for calendar events. It first
        /// builds _exDateList, then walks the table, skipping exception records, other accounts'
        /// records and, after the first history sync, records whose SYNC_MODIFIED_TYPE is not "0".
        /// Remaining records are matched by SUID and compared by timestamp or hash as on the mirror
        /// path. currentLocalTickCount is passed by reference but only read.
        /// </summary>
        private void FindLocalChangeCUFromMemDB(int iSequence, ref ulong currentLocalTickCount, DeviceDataService.Data.CalendarEnumType calType)
        {
            DebugPrint("FindLocalChangeFromMemDB", SYNC_TYPE.common);
            SetLastProcessMethodInfo("Begin : FindLocalChangeCUFromMemDB");
            MemDBTable table = _dataProvider.GetMemDBTable(_mirrorDBTableName);
            int iTotalCount = GetLocalItemCountAtMemDB(_mirrorDBTableName);

            // Replaces the count FindLocalChanges stored, so the capacity check uses the MemDB
            // table's own count.
            PhonePrevItemCount = iTotalCount;

            ExtractExceptionDate();

            MemDBRecord record = table.LoadFirstRecord();
            int iCount = 0;
            if (record != null)
            {

                while (record != null)
                {
                    if (IsSyncCancel)
                    {
                        break;
                    }

                    try
                    {
                        if (SupportRecurrenceException && record.GetField("EXTYPE") != null)
                        {
                            if ((record.GetField("EXTYPE")).ToString() == "1" ||
                        (record.GetField("EXTYPE")).ToString() == "2")
                            {
                                // Every skip must load the next record before continue; otherwise
                                // the loop would handle the same record forever.
                                record = table.LoadNextRecord();
                                continue;
                            }
                        }
                    }
                    catch (Exception m)
                    {
                        // A failure while reading EXTYPE is only logged, and the record is then
                        // processed as an ordinary one.
                        DebugPrint("[exception] " + m.ToString(), SYNC_TYPE.Outlook_Schedule);
                    }
                    if (!string.IsNullOrEmpty(_sCurrentAccount) && record.GetField("SYNCACCOUNT").ToString() != _sCurrentAccount.Trim())
                    {
                        record = table.LoadNextRecord();
                        continue;
                    }
                    // A missing SYNC_MODIFIED_TYPE counts as unchanged; any value other than "0"
                    // skips the record.
                    if (this.SupportSyncHistory && !this.IsFirstSyncHistory && record.GetField("SYNC_MODIFIED_TYPE") != null && record.GetField("SYNC_MODIFIED_TYPE").ToString() != "0")
                    {
                        record = table.LoadNextRecord();
                        continue;
                    }
                    string subject = GetItemSubject(record);

                    ItemMetadata outItem;
                    if (metadataStore.TryGetItemCalendar(record.GetField("SUID").ToString(), out outItem) == false)
                    {
                        ItemScheduleMetadata itemMetadata = new ItemScheduleMetadata();
                        itemMetadata.Subject = subject;
                        // The MemDB readers take START_DATE and END_DATE as DateTime values
                        // directly, with no task fallback date.
                        itemMetadata.StartTime = GetStartTime(record);
                        itemMetadata.EndTime = GetEndTime(record);
                        itemMetadata.IsTombstone = false;
                        itemMetadata.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
                        itemMetadata.CreationVersion = new SyncVersion(0, currentLocalTickCount);
                        itemMetadata.ChangeVersion = itemMetadata.CreationVersion;
                        itemMetadata.LastWriteTimeUtc = DateTime.Now;

                        // Built through GetCalendarItemFromBuilder, so the item carries its
                        // exceptions from _exDateList.
                        CalendarItem item = GetCalendarItemFromBuilder(record, calType);
                        itemMetadata.AlterEndTime = GetAlterEndTime(item);

                        if (_rangeSync == true && SyncHelper.IsScheduleIncludeRange(_dtRangeStart, _dtRangeEnd, item) == false)
                        {
                            record = table.LoadNextRecord();
                            continue;
                        }

                        if (SupportLastModificationTime)
                        {
                            itemMetadata.LastWriteTimeUtc = item.LastModificationTime;
                        }
                        else
                        {
                            itemMetadata.Hash = GetHashString(record);
                            if (SupportRecurrenceException && !string.IsNullOrEmpty(record.GetField("UID").ToString()))
                            {
                                if (!string.IsNullOrEmpty(_sCurrentAccount) && record.GetField("SYNCACCOUNT").ToString() != _sCurrentAccount.Trim())
                                {
                                    record = table.LoadNextRecord();
                                    continue;
                                }

                                object uid = record.GetField("UID");
                                List<object> lstEx;
                                // Each exception record for this UID adds its hash to the
                                // master's, in the order ExtractExceptionDate met them.
                                if (_exDateList.TryGetValue(uid, out lstEx))
                                {
                                    foreach (MemDBRecord lst in lstEx)
                                    {
                                        itemMetadata.Hash = itemMetadata.Hash + GetExceptionHashString(lst);
                                    }
                                }
                            }
                        }

                        itemMetadata.Suid = record.GetField("SUID").ToString();
                        itemMetadata.ItemOldData = item;

                        metadataStore.SetItemInfo(itemMetadata);
                    }
                    else
                    {
                        // For known records the item is made directly by _sqlBuilder, without
                        // exception items or the task end-date trim, and serves only the range
                        // check.
                        DeviceDataService.Data.CalendarItem scheduleData = _sqlBuilder.GetCalendarItem(record, calType);
                        if (_rangeSync == true && SyncHelper.IsScheduleIncludeRange(_dtRangeStart, _dtRangeEnd, scheduleData) == false)
                        {
                            record = table.LoadNextRecord();
                            continue;
                        }

                        string sHash = string.Empty;
                        if (!SupportLastModificationTime)
                        {
                            sHash = GetHashString(record);
                            if (!string.IsNullOrEmpty(_sCurrentAccount) && record.GetField("SYNCACCOUNT").ToString() != _sCurrentAccount.Trim())
                            {
                                record = table.LoadNextRecord();
                                continue;
                            }

                            // Unlike the new-record branch this does not test
                            // SupportRecurrenceException, but _exDateList only has entries when
                            // exception support was on during ExtractExceptionDate, so the result
                            // is the same.
                            object uid = record.GetField("UID");
                            List<object> lstEx;
                            if (_exDateList.TryGetValue(uid, out lstEx))
                            {
                                foreach (MemDBRecord lst in lstEx)
                                {
                                    sHash = sHash + GetExceptionHashString(lst);
                                }
                            }
                        }
                        bool bFlag = false;
                        if (SupportLastModificationTime)
                        {
                            if (string.IsNullOrEmpty(record.GetField(LastModificationField).ToString()))
                            {
                                bFlag = true;
                            }
                            else if ((DateTime)record.GetField(LastModificationField) == LASTMODIFIEDTIME_UNCHANGE)
                            {
                                bFlag = true;
                            }
                            else
                            {
                                bFlag = ((DateTime)record.GetField(LastModificationField) == ((ItemScheduleMetadata)outItem).LastWriteTimeUtc) ? true : false;
                            }
                        }
                        else
                        {
                            bFlag = sHash.Equals((outItem as ItemScheduleMetadata).Hash);
                        }

                        if (!bFlag)
                        {
                            (outItem as ItemScheduleMetadata).ChangeVersion = new SyncVersion(0, currentLocalTickCount);
                            // The stored time falls back to now when the field is missing or
                            // empty, instead of failing the cast.
                            if (SupportLastModificationTime && record.GetField(LastModificationField) != null && !string.IsNullOrEmpty(record.GetField(LastModificationField).ToString()))
                            {
                                (outItem as ItemScheduleMetadata).LastWriteTimeUtc = (DateTime)record.GetField(LastModificationField);
                            }
                            else
                            {
                                (outItem as ItemScheduleMetadata).LastWriteTimeUtc = DateTime.Now;
                            }
                            (outItem as ItemScheduleMetadata).Hash = sHash;
                            metadataStore.SetItemInfo(outItem as ItemScheduleMetadata);
                        }
                    }

                    iCount = iCount + 1;
                    ProgressEventArgs eventArgs = new ProgressEventArgs(iCount, iTotalCount, iSequence);
                    CallFindLocalChangeEvent(eventArgs);

                    record = table.LoadNextRecord();
                }
            }
            // A closing (0, 0) progress event follows the scan, whether it finished or was
            // cancelled.
            ProgressEventArgs eventArgs1 = new ProgressEventArgs(0, 0, iSequence);
            CallFindLocalChangeEvent(eventArgs1);
            SetLastProcessMethodInfo("End : FindLocalChangeCUFromMemDB");
        }

        /// <summary>
        /// Wraps the MemDB record for the item's SUID, with its exception items, in a
        /// TransferScheduleMechanism that also carries the stored subject, times and old data. A
        /// SUID that is not an unsigned integer gives null, and a missing record returns the
        /// transferMechanism argument unchanged, which the caller passes as null.
        /// </summary>
        private TransferScheduleMechanism LoadChangeDataFromMemDB(ItemMetadata item, ItemScheduleMetadata itemLocal, TransferScheduleMechanism transferMechanism, DeviceDataService.Data.CalendarEnumType calType)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeDataFromMemDB");
            MemDBTable table = _dataProvider.GetMemDBTable(_mirrorDBTableName);

            uint suid = 0;
            if (!uint.TryParse(item.Suid, out suid))
            {
                return null;
            }

            MemDBRecord record = table.GetRecordBySuid(suid);

            if (record != null)
            {
                CalendarItem data = GetCalendarItemFromBuilder(record, calType);

                transferMechanism = new TransferScheduleMechanism(data, itemLocal.Subject, itemLocal.StartTime, itemLocal.EndTime, itemLocal.AlterEndTime);
                transferMechanism.OldSchedule = itemLocal.ItemOldData;
            }
            SetLastProcessMethodInfo("End : LoadChangeDataFromMemDB");
            return transferMechanism;
        }

        /// <summary>
        /// Builds a CalendarItem from the current mirror row and, with exception support, attaches
        /// every other row sharing its UID as ExItems, read through a second reader on the same
        /// open connection. In task mode the end time is cut to midnight of its day. A failure
        /// while loading exceptions is logged and the item is returned with whatever exceptions
        /// were read.
        /// </summary>
        private CalendarItem GetCalendarItemFromBuilder(OleDbDataReader myDataReader, DeviceDataService.Data.CalendarEnumType calType, OleDbConnection connection, string Suid)
        {
            CalendarItem checkData = _sqlBuilder.GetCalendarItem(myDataReader, calType);
            if (_IsTask)
                checkData.EndTime = new DateTime(checkData.EndTime.Year, checkData.EndTime.Month, checkData.EndTime.Day);

            try
            {
                // A null UID passes this check and is queried as an empty string; an empty UID
                // skips the exception lookup.
                if (checkData.UID != string.Empty && (SupportRecurrenceException))
                {
                    // Here exception rows are told apart from the master by SUID, whereas the
                    // scans exclude the master by ID.
                    string query = string.Format("SELECT * FROM {0} WHERE UID = ? AND NOT SUID = {1}", _mirrorDBTableName, Suid);
                    OleDbCommand command = new OleDbCommand(query, connection);
                    command.Parameters.AddWithValue("@UID", checkData.UID ?? string.Empty);
                    OleDbDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        CalendarItem exItem = _sqlBuilder.GetCalendarItem(reader, calType);
                        if (checkData.ExItems == null)
                            checkData.ExItems = new List<CalendarItem>();
                        checkData.ExItems.Add(exItem);
                    }
                    reader.Close();
                }
            }
            catch (Exception k)
            {
                DebugPrint("[exception] " + k.ToString(), SYNC_TYPE.Outlook_Schedule);
            }

            return checkData;
        }

        /// <summary>
        /// The MemDB counterpart: exception items come from _exDateList rather than a query, so
        /// they are only present after FindLocalChangeCUFromMemDB has run ExtractExceptionDate on
        /// this instance.
        /// </summary>
        private CalendarItem GetCalendarItemFromBuilder(MemDBRecord record, DeviceDataService.Data.CalendarEnumType calType)
        {
            CalendarItem checkData = _sqlBuilder.GetCalendarItem(record, calType);
            if (_IsTask)
                checkData.EndTime = new DateTime(checkData.EndTime.Year, checkData.EndTime.Month, checkData.EndTime.Day);

            try
            {
                if (checkData.UID != string.Empty && (SupportRecurrenceException))
                {
                    object uid = record.GetField("UID");
                    List<object> lstEx;
                    if (_exDateList.TryGetValue(uid, out lstEx))
                    {
                        foreach (MemDBRecord entry in lstEx)
                        {
                            CalendarItem exItem = _sqlBuilder.GetCalendarItem(entry, calType);
                            if (checkData.ExItems == null)
                                checkData.ExItems = new List<CalendarItem>();
                            checkData.ExItems.Add(exItem);
                        }
                    }
                }
            }
            catch (Exception k)
            {
                DebugPrint("[exception] " + k.ToString(), SYNC_TYPE.Outlook_Schedule);
            }

            return checkData;
        }

        /// <summary>
        /// Mirror-database counterpart of LoadChangeDataFromMemDB; the SUID goes into the SQL text,
        /// and no matching row leaves the result null.
        /// </summary>
        private TransferScheduleMechanism LoadChangeDataFromMirrorDB(ItemMetadata item, ItemScheduleMetadata itemLocal, TransferScheduleMechanism transferMechanism, DeviceDataService.Data.CalendarEnumType calType)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeDataFromMirrorDB");
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                string query = string.Format("SELECT TOP 1 * FROM {0} WHERE SUID = {1}", _mirrorDBTableName, item.Suid);
                OleDbCommand command = new OleDbCommand(query, connection);

                connection.Open();
                OleDbDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    CalendarItem data = GetCalendarItemFromBuilder(reader, calType, connection, item.Suid);

                    transferMechanism = new TransferScheduleMechanism(data, itemLocal.Subject, itemLocal.StartTime, itemLocal.EndTime, itemLocal.AlterEndTime);
                    transferMechanism.OldSchedule = itemLocal.ItemOldData;
                }

                reader.Close();
            }
            SetLastProcessMethodInfo("End : LoadChangeDataFromMirrorDB");
            return transferMechanism;
        }

        /// <summary>
        /// Writes a merged calendar item back to MemDB and tells the phone. UpdateData returning -1
        /// aborts with nothing sent; otherwise the metadata is pointed at the record's LUID,
        /// exception items are written with UpdateData, and one Update (with Inserts for the
        /// exceptions) is sent at once or queued. Only a found record adds to _requestCount.
        /// </summary>
        private void ApplyChangeDataMergeFromMemDB(ItemMetadata item, CalendarItem updatedData)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataMergeFromMemDB");
            int pb_id = _sqlBuilder.UpdateData(null, updatedData, item.Suid, _dataProvider);
            if (pb_id == -1)
            {
                return;
            }

            MemDBTable table = _dataProvider.GetMemDBTable(_mirrorDBTableName);

            uint uiSUID = 0;
            if (!uint.TryParse(item.Suid, out uiSUID))
            {
                return;
            }

            MemDBRecord record = table.GetRecordBySuid(uiSUID);

            if (record != null)
            {
                // From here the metadata carries UnknownUri as its SUID and names the device
                // record through InsertID.
                item.Suid = UnknownUri;

                item.InsertID = record.LUID.ToString();

                List<string> ExException = new List<string>();
                if ((updatedData).ExItems != null && SupportRecurrenceException)
                {
                    string recordId = record.GetField("ID") as string;
                    string uid = record.GetField("UID") as string;
                    foreach (CalendarItem ex in (updatedData).ExItems)
                    {
                        // Exception-kind items are written as they are; other exception items are
                        // first cut to the device's field lengths by GetAdjustedItem.
                        if (ex.ExType == RecurrenceExcptionType.Exception)
                        {
                            int exId = _sqlBuilder.UpdateData(null, ex, ex.SUID.ToString(), _dataProvider);
                            ExException.Add(exId.ToString());
                        }
                        else
                        {
                            int exId = _sqlBuilder.UpdateData(null, ex.GetAdjustedItem(_dicItemMaxLengthInfo), ex.SUID.ToString(), _dataProvider);
                            ExException.Add(exId.ToString());
                        }

                    }
                }
                
                // With direct send each action goes to the phone now and OnDeviceResponse handles
                // the reply; otherwise actions are kept for later.
                if (SupportDirectSendAction)
                {
                    this.SendActionToPhoneImmediately(PhoneActionType.Update, (uint)record.LUID, this.OnDeviceResponse);
                    // Tasks never send actions for exception rows, even when some were written.
                    if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                    {
                        foreach (string exId in ExException)
                        {
                            this.SendActionToPhoneImmediately(PhoneActionType.Insert, (uint)int.Parse(exId), this.OnDeviceResponse);
                        }
                    }
                }
                else
                {
                    // When exceptions were written, the Update and its Inserts go together through
                    // SendAction2Phone_recurException instead of the buffer; a lone Update is
                    // added to phoneActionBuffer.
                    if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                    {
                        List<PhoneActionArgs> actionList = new System.Collections.Generic.List<PhoneActionArgs>();
                        actionList.Add(new PhoneActionArgs(PhoneActionType.Update, (uint)record.LUID));
                        foreach (string exId in ExException)
                        {
                            actionList.Add(new PhoneActionArgs(PhoneActionType.Insert, (uint)int.Parse(exId)));
                        }
                        this.SendAction2Phone_recurException(actionList);
                    }
                    else
                    {
                        phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (uint)record.LUID));
                    }
                }
                // One request is counted per merged item, however many exception actions went with
                // it.
                _requestCount++;
               
            }
            SetLastProcessMethodInfo("End : ApplyChangeDataMergeFromMemDB");
            return;
        }

        /// <summary>
        /// Mirror-database counterpart of the MemDB merge. The adjusted item is written with
        /// UpdateData (a -1 result only sets ErrorReason), the row's ID is looked up by SUID,
        /// existing exception rows for the UID are deleted and ExItems inserted again, and one
        /// Update plus an Insert per exception row is sent or buffered. Errors after the update are
        /// only traced.
        /// </summary>
        private void ApplyChangeDataMergeFromMirrorDB(ItemMetadata item, CalendarItem updatedData, DeviceDataService.Data.CalendarEnumType calType)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataMergeFromMirrorDB");
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {

                connection.Open();

                if (_sqlBuilder.UpdateData(connection, updatedData.GetAdjustedItem(_dicItemMaxLengthInfo), item.Suid, _dataProvider) == -1)
                {
                    ErrorReason = Error_Reason.OTHERERROR;
                }

                string sQuery = string.Format("SELECT ID FROM {0} where SUID={1}", _mirrorDBTableName, item.Suid);
                OleDbCommand sCommand = new OleDbCommand(sQuery, connection);
                try
                {
                    OleDbDataReader reader = sCommand.ExecuteReader();
                    if (reader.Read())
                    {
                        string id = reader["ID"].ToString();
                        item.Suid = UnknownUri;
                        item.InsertID = id;

                        List<string> ExException = new List<string>();
                        if (updatedData.ExItems != null && SupportRecurrenceException)
                        {
                            // Every other row with the same UID is removed first, so the exception
                            // set on the device becomes exactly updatedData.ExItems; the new rows'
                            // IDs are then read back by UID.
                            string sDeleteQuery = string.Format("DELETE FROM {0} WHERE NOT ID = {1} AND UID = ?", _mirrorDBTableName, id);
                            OleDbCommand deleteCommand = new OleDbCommand(sDeleteQuery, connection);
                            deleteCommand.Parameters.AddWithValue("@UID", updatedData.UID ?? string.Empty);
                            deleteCommand.ExecuteNonQuery();

                            foreach (CalendarItem ex in updatedData.ExItems)
                            {
                                _sqlBuilder.InsertData(connection, ex.GetAdjustedItem(_dicItemMaxLengthInfo), _dataProvider, "");
                            }

                            string exQuery = string.Format("SELECT ID FROM {0} WHERE NOT ID = {1} AND UID = ?", _mirrorDBTableName, id);

                            OleDbCommand exCommand = new OleDbCommand(exQuery, connection);
                            exCommand.Parameters.AddWithValue("@UID", updatedData.UID ?? string.Empty);
                            OleDbDataReader readerEx = exCommand.ExecuteReader();
                            while (readerEx.Read())
                            {
                                ExException.Add(readerEx["ID"].ToString());
                            }
                        }
                        if (SupportDirectSendAction)
                        {
                            this.SendActionToPhoneImmediately(PhoneActionType.Update, (uint)int.Parse(id), this.OnDeviceResponse);
                            if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                            {
                                foreach (string exId in ExException)
                                {
                                    this.SendActionToPhoneImmediately(PhoneActionType.Insert, (uint)int.Parse(exId), this.OnDeviceResponse);
                                }
                            }
                        }
                        else
                        {
                            // Unlike the MemDB merge, the buffered case queues the Update and each
                            // exception Insert separately in phoneActionBuffer.
                            phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (uint)int.Parse(id)));
                            if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                            {
                                foreach (string exId in ExException)
                                {
                                    phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Insert, (uint)int.Parse(exId)));
                                }
                            }
                        }
                        _requestCount++;
                    }
                    reader.Close();
                }
                catch (Exception m)
                {
                    System.Diagnostics.Trace.WriteLine(m.Message);
                }
            }
            SetLastProcessMethodInfo("End : ApplyChangeDataMergeFromMirrorDB");
        }

        /// <summary>
        /// Copies into updatedData, from the incoming schedule, exactly the fields named by the
        /// keys of srcDic; the dictionary's values are not used. AlarmValue copies both
        /// AlarmMinutes and AlarmType, and Category maps to Type. For example, keys Subject and
        /// AlarmValue change Subject, AlarmMinutes and AlarmType and leave every other device field
        /// as it was. Unknown keys are ignored.
        /// </summary>
        private void GetCalendarItemFromDiffDic(Dictionary<string, string> srcDic, CalendarItem updatedData, TransferScheduleMechanism data)
        {
            foreach (KeyValuePair<string, string> pair in srcDic)
            {
                if (pair.Key == "Subject")
                { updatedData.Subject = data.Schedule.Subject; }
                else if (pair.Key == "Detail")
                { updatedData.Detail = data.Schedule.Detail; }
                else if (pair.Key == "Location")
                { updatedData.Location = data.Schedule.Location; }
                else if (pair.Key == "StartTime")
                { updatedData.StartTime = data.Schedule.StartTime; }
                else if (pair.Key == "EndTime")
                { updatedData.EndTime = data.Schedule.EndTime; }
                else if (pair.Key == "AlarmValue")
                {
                    updatedData.AlarmMinutes = data.Schedule.AlarmMinutes;
                    updatedData.AlarmType = data.Schedule.AlarmType;
                }
                else if (pair.Key == "Category")
                { updatedData.Type = data.Schedule.Type; }
                else if (pair.Key == "IsAllDay")
                { updatedData.IsAllDay = data.Schedule.IsAllDay; }
                else if (pair.Key == "Status")
                { updatedData.Status = data.Schedule.Status; }
                else if (pair.Key == "Sensitivity")
                { updatedData.Sensitivity = data.Schedule.Sensitivity; }
                else if (pair.Key == "RecurrenceEvery")
                { updatedData.RecurrenceEvery = data.Schedule.RecurrenceEvery; }
                else if (pair.Key == "RecurrenceExpireDate")
                { updatedData.RecurrenceExpireDate = data.Schedule.RecurrenceExpireDate; }
                else if (pair.Key == "RecurrenceExpireType")
                { updatedData.RecurrenceExpireType = data.Schedule.RecurrenceExpireType; }
                else if (pair.Key == "RecurrenceFlag")
                { updatedData.RecurrenceFlag = data.Schedule.RecurrenceFlag; }
                else if (pair.Key == "RecurrenceStartDate")
                { updatedData.RecurrenceStartDate = data.Schedule.RecurrenceStartDate; }
                else if (pair.Key == "RecurrenceType")
                { updatedData.RecurrenceType = data.Schedule.RecurrenceType; }
                else if (pair.Key == "RecurrenceExpireType")
                { updatedData.RecurrenceExpireType = data.Schedule.RecurrenceExpireType; }
            }
        }
        /// <summary>
        /// MemDB counterpart of GetItemSubject(OleDbDataReader), with the same SUBJECT-or-DETAIL
        /// choice.
        /// </summary>
        private string GetItemSubject(MemDBRecord reader)
        {
            if (_isSupportSubjectField)
            {
                return reader.GetField("SUBJECT").ToString();
            }
            else
            {
                return reader.GetField("DETAIL").ToString();
            }
        }
        /// <summary>
        /// The field must hold a DateTime; it is formatted to whole seconds and parsed back, so a
        /// time of 10:15:30.500 comes back as 10:15:30 with DateTimeKind.Unspecified.
        /// </summary>
        private DateTime GetStartTime(MemDBRecord reader)
        {
            DateTime time;
            if (DateTime.TryParse(((DateTime)reader.GetField("START_DATE")).ToString("yyyy-MM-dd HH:mm:ss"), out time))
            {
                return time;
            }
            else
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Same whole-second round trip as GetStartTime(MemDBRecord), applied to END_DATE.
        /// </summary>
        private DateTime GetEndTime(MemDBRecord reader)
        {
            DateTime time;
            if (DateTime.TryParse(((DateTime)reader.GetField("END_DATE")).ToString("yyyy-MM-dd HH:mm:ss"), out time))
            {
                return time;
            }
            else
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Creates or updates a row in the mirror database and sends or queues the phone action.
        /// Create checks device capacity, inserts the adjusted item, takes the highest ID as the
        /// new row, inserts its exception rows and sends an Insert. Update writes the row, or
        /// inserts it under its SUID when needed, rewrites the exception rows and sends an Update.
        /// Either way the metadata ends up with UnknownUri as SUID and the row ID as InsertID.
        /// </summary>
        private void ApplyChangeDataCUFromMirrorDB(SaveChangeAction saveAction, ItemMetadata item, TransferScheduleMechanism data, object updatedData, DeviceDataService.Data.CalendarEnumType calType)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataCUFromMirrorDB");
            if (item == null)
            {
                return;
            }

            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                connection.Open();
                // These are set before anything is written, so they stay on the metadata even when
                // the method returns early below.
                item.Hash = "TempHash";
                item.MappedItem = true;
                (item as ItemScheduleMetadata).ItemOldData = (CalendarItem)updatedData;
                if (saveAction == SaveChangeAction.Create)
                {
                    // The device is full when the rows counted at scan time plus rows added this
                    // sync reach PhoneMaxItemCount; for example, 498 existing plus 2 added against
                    // a limit of 500 stops the create, and the item is tombstoned instead of
                    // written.
                    if (PhonePrevItemCount + PhoneRealAddedCount >= PhoneMaxItemCount)
                    {
                        item.IsTombstone = true;
                        return;
                    }

                    // updatedData is data.Schedule (see ApplyChangeData), so the account name set
                    // here is part of the inserted row.
                    data.Schedule.SyncAccountName = _sCurrentAccount;
                    if (_sqlBuilder.InsertData(connection, ((CalendarItem)updatedData).GetAdjustedItem(_dicItemMaxLengthInfo), _dataProvider, "") == -1)
                    {
                        item.IsTombstone = true;
                        ErrorReason = Error_Reason.OTHERERROR;
                        return;
                    }
                    // The new row is taken to be the one with the highest ID in the table.
                    string sQuery = string.Format("SELECT MAX(ID) AS ID FROM {0}", _mirrorDBTableName);
                    OleDbCommand sCommand = new OleDbCommand(sQuery, connection);
                    try
                    {
                        OleDbDataReader reader = sCommand.ExecuteReader();
                        if (reader.Read())
                        {
                            string id = reader["ID"].ToString();
                            DebugPrint(string.Format("New Schedule ID = {0}", id), SYNC_TYPE.common);
                            item.InsertID = id;
                            item.Suid = UnknownUri;

                            if (SupportLastModificationTime)
                            {
                                item.LastWriteTimeUtc = data.Schedule.LastModificationTime;
                            }
                            else
                            {
                                item.LastWriteTimeUtc = DateTime.Now;
                            }

                            List<string> ExException = new List<string>();

                            if ((updatedData as CalendarItem).ExItems != null && SupportRecurrenceException)
                            {
                                foreach (CalendarItem ex in (updatedData as CalendarItem).ExItems)
                                {
                                    // Exception-kind items are inserted without GetAdjustedItem,
                                    // as in the MemDB helpers.
                                    if(ex.ExType == RecurrenceExcptionType.Exception)
                                        _sqlBuilder.InsertData(connection, ex, _dataProvider, "");
                                    else
                                        _sqlBuilder.InsertData(connection, ex.GetAdjustedItem(_dicItemMaxLengthInfo), _dataProvider, "");
                                }

                                // IDs of all rows sharing the UID, other than the master, become
                                // Insert actions below.
                                string exQuery = string.Format("SELECT ID FROM {0} WHERE NOT ID = {1} AND UID = ?", _mirrorDBTableName, id);
                                OleDbCommand exCommand = new OleDbCommand(exQuery, connection);
                                exCommand.Parameters.AddWithValue("@UID", (updatedData as CalendarItem).UID ?? string.Empty);
                                OleDbDataReader readerEx = exCommand.ExecuteReader();
                                while (readerEx.Read())
                                {
                                    ExException.Add(readerEx["ID"].ToString());
                                }
                            }
                            if (SupportDirectSendAction)
                            {
                                SendActionToPhoneImmediately(PhoneActionType.Insert, (uint)int.Parse(id), this.OnDeviceResponse);
                                if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                                {
                                    foreach (string exId in ExException)
                                    {
                                        SendActionToPhoneImmediately(PhoneActionType.Insert, (uint)int.Parse(exId), this.OnDeviceResponse);
                                    }
                                }
                            }
                            else
                            {
                                if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                                {
                                    List<PhoneActionArgs> actionList = new System.Collections.Generic.List<PhoneActionArgs>();
                                    actionList.Add(new PhoneActionArgs(PhoneActionType.Insert, (uint)int.Parse(id)));
                                    foreach (string exId in ExException)
                                    {
                                        actionList.Add(new PhoneActionArgs(PhoneActionType.Insert, (uint)int.Parse(exId)));
                                    }
                                    this.SendAction2Phone_recurException(actionList);
                                    // This decrement and the increment below leave _requestCount
                                    // unchanged for a grouped send, while a direct or buffered
                                    // Insert adds one.
                                    _requestCount--;
                                }
                                else
                                {
                                    phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Insert, (uint)int.Parse(id)));
                                }
                            }
                            _requestCount++;
                            // Counts this create toward the capacity check made before the next
                            // create.
                            PhoneRealAddedCount++;
                        }

                        reader.Close();
                    }
                    catch (Exception n)
                    {
                        DebugPrint(n.ToString(), SYNC_TYPE.Outlook_Schedule);
                    }
                }
                else
                {
                    (updatedData as DeviceDataService.Data.CalendarItem).CalendarType = calType;

                    bool needInsert = false;
                    //if target underrange save
                    CalendarItem phoneItem = GetCalendarItem(item.Suid, DeviceDataService.Data.CalendarEnumType.Standard);
                    // For calendar items after the first history sync, a row the device no longer
                    // has is inserted under its old SUID instead of updated; tasks and the first
                    // history sync always go through UpdateData.
                    if (phoneItem == null && this.SupportSyncHistory && !this.IsFirstSyncHistory && calType != DeviceDataService.Data.CalendarEnumType.Task)
                    {
                        _sqlBuilder.InsertData(connection, ((CalendarItem)updatedData).GetAdjustedItem(_dicItemMaxLengthInfo), _dataProvider, item.Suid);
                        needInsert = true;
                    }
                    if (!needInsert)
                    {
                        if (_sqlBuilder.UpdateData(connection, ((CalendarItem)updatedData).GetAdjustedItem(_dicItemMaxLengthInfo), item.Suid, _dataProvider) == -1)
                        {
                            ErrorReason = Error_Reason.OTHERERROR;
                        }
                    }
                    string sQuery = string.Format("SELECT ID FROM {0} where SUID={1}", _mirrorDBTableName, item.Suid);
                    OleDbCommand sCommand = new OleDbCommand(sQuery, connection);
                    try
                    {
                        OleDbDataReader reader = sCommand.ExecuteReader();

                        if (reader.Read())
                        {
                            string id = reader["ID"].ToString();
                            item.Suid = UnknownUri;
                            item.InsertID = id;

                            if (SupportLastModificationTime)
                            {
                                item.LastWriteTimeUtc = data.Schedule.LastModificationTime;
                            }
                            else
                            {
                                item.LastWriteTimeUtc = DateTime.Now;
                            }

                            List<string> ExException = new List<string>();

                            if ((updatedData as DeviceDataService.Data.CalendarItem).ExItems != null && SupportRecurrenceException)
                            {
                                // As in the merge, other rows sharing the UID are deleted and the
                                // incoming exceptions inserted again, so the device keeps exactly
                                // the incoming set.
                                string sDeleteQuery = string.Format("DELETE FROM {0} WHERE NOT ID = {1} AND UID = ?", _mirrorDBTableName, id);
                                OleDbCommand deleteCommand = new OleDbCommand(sDeleteQuery, connection);
                                deleteCommand.Parameters.AddWithValue("@UID", (updatedData as DeviceDataService.Data.CalendarItem).UID ?? string.Empty);
                                deleteCommand.ExecuteNonQuery();

                                foreach (CalendarItem ex in (updatedData as DeviceDataService.Data.CalendarItem).ExItems)
                                {
                                    _sqlBuilder.InsertData(connection, ex.GetAdjustedItem(_dicItemMaxLengthInfo), _dataProvider, "");
                                }

                                string exQuery = string.Format("SELECT ID FROM {0} WHERE NOT ID = {1} AND UID = ?", _mirrorDBTableName, id);

                                OleDbCommand exCommand = new OleDbCommand(exQuery, connection);
                                exCommand.Parameters.AddWithValue("@UID", (updatedData as DeviceDataService.Data.CalendarItem).UID ?? string.Empty);
                                OleDbDataReader readerEx = exCommand.ExecuteReader();
                                while (readerEx.Read())
                                {
                                    ExException.Add(readerEx["ID"].ToString());
                                }
                            }
                            if (SupportDirectSendAction)
                            {
                                this.SendActionToPhoneImmediately(PhoneActionType.Update, (uint)int.Parse(id), this.OnDeviceResponse);
                                if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                                {
                                    foreach (string exId in ExException)
                                    {
                                        this.SendActionToPhoneImmediately(PhoneActionType.Insert, (uint)int.Parse(exId), this.OnDeviceResponse);
                                    }
                                }
                            }
                            else
                            {
                                if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                                {
                                    List<PhoneActionArgs> actionList = new List<PhoneActionArgs>();
                                    actionList.Add(new PhoneActionArgs(PhoneActionType.Update, (uint)int.Parse(id)));
                                    foreach (string exId in ExException)
                                    {
                                        actionList.Add(new PhoneActionArgs(PhoneActionType.Insert, (uint)int.Parse(exId)));
                                    }
                                    this.SendAction2Phone_recurException(actionList);
                                    _requestCount--;
                                }
                                else
                                {
                                    phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (uint)int.Parse(id)));
                                }
                            }
                            _requestCount++;

                        }

                        reader.Close();
                    }
                    catch (Exception n)
                    {
                        DebugPrint(n.ToString(), SYNC_TYPE.Outlook_Schedule);
                    }
                }
            }
            SetLastProcessMethodInfo("End : ApplyChangeDataCUFromMirrorDB");
        }

        /// <summary>
        /// MemDB counterpart of ApplyChangeDataCUFromMirrorDB, for calendar events. Items are
        /// written without GetAdjustedItem, except non-Exception exception items, and each new
        /// exception record's id comes straight from InsertData. An update whose record is missing
        /// is inserted under its SUID only after the first history sync, and is dropped otherwise.
        /// </summary>
        private void ApplyChangeDataCUFromMemDB(SaveChangeAction saveAction, ItemMetadata item, TransferScheduleMechanism data, object updatedData)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataCUFromMemDB");
            if (item == null || !(item is ItemScheduleMetadata))
            {
                return;
            }
            item.Hash = "TempHash";
            item.MappedItem = true;
            (item as ItemScheduleMetadata).ItemOldData = (CalendarItem)updatedData;

            MemDBTable table = _dataProvider.GetMemDBTable(_mirrorDBTableName);

            if (saveAction == SaveChangeAction.Create)
            {
                if (PhonePrevItemCount + PhoneRealAddedCount >= PhoneMaxItemCount)
                {
                    item.IsTombstone = true;
                    return;
                }

                data.Schedule.SyncAccountName = _sCurrentAccount;
                // InsertData returns the new record's id, or -1 on failure; on failure nothing
                // else happens here and the tombstone flag stays as ApplyChangeData cleared it.
                int pb_ID = _sqlBuilder.InsertData(null, (CalendarItem)updatedData, _dataProvider, "");
                if (pb_ID > -1)
                {
                    DebugPrint(string.Format("New Contact ID = {0}", pb_ID.ToString()), SYNC_TYPE.common);
                    item.InsertID = pb_ID.ToString();
                    item.Suid = UnknownUri;
                    string uid = ((CalendarItem)updatedData).UID;
                    if (SupportLastModificationTime)
                    {
                        item.LastWriteTimeUtc = data.Schedule.LastModificationTime;
                    }
                    else
                    {
                        item.LastWriteTimeUtc = DateTime.Now;
                    }


                    List<string> ExException = new List<string>();

                    if ((updatedData as CalendarItem).ExItems != null && SupportRecurrenceException)
                    {


                        foreach (CalendarItem ex in (updatedData as CalendarItem).ExItems)
                        {
                            if (ex.ExType == RecurrenceExcptionType.Exception)
                                ExException.Add(_sqlBuilder.InsertData(null, ex, _dataProvider, "").ToString());
                            else
                                ExException.Add(_sqlBuilder.InsertData(null, ex.GetAdjustedItem(_dicItemMaxLengthInfo), _dataProvider, "").ToString());
                        }
                    }
                    if (SupportDirectSendAction)
                    {
                        this.SendActionToPhoneImmediately(PhoneActionType.Insert, (uint)pb_ID, this.OnDeviceResponse);
                        if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                        {
                            foreach (string ex in ExException)
                            {
                                this.SendActionToPhoneImmediately(PhoneActionType.Insert, (uint)int.Parse(ex), this.OnDeviceResponse);
                            }
                        }
                    }
                    else
                    {
                        if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                        {
                            List<PhoneActionArgs> actionList = new System.Collections.Generic.List<PhoneActionArgs>();
                            actionList.Add(new PhoneActionArgs(PhoneActionType.Insert, (uint)pb_ID));
                            foreach (string ex in ExException)
                            {
                                actionList.Add(new PhoneActionArgs(PhoneActionType.Insert, (uint)int.Parse(ex)));
                            }
                            this.SendAction2Phone_recurException(actionList);
                            _requestCount--;
                        }
                        else
                        {
                            phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Insert, (uint)pb_ID));
                        }
                    }

                    _requestCount++;
                    PhoneRealAddedCount++;
                }
            }
            else
            {
                uint suid = 0;
                // A SUID that is not an unsigned integer ends the update without writing anything
                // to the device.
                if (!uint.TryParse(item.Suid, out suid))
                {
                    return;
                }

                MemDBRecord record = table.GetRecordBySuid(suid);
                int pb_ID = -1;
                bool bFlagInsert = false;
                // With no record for the SUID, the item is inserted under that SUID after the
                // first history sync and the update step is skipped; otherwise the change is
                // dropped.
                if (record == null)
                {
                    if (this.SupportSyncHistory && !this.IsFirstSyncHistory)
                    {
                        pb_ID = _sqlBuilder.InsertData(null, (CalendarItem)updatedData, _dataProvider, suid.ToString());
                        if (pb_ID == -1)
                        {
                            return;
                        }
                        bFlagInsert = true;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    // The record's LUID is the id that UpdateData and the phone actions use.
                    pb_ID = (int)(record.LUID);
                }

                (updatedData as CalendarItem).RecordID = pb_ID;

                int pb_Result_ID = -1;
                if (!bFlagInsert)
                {
                    // A -1 result stops here, before the metadata is repointed or any action is
                    // queued.
                    pb_Result_ID = _sqlBuilder.UpdateData(null, (CalendarItem)updatedData, item.Suid, _dataProvider);
                    if (pb_Result_ID == -1)
                    {
                        return;
                    }
                }

                if (pb_ID != -1)
                {
                    item.Suid = UnknownUri;
                    item.InsertID = pb_ID.ToString();
                    string uid = ((CalendarItem)updatedData).UID;

                    if (SupportLastModificationTime)
                    {
                        item.LastWriteTimeUtc = data.Schedule.LastModificationTime;
                    }
                    else
                    {
                        item.LastWriteTimeUtc = DateTime.Now;
                    }
                    
                    List<string> ExException = new List<string>();

                    if ((updatedData as CalendarItem).ExItems != null && SupportRecurrenceException)
                    {
                        // the old exceptions go first, as the mirror path deletes them
                        foreach (MemDBRecord exRecord in table.Records)
                        {
                            // Records are matched by comparing their UID, as a string, with the
                            // item's UID, null being treated as empty; the master record with LUID
                            // pb_ID is kept.
                            if (exRecord.LUID != (ulong)pb_ID && Convert.ToString(exRecord.GetField("UID")) == (uid ?? string.Empty))
                            {
                                table.DeleteRecord(exRecord.LUID);
                            }
                        }
                        foreach (CalendarItem ex in (updatedData as CalendarItem).ExItems)
                        {
                            if (ex.ExType == RecurrenceExcptionType.Exception)
                                ExException.Add(_sqlBuilder.InsertData(null, ex, _dataProvider, "").ToString());
                            else
                                ExException.Add(_sqlBuilder.InsertData(null, ex.GetAdjustedItem(_dicItemMaxLengthInfo), _dataProvider, "").ToString());
                        }
                    }
                    if (SupportDirectSendAction)
                    {
                        this.SendActionToPhoneImmediately(PhoneActionType.Update, (uint)pb_ID, this.OnDeviceResponse);

                        if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                        {
                            foreach (string exId in ExException)
                            {
                                this.SendActionToPhoneImmediately(PhoneActionType.Insert, (uint)int.Parse(exId), this.OnDeviceResponse);
                            }
                        }
                    }
                    else
                    {
                        if (ExException.Count > 0 && SupportRecurrenceException && _IsTask == false)
                        {
                            List<PhoneActionArgs> actionList = new System.Collections.Generic.List<PhoneActionArgs>();
                            actionList.Add(new PhoneActionArgs(PhoneActionType.Update, (uint)pb_ID));
                            foreach (string exId in ExException)
                            {
                                actionList.Add(new PhoneActionArgs(PhoneActionType.Insert, (uint)int.Parse(exId)));
                            }
                            this.SendAction2Phone_recurException(actionList);
                            // Same counting as in the mirror helper: the grouped send nets zero,
                            // and the increment below adds one only for a direct or buffered
                            // Update.
                            _requestCount--;
                        }
                        else
                        { 
                            phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (uint)pb_ID));
                        }

                    }
                    _requestCount++;
                }
            }
            SetLastProcessMethodInfo("End : ApplyChangeDataCUFromMemDB");
        }

        /// <summary>
        /// Sends a Delete action for the mirror row holding the item's SUID. After the first
        /// history sync, when the device no longer has the row, a placeholder row with that SUID is
        /// inserted first so the lookup below finds an ID to delete. Nothing is removed from the
        /// mirror table here; only the action is sent or queued.
        /// </summary>
        private void ApplyChangeDataDeleteFromMirrorDB(ItemMetadata item, DeviceDataService.Data.CalendarEnumType calType)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataDeleteFromMirrorDB");
            if (item == null)
            {
                return;
            }
            string sTableName = _mirrorDBTableName;
            // Looked up as Standard, whatever calType is, and before the connection below is
            // opened.
            CalendarItem phoneItem = GetCalendarItem(item.Suid, DeviceDataService.Data.CalendarEnumType.Standard);
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                connection.Open();

                DateTime syncTime = DateTime.Now;
                // The write time is set to now even when no row is found and no action is sent.
                item.LastWriteTimeUtc = syncTime;
                if (phoneItem == null && this.SupportSyncHistory && !this.IsFirstSyncHistory)
                {
                    CalendarItem tempItem = new CalendarItem();
                    tempItem.CalendarType = DeviceDataService.Data.CalendarEnumType.Standard;
                    // The placeholder copies the stored item's Type when there is one, else uses
                    // "5"; it starts now and lasts one hour.
                    if ((item as ItemScheduleMetadata).ItemOldData.Type == null)
                        tempItem.Type = "5";
                    else
                        tempItem.Type = (item as ItemScheduleMetadata).ItemOldData.Type;
                    tempItem.Subject = "DeletingItem";
                    tempItem.StartTime = DateTime.Now;
                    tempItem.EndTime = tempItem.StartTime.AddHours(1);
                    _sqlBuilder.InsertData(connection, tempItem, _dataProvider, item.Suid);
                }
                string sQuery = string.Empty;
                if (SupportSyncHistory)
                {
                    sQuery = string.Format("SELECT ID, SYNC_MODIFIED_TYPE FROM {0} where SUID={1}", sTableName, item.Suid);
                }
                else
                {
                    sQuery = string.Format("SELECT ID FROM {0} where SUID={1}", sTableName, item.Suid);
                }
                OleDbCommand sCommand = new OleDbCommand(sQuery, connection);
                OleDbDataReader reader = sCommand.ExecuteReader();

                // A found ID means one Delete action and one counted request; no row means nothing
                // is sent.
                if (reader.Read())
                {
                    string id = reader["ID"].ToString();

                    if (SupportDirectSendAction)
                    {
                        this.SendActionToPhoneImmediately(PhoneActionType.Delete, (uint)int.Parse(id), this.OnDeviceResponse);
                    }
                    else
                    {
                        phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Delete, (uint)int.Parse(id)));
                    }
                    _requestCount++;
                }
                reader.Close();
            }
            SetLastProcessMethodInfo("End : ApplyChangeDataDeleteFromMirrorDB");
        }

        /// <summary>
        /// MemDB counterpart of the mirror delete, used for calendar events. A non-numeric SUID
        /// returns without action; a missing record is replaced by a placeholder after the first
        /// history sync, and otherwise the delete is dropped. No action is sent when the existing
        /// record's SYNC_MODIFIED_TYPE is "2".
        /// </summary>
        private void ApplyChangeDataDeleteFromMemDB(ItemMetadata item, DeviceDataService.Data.CalendarEnumType calType)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataDeleteFromMemDB");
            if (item == null)
            {
                return;
            }
            DateTime syncTime = DateTime.Now;
            item.LastWriteTimeUtc = syncTime;
            MemDBTable table = _dataProvider.GetMemDBTable(_mirrorDBTableName);

            uint suid = 0;
            if (!uint.TryParse(item.Suid, out suid))
            {
                return;
            }

            MemDBRecord record = table.GetRecordBySuid(suid);

            int pb_ID = -1;
            if (record == null)
            {
                if (this.SupportSyncHistory && !this.IsFirstSyncHistory)
                {
                    CalendarItem deletingItem = new CalendarItem();
                    deletingItem.CalendarType = DeviceDataService.Data.CalendarEnumType.Standard;
                    if ((item as ItemScheduleMetadata).ItemOldData.Type == null)
                        deletingItem.Type = "5";
                    else
                        deletingItem.Type = (item as ItemScheduleMetadata).ItemOldData.Type;
                    deletingItem.Subject = "DeletingItem";
                    deletingItem.StartTime = DateTime.Now;
                    deletingItem.EndTime = deletingItem.StartTime.AddHours(1);
                    pb_ID = _sqlBuilder.InsertData(null, deletingItem, _dataProvider, suid.ToString());
                    if (pb_ID == -1)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            else
            {
                pb_ID = (int)(record.LUID);
            }

            // Stays empty for a placeholder, so a freshly inserted placeholder always gets its
            // Delete.
            string real_SyncType = string.Empty;

            if (record != null)
                real_SyncType = record.GetField("SYNC_MODIFIED_TYPE") == null ? "" : record.GetField("SYNC_MODIFIED_TYPE").ToString();

            if (pb_ID != -1 && real_SyncType != "2")
            {
                // Only Standard items get an action, but _requestCount grows either way;
                // ApplyChangeData only calls this method for Standard items.
                if (calType == DeviceDataService.Data.CalendarEnumType.Standard)
                {
                    if (SupportDirectSendAction)
                    {
                        this.SendActionToPhoneImmediately(PhoneActionType.Delete, (uint)pb_ID, this.OnDeviceResponse);
                    }
                    else
                    {
                        phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Delete, (uint)pb_ID));
                    }
                }
                _requestCount++;
            }
            SetLastProcessMethodInfo("End : ApplyChangeDataDeleteFromMemDB");
            return;
        }

        /// <summary>
        /// Ends the provider's use of the device. Metadata is invalidated only when the sync was
        /// not cancelled. With MemDB the table is saved to its XML file before the data provider is
        /// disposed, which has to come first since the table is reached through the provider. The
        /// metadata store is closed and the action buffer cleared last.
        /// </summary>
        public override void Dispose()
        {
            if (!this.IsSyncCancel)
            {
                InvalidateMetadata();
            }

            if (_dataProvider != null)
            {
                if (USEMemDBEx)
                {
                    _dataProvider.GetMemDBTable(_mirrorDBTableName).SaveToXmlFile();
                }
                _dataProvider.Dispose();
                _dataProvider = null;
            }

            if (_sqlBuilder != null)
            {
                _sqlBuilder = null;
            }

            if (_actionHandler != null)
            {
                _actionHandler = null;
            }
            if (_deviceConnection != null)
            {
                _deviceConnection = null;
            }

            if (_deviceProfile != null)
            {
                _deviceProfile = null;
            }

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
