/*
 * Connects one Outlook calendar or task folder set to a sync session that uses
 * Microsoft.Synchronization types. The constructor resolves the default folder, and then, through
 * prepareProvider, the folder list and any selected folder. FindLocalChanges scans those folders
 * and records inserts, updates and tombstones in metadataStore, each stamped with the current tick
 * count. LoadChangeData turns a recorded change into a TransferScheduleMechanism read from the
 * live Outlook item. ApplyChangeData, GetMetadataItem and CheckDuplicate take incoming changes and
 * create, merge or delete Outlook items. Suids built by makeOL2SUID from an entry id and a store
 * id tie each metadata record to its Outlook item.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Evvinor.Common.DeviceServiceLib.Interface;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;

using Microsoft.Synchronization;

using Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using System.IO;

using System.Diagnostics;
using Evvinor.Interface;
using Evvinor.Interface.Device;

using Evvinor.Locale.Resources;

using Exception = System.Exception;
using DeviceDataService = Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// The folder lists, metadata store, helper, counters and the first-sync suid queue come from
    /// OutlookProvider. The _IsTask flag decides which Outlook item type the scans and lookups here
    /// use.
    /// </summary>
    public class OutlookScheduleProvider : OutlookProvider
	{
		/// <summary>
		/// Set once in the constructor. When true, the provider opens the Tasks default folder,
		/// lists task folders and resolves suids with FindTaskItem. Otherwise it does the same for
		/// appointments and FindAppointmentItem.
		/// </summary>
		bool _IsTask;
		/// <summary>
		/// Read only by IsDateOverflow. That method moves the minimum one second later and extends
		/// the maximum to the last second of its day.
		/// </summary>
		public DateTime PhoneMinDate { get; set; }

		public DateTime PhoneMaxDate { get; set; }

        /// <summary>
        /// Created on first use by getAllEntryid_RC or getChangedItems_RC. Later calls point it at
        /// another folder's Items through SetFolderItem, so one RedemptionControl instance serves
        /// every folder scanned.
        /// </summary>
        RedemptionControl _rc;

        /// <summary>
        /// Both bounds start at today's midnight. The constructor replaces them only when range
        /// sync is on and both date strings are given; otherwise range checks compare against this
        /// zero-length window.
        /// </summary>
        protected DateTime _dtRangeStart = DateTime.Today;
        protected DateTime _dtRangeEnd = DateTime.Today;
        /// <summary>
        /// When true, change detection leaves out items that SyncHelper.IsScheduleIncludeRange
        /// places outside _dtRangeStart to _dtRangeEnd.
        /// </summary>
        protected bool _rangeSync;

		/// <summary>
		/// The options are stored before prepareProvider runs, because prepareProvider reads
		/// _bAllFolders, _bSelectedFolder and _selectedFullFolderPath. A failure there surfaces as
		/// CustomOutlookException and construction fails.
		/// </summary>
		public OutlookScheduleProvider(DeviceDataService.SYNC_DATASTORE datastore, Guid replicaId, string folderPath, string knowledgeFilePath, string metadataFilePath, string tickCountFilePath, Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement.IDeviceConnection connection
            , bool allFolder, bool defaultFolder, bool selectedFolder, string selectedFolerPath, bool rangSync, string startDate, string endDate, bool isTask)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
		{
            // Fixed for the provider's lifetime; every later branch on item type reads it.
            _IsTask = isTask;
            _bAllFolders = allFolder;
            _bSelectedFolder = selectedFolder;
            _selectedFullFolderPath = selectedFolerPath;
            _rangeSync = rangSync;
            // Range bounds are parsed only when both strings are present, so one empty string
            // leaves both bounds at today.
            if( _rangeSync && !string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
            {
                // DateTime.Parse uses the current culture and throws on text it cannot read, so a
                // bad range setting makes construction fail.
                _dtRangeStart = DateTime.Parse(startDate);
                // The end is pushed to the last second of the given day, so an end date parsed as
                // midnight becomes 23:59:59 of that same day. Items on the final day then still
                // fall inside the range.
                _dtRangeEnd = DateTime.Parse(endDate).AddDays(1.0).AddSeconds(-1.0);
            }

            // Any failure to reach the default folder is logged, recorded as FailToLoadFolder and
            // rethrown as a CustomOutlookException with a localized message. The original message
            // goes only to the debug log.
            try
            {
                if( _IsTask)
                {
                    // The object returned by _helper.GetNS() supplies the default Tasks folder.
                    // Later scans use it when no folder is selected, and new items go there when
                    // no selected folder resolved.
                    _oDefaultFolder = _helper.GetNS().GetDefaultFolder(OlDefaultFolders.olFolderTasks);
                }
                else
                {
                    // Calendar counterpart of the Tasks lookup above.
                    _oDefaultFolder = _helper.GetNS().GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
                }
            }
            catch (Exception ex)
            {
                DebugPrint(ex.Message, SYNC_TYPE.common);
                SetLastProcessMethodInfo("FailToLoadFolder");
                throw new Evvinor.Plugin.SyncProviderLib.CustomOutlookException(Res.MSG_SyncOutlookFolderLoadFail);

            }
            // Called last, so _oDefaultFolder is already set when the folder list is built.
            prepareProvider();
            
		}

        /// <summary>
        /// Fills _listAllFolders with every folder that holds the provider's item type, then
        /// resolves the configured selected folder by its full path. A path that matches nothing
        /// throws a message naming that path. An empty path leaves _oSelectedFolder null.
        /// </summary>
        protected override void prepareProvider()
        {
            if(_IsTask)
                _helper.getFolderList(OlItemType.olTaskItem, _listAllFolders);
            else
                _helper.getFolderList(OlItemType.olAppointmentItem, _listAllFolders);
            // Choosing all folders overrides the selected-folder option, so no single folder is
            // resolved in that case.
            if (!_bAllFolders && _bSelectedFolder)
            {
                if (!string.IsNullOrEmpty(_selectedFullFolderPath))
                {
                    // Looks the path up among the folders just listed, so only a folder of the
                    // matching item type can be selected.
                    _oSelectedFolder = _helper.getFolder(_listAllFolders, _selectedFullFolderPath);
                    if (_oSelectedFolder == null)
                    {
                        // The recorded method info marks where the failure happened before the
                        // exception leaves the constructor.
                        SetLastProcessMethodInfo("FailToLoadFolder");
                        throw new CustomOutlookException(Res.MSG_SyncOutlookFolderLoadFail + "\n" + Res.MNU_SelectFolder + " : " + _selectedFullFolderPath);
                    }
                }
            }
        }

		/// <summary>
		/// Sequence 1 runs the full folder scan with tombstone detection. Any other value only
		/// re-versions the suids queued in lstFirstCustomSyncSuid.
		/// </summary>
		protected override void FindLocalChanges(int iSequence)
		{
            SetLastProcessMethodInfo("Begin : FindLocalChanges");
            // Progress events carry iSequence, and the second phase of a scan reports 10 +
            // iSequence, so a listener can tell the passes apart.
            if (iSequence == 1)
            {
                FindLocalChangesNormal(iSequence);
            }
            else
            {
                FindLocalChangesManualMerge(iSequence);
            }
            SetLastProcessMethodInfo("End : FindLocalChanges");
		}
        
        /// <summary>
        /// Scans through RedemptionControl instead of walking items one by one. It first sums item
        /// counts for progress, then collects every entry id as a suid, then lets
        /// getChangedItems_RC record items modified since _lastSyncedDate. It returns false when
        /// the folder list is missing or any exception occurs, and true otherwise.
        /// </summary>
        private bool FindLocalOnlyChangedItem(int iSequence)
        {
            DebugPrint("start FindLocalOnlyChangedItem==============================", SYNC_TYPE.common);
            try
            {
                int folderItemTotal = 0;
                int iFindCount = 0;

                // Snapshot of stored metadata keyed by suid, used to tell new items from known
                // ones.
                Dictionary<string, object> tmdb = metadataStore.GetTemporaryHashData();

                // Shared across all folders in this call, so it grows folder by folder.
                List<string> entryidList = new List<string>();

                MAPIFolder oTFolder;
                MAPIFolder oFolder;
                if (_bAllFolders)
                {
                    DebugPrint("<<< _bAllFolders=true =============================", SYNC_TYPE.common);
                    if (_listAllFolders == null)
                    {
                        return false;
                    }
                    // This first pass only sums counts, so the progress total is known before any
                    // item is processed.
                    foreach (KeyValuePair<string, MAPIFolder> kPair in _listAllFolders)
                    {                        
                        oTFolder = kPair.Value;
                        folderItemTotal += oTFolder.Items.Count;
                        DebugPrint(string.Format("foldername='{0}', folderitemcount='{1}'", oTFolder.Name, oTFolder.Items.Count), SYNC_TYPE.common);

                    }
                    DebugPrint(string.Format(">>> total='{0}' ==================",folderItemTotal), SYNC_TYPE.common);
                    // entryidList is not cleared between folders, so each getChangedItems_RC call
                    // sees the ids of this folder and of every earlier one.
                    foreach (KeyValuePair<string, MAPIFolder> kPair in _listAllFolders)
                    {
                        oFolder = kPair.Value;
                        getAllEntryid_RC(oFolder, ref entryidList);
                        getChangedItems_RC(oFolder, ref tmdb, entryidList, folderItemTotal, ref iFindCount, iSequence);
                    }
                }
                else
                {
                    // Without all-folders, only a selected folder is scanned. When none resolved,
                    // nothing is scanned and true is still returned.
                    if (_oSelectedFolder != null)
                    {
                        folderItemTotal = _oSelectedFolder.Items.Count;
                    }
                    DebugPrint(string.Format(">>> _bAllFolders=false, total='{0}' ==================", folderItemTotal), SYNC_TYPE.common);
                    MAPIFolder folder = null;
                    
                    if (_oSelectedFolder != null)
                        folder = _oSelectedFolder;
                    if(folder!=null)
                    {
                        DebugPrint(string.Format("foldername='{0}', folderitemcount='{1}'", folder.Name, folder.Items.Count), SYNC_TYPE.common);
                        getAllEntryid_RC(folder, ref entryidList);
                        getChangedItems_RC(folder, ref tmdb, entryidList, folderItemTotal, ref iFindCount, iSequence);
                    }
                }
            }
            catch (Exception ex)
            {
                DebugPrint(ex.ToString(), SYNC_TYPE.common);
                return false;
            }
            DebugPrint("end FindLocalOnlyChangedItem==============================", SYNC_TYPE.common);
            return true;
        }
        /// <summary>
        /// Appends one suid per entry id that RedemptionControl reports for the folder, pairing
        /// each id with the folder's StoreID. A result that is not a List&lt;string&gt; adds
        /// nothing.
        /// </summary>
        private void getAllEntryid_RC( MAPIFolder folder, ref List<string> entryidList)
        {
            string sStoreID = folder.StoreID;
            // Reuses the single RedemptionControl when one exists, only pointing it at this
            // folder's items.
            if (_rc == null)
            {
                _rc = new RedemptionControl(folder.Items);
            }
            else
            {
                _rc.SetFolderItem(folder.Items);
            }
            object rcObj = _rc.GetAllEntryID();
            List<string> rcList = rcObj as List<string>;
            // A null or differently typed result leaves entryidList unchanged.
            if (rcList == null) return;
            string sObj;
            foreach (string rcItem in rcList)
            {
                // The suid carries both ids, so the same entry id in two stores still gives two
                // distinct keys.
                sObj = makeOL2SUID(rcItem, sStoreID);
                entryidList.Add(sObj);
            }
        }
        /// <summary>
        /// Runs in two phases with separate progress sequences. Phase one walks the recordset of
        /// changed rows, inserting metadata for suids missing from metaTables and updating the
        /// known ones. Phase two reloads the snapshot and counts listed entry ids that are still
        /// absent from it but resolve to an appointment. A null metaTables ends the call before
        /// anything is read.
        /// </summary>
        private void getChangedItems_RC(MAPIFolder folder, ref Dictionary<string, object> metaTables, IList entryidList, int total, ref int count, int iSequence)            
        {
            if (metaTables == null) return;
            string sStoreID = folder.StoreID;

            if (_rc == null)
            {
                _rc = new RedemptionControl(folder.Items);
            }
            else
            {
                _rc.SetFolderItem(folder.Items);
            }
            // The recordset holds items changed since _lastSyncedDate. A null result skips
            // straight to the second phase.
            ADODB.Recordset rs = _rc.GetChangedRecordset(_lastSyncedDate, Redemption_Type.Schedule);
            if (rs != null)
            {
                while (!rs.EOF)
                {
                    // Wraps the current row's fields so the entry id, times, recurrence data and
                    // all-day flag can be read by name.
                    RedemptionScheduleParsing rcps = new RedemptionScheduleParsing(rs.Fields);
                    string sId = makeOL2SUID(rcps.GetEntryID, sStoreID);
                    // The snapshot taken before the loop decides insert versus update. A suid
                    // inserted earlier in this same loop is therefore not yet in it.
                    if (!metaTables.ContainsKey(sId))
                    {
                        // setInsertMeta stores no ItemOldData snapshot, unlike the item-by-item
                        // folder scan.
                        setInsertMeta(sId, rcps.GetSubject, rcps.GetStarttime, rcps.GetEndtime, rcps.GetLastModified, rcps.GetRecurrenceType, rcps.GetrecurrenceExpireDate, rcps.GetIsAllDay);
                    }
                    else
                    {
                        setUpdateMeta(sId, rcps.GetLastModified);
                    }

                    // The cursor advances before the progress report. The count comes by ref, so
                    // with all folders it keeps climbing across folders toward the shared total.
                    rs.MoveNext();
                    count++;
                    ProgressEventArgs pea;
                    pea = new ProgressEventArgs(count, total, iSequence);
                    CallFindLocalChangeEvent(pea);
                }
            }
            // A 0 of 0 report closes the first phase for this folder.
            ProgressEventArgs pea0 = new ProgressEventArgs(0, 0, iSequence);
            CallFindLocalChangeEvent(pea0);

            // Refreshed from the store so the second phase sees the inserts just made. The new
            // dictionary also reaches the caller through the ref parameter.
            metaTables.Clear();

            metaTables = metadataStore.GetTemporaryHashData();

            // The counter restarts for the second phase. The caller's count is therefore left at
            // the number of absent-but-found ids.
            count = 0;

            foreach (string entryID in entryidList)
            {
                // Nothing is written here. An id still absent from the store that resolves to a
                // visible appointment only advances progress under sequence 10 + iSequence, for
                // example 11 when iSequence is 1.
                if (!metaTables.ContainsKey(entryID))
                {
                    AppointmentItem cont = FindAppointmentItem(entryID);
                    if (cont != null)
                    {
                        count++;
                        ProgressEventArgs pea;
                        pea = new ProgressEventArgs(count, total, 10 + iSequence);
                        CallFindLocalChangeEvent(pea);
                    }
                }
            }
            CallFindLocalChangeEvent(new ProgressEventArgs(0, 0, 10 + iSequence));
        }

        /// <summary>
        /// Runs the full scan. The folder pass (getItemsTask or getItemsCalendar) records inserts
        /// and updates. A pass over metadataStore then marks as tombstones those entries whose
        /// Outlook item can no longer be found. The folder pass reports progress as iSequence and
        /// the tombstone pass as 10 + iSequence.
        /// </summary>
        private void FindLocalChangesNormal(int iSequence)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChangesNormal");
            // Captured once, so every insert, update and tombstone from this scan shares one
            // change-version tick.
            ulong tickCount = _tickCount;
            int total = 0;
            int count = 0;
            MAPIFolder oTFolder;
            MAPIFolder oFolder;
            if (_bAllFolders)
            {
                // With no folder list, the method returns before either pass, so no tombstones are
                // found either.
                if (_listAllFolders == null)
                {
                    return;
                }

                // This first loop only sums counts so that each folder's progress is reported
                // against the grand total.
                foreach (KeyValuePair<string, MAPIFolder> kPair in _listAllFolders)
                {
                    oTFolder = kPair.Value;
                    total += oTFolder.Items.Count;
                }
                foreach (KeyValuePair<string, MAPIFolder> kPair in _listAllFolders)
                {
                    oFolder = kPair.Value;
                    if (_IsTask)
                    {
                        getItemsTask(oFolder, tickCount, total, ref count, iSequence);
                    }
                    else
                    {
                        getItemsCalendar(oFolder, tickCount, total, ref count, iSequence);
                    }
                }
            }
            else
            {
                // The default folder is scanned only when no selected folder is configured. When
                // one is configured but did not resolve, neither folder is scanned.
                if (!_bSelectedFolder && _oDefaultFolder != null)
                {
                    total += _oDefaultFolder.Items.Count;
                    if (_IsTask)
                    {
                        getItemsTask(_oDefaultFolder, tickCount, total, ref count, iSequence);
                    }
                    else
                    {
                        getItemsCalendar(_oDefaultFolder, tickCount, total, ref count, iSequence);
                    }
                }
                if (_bSelectedFolder && _oSelectedFolder != null)
                {
                    total += _oSelectedFolder.Items.Count;
                    if (_IsTask)
                    {
                        getItemsTask(_oSelectedFolder, tickCount, total, ref count, iSequence);
                    }
                    else
                    {
                        getItemsCalendar(_oSelectedFolder, tickCount, total, ref count, iSequence);
                    }
                }
            }
              
            // Reports completion as total of total, even when cancellation stopped the pass early
            // or some items were skipped.
            ProgressEventArgs ea = new ProgressEventArgs(total, total, iSequence);
            CallFindLocalChangeEvent(ea);
            
            {
                // Tombstoned entries are gathered here and written back only after the enumeration
                // over metadataStore ends, so the store is not changed while it is being walked.
                List<ItemMetadata> seperatedItems = new List<ItemMetadata>();
                count = 0;

                // A missing store ends the method after the folder pass, without the tombstone
                // pass or its end marker.
                if (metadataStore == null)
                {
                    return;
                }

                // Cancellation stops this pass. Entries not yet reached are neither tombstoned nor
                // counted, and the ones already collected are still written.
                foreach (ItemScheduleMetadata scheduleMetadataItem in metadataStore)
                {
                    if (IsSyncCancel)
                    {
                        break;
                    }
                    DebugPrint(string.Format("{0} {1} {2} {3}", scheduleMetadataItem.ItemId.ToString(), scheduleMetadataItem.Suid, scheduleMetadataItem.ChangeVersion.ToString(), scheduleMetadataItem.Subject), SYNC_TYPE.common);

                    // The lookups return null for items in the deleted-items folder or outside the
                    // selected folder, so those count as gone.
                    object item = null;
                    if (_IsTask)
                    {
                        item = FindTaskItem(scheduleMetadataItem.Suid);
                    }
                    else
                    {
                        item = FindAppointmentItem(scheduleMetadataItem.Suid);
                    }
                    
                    // With range sync, entries outside the window are skipped entirely, with no
                    // tombstone and no progress step. A recurring entry is judged by AlterEndTime
                    // when it is set, otherwise by EndTime.
                    if (_rangeSync)
                    {
                        DateTime dt = DateTime.MinValue;

                        if (scheduleMetadataItem.AlterEndTime == DateTime.MinValue)
                        {
                            dt = scheduleMetadataItem.EndTime;
                        }
                        else
                        {
                            dt = scheduleMetadataItem.AlterEndTime;
                        }

                        if (!SyncHelper.IsScheduleIncludeRange(_dtRangeStart, _dtRangeEnd, scheduleMetadataItem.StartTime, dt))
                        {
                            continue;
                        }
                    }
                    
                    // Only live entries with no reachable Outlook item become tombstones. An entry
                    // that is already a tombstone keeps its earlier change version.
                    if (item == null && !scheduleMetadataItem.IsTombstone)
                    {
                        scheduleMetadataItem.IsTombstone = true;
                        // The change version moves to this scan's tick, so the deletion is
                        // reported as a new change.
                        scheduleMetadataItem.ChangeVersion = new SyncVersion(0, tickCount);

                        seperatedItems.Add(scheduleMetadataItem);
                    }
                    count++;
                    // Progress is measured against NumEntries, including entries skipped by the
                    // range check.
                    ProgressEventArgs pea = new ProgressEventArgs(count, metadataStore.NumEntries, 10 + iSequence);
                    CallFindLocalChangeEvent(pea);
                    
                }

                // A count of count report closes the tombstone pass.
                ProgressEventArgs pea1 = new ProgressEventArgs(count, count, 10 + iSequence);
                CallFindLocalChangeEvent(pea1);

                foreach (ItemMetadata item in seperatedItems)
                {
                    metadataStore.SetItemInfo(item);
                }
                SetLastProcessMethodInfo("End : FindLocalChangesNormal");
            }
        }
         
        /// <summary>
        /// Builds a new schedule metadata record from values read off a recordset row and stores it
        /// under the given suid. All-day items have their end pulled back one minute, as in
        /// GetCalendarItemCommon, so an end at midnight of the next day becomes 23:59 of the last
        /// day.
        /// </summary>
        private void setInsertMeta(string suid, string Subject, DateTime StartTime, DateTime EndTime, DateTime lastModified, string RecurrenceType, DateTime RecurrenceExpireDate, bool IsAllday)
        {
            ItemScheduleMetadata newMetadataItem = new ItemScheduleMetadata();

            newMetadataItem.Subject = Subject;
            newMetadataItem.StartTime = StartTime;
            newMetadataItem.EndTime = EndTime;
            if (IsAllday)
            {
                newMetadataItem.EndTime = newMetadataItem.EndTime.AddMinutes(-1.0);
            }
            newMetadataItem.IsTombstone = false;
            // Replica key 0 with a new Guid gives each inserted item its own global id.
            newMetadataItem.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
            // Creation and change versions are equal here. LoadChangeData reads that equality as a
            // newly added item when deciding whether the phone has room.
            newMetadataItem.CreationVersion = new SyncVersion(0, _tickCount);
            newMetadataItem.ChangeVersion = newMetadataItem.CreationVersion;
            newMetadataItem.LastWriteTimeUtc = lastModified;
            newMetadataItem.Suid = suid;
            // GetAlterEndTime derives the end used for range checks on recurring items from the
            // recurrence type and its expiry date.
            newMetadataItem.AlterEndTime = GetAlterEndTime(RecurrenceType, RecurrenceExpireDate);
            metadataStore.SetItemInfo(newMetadataItem);
            SetLastProcessMethodInfo("End : setInsertMeta");
        }

        /// <summary>
        /// Bumps the change version only when the Outlook modification time differs from the stored
        /// one at whole-second precision, or when the suid is queued in lstFirstCustomSyncSuid.
        /// Unknown suids are ignored.
        /// </summary>
        private void setUpdateMeta(string suid, DateTime lastModified)
        {
            ItemMetadata item = null;
            metadataStore.TryGetItem(suid, out item);
            if (item == null) return;
            DateTime metaTime = item.LastWriteTimeUtc;

            // Milliseconds are dropped. The new value has Kind Unspecified, which
            // ConvertTimeBySystemTimeZoneId treats as local time when converting to the local
            // zone.
            DateTime dtMetadata = new DateTime(metaTime.Year, metaTime.Month, metaTime.Day, metaTime.Hour, metaTime.Minute, metaTime.Second);
            dtMetadata = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(dtMetadata, TimeZoneInfo.Local.Id);
            DebugPrint(string.Format("[setUpdateMeta] lastModified : {0} / dtMetadata : {1} /lstFirstCustomSyncSuid.Count : {2} / lstFirstCustomSyncSuid.Exists(item => item == suid) : {3}", 
                lastModified.ToString(), dtMetadata.ToString(), lstFirstCustomSyncSuid.Count.ToString(), lstFirstCustomSyncSuid.Exists(id => id == suid).ToString()), SYNC_TYPE.common);
            DateTime dtCheck = new DateTime(lastModified.Year, lastModified.Month, lastModified.Day, lastModified.Hour, lastModified.Minute, lastModified.Second);
            // Example: a stored 10:15:30.000 and an Outlook time of 10:15:30.700 both become
            // 10:15:30, so the item counts as unchanged unless its suid is queued.
            if (dtCheck != dtMetadata || (lstFirstCustomSyncSuid.Count > 0 && lstFirstCustomSyncSuid.Exists(id => id == suid)))
            {
                // The store keeps the untruncated Outlook time, so the next comparison starts from
                // the new value.
                item.ChangeVersion = new SyncVersion(0, _tickCount);
                
                item.LastWriteTimeUtc = lastModified;
                metadataStore.SetItemInfo(item);
            }
            
            
            SetLastProcessMethodInfo("End : setUpdateMeta");
        }


        /// <summary>
        /// Marks a known, live entry as a tombstone at _tickCount. Unknown suids and existing
        /// tombstones are left untouched, so repeated calls do not bump the version again.
        /// </summary>
        private void setDeleteMeta(string suid)
        {
            ItemMetadata item = null;
            metadataStore.TryGetItem(suid, out item);
            if (item == null) return;

            if (item.IsTombstone) return;
            
                item.IsTombstone = true;
                item.ChangeVersion = new SyncVersion(0, _tickCount);

                metadataStore.SetItemInfo(item);
                SetLastProcessMethodInfo("End : setDeleteMeta");
          
        }

        /// <summary>
        /// Makes every suid queued in lstFirstCustomSyncSuid look changed. Each found entry gets
        /// the captured tick as its change version and the Outlook item's modification time.
        /// Entries whose Outlook item cannot be found are left as they were, and the final Clear
        /// still removes them from the queue.
        /// </summary>
        private void FindLocalChangesManualMerge(int iSequence)
        {

            ulong tickCount = _tickCount;
            // clType follows _IsTask and decides which Outlook lookup runs below.
            CalendarEnumType clType = CalendarEnumType.CALENDAR;
            foreach( string str in lstFirstCustomSyncSuid)
            {
                bool bRet;
                ItemMetadata item = null;
                if( _IsTask)
                {
                    bRet = metadataStore.TryGetItemCalendar(str, out item);
                    clType = CalendarEnumType.TASK;
                }
                else
                {
                    bRet = metadataStore.TryGetItemCalendar(str, out item);
                    clType = CalendarEnumType.CALENDAR;
                }
                
                if (bRet)
                {
                    AppointmentItem olSchedule = null;
                    TaskItem olTask = null;
                    // DateTime.Now is only a starting value. Both branches below either overwrite
                    // it or skip the entry.
                    DateTime dt = DateTime.Now;
                    
                    if(clType == CalendarEnumType.CALENDAR)
                    {
                        olSchedule = FindAppointmentItem(str);
                        if (olSchedule == null)
                        {
                            continue;
                        }
                        dt = olSchedule.LastModificationTime;
                        
                    }
                    else if(clType == CalendarEnumType.TASK)
                    {
                        olTask = FindTaskItem(str);
                        if (olTask == null)
                        {
                            continue;
                        }
                        dt = olTask.LastModificationTime;
                    }
                    // Every re-versioned entry in this call shares the tick captured at entry.
                    item.ChangeVersion = new SyncVersion(0, tickCount);
                    item.LastWriteTimeUtc = dt;
                    metadataStore.SetItemInfo(item); 
                }
            }
            // The queue is consumed here. Later scans in getItemsCalendar, getItemsTask and
            // setUpdateMeta then stop forcing these suids as changed.
            lstFirstCustomSyncSuid.Clear();
        }

        /// <summary>
        /// Walks every item in the folder. It adds metadata for appointments not yet stored and
        /// re-versions those whose LastModificationTime moved or whose key is queued in
        /// lstFirstCustomSyncSuid. Items of other types are skipped without counting. An exception
        /// outside the per-item insert block ends the walk for this folder, and items already
        /// recorded stay in place.
        /// </summary>
        private void getItemsCalendar(MAPIFolder folder, ulong tickCount, int total, ref int count, int iSequence)
        {
            SetLastProcessMethodInfo("Begin : getItemsCalendar");
            try
            {
                ItemMetadata item;
                foreach (object obj in folder.Items)
                {
                    // Cancellation leaves the remaining items of this folder unscanned. Callers
                    // still go on to the next folder, where this check stops at once.
                    if (IsSyncCancel)
                    {
                        break;
                    }
                    // Items of other types give null here and are skipped below.
                    AppointmentItem appointmentItem = null;
                    try
                    {
                        appointmentItem = obj as AppointmentItem;
                    }
                    catch (Exception e)
                    {
                        DebugPrint(e.ToString(), SYNC_TYPE.common);
                    }
                    if (appointmentItem != null)
                    {
                        // The store key pairs the item's EntryID with this folder's StoreID.
                        string key = makeOL2SUID(appointmentItem.EntryID, folder.StoreID);


                        #region INSERT
                        // A failed lookup means the appointment is new to the store; item is only
                        // valid in the update branch.
                        if (!metadataStore.TryGetItemCalendar(key, out item))
                        {
                            try
                            {
                                ItemScheduleMetadata newMetadataItem = new ItemScheduleMetadata();
                                newMetadataItem.Subject = appointmentItem.Subject;
                                newMetadataItem.StartTime = appointmentItem.Start;
                                newMetadataItem.EndTime = appointmentItem.End;
                                if (appointmentItem.AllDayEvent)
                                {
                                    // Same one-minute trim as in GetCalendarItemCommon, so all-day
                                    // spans compare alike in both places.
                                    newMetadataItem.EndTime = newMetadataItem.EndTime.AddMinutes(-1.0);
                                }
                                newMetadataItem.IsTombstone = false;
                                newMetadataItem.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
                                // New entries get the scan's tick for both creation and change
                                // versions.
                                newMetadataItem.CreationVersion = new SyncVersion(0, tickCount);
                                newMetadataItem.ChangeVersion = newMetadataItem.CreationVersion;
                                newMetadataItem.LastWriteTimeUtc = appointmentItem.LastModificationTime;
                                newMetadataItem.Suid = key;
                                // The full CalendarItem snapshot is kept as ItemOldData.
                                // LoadChangeData hands it on as OldSchedule, and the tombstone
                                // route of ApplyChangeData reads its CalendarType.
                                newMetadataItem.ItemOldData = GetCalendarItem(appointmentItem);
                                newMetadataItem.AlterEndTime = GetAlterEndTime(newMetadataItem.ItemOldData);
                                // An out-of-range new appointment is not stored. Because continue
                                // skips the counting below, it is not counted in progress either.
                                if (_rangeSync && !SyncHelper.IsScheduleIncludeRange(_dtRangeStart, _dtRangeEnd, newMetadataItem.ItemOldData))
                                {
                                    continue;
                                }
                                metadataStore.SetItemInfo(newMetadataItem);
                            }
                            catch (Exception e)
                            {
                                DebugPrint(e.ToString(), SYNC_TYPE.common);
                                continue;
                            }
                        }
                        #endregion
                        else if (item.LastWriteTimeUtc != appointmentItem.LastModificationTime
                            || (lstFirstCustomSyncSuid.Count > 0 && lstFirstCustomSyncSuid.Exists(id => id == key)))
                        {
                            // Unlike setUpdateMeta, this comparison above uses exact DateTime
                            // equality rather than whole seconds.
                            item.ChangeVersion = new SyncVersion(0, tickCount);
                            item.LastWriteTimeUtc = appointmentItem.LastModificationTime;

                            {
                                // A fresh conversion is used only for AlterEndTime and the range
                                // test. ItemOldData keeps the snapshot taken when the item was
                                // inserted.
                                CalendarItem tmpItem = GetCalendarItem(appointmentItem);
                                (item as ItemScheduleMetadata).AlterEndTime = GetAlterEndTime(tmpItem);
                                // An update outside the range is not written back through
                                // SetItemInfo and is not counted.
                                if (_rangeSync && !SyncHelper.IsScheduleIncludeRange(_dtRangeStart, _dtRangeEnd, tmpItem))
                                {
                                        continue;
                                }
                            }
                            metadataStore.SetItemInfo(item);
                        }

                        // Only stored or unchanged appointments reach this point, so count can end
                        // below total.
                        count++;
                        ProgressEventArgs pea = new ProgressEventArgs(count, total, iSequence);
                        CallFindLocalChangeEvent(pea);
                    }
                }

                // Written through Trace rather than DebugPrint, so it appears wherever trace
                // listeners are attached.
                Trace.WriteLine("[sync2] FindLocalChanges(Insert, Update) Schedule end");
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Schedule);
            }
            finally
            {
                SetLastProcessMethodInfo("End : getItemsCalendar");
            }
        }

        /// <summary>
        /// Task counterpart of getItemsCalendar, with the same insert, update, range and counting
        /// rules. StartDate and DueDate stand in for start and end, and no all-day trim is applied.
        /// </summary>
        private void getItemsTask(MAPIFolder folder, ulong tickCount, int total, ref int count, int iSequence)
        {
            SetLastProcessMethodInfo("Begin : getItemsTask");
            try
            {
                ItemMetadata item;
                foreach (object obj in folder.Items)
                {
                    if (IsSyncCancel)
                    {
                        break;
                    }

                    TaskItem taskItem = null;
                    // Items of other types give null and are skipped without counting.
                    taskItem = obj as TaskItem;
                    if (taskItem != null)
                    {
                        string key = makeOL2SUID(taskItem.EntryID, folder.StoreID);

                        #region INSERT
                        // A failed lookup means the task is new; otherwise item holds the stored
                        // entry used by the update branch.
                        if (!metadataStore.TryGetItemCalendar(key, out item))
                        {
                            try
                            {
                                ItemScheduleMetadata newMetadataItem = new ItemScheduleMetadata();
                                newMetadataItem.Subject = taskItem.Subject;
                                newMetadataItem.StartTime = taskItem.StartDate;
                                // DueDate becomes the end of the span used for range checks and
                                // duplicate matching.
                                newMetadataItem.EndTime = taskItem.DueDate;
                                newMetadataItem.IsTombstone = false;
                                newMetadataItem.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
                                newMetadataItem.CreationVersion = new SyncVersion(0, tickCount);
                                newMetadataItem.ChangeVersion = newMetadataItem.CreationVersion;
                                newMetadataItem.LastWriteTimeUtc = taskItem.LastModificationTime;
                                newMetadataItem.Suid = key;
                                // Converted through GetTaskItem, so the snapshot's CalendarType is
                                // TASK.
                                newMetadataItem.ItemOldData = GetTaskItem(taskItem);
                                newMetadataItem.AlterEndTime = GetAlterEndTime(newMetadataItem.ItemOldData);
                                if (_rangeSync && !SyncHelper.IsScheduleIncludeRange(_dtRangeStart, _dtRangeEnd, newMetadataItem.ItemOldData))
                                {
                                    continue;
                                }
                                metadataStore.SetItemInfo(newMetadataItem);
                            }
                            catch (Exception e)
                            {
                                DebugPrint(e.ToString(), SYNC_TYPE.common);
                                continue;
                            }
                        }
                        #endregion
                        else if (item.LastWriteTimeUtc != taskItem.LastModificationTime
                            || (lstFirstCustomSyncSuid.Count > 0 && lstFirstCustomSyncSuid.Exists(id => id == key)))
                        {
                            item.ChangeVersion = new SyncVersion(0, tickCount);
                            item.LastWriteTimeUtc = taskItem.LastModificationTime;
                            {
                                CalendarItem tmpItem = GetTaskItem(taskItem);
                                (item as ItemScheduleMetadata).AlterEndTime = GetAlterEndTime(tmpItem);
                            // As for appointments, an update outside the range is neither saved
                            // nor counted.
                            if (_rangeSync && !SyncHelper.IsScheduleIncludeRange(_dtRangeStart, _dtRangeEnd, tmpItem) )
                            {
                                    continue;
                            }
                            }

                            metadataStore.SetItemInfo(item);
                        }

                        count++;
                        ProgressEventArgs pea = new ProgressEventArgs(count, total, iSequence);
                        CallFindLocalChangeEvent(pea);
                    }
                }
                Trace.WriteLine("[sync2] FindLocalChanges(Insert, Update) Task end");
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.common);
            }
            finally
            {
                SetLastProcessMethodInfo("End : getItemsTask");
            }
          
        }

        /// <summary>
        /// Copies the fields shared by series masters and exception occurrences. GetCalendarItem
        /// adds recurrence on top of it, and GetExceptionItem uses it alone. The category index
        /// becomes the Type string, which GetScheduleAlarmType then reads to pick the alarm
        /// conversion.
        /// </summary>
        private void GetCalendarItemCommon(CalendarItem schedule, AppointmentItem appointmentItem)
        {
            schedule.CalendarType = CalendarEnumType.CALENDAR;
            // Type holds the numeric category index as text; CalendarForAppointment and
            // ApplyChangeDataTask parse it back with int.Parse.
            schedule.Type = ((int)CategoryItem.GetCategoryIndex(appointmentItem.Categories)).ToString();

            if (appointmentItem.Subject != null)
                schedule.Subject = appointmentItem.Subject;
            schedule.StartTime = appointmentItem.Start;
            schedule.EndTime = appointmentItem.End;
            // All-day ends are pulled back one minute, so an event ending at midnight of the next
            // day ends at 23:59 of its last day.
            if (appointmentItem.AllDayEvent)
                schedule.EndTime = schedule.EndTime.AddMinutes(-1.0);

            // A zero-length all-day item would end one minute before it starts after the trim, so
            // the end is clamped to the start and never precedes it.
            if (schedule.StartTime > schedule.EndTime)
                schedule.EndTime = schedule.StartTime;

            schedule.DateType = "Solar";
            string body = null;
            // Reading Body can throw through COM. A failure simply leaves Detail unset.
            try
            {
                body = appointmentItem.Body;
            }
            catch (Exception)
            {
            }
            if (body != null)
                schedule.Detail = body;
            if (appointmentItem.Location != null)
                schedule.Location = appointmentItem.Location;

            // With a reminder, the phone alarm is derived from the start time and minutes before
            // start. Without one, the alarm is cleared to zero minutes and type None.
            if (appointmentItem.ReminderSet)
            {
                EnumProfileAlarmTimeType netType = GetScheduleAlarmType(schedule.Type);
                SyncHelper.ConvertOutlookAlarm2PhoneAlarm(appointmentItem.Start, appointmentItem.ReminderMinutesBeforeStart, schedule, netType);
            
            }
            else
            {
                schedule.AlarmMinutes = 0;
                schedule.AlarmType = "None";
            }

            schedule.IsAllDay = appointmentItem.AllDayEvent;
            // Busy status, sensitivity and importance go through SyncHelper mappings; the reverse
            // mappings are used when writing back.
            schedule.Status = SyncHelper.ConvertStatusOutlook2Phone(appointmentItem.BusyStatus);
            schedule.Sensitivity = SyncHelper.ConvertSensitiveOutlook2Phone(appointmentItem.Sensitivity);
            schedule.PriorityType = SyncHelper.ConvertImportanceOutlook2Phone(appointmentItem.Importance);
        }

		/// <summary>
		/// Converts a whole appointment: common fields, recurrence, modification time and, when
		/// SupportRecurrenceException is on and the series has exceptions, the exceptions as child
		/// items. In that case the series' EntryID becomes the UID shared by parent and children.
		/// </summary>
		private CalendarItem GetCalendarItem(AppointmentItem appointmentItem)
		{
            SetLastProcessMethodInfo("Begin : GetCalendarItem");
			CalendarItem schedule = new CalendarItem();
            GetCalendarItemCommon(schedule, appointmentItem);

            RecurrencePattern pattern = null;
            // For a single appointment the pattern stays null and ConvertRecurrenceOutlook2Phone
            // receives IsRecurring false.
            if (appointmentItem.IsRecurring)
                pattern = appointmentItem.GetRecurrencePattern();
            SyncHelper.ConvertRecurrenceOutlook2Phone(appointmentItem.IsRecurring, pattern, schedule);

            // Kept on the item so consumers can compare it with the metadata's LastWriteTimeUtc.
            schedule.LastModificationTime = appointmentItem.LastModificationTime;

            // With exception support off, exceptions are left out, and only the series pattern
            // travels to the phone.
            if ((pattern != null) && (SupportRecurrenceException))
            {
                if (pattern.Exceptions.Count != 0)
                {
                    schedule.UID = appointmentItem.EntryID;
                    schedule.ExType = RecurrenceExcptionType.PARENT;
                    GetExceptionItem(schedule, pattern.Exceptions);
                }
            }
            
            SetLastProcessMethodInfo("End : GetCalendarItem");
			return schedule;
		}
        
        /// <summary>
        /// Turns each Outlook exception into a child CalendarItem. Deleted occurrences carry only
        /// type markers, and changed ones get their own fields from the exception's appointment.
        /// ExDate ties each child to its original occurrence, and ApplyChangeDataCalendar and
        /// UpdateAndMergeDataCalendar use it to find that occurrence again. Any exception stops the
        /// loop and keeps the children added so far.
        /// </summary>
        private void GetExceptionItem(CalendarItem schedule, Exceptions exception)
        {
            try
            {
                foreach (Microsoft.Office.Interop.Outlook.Exception item in exception)
                {
                    CalendarItem exSchedule = new CalendarItem();
                    if (item.Deleted)
                    {
                        exSchedule.ExType = RecurrenceExcptionType.DELETED_CHILD;
                        exSchedule.CalendarType = CalendarEnumType.CALENDAR;
                        // A deleted child gets category index 0 as its Type.
                        exSchedule.Type = "0";
                    }
                    else
                    {
                        exSchedule.ExType = RecurrenceExcptionType.VISIBLE_CHILD;
                        AppointmentItem exAppitem = item.AppointmentItem;
                        // A changed occurrence is read like a normal appointment but gets no
                        // recurrence or nested exceptions.
                        GetCalendarItemCommon(exSchedule, exAppitem);
                    }

                    // All-day series keep OriginalDate as it is. Timed series take the time of day
                    // from the parent's StartTime: for a series starting at 09:30:00, the child's
                    // ExDate is 09:30:00 on the occurrence's original day.
                    if (schedule.IsAllDay)
                    {
                        exSchedule.ExDate = item.OriginalDate;
                    }
                    else
                    {
                        exSchedule.ExDate = new DateTime(item.OriginalDate.Year, item.OriginalDate.Month, item.OriginalDate.Day, schedule.StartTime.Hour, schedule.StartTime.Minute, schedule.StartTime.Second);
                    }

                    // Children share the parent's UID, which is the series EntryID set by
                    // GetCalendarItem.
                    exSchedule.UID = schedule.UID;
                    if (schedule.ExItems == null)
                    {
                        // The list is created on the first exception, so a series whose exceptions
                        // all failed to read keeps ExItems null.
                        schedule.ExItems = new List<CalendarItem>();
                    }

                    schedule.ExItems.Add(exSchedule);
                }
            }
            catch(Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Schedule);
            }
        }


		/// <summary>
		/// Maps a task to a CalendarItem with CalendarType TASK. StartDate and DueDate become the
		/// span, Status becomes DoneState, and the reminder becomes minutes before the start.
		/// Unlike appointments, no all-day trim, end clamp or exception children are applied.
		/// </summary>
		private CalendarItem GetTaskItem(TaskItem item)
		{
            SetLastProcessMethodInfo("Begin : GetTaskItem");
			CalendarItem schedule = new CalendarItem();
            schedule.CalendarType = CalendarEnumType.TASK;
            schedule.Type = ((int)CategoryItem.GetCategoryIndex(item.Categories)).ToString();
			
            if (item.Subject != null)
                schedule.Subject = item.Subject;
            schedule.StartTime = item.StartDate;
            schedule.EndTime = item.DueDate;
            

            // Dates are marked as Solar, as for appointments.
            schedule.DateType = "Solar";

            string body = null;
            try
            {
                body = item.Body;
            }
            catch
            {
            }
            if (body != null)
                schedule.Detail = body;
            
            if (item.ReminderSet)
            {
                EnumProfileAlarmTimeType netType = GetScheduleAlarmType(schedule.Type);
                // The offset is start minus reminder time, and the int cast truncates to whole
                // minutes. Start 09:00 with a reminder at 08:30 gives 30, and a reminder after the
                // start gives a negative value.
                TimeSpan ts = item.StartDate - item.ReminderTime;
                SyncHelper.ConvertOutlookAlarm2PhoneAlarm(item.StartDate, (int)ts.TotalMinutes, schedule, netType);
            }
            else
            {
                schedule.AlarmMinutes = 0;
                schedule.AlarmType = "None";
            }

            // Tasks carry DoneState instead of a busy status; ApplyChangeDataTask reads it back as
            // Complete only for "Done".
            schedule.DoneState = SyncHelper.ConvertTaskStatusOutlook2Phone(item.Status);
            schedule.Sensitivity = SyncHelper.ConvertSensitiveOutlook2Phone(item.Sensitivity);
            schedule.PriorityType = SyncHelper.ConvertImportanceOutlook2Phone(item.Importance);
            // Unlike appointments, tasks also keep the raw category text in CategoryNames.
            if (item.Categories != null)
                schedule.CategoryNames = item.Categories;

            RecurrencePattern pattern = null;
            if(item.IsRecurring)
                 pattern = item.GetRecurrencePattern();


            // The pattern is null for a task that does not recur, matching the IsRecurring flag
            // passed alongside.
            SyncHelper.ConvertRecurrenceOutlook2Phone(item.IsRecurring, pattern, schedule);
            
            schedule.LastModificationTime= item.LastModificationTime;

            SetLastProcessMethodInfo("End : GetTaskItem");
            return schedule;
		}

		/// <summary>
		///Outlook원본데이타를 IDeviceDataService의 데이타형으로 Convert함.
		/// </summary>
		public override object LoadChangeData(LoadChangeContext context)
		{
            // Capacity is checked before the item is loaded, so a rejected item costs no Outlook
            // lookup.
            SetLastProcessMethodInfo("Begin : LoadChangeData");
            // An update whose change and creation versions share replica key and tick count was
            // never changed after being created, so here it counts as a new item for the phone.
            if ((context.ItemChange.ChangeKind == ChangeKind.Update) &&
            (context.ItemChange.ChangeVersion.ReplicaKey == context.ItemChange.CreationVersion.ReplicaKey) &&
            (context.ItemChange.ChangeVersion.TickCount == context.ItemChange.CreationVersion.TickCount))
            {
                // Once PhonePrevItemCount plus PhoneRealAddedCount reaches PhoneMaxItemCount, the
                // entry is deleted from the store and null is returned. With 95 existing, 5
                // already added and a limit of 100, the next new item is discarded.
                if (PhonePrevItemCount + PhoneRealAddedCount >= PhoneMaxItemCount)
                {
                    metadataStore.DeleteItem(context.ItemChange.ItemId);
                    return null;

                }
                PhoneRealAddedCount++;

            }

			DebugPrint("Enter LoadChangeData Function...", SYNC_TYPE.common);
			//Find the item.
            ItemMetadata item;
            metadataStore.TryGetItem(context.ItemChange.ItemId, out item);
			// The schedule-typed view supplies the stored subject, times, AlterEndTime and
			// ItemOldData below.
			ItemScheduleMetadata metadataItem = item as ItemScheduleMetadata;
			// Check if the item was deleted.
			if (item.IsTombstone)
			{
				// A tombstone has no data to send, so asking for one throws.
				throw new InvalidOperationException("Cannot load change data for a deleted item.");
			}
			
			TransferScheduleMechanism loadChangeData = null;
			object foundItem =null;
            // The lookup type follows _IsTask. When the Outlook item is gone, in the deleted-items
            // folder or outside the selected folder, null is returned instead of change data.
            if (_IsTask)
            {
                foundItem = FindTaskItem(item.Suid);
            }
            else
            {
                foundItem = FindAppointmentItem(item.Suid);
            }
            if (foundItem != null)
            {
                CalendarItem outlookItem = null;
                if (foundItem is AppointmentItem)
                {
                    AppointmentItem appointment = foundItem as AppointmentItem;
                    if (appointment != null)
                    {
                        outlookItem = GetCalendarItem(appointment);

                    }
                }
                else if (foundItem is TaskItem)
                {
                    TaskItem task = foundItem as TaskItem;
                    if(task!=null)
                        outlookItem = GetTaskItem(task);
                }
                // Pairs the freshly converted Outlook item with the stored subject and times, and
                // carries the earlier snapshot as OldSchedule.
                loadChangeData = new TransferScheduleMechanism(outlookItem, metadataItem.Subject, metadataItem.StartTime, metadataItem.EndTime, metadataItem.AlterEndTime);
                loadChangeData.OldSchedule = metadataItem.ItemOldData;
            }

            DebugPrint("Leave LoadChangeData Function...", SYNC_TYPE.common);
			
            SetLastProcessMethodInfo("End : LoadChangeData");

			return loadChangeData;
		}
		
		
		/// <summary>
		/// Resolves a suid to a live appointment. It splits the suid with getSUID2OL and fetches
		/// the item by entry id and store id. It then rejects items of another type, items whose
		/// parent folder has the deleted-items folder's name, and, when a selected folder is in
		/// use, items in any other folder. Each failure returns null instead of throwing.
		/// </summary>
		private AppointmentItem FindAppointmentItem(string suid)
		{
			object found = null;

            string storeId;
            string entryId;
			try
			{ 
				// A suid that getSUID2OL cannot split leaves found null, and null is returned.
				if (getSUID2OL(suid, out entryId, out storeId))
				{
                    found = _helper.GetNS().GetItemFromID(entryId, storeId);
                }
            }
            catch (Exception e)
            {
                DebugPrint(e.Message, SYNC_TYPE.common);
                return null;
            }
			
			AppointmentItem foundItem = null;
            try
            {
                // A direct cast: an item of another type throws InvalidCastException, which is
                // caught below and turned into null. A null reference passes through as null.
                foundItem = (AppointmentItem)found;
            }
             catch
            {
                return null;
            }
            
			if (foundItem != null)
			{
                string infos = "Name = {0},{1}";
                string name = foundItem.Subject;
                DateTime dt = foundItem.Start;
                
                DebugPrint(string.Format(infos, name, dt.ToString()), SYNC_TYPE.common);

                // The deleted-items test compares folder names only, so any folder sharing that
                // name also hides its items.
                if (_oDeletedFolder.Name == ((MAPIFolder)foundItem.Parent).Name)
                {
                    return null;
                }
                // With a selected folder, parent folders are compared by EntryID, so a same-named
                // folder elsewhere does not match.
                if (_bSelectedFolder && _oSelectedFolder != null && ((MAPIFolder)foundItem.Parent).EntryID != _oSelectedFolder.EntryID)
                {
                    return null;
                }

			}
            return foundItem;
		}

        /// <summary>
        /// Task counterpart of FindAppointmentItem, with the same failure-to-null, deleted-folder
        /// and selected-folder rules.
        /// </summary>
        private TaskItem FindTaskItem(string suid)
        {
            object found = null;

            string storeId;
            string entryId;
            try
            {
                if (getSUID2OL(suid, out entryId, out storeId))
                {
                    found = _helper.GetNS().GetItemFromID(entryId, storeId);
                }
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.common);
                return null;
            }

            TaskItem foundItem = null;
            try
            {
                // Non-task items make the cast throw, and the catch returns null.
                foundItem = (TaskItem)found;
            }
            catch
            {
                return null;
            }

            if (foundItem != null)
            {
                string infos = "Name = {0},{1}";
                string name = foundItem.Subject;
                DateTime dt = foundItem.StartDate;

                DebugPrint(string.Format(infos, name, dt.ToString()), SYNC_TYPE.common);
                if (_oDeletedFolder.Name == ((MAPIFolder)foundItem.Parent).Name)
                {
                    return null;
                }
                if (_bSelectedFolder && _oSelectedFolder != null && ((MAPIFolder)foundItem.Parent).EntryID != _oSelectedFolder.EntryID)
                {
                    return null;
                }
            }
            return foundItem;
        }

		/// <summary>
		/// Writes one incoming change to Outlook by one of three routes. A merge into the existing
		/// item runs when the action is UpdateVersionAndMergeData. A create or overwrite runs for
		/// live changes that are not deletions, and for an Update that recreates a tombstoned item.
		/// Deletion of the Outlook item runs when the metadata is a tombstone. AddedCount,
		/// UpdatedCount and DeletedCount record which route ran.
		/// </summary>
		public override void ApplyChangeData(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
		{
            DebugPrint("Enter ApplyChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("Begin : ApplyChangeData");
			TransferScheduleMechanism data = saveChangeContext.ChangeData as TransferScheduleMechanism;
            // The entry is marked as mapped before any route runs, including those that return
            // early.
            item.MappedItem = true;

            // The merge writes only the fields that SyncHelper.GetMergeItemSource2Target picks
            // from incoming versus current Outlook values. It then refreshes ItemOldData and
            // LastWriteTimeUtc, so the next scan sees no change.
            if ((SaveChangeAction.UpdateVersionAndMergeData == saveAction))
			{
                object outlookItem = null;
                if (_IsTask)
                {
                    outlookItem = FindTaskItem(item.Suid);
                }
                else
                {
                    outlookItem = FindAppointmentItem(item.Suid);
                }
                // A missing Outlook item or missing data ends the merge with nothing written and
                // no counter changed.
                if (outlookItem == null) return ;
                if (data == null) return ;

                CalendarItem oldSchedule = null;
                if (_IsTask)
                {
                    oldSchedule = GetTaskItem(outlookItem as TaskItem);
                }
                else
                {
                    oldSchedule = GetCalendarItem(outlookItem as AppointmentItem);
                }
                // Both sides are turned into field dictionaries without the true flag used by
                // CheckDuplicate, and the merge helper compares them.
                Dictionary<string, string> dic = SyncHelper.GetMergeItemSource2Target(data.Schedule.GetDataDictionary(false), oldSchedule.GetDataDictionary(false));
                if (_IsTask)
                {
                    UpdateAndMergeDataTask(outlookItem as TaskItem, dic, data);
                    (item as ItemScheduleMetadata).ItemOldData = GetTaskItem(outlookItem as TaskItem);
                    item.LastWriteTimeUtc = (outlookItem as TaskItem).LastModificationTime;
                }
                else
                {
                    UpdateAndMergeDataCalendar(outlookItem as AppointmentItem, dic, data);
                    (item as ItemScheduleMetadata).ItemOldData = GetCalendarItem(outlookItem as AppointmentItem);
                    item.LastWriteTimeUtc = (outlookItem as AppointmentItem).LastModificationTime;
                }
                // Merges are counted under AddedCount.
                AddedCount++;
                return;

            }
			else if (((change.ChangeKind != ChangeKind.Deleted) && (saveAction != SaveChangeAction.UpdateVersionOnly)) &&
                (!item.IsTombstone) || ((change.ChangeKind == ChangeKind.Update) && (saveAction == SaveChangeAction.Create) && item.IsTombstone))
			{
                DebugPrint("Applying changes..", SYNC_TYPE.common);
                if (data == null) return ;
               // Clearing the tombstone revives the entry before the Outlook item is written. The
               // routine is chosen by the incoming item's own CalendarType, not by _IsTask.
               item.IsTombstone = false;
               CalendarItem schedule = data.Schedule;
               if (schedule.CalendarType == CalendarEnumType.CALENDAR)
               {
                   ApplyChangeDataCalendar(item, schedule);
               }
               else if (schedule.CalendarType == CalendarEnumType.TASK)
               {
                   ApplyChangeDataTask(item, schedule);
               }
			}
			else if (item.IsTombstone)
			{
                // The item type comes from the stored ItemOldData snapshot. DeletedCount grows
                // even when no Outlook item is found to delete.
                CalendarEnumType clType = (item as ItemScheduleMetadata).ItemOldData.CalendarType;

                AppointmentItem foundObj = null;
                TaskItem foundTask = null;
                if (clType == CalendarEnumType.CALENDAR)
                {
                    foundObj = FindAppointmentItem(item.Suid);
                    if (foundObj != null)
                    {
                        foundObj.Delete();
                    }
                }
                else if (clType == CalendarEnumType.TASK)
                {
                    foundTask = FindTaskItem(item.Suid);
                    if (foundTask != null)
                    {
                        foundTask.Delete();
                    }
                }
				DeletedCount++;
			}
			DebugPrint("Leave ApplyChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("End : ApplyChangeData");
		}

        /// <summary>
        /// Writes phone fields onto an appointment and serves both series and exception
        /// occurrences; IsException true skips category and sensitivity. When the device has no
        /// subject field, Detail becomes the subject and also fills the body, but only when the
        /// body is empty.
        /// </summary>
        private void CalendarForAppointment(AppointmentItem oldAppoint, CalendarItem updatedSchedule, bool IsException )
        {
            if (!_isSupportSubjectField)
            {
                oldAppoint.Subject = updatedSchedule.Detail;
                string strBody = string.Empty;
                try
                {
                    // Reading Body can throw through COM. The empty default then lets Detail fill
                    // the body.
                    strBody = oldAppoint.Body;
                }
                catch 
                {
                }
                if (string.IsNullOrEmpty(strBody))
                {
                    oldAppoint.Body = updatedSchedule.Detail;
                }
            }
            else
            {
                oldAppoint.Subject = updatedSchedule.Subject;
                oldAppoint.Body = updatedSchedule.Detail;
            }

            OlBusyStatus obs;
            // In the new connection mode the phone's status is converted. Otherwise the
            // appointment keeps its current status. Either way the value is captured here and
            // assigned only after start, end and reminder are set.
            if ((_deviceConnection as IDeviceConnectionInfo).ConnectionMode == Evvinor.Interface.Device.ConnectionMode.Connection_Mode_New)
            {
                obs = SyncHelper.ConvertStatusPhone2Outlook(updatedSchedule.Status);
            }
            else
            {
                obs = oldAppoint.BusyStatus;
            }

            // AllDayEvent is set before Start and End are assigned.
            oldAppoint.AllDayEvent = updatedSchedule.IsAllDay;
            oldAppoint.Start = updatedSchedule.StartTime;
            oldAppoint.Location = updatedSchedule.Location;


            // An all-day end before the start becomes start plus one minute, and a timed one
            // becomes equal to the start. AllDayEvent is set again after End has been assigned.
            if (oldAppoint.AllDayEvent)
            {
                if (updatedSchedule.EndTime < updatedSchedule.StartTime)
                {
                    oldAppoint.End = updatedSchedule.StartTime.AddMinutes(1.0);
                }
                else
                {
                    oldAppoint.End = updatedSchedule.EndTime;
                }
                oldAppoint.AllDayEvent = true;
            }
            else
            {
                if (updatedSchedule.EndTime < updatedSchedule.StartTime)
                {
                    oldAppoint.End = updatedSchedule.StartTime;
                }
                else
                {
                    oldAppoint.End = updatedSchedule.EndTime;
                }
            }

            EnumProfileAlarmTimeType netType = GetScheduleAlarmType(updatedSchedule.Type);

            // A negative result turns the reminder off. Zero still sets a reminder at the start
            // time.
            int mn = SyncHelper.ConvertPhoneAlarm2OutlookAlarm(updatedSchedule, netType);
            if (mn >= 0)
            {
                oldAppoint.ReminderSet = true;
                oldAppoint.ReminderMinutesBeforeStart = mn;
            }
            else
            {
                oldAppoint.ReminderSet = false;
            }


            oldAppoint.BusyStatus = obs;
            if (!IsException)
            {
                // An empty Type maps to category 0. Non-numeric text makes int.Parse throw.
                int cateType = string.IsNullOrEmpty(updatedSchedule.Type) ? 0 : int.Parse(updatedSchedule.Type);
                oldAppoint.Categories = CategoryItem.GetCategoryString((ScheduleEnumType)cateType);
                oldAppoint.Sensitivity = SyncHelper.ConvertSensitivePhone2Outlook(updatedSchedule.Sensitivity);
            }
        }

		/// <summary>
		/// Creates or overwrites an appointment from a phone item. A lookup is tried only when a
		/// previous snapshot exists. Otherwise, or when the lookup fails, a new item goes to the
		/// selected folder, or to the default folder when none is selected. The recurrence is
		/// cleared and rebuilt, the item saved, and exceptions applied; the metadata then takes the
		/// new modification time, suid and snapshot.
		/// </summary>
		private void ApplyChangeDataCalendar(ItemMetadata item, CalendarItem updatedSchedule)
		{
			AppointmentItem appItem = null;
            if ((item as ItemScheduleMetadata).ItemOldData != null)
                appItem = FindAppointmentItem(item.Suid);
            
            if (appItem == null)
			{
                DebugPrint("Creating new Appointment..", SYNC_TYPE.Outlook_Schedule);
                MAPIFolder folder = _oDefaultFolder;
                if (_oSelectedFolder != null)
                    folder = _oSelectedFolder;

                // New appointments start as Busy. In the older connection mode, where
                // CalendarForAppointment keeps the current status, they stay Busy.
                appItem = (AppointmentItem)folder.Items.Add(OlItemType.olAppointmentItem);
                appItem.BusyStatus = OlBusyStatus.olBusy;
                
                DebugPrint("Created new Appointment..", SYNC_TYPE.Outlook_Schedule);
                AddedCount++;
			}
			else
			{
				UpdatedCount++;
			}

			// Clearing first means a series that arrives without recurrence becomes a single
			// appointment.
			appItem.ClearRecurrencePattern();
            CalendarForAppointment(appItem, updatedSchedule, false);

            
            SyncHelper.ConvertRecurrencePhone2Outlook(updatedSchedule, appItem);

            DebugPrint("Saving...", SYNC_TYPE.common);
            // Save failures are logged and rethrown, so the metadata below is not updated after a
            // failed write.
            try
            {
                appItem.Save();
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.common);
                throw;
            }
            DebugPrint("Save", SYNC_TYPE.Outlook_Schedule);
           

            // Failures while applying exceptions are logged and swallowed, leaving the saved
            // series in place. Exceptions apply only when the item recurs, meaning RecurrenceType
            // is neither empty nor "0".
            try
            {
                if (this.SupportRecurrenceException && !string.IsNullOrEmpty(updatedSchedule.RecurrenceType) && (updatedSchedule.RecurrenceType != "0"))
                {
                    if ((updatedSchedule.ExItems != null) && (updatedSchedule.ExItems.Count != 0))
                    {
                        RecurrencePattern pattern = appItem.GetRecurrencePattern();
                        foreach (CalendarItem exItem in updatedSchedule.ExItems)
                        {
                            AppointmentItem excepAppItem = null;
                            if (updatedSchedule.IsAllDay)
                            {
                                // All-day series look occurrences up by date alone. Timed series
                                // use the date plus the series start time, the same way
                                // GetExceptionItem built ExDate.
                                excepAppItem = GetExceptionAppointment(pattern, new DateTime(exItem.ExDate.Year, exItem.ExDate.Month, exItem.ExDate.Day));
                            }
                            else
                            {
                                excepAppItem = GetExceptionAppointment(pattern, new DateTime(exItem.ExDate.Year, exItem.ExDate.Month, exItem.ExDate.Day, updatedSchedule.StartTime.Hour, updatedSchedule.StartTime.Minute, updatedSchedule.StartTime.Second));
                            }
                            
                            if (excepAppItem != null)
                            {
                                // A deleted child removes the occurrence; a visible child
                                // overwrites it through CalendarForAppointment, without category
                                // or sensitivity.
                                if (exItem.ExType == RecurrenceExcptionType.DELETED_CHILD)
                                {
                                    excepAppItem.Delete();
                                }
                                else if (exItem.ExType == RecurrenceExcptionType.VISIBLE_CHILD)
                                {
                                    CalendarForAppointment(excepAppItem, exItem, true);
                                    excepAppItem.Save();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Schedule);
            }
            DebugPrint("Save", SYNC_TYPE.common);
            // LastWriteTimeUtc takes the time from the saved item, so the next local scan does not
            // treat this write as a fresh local change.
            item.LastWriteTimeUtc = appItem.LastModificationTime;
			DebugPrint("LastModificationTime", SYNC_TYPE.common);
            // EntryID is read after Save, so a newly created item gets its suid here.
            item.Suid = makeOL2SUID(appItem.EntryID, ((MAPIFolder)appItem.Parent).StoreID);
			DebugPrint("EntryID", SYNC_TYPE.common);
            (item as ItemScheduleMetadata).ItemOldData = GetCalendarItem(appItem);
			DebugPrint("END", SYNC_TYPE.common);
            SetLastProcessMethodInfo("End : ApplyChangeDataCalendar");

        }

        /// <summary>
        /// Finds the occurrence originally scheduled at ExDate. A matching exception returns its
        /// appointment, or null when that occurrence was already deleted. With no match, the
        /// pattern's GetOccurrence is asked. The match needs exact DateTime equality, so ExDate
        /// must carry the same time of day as OriginalDate.
        /// </summary>
        private AppointmentItem GetExceptionAppointment(RecurrencePattern recur, DateTime ExDate)
        {
            Microsoft.Office.Interop.Outlook.Exceptions exceptions = recur.Exceptions;
            if (exceptions.Count != 0)
            {
                foreach (Microsoft.Office.Interop.Outlook.Exception exceptionItem in exceptions)
                {
                    if (exceptionItem.OriginalDate == ExDate)
                    {
                        if (exceptionItem.Deleted)
                        {
                            return null;
                        }

                        return exceptionItem.AppointmentItem;
                          
                    }
                }
            }

            // Reached when no exception matches, so the occurrence is asked of the pattern
            // directly.
            return recur.GetOccurrence(ExDate);
        }

		/// <summary>
		/// Task counterpart of ApplyChangeDataCalendar. It looks up the task only when a snapshot
		/// exists, otherwise creates one in the selected or default folder. It clears recurrence,
		/// writes the fields, rebuilds recurrence and saves. The metadata then takes the saved
		/// item's time, suid and snapshot.
		/// </summary>
		private void ApplyChangeDataTask(ItemMetadata item, CalendarItem updatedSchedule)
		{
		    TaskItem taskItem = null;
            if ((item as ItemScheduleMetadata).ItemOldData != null)
                taskItem = FindTaskItem(item.Suid);
	
            if (taskItem == null )
            {
                MAPIFolder folder = _oDefaultFolder;
               if (_oSelectedFolder != null)
                    folder = _oSelectedFolder;
                taskItem = (TaskItem)folder.Items.Add(OlItemType.olTaskItem);
                
                DebugPrint("Created new Task..", SYNC_TYPE.Outlook_Todo);
                AddedCount++;
                
                
            }
            else
            {
                UpdatedCount++;
            }

            // Clearing first lets a task that arrives without recurrence become a single task.
            taskItem.ClearRecurrencePattern();

            // For tasks the choice depends on whether the incoming subject is empty, not on
            // _isSupportSubjectField as for appointments. Detail then becomes the subject and also
            // the body, but only when the body is empty.
            if (string.IsNullOrEmpty(updatedSchedule.Subject))
            {
                taskItem.Subject = updatedSchedule.Detail;
                string strBody = string.Empty;
                try
                {
                    strBody = taskItem.Body;
                }
                catch
                {
                }
                if (string.IsNullOrEmpty(strBody))
                {
                    taskItem.Body = updatedSchedule.Detail;
                }

            }
            else
            {
                taskItem.Subject = updatedSchedule.Subject;
                taskItem.Body = updatedSchedule.Detail;
            }
                
            taskItem.StartDate = updatedSchedule.StartTime;
            taskItem.DueDate = updatedSchedule.EndTime;

            EnumProfileAlarmTimeType netType = GetScheduleAlarmType(updatedSchedule.Type);
            
            int mn = SyncHelper.ConvertPhoneAlarm2OutlookAlarm(updatedSchedule, netType);
            // Here only Int32.MinValue means no alarm, whereas appointments treat any negative
            // value that way. With mn 15 and StartDate 09:00, ReminderTime becomes 08:45.
            if (mn != Int32.MinValue)
            {
                taskItem.ReminderSet = true;
                taskItem.ReminderTime = taskItem.StartDate.AddMinutes(-mn);
            }
            else
            {
                taskItem.ReminderSet = false;
            }



            // An empty Type maps to category 0; other non-numeric text makes int.Parse throw.
            int cateType = string.IsNullOrEmpty(updatedSchedule.Type) ? 0 : int.Parse(updatedSchedule.Type);
            taskItem.Categories = CategoryItem.GetCategoryString((ScheduleEnumType)cateType);

            taskItem.Importance = SyncHelper.ConvertImportancePhone2Outlook(updatedSchedule.PriorityType);
            // Only the exact text "Done" marks the task complete.
            taskItem.Complete = (updatedSchedule.DoneState == "Done") ? true : false;

            SyncHelper.ConvertRecurrencePhone2Outlook(updatedSchedule, taskItem);

            DebugPrint("Saving...", SYNC_TYPE.Outlook_Todo);
            try
            {
                taskItem.Save();
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Todo);
                // Rethrown after logging, so the metadata below stays as it was when the save
                // fails.
                throw;
            }
            DebugPrint("Save", SYNC_TYPE.Outlook_Todo);
            item.LastWriteTimeUtc = taskItem.LastModificationTime;
            DebugPrint("LastModificationTime", SYNC_TYPE.Outlook_Todo);
            // Read after Save, so a newly created task gets its suid here.
            item.Suid = makeOL2SUID(taskItem.EntryID, ((MAPIFolder)taskItem.Parent).StoreID);
            DebugPrint("EntryID", SYNC_TYPE.Outlook_Todo);
            (item as ItemScheduleMetadata).ItemOldData = GetTaskItem(taskItem);
            DebugPrint("END", SYNC_TYPE.Outlook_Todo);
            SetLastProcessMethodInfo("End : ApplyChangeDataTask");
        }


        /// <summary>
        /// Applies a merge dictionary to an existing appointment. Upper-case keys carry their value
        /// in the dictionary itself. Mixed-case keys only name a field, whose value is taken from
        /// data.Schedule. Recurrence keys rebuild the whole pattern from data.Schedule, and
        /// ExItemDate turns on exception handling after the save.
        /// </summary>
        private void UpdateAndMergeDataCalendar(AppointmentItem oldSchedule, Dictionary<string, string> srcDic, TransferScheduleMechanism data)
		{
            bool IsSupportException = false;
			if ((oldSchedule != null) && (srcDic != null))
			{
				foreach (KeyValuePair<string, string> pair in srcDic)
				{
                    if (pair.Key == "SUBJECT")
                        oldSchedule.Subject = pair.Value;
                    else if (pair.Key == "DETAIL")
                        oldSchedule.Body = pair.Value;
                    else if (pair.Key == "LOCATION")
                        oldSchedule.Location = pair.Value;
                    else if (pair.Key == "START_DATE")
                    {
                        DateTime dt;
                        // Unparsable dates fall back to DateTime.MinValue instead of failing.
                        oldSchedule.Start = DateTime.TryParse(pair.Value, out dt) ? dt : DateTime.MinValue;
                    }
                    else if (pair.Key == "END_DATE")
                    {
                        DateTime dt;
                        oldSchedule.End = DateTime.TryParse(pair.Value, out dt) ? dt : DateTime.MinValue;
                    }
                    else if (pair.Key == "ALARM_VALUE")
                        oldSchedule.ReminderMinutesBeforeStart = int.Parse(string.IsNullOrEmpty(pair.Value.ToString()) ? "0" : pair.Value.ToString());


                    // This chain is separate from the one above, so each key is tested against
                    // both spellings.
                    if (pair.Key == "Subject")
					{
						oldSchedule.Subject =  data.Schedule.Subject;
					}
					else if (pair.Key == "Detail")
					{
						oldSchedule.Body = data.Schedule.Detail;
					}
                    else if (pair.Key == "Location")
                    {
                        oldSchedule.Location = data.Schedule.Location;
                    }
					else if (pair.Key == "StartTime")
					{
						oldSchedule.Start = data.Schedule.StartTime;
					}
					else if (pair.Key == "EndTime")
					{
						oldSchedule.End = data.Schedule.EndTime;
					}
					else if (pair.Key == "AlarmValue")
					{
                        // Goes through the same alarm conversion as CalendarForAppointment, where
                        // a negative result turns the reminder off.
                        EnumProfileAlarmTimeType netType = GetScheduleAlarmType(data.Schedule.Type);

                        int mn = SyncHelper.ConvertPhoneAlarm2OutlookAlarm(data.Schedule, netType);
                        if (mn >= 0)
                        {
                            oldSchedule.ReminderSet = true;
                            oldSchedule.ReminderMinutesBeforeStart = mn;
                        }
                        else
                        {
                            oldSchedule.ReminderSet = false;
                        }
 
                        
					}
					else if (pair.Key == "Category")
					{
						// int.Parse throws here when Type is empty or not numeric.
						oldSchedule.Categories = CategoryItem.GetCategoryString((ScheduleEnumType)int.Parse(data.Schedule.Type));
					}
                    else if (pair.Key == "IsAllDay")
                    {
                        oldSchedule.AllDayEvent = data.Schedule.IsAllDay;
                    }
					else if (pair.Key == "Status")
					{
						oldSchedule.BusyStatus = SyncHelper.ConvertStatusPhone2Outlook(data.Schedule.Status);
					}
                    else if (pair.Key == "Sensitivity")
                    {
                        oldSchedule.Sensitivity = SyncHelper.ConvertSensitivePhone2Outlook(data.Schedule.Sensitivity);
                    }
					else if ((((pair.Key == "RecurrenceEvery") 
						|| (pair.Key == "RecurrenceEveryDate")) 
						|| ((pair.Key == "RecurrenceExpireDate") || (pair.Key == "RecurrenceExpireType"))) 
						|| (((pair.Key == "RecurrenceFlag") 
						|| (pair.Key == "RecurrenceStartDate")) 
						|| ((pair.Key == "RecurrenceType")
                        || (pair.Key == "RecurrenceExpireType"))))
					{
                        // Any one recurrence key rebuilds the full pattern, so it may run once per
                        // changed recurrence field.
                        SyncHelper.ConvertRecurrencePhone2Outlook(data.Schedule, oldSchedule);
					}
                    else if (pair.Key == "ExItemDate")
                    {
                        // Only notes the request; exceptions are applied after the series is
                        // saved.
                        IsSupportException = true;
                    }
				}
                // The series is saved before exceptions are applied, so occurrences are looked up
                // from the saved pattern.
                oldSchedule.Save();
                if (IsSupportException && this.SupportRecurrenceException && !string.IsNullOrEmpty(data.Schedule.RecurrenceType) && (data.Schedule.RecurrenceType != "0"))
                {
                    if ((data.Schedule.ExItems != null) && (data.Schedule.ExItems.Count != 0))
                    {
                        // Occurrences are matched exactly as in ApplyChangeDataCalendar: by date
                        // for all-day series, by date plus series start time otherwise.
                        RecurrencePattern pattern = oldSchedule.GetRecurrencePattern();
                        foreach (CalendarItem item in data.Schedule.ExItems)
                        {
                            AppointmentItem excepAppItem = null;
                            if (data.Schedule.IsAllDay)
                            {
                                excepAppItem = GetExceptionAppointment(pattern, new DateTime(item.ExDate.Year, item.ExDate.Month, item.ExDate.Day));
                            }
                            else
                            {
                                excepAppItem = GetExceptionAppointment(pattern, new DateTime(item.ExDate.Year, item.ExDate.Month, item.ExDate.Day, data.Schedule.StartTime.Hour, data.Schedule.StartTime.Minute, data.Schedule.StartTime.Second));
                            }

                            if (excepAppItem != null)
                            {
                                if (item.ExType == RecurrenceExcptionType.DELETED_CHILD)
                                {
                                    excepAppItem.Delete();
                                }
                                else if (item.ExType == RecurrenceExcptionType.VISIBLE_CHILD)
                                {
                                    CalendarForAppointment(excepAppItem, item, true);
                                    excepAppItem.Save();
                                }
                            }
                        }
                    }
                }

			}
		}

        /// <summary>
        /// Task counterpart using mixed-case keys only. Location, IsAllDay, Status and exception
        /// keys are not handled for tasks, and the item is saved once after all keys.
        /// </summary>
        private void UpdateAndMergeDataTask(TaskItem oldSchedule, Dictionary<string, string> srcDic, TransferScheduleMechanism data)
		{
			if ((oldSchedule != null) && (srcDic != null))
			{
				foreach (KeyValuePair<string, string> pair in srcDic)
				{
					if (pair.Key == "Subject")
					{
						oldSchedule.Subject =  data.Schedule.Subject;
					}
					else if (pair.Key == "Detail")
					{
						oldSchedule.Body = data.Schedule.Detail;
					}
					else if (pair.Key == "StartTime")
					{
						oldSchedule.StartDate = data.Schedule.StartTime;
					}
					else if (pair.Key == "EndTime")
					{
						oldSchedule.DueDate = data.Schedule.EndTime;
					}
					else if (pair.Key == "AlarmValue")
					{
                        EnumProfileAlarmTimeType netType = GetScheduleAlarmType(data.Schedule.Type);

                        int mn = SyncHelper.ConvertPhoneAlarm2OutlookAlarm(data.Schedule, netType);
                        // Unlike ApplyChangeDataTask, a negative result here turns the reminder
                        // off.
                        if (mn >= 0)
                        {
                            oldSchedule.ReminderSet = true;
                            // The reminder is measured back from StartDate as it stands after the
                            // keys applied so far in this loop.
                            oldSchedule.ReminderTime = oldSchedule.StartDate.AddMinutes(-mn);
                        }
                        else
                        {
                            oldSchedule.ReminderSet = false;
                        }
					}
					else if (pair.Key == "Category")
					{
						oldSchedule.Categories = CategoryItem.GetCategoryString((ScheduleEnumType)int.Parse(data.Schedule.Type));
					}
                    else if (pair.Key == "Sensitivity")
                    {
                        oldSchedule.Sensitivity = SyncHelper.ConvertSensitivePhone2Outlook(data.Schedule.Sensitivity);
                    }
					else if ((((pair.Key == "RecurrenceEvery") 
						|| (pair.Key == "RecurrenceEveryDate")) 
						|| ((pair.Key == "RecurrenceExpireDate") || (pair.Key == "RecurrenceExpireType"))) 
						|| (((pair.Key == "RecurrenceFlag") 
						|| (pair.Key == "RecurrenceStartDate")) 
						|| ((pair.Key == "RecurrenceType")
                        || (pair.Key == "RecurrenceExpireType"))))
					{
                        SyncHelper.ConvertRecurrencePhone2Outlook(data.Schedule, oldSchedule);
					}
				}
                oldSchedule.Save();
			}
		}

		/// <summary>
		/// Supplies the metadata record for an incoming change. An UnknownItem change always gets a
		/// new record, a known id gets the stored record, and any other change gets a new record
		/// seeded from the transfer data. New records take the incoming id, subject and times,
		/// which CheckDuplicate later uses for matching.
		/// </summary>
		public override void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
		{
            SetLastProcessMethodInfo("Begin : GetMetadataItem");
			TransferScheduleMechanism schedule = data as TransferScheduleMechanism;
			// A bit test, so the UnknownItem flag counts even when combined with other ChangeKind
			// flags.
			if (((change.ChangeKind & ChangeKind.UnknownItem) == ChangeKind.UnknownItem))
			{
				item = new ItemScheduleMetadata();
                ItemScheduleMetadata scheduleMetadata = item as ItemScheduleMetadata;
                if (scheduleMetadata != null && schedule != null)
                {
                    scheduleMetadata.ItemId = change.ItemId;
                    scheduleMetadata.Subject = schedule.Subject;
                    scheduleMetadata.StartTime = schedule.StartTime;
                    scheduleMetadata.EndTime = schedule.EndTime;
                    scheduleMetadata.AlterEndTime = schedule.AlterEndTime;
                }
            }
			else if (!metadataStore.TryGetItem(change.ItemId, out item))
			{
				item = new ItemScheduleMetadata();
                ItemScheduleMetadata scheduleMetadata = item as ItemScheduleMetadata;
                if (scheduleMetadata != null)
                {
                    item.ItemId = change.ItemId;

                    // With no transfer data, the subject is empty and the times keep their
                    // defaults.
                    if (data == null)
                    {
                        scheduleMetadata.Subject = string.Empty;
                    }
                    else if (schedule != null)
                    {
                        scheduleMetadata.Subject = schedule.Subject;
                        scheduleMetadata.StartTime = schedule.StartTime;
                        scheduleMetadata.EndTime = schedule.EndTime;
                        scheduleMetadata.AlterEndTime = schedule.AlterEndTime;
                    }
                }
			}
            SetLastProcessMethodInfo("End : GetMetadataItem");
		}

        /// <summary>
        /// Matches items during first sync. For an incoming item whose id is not yet stored, it
        /// looks for a stored entry with the same subject, times, all-day flag and type, with
        /// length limits chosen by type. On a match it adopts that entry's suid, timestamps, hash
        /// and snapshot, swaps the records, and compares contents to pick the returned state.
        /// </summary>
        public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            SetLastProcessMethodInfo("Begin : CheckDuplicate");
            ItemScheduleMetadata itemTemp = item as ItemScheduleMetadata;
            CalendarItem schedule = sourceItem as CalendarItem;
            CalendarEnumType clType = schedule.CalendarType;
            targetItem = null;

            // Anything other than schedule metadata is reported as no duplicate.
            if (itemTemp == null) return FirstSyncDuplicateState.NoDuplicate;
            // Ids already in the store are not first-sync candidates.
            if (!(metadataStore.Has(itemTemp.ItemId)))
            {
                int iMaxLengthSubject = 0;
                int iMaxLengthDetail = 0;
                // Tasks and appointments use separate subject and detail length limits in
                // matching.
                if( clType == CalendarEnumType.TASK)
                {
                    iMaxLengthSubject = _iMaxLengthTaskSubject;
                    iMaxLengthDetail = _iMaxLengthTaskDetail;
                }
                else
                {
                    iMaxLengthSubject = _iMaxLengthSubject;
                    iMaxLengthDetail = _iMaxLengthDetail;                    
                }
                ItemMetadata sameItem;
                if (metadataStore.TryGetDuplicateItem(itemTemp.Subject, itemTemp.StartTime, itemTemp.EndTime, schedule.IsAllDay, clType, iMaxLengthSubject, iMaxLengthDetail, out sameItem))
                {

                    // The matched entry's snapshot is rebuilt from the live Outlook item, so the
                    // comparison below uses current data.
                    if (_IsTask)
                    {
                        TaskItem oFoundItem = FindTaskItem(sameItem.Suid);
                        if (oFoundItem != null)
                        {
                            (sameItem as ItemScheduleMetadata).ItemOldData = GetTaskItem(oFoundItem);
                        }
                    }
                    else
                    {
                        AppointmentItem oFoundItem = FindAppointmentItem(sameItem.Suid);
                        if (oFoundItem != null)
                        {
                            (sameItem as ItemScheduleMetadata).ItemOldData = GetCalendarItem(oFoundItem);
                        }

                    }
                    Dictionary<string, string> dic = null;
                    if (schedule != null && (sameItem as ItemScheduleMetadata).ItemOldData != null)
                    {
                        // An empty diff means the Outlook item already matches and is reported as
                        // TotallySame. A null dic, when no snapshot exists, falls through to the
                        // merge check.
                        dic = CalendarItem.GetDataDiff((sameItem as ItemScheduleMetadata).ItemOldData.GetDataDictionary(true), schedule.GetDataDictionary(true));
                    }


                    // The incoming record takes over the matched entry's Outlook link and state,
                    // and ChangeItemInfo replaces the old record with it.
                    itemTemp.Suid = sameItem.Suid;
                    itemTemp.LastWriteTimeUtc = sameItem.LastWriteTimeUtc;
                    itemTemp.Hash = sameItem.Hash;
                    itemTemp.MappedItem = true;
                    itemTemp.ItemOldData = (sameItem as ItemScheduleMetadata).ItemOldData;
                    metadataStore.ChangeItemInfo(sameItem, itemTemp);

                    // Every match counts under AddedCount, whatever state is returned.
                    AddedCount++;

                    DebugPrint(string.Format("Merged {0} {1} {2} {3}", itemTemp.ItemId.ToString(), itemTemp.Suid, itemTemp.ChangeVersion.ToString(), itemTemp.Subject), SYNC_TYPE.common);
                    if( dic != null && dic.Count == 0)
                    {
                        return FirstSyncDuplicateState.TotallySame;
                    }
                    CalendarItem foundItem = null;
                    if( clType == CalendarEnumType.TASK)
                    {
                        // item refers to the same object as itemTemp, so its Suid is now the
                        // matched entry's suid.
                        TaskItem oFoundItem = FindTaskItem(item.Suid);
                        if (oFoundItem == null)
                        {
                            return FirstSyncDuplicateState.NoDuplicate;
                        }
                        foundItem = GetTaskItem(oFoundItem);
                    }
                    else
                    {
                        AppointmentItem oFoundItem = FindAppointmentItem(item.Suid);
                        if (oFoundItem == null)
                        {
                            return FirstSyncDuplicateState.NoDuplicate;
                        }
                        foundItem = GetCalendarItem(oFoundItem);
                    }
                    
                    targetItem = foundItem;
                    Dictionary<string, string> refinedMergeData_Source2Target = null;
                        // A null result means SameButConflict, a non-empty one SameCanMerge, and
                        // an empty one NoItemMerge. targetItem holds the converted Outlook item
                        // for the caller.
                        refinedMergeData_Source2Target = SyncHelper.GetMergeItemSource2Target(schedule.GetDataDictionary(true), foundItem.GetDataDictionary(true));

                    if (refinedMergeData_Source2Target == null)
                    {
                        return FirstSyncDuplicateState.SameButConflict;
                    }
                    else if (refinedMergeData_Source2Target.Count > 0)
                        return FirstSyncDuplicateState.SameCanMerge;
                    else
                        return FirstSyncDuplicateState.NoItemMerge;
                }
            }
            return FirstSyncDuplicateState.NoDuplicate;
        }


        /// <summary>
        /// True when an appointment starts or reminds before the phone's earliest date, or ends
        /// after its latest date.
        /// </summary>
        private bool IsDateOverflow(AppointmentItem appt)
        {
            DateTime dtStart = DateTime.MinValue;
            DateTime dtEnd = DateTime.MinValue;
            int iReminderMinute = 0;

            // With PhoneMinDate at midnight, minDate is 00:00:01, so an item starting exactly at
            // that midnight counts as overflow.
            DateTime minDate = PhoneMinDate.AddSeconds(1.0);
            // maxDate is 23:59:59 of PhoneMaxDate's day.
            DateTime maxDate = PhoneMaxDate.AddDays(1.0).AddSeconds(-1.0);
            dtStart = appt.Start;
            dtEnd = appt.End;
            if (appt.ReminderSet)
            {
                iReminderMinute = appt.ReminderMinutesBeforeStart;
            }
            // Start 08:00 with a 30-minute reminder is checked as 07:30 against the minimum.
            // Without a reminder, the start itself is checked.
            DateTime dtAlrm = dtStart.AddMinutes(-iReminderMinute);

            DebugPrint(string.Format("MinDate :{0}, MaxDate : {1}", minDate.ToString(), maxDate.ToString()), SYNC_TYPE.common);
            if ((dtStart < minDate) || (dtAlrm < minDate) || (dtEnd > maxDate))
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Releases the helper first, saves metadata only when the sync was not cancelled, then
        /// releases the data provider, drops the connection and profile, closes the store and
        /// clears the folder list. Save runs before CloseStore nulls the store.
        /// </summary>
        public override void Dispose()
        {
            if (_helper != null)
            {
                _helper.Dispose();
                _helper = null;
            }

            // A cancelled run skips the save, so its partial metadata is not written.
            if (!IsSyncCancel)
            {
                metadataStore.Save();
            }

            if (_dataProvider != null)
			{
				_dataProvider.Dispose();
				_dataProvider = null;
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
                // Closed after saving and then nulled, so later calls that use metadataStore see
                // null.
                metadataStore.CloseStore();
                metadataStore = null;
            }
            if (_listAllFolders != null)
            {
                // Clearing drops the folder references held in the list before the list itself is
                // released.
                _listAllFolders.Clear();
                _listAllFolders = null;
            }
        }
	}
}
