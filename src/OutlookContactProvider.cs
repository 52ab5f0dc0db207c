/*
 * Synchronizes Outlook contacts with a device phonebook as a Microsoft Sync Framework provider. It
 * keeps one metadata entry per contact, keyed by a SUID that makeOL2SUID builds from the item's
 * entry ID and store ID. The constructor stores the folder options before prepareProvider resolves
 * the folders in scope, then builds the phonebook profile that shapes name keys and outgoing
 * items. FindLocalChanges inserts, re-versions and tombstones metadata, either by walking every
 * contact or by a RedemptionControl changed-items scan that falls back to the full walk if it
 * fails. LoadChangeData turns a contact into a PhonebookItem, while ApplyChangeData,
 * CheckDuplicate and the merge helpers write device data back field by field, and category helpers
 * map Outlook categories to phonebook groups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Synchronization;

using outlook = Microsoft.Office.Interop.Outlook;
using Google.GData.Contacts;
using Google.GData.Client;
using Google.GData.Extensions;
using Organization = Evvinor.Common.DeviceServiceLib.DeviceDataService.Data.Organization;
using Microsoft.Win32;

using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Phonebook;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Logger;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.AddressBook;
using Evvinor.Interface;
using Evvinor.Locale.Resources;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using SecurityManager;
using System.Diagnostics;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Account;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Contact provider built on OutlookProvider; the Outlook helper, metadata store, folder maps,
    /// counters and the progress and logging calls used below are inherited members, not declared
    /// in this class.
    /// </summary>
    public class OutlookContactProvider : OutlookProvider
    {
        /// <summary>
        /// Phonebook profile built in the constructor from the device profiles;
        /// SyncHelper.MakeMataDataName uses it to form the name key, and ConvertValidTargetItem
        /// passes every PhonebookItem read from Outlook through it.
        /// </summary>
        Evvinor.Common.DeviceServiceLib.DeviceDataService.Phonebook.PhonebookProfile _pbProfile = null;
        /// <summary>
        /// One RedemptionControl shared by all folders: it is created on first use and afterwards
        /// re-pointed with SetFolderItem, so each call works on whichever folder's Items were set
        /// last.
        /// </summary>
        protected RedemptionControl _rc;

        /// <summary>
        /// Running RecordID counters for groups and phonebook items made by this instance; they are
        /// only incremented and never reset, so IDs keep rising across calls for the provider's
        /// lifetime.
        /// </summary>
        private int group_recordid = 0;
        private int pb_recordid = 0;

        /// <summary>
        /// The base constructor runs first, then the folder options are stored. They must be set
        /// before prepareProvider runs, because it reads _bAllFolders, _bSelectedFolder,
        /// _folderList and _selectedFullFolderPath. When allFolder is true it takes priority over
        /// the selected-folder list in every scan.
        /// </summary>
        public OutlookContactProvider(Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService.SYNC_DATASTORE datastore, Guid replicaId, string folderPath, string knowledgeFilePath, string metadataFilePath, string tickCountFilePath, Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement.IDeviceConnection connection, bool allFolder, bool defaultFolder, bool selectedFolder, string selectedFolerPath, ArrayList FolderList)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
        {
            _bAllFolders = allFolder;
            _bSelectedFolder = selectedFolder;
            _selectedFullFolderPath = selectedFolerPath;
            _folderList = FolderList;

            // A failure while resolving the default contacts folder or the chosen folders is
            // logged and recorded as FailToLoadFolder. It is then rethrown as
            // CustomOutlookException carrying only the message, so callers see one exception type.
            try
            {
                outlook._NameSpace ns = _helper.GetNS() as outlook._NameSpace;
                _oDefaultFolder = ns.GetDefaultFolder(outlook.OlDefaultFolders.olFolderContacts);

                prepareProvider();
            }
            catch (Exception e)
            {
                DebugPrint(e.Message, SYNC_TYPE.Outlook_Contact);
                SetLastProcessMethodInfo("FailToLoadFolder");
                throw new CustomOutlookException(e.Message);
            }
            // The device is taken from the connection's Parent when a connection is given; with a
            // null connection the profile is built with a null device.
            Evvinor.Interface.Device.IDeviceInfo device = null;
            if (connection != null)
            {
                device = ((Evvinor.Interface.Device.IDeviceConnectionInfo)connection).Parent;
            }
            // The SIM type is fixed to GSM for this profile.
            _pbProfile = new PhonebookProfile(_deviceProfile, null, SIMType.GSM, _deviceProfileForDevice, device);

            // A missing device profile stops construction with CustomPhoneException, so
            // GetPhoneSupportField is only reached when a profile is present.
            if (_deviceProfile == null)
            {
                SetLastProcessMethodInfo("Device Profile is NULL");
                throw new CustomPhoneException("Device Profile is NULL!");
            }

            GetPhoneSupportField();
        }

        #region common
        /// <summary>
        /// Fills _listAllFolders with every folder holding contact items, keyed by path strings of
        /// the same form as the entries in _folderList. In selected-folder mode each path in
        /// _folderList must be one of those keys, and the first one that is not aborts the load.
        /// Finally _selectedFullFolderPath must resolve to a folder, or construction fails the same
        /// way.
        /// </summary>
        protected override void prepareProvider()
        {
            _helper.getFolderList(outlook.OlItemType.olContactItem, _listAllFolders);
            if (!_bAllFolders && _bSelectedFolder)
            {
                foreach (Object Folder in _folderList)
                {
                    if (!_listAllFolders.ContainsKey(Folder.ToString()))
                    {
                        SetLastProcessMethodInfo("FailToLoadFolder");
                        // Turns the stored path into display text by removing the double backslash
                        // and turning each remaining backslash into '>'; for example
                        // \\Mailbox\Contacts\Work is shown as Mailbox>Contacts>Work.
                        string sReplaceName = Folder.ToString().Replace("\\\\", "").Replace("\\", ">");
                        throw new CustomOutlookException(Res.MSG_SyncOutlookFolderLoadFail + "\n" + Res.MNU_SelectFolder + " : " + sReplaceName);
                    }
                }
            }
            // New contacts created by ApplyChangeData go into _oSelectedFolder, so a null result
            // here stops construction with a readable error.
            _oSelectedFolder = _helper.getFolder(_listAllFolders, _selectedFullFolderPath); ;

            if (_oSelectedFolder == null)
            {
                SetLastProcessMethodInfo("FailToLoadFolder");
                throw new CustomOutlookException(Res.MSG_SyncOutlookFolderLoadFail + "\n" + Res.MNU_SelectFolder + " : " + _selectedFullFolderPath);
            }
        }
        /// <summary>
        /// Returns true only when the add-in registry values show both that the add-in has started
        /// and that the first sync is over. AddInStarted must be non-zero and IsFirstSync must be
        /// anything but 1. Registry.GetValue returns null for a missing key and the given default
        /// for a missing value. A non-integer value makes the cast throw, and the empty catch keeps
        /// the default. Example: AddInStarted=1 with IsFirstSync=0 gives true; AddInStarted=1 with
        /// IsFirstSync absent gives false.
        /// </summary>
        private bool IsUseAddIn()
        {
            //Start AddIn process check
            string sRootPath = GetAddInRegistryRoot();
            object obj = null;
            int iStart = 0;
            try
            {
                obj = Registry.GetValue(sRootPath, "AddInStarted", 0);
                if (obj != null)
                {
                    iStart = (int)(obj);
                }
            }
            catch { }
            if (iStart == 0)
                return false;
            int iFirst = 1;
            try
            {
                obj = Registry.GetValue(sRootPath, "IsFirstSync", 1);
                if (obj != null)
                {
                    iFirst = (int)(obj);
                }
            }
            catch { }
            if (iFirst == 1)
                return false;

            return true;
        }

        /// <summary>
        /// Sequence 1 is the full change scan. Any other sequence only re-marks the SUIDs queued in
        /// lstFirstCustomSyncSuid, and even that step is skipped while _bToPhoneSyncFirst is set.
        /// </summary>
        protected override void FindLocalChanges(int iSequence)
        {
            if (iSequence == 1)
            {

                string sVersion = _helper.getOSVersion();
                int lBitness = _helper.getOutlook2010Bitness();
                DebugPrint(string.Format("_sOutlookVersion={0}, _helper.getOSVersion()={1}, _lastSyncedDate={2}, _tickCount={3}", _sOutlookVersion, sVersion, _lastSyncedDate.ToString("yyyy-MM-dd HH:mm"), _tickCount), SYNC_TYPE.Outlook_Contact);

                // When Redemption is in use, the changed-items scan is tried first. If it reports
                // failure, skipredemption=1 is written under RegistryManager.Root, the whole store
                // is cleared, and the full scan rebuilds the metadata, so nothing half-updated by
                // the failed attempt is kept.
                if (isUseRedemption())
                {
                    if (!FindLocalOnlyChangedItem(iSequence))
                    {
                        // Error occured while getting changed items using Redemption method, so 
                        // start normal sync from scratch. 
                        // And skipping Redemption method can be set to registry.

                        string registryRoot = RegistryManager.Root;
                        Registry.SetValue(registryRoot, "skipredemption", 1);
                        // Clearing drops every entry, tombstones included. The full scan then
                        // finds no known SUIDs, so every tracked contact is inserted again with a
                        // new GUID-based SyncId.
                        metadataStore.Data.Clear();
                        FindLocalChangesNormal(iSequence);
                        Trace.WriteLine("[REDEMPTION] IsRedemption " + false.ToString() + " Outlook Error is occured, and skipredemption(Registry)  is set to non-zero");
                    }
                }
                else
                {
                    FindLocalChangesNormal(iSequence);
                }
            }
            else
            {
                if (!_bToPhoneSyncFirst)
                {
                    FindLocalChangesManualMerge(iSequence);
                }
            }
        }

        /// <summary>
        /// Full scan through the Outlook object model, in two phases. Phase one sums item counts
        /// for the progress total, then inserts or updates metadata for each contact in scope
        /// through getItems_OL. Phase two walks the whole metadata store and tombstones each
        /// contact entry whose Outlook item FindContactItem no longer returns. Exceptions in phase
        /// one are only logged, so phase two still runs on whatever was recorded.
        /// </summary>
        private void FindLocalChangesNormal(int iSequence)
        {
            DebugPrint("start FindLocalChangesNormal==============================", SYNC_TYPE.Outlook_Contact);
            // Tombstones from phase two are stamped with this copy of _tickCount, while inserts
            // and updates read _tickCount directly.
            ulong iTickCount = _tickCount;
            int iTotalCount;
            int iCount;

            try
            {
                iTotalCount = 0;
                iCount = 0;

                // Snapshot keyed by SUID, used only to choose between insert and update for each
                // contact.
                Dictionary<string, object> metaTables = metadataStore.GetTemporaryHashData();

                if (_bAllFolders)
                {
                    if (_listAllFolders == null)
                        return;
                    // Item counts are summed before any item is processed, so progress events can
                    // report a running count against a fixed total.
                    foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                    {
                        outlook.MAPIFolder folder = folderInfo.Value;
                        iTotalCount += folder.Items.Count;
                    }

                    foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                    {
                        outlook.MAPIFolder folder = folderInfo.Value;
                        getItems_OL(folder, iTickCount, metaTables, iTotalCount, ref iCount);
                    }
                }
                else
                {
                    if (_listAllFolders == null)
                        return;
                    foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                    {
                        // In selected-folder mode a folder is in scope only when its key appears
                        // in _folderList; the same test is repeated in the second loop so both
                        // loops cover the same folders.
                        if (_folderList.Contains(folderInfo.Key))
                        {
                            outlook.MAPIFolder folder = folderInfo.Value;
                            iTotalCount += folder.Items.Count;
                        }
                    }
                    foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                    {
                        if (_folderList.Contains(folderInfo.Key))
                        {
                            outlook.MAPIFolder folder = folderInfo.Value;
                            getItems_OL(folder, iTickCount, metaTables, iTotalCount, ref iCount);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DebugPrint(e.Message, SYNC_TYPE.Outlook_Contact);
            }

            // A (0,0) progress event marks the end of the folder scan; the tombstone pass that
            // follows reports under sequence 10 + iSequence.
            ProgressEventArgs pe = new ProgressEventArgs(0, 0, iSequence);
            CallFindLocalChangeEvent(pe);

            List<ItemMetadata> lstMergedItems = new List<ItemMetadata>();
            int iQueueCount = 0;

            foreach (ItemMetadata itemMetadata in metadataStore)
            {
                // Cancelling stops the tombstone pass early, but the entries already collected are
                // still written below.
                if (IsSyncCancel)
                    break;

                if (itemMetadata is ItemContactMetadata)
                {
                    ItemContactMetadata itemContactMetadata = itemMetadata as ItemContactMetadata;
                    DebugPrint(string.Format("{0} {1} {2} {3}", itemContactMetadata.ItemId.ToString(), itemContactMetadata.Suid, itemContactMetadata.ChangeVersion.ToString(), itemContactMetadata.Uri), SYNC_TYPE.Outlook_Contact);
                    object obj = FindContactItem(itemContactMetadata.Suid);
                    // FindContactItem returns null for an item that is gone, one in the
                    // deleted-items folder, one outside the selected folders, or when the lookup
                    // throws; each of these becomes a deletion. Entries already tombstoned keep
                    // their old ChangeVersion.
                    if (obj == null)
                    {
                        if (!itemContactMetadata.IsTombstone)
                        {
                            itemContactMetadata.IsTombstone = true;
                            itemContactMetadata.ChangeVersion = new SyncVersion(0, iTickCount);
                            // Changes are collected here and written only after the enumeration
                            // ends, so metadataStore is not modified while it is being iterated.
                            lstMergedItems.Add(itemContactMetadata);
                        }
                    }
                    iQueueCount++;
                    ProgressEventArgs pe2 = new ProgressEventArgs(iQueueCount, metadataStore.NumEntries, 10 + iSequence);
                    CallFindLocalChangeEvent(pe2);
                }
            }

            ProgressEventArgs pe3 = new ProgressEventArgs(0, 0, 10 + iSequence);
            CallFindLocalChangeEvent(pe3);

            foreach (ItemMetadata itemContactMetadata in lstMergedItems)
            {
                metadataStore.SetItemInfo(itemContactMetadata);
            }

            DebugPrint("end FindLocalChangesNormal==============================", SYNC_TYPE.Outlook_Contact);
        }

        /// <summary>
        /// Scans one folder. The as-cast skips any item that is not a ContactItem, such as
        /// distribution lists. A contact is tracked only if it has a name key, a key phone number
        /// or a key email; a contact with none of the three never gets metadata. New SUIDs get
        /// fresh entries, and known ones go through setUpdateMeta, which bumps the version only
        /// when something changed.
        /// </summary>
        private void getItems_OL(outlook.MAPIFolder folder, ulong tickCount, Dictionary<string, object> metaTables, int total, ref int count)
        {
            foreach (object objItem in folder.Items)
            {
                // Cancelling ends only this folder's loop; the caller moves on to the next folder,
                // whose loop stops at its first item.
                if (IsSyncCancel)
                    break;

                outlook.ContactItem c = objItem as outlook.ContactItem;
                if (c != null)
                {
                    // These same three values become Uri, MobileNumberUri and EmailAddressUri in
                    // setInsertMeta, which CheckDuplicate later passes to TryGetDuplicateItem.
                    if (!string.IsNullOrEmpty(SyncHelper.MakeMataDataName(c.LastName, c.FirstName, _pbProfile)) ||
                        !string.IsNullOrEmpty(GetKeyPhoneNumber(c)) ||
                        !string.IsNullOrEmpty(GetKeyEmailAddress(c)))
                    {
                        string sUid = makeOL2SUID(c.EntryID, folder.StoreID);
                        bool bExist = metaTables.ContainsKey(sUid);
                        if (!bExist)
                        {
                            setInsertMeta(sUid, SyncHelper.MakeMataDataName(c.LastName, c.FirstName, _pbProfile), GetKeyPhoneNumber(c), GetKeyEmailAddress(c), c.LastModificationTime);
                        }
                        else
                        {
                            List<string> categories = new List<string>();
                            // Categories are passed along so setUpdateMeta can flag a contact
                            // whose group was renamed even when its modification time has not
                            // moved.
                            SyncHelper.GetCategoryArray(c.Categories, ref categories);
                            setUpdateMeta(sUid, c.LastModificationTime, categories);
                        }
                        // count is passed by reference across folders, so progress keeps rising
                        // over the whole scan instead of restarting for each folder.
                        count++;
                        ProgressEventArgs pe = new ProgressEventArgs(count, total, (int)tickCount);
                        CallFindLocalChangeEvent(pe);
                    }
                }
            }
        }

        /// <summary>
        /// Redemption-based scan that returns false on any exception, which sends FindLocalChanges
        /// to the full scan. For each folder in scope, it first appends every item's SUID to
        /// entryidList and then handles the folder's changed-items recordset. Only after all
        /// folders are done are entries missing from entryidList tombstoned. The list must
        /// therefore cover every folder in scope before getDeletedItems runs, or live contacts
        /// would be marked deleted.
        /// </summary>
        private bool FindLocalOnlyChangedItem(int iSequence)
        {
            DebugPrint("start FindLocalOnlyChangedItem==============================", SYNC_TYPE.Outlook_Contact);
            SetLastProcessMethodInfo("Begin : FindLocalOnlyChangedItem");
            try
            {
                int iTotalCount = 0;
                int iCount = 0;
                // Passed by ref below: getChangedItems_RC replaces it with a fresh snapshot, and
                // that refreshed table is the one getDeletedItems checks.
                Dictionary<string, object> metaTables = metadataStore.GetTemporaryHashData();

                List<string> entryidList = new List<string>();
                if (_bAllFolders)
                {
                    DebugPrint("<<< _bAllFolders=true =============================", SYNC_TYPE.Outlook_Contact);
                    if (_listAllFolders == null)
                        return false;
                    foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                    {
                        outlook.MAPIFolder folder = folderInfo.Value;
                        iTotalCount += folder.Items.Count;
                        DebugPrint(string.Format("foldername='{0}', folderitemcount='{1}'", folder.Name, folder.Items.Count), SYNC_TYPE.Outlook_Contact);
                    }
                    DebugPrint(string.Format(">>> total='{0}' ==================", iTotalCount), SYNC_TYPE.Outlook_Contact);

                    foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                    {
                        outlook.MAPIFolder folder = folderInfo.Value;
                        // Entry IDs are gathered before the changed-items pass, because that pass
                        // also uses the list to find contacts that still have no metadata.
                        getAllEntryid_RC(folder, ref entryidList); 
                        getChangedItems_RC(folder, ref metaTables, entryidList, iTotalCount, ref iCount, iSequence);
                    }
                }
                else
                {
                    if (_listAllFolders == null)
                        return false;
                    foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                    {
                        if (_folderList.Contains(folderInfo.Key))
                        {
                            outlook.MAPIFolder folder = folderInfo.Value;
                            iTotalCount += folder.Items.Count;
                            DebugPrint(string.Format("foldername='{0}', folderitemcount='{1}'", folder.Name, folder.Items.Count), SYNC_TYPE.Outlook_Contact);
                        }
                    }
                    DebugPrint(string.Format(">>> _bAllFolders=false, total='{0}' ==================", iTotalCount), SYNC_TYPE.Outlook_Contact);

                    foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                    {
                        if (_folderList.Contains(folderInfo.Key))
                        {
                            outlook.MAPIFolder folder = folderInfo.Value;
                            getAllEntryid_RC(folder, ref entryidList);
                            getChangedItems_RC(folder, ref metaTables, entryidList, iTotalCount, ref iCount, iSequence);
                        }
                    }
                }
                // Deletion detection runs once, after every folder in scope has added its SUIDs to
                // entryidList.
                getDeletedItems(metaTables, entryidList);
            }
            catch (Exception e)
            {
                DebugPrint(e.Message, SYNC_TYPE.Outlook_Contact);
                // A false return makes FindLocalChanges write the skip flag, clear the store and
                // run the full scan.
                return false;
            }
            DebugPrint("end FindLocalOnlyChangedItem==============================", SYNC_TYPE.Outlook_Contact);
            SetLastProcessMethodInfo("End : FindLocalOnlyChangedItem");
            return true;
        }

        /// <summary>
        /// Appends the SUID of every item in the folder, as listed by
        /// RedemptionControl.GetAllEntryID, to entryidList. Each entry ID is paired with this
        /// folder's store ID, so the SUIDs match the keys makeOL2SUID produces elsewhere. A result
        /// that is not a List&lt;string&gt; adds nothing for this folder, and that folder's items
        /// then count as absent in getDeletedItems.
        /// </summary>
        private void getAllEntryid_RC(outlook.MAPIFolder folder, ref List<string> entryidList)
        {
            string sStoreID = folder.StoreID;

            if (_rc == null)
            {
                _rc = new RedemptionControl(folder.Items);
            }
            else
            {
                _rc.SetFolderItem(folder.Items);
            }
            
            object newEntryidList = _rc.GetAllEntryID();
            List<string> list = newEntryidList as List<string>;
            if (list == null)
                return;
            foreach (string entryid in list)
            {
                string suid = makeOL2SUID(entryid, sStoreID);
                entryidList.Add(suid);
            }
        }

        /// <summary>
        /// Makes two passes over one folder. First, each row of the recordset of items changed
        /// since _lastSyncedDate is inserted or updated as in getItems_OL. Second, after re-reading
        /// the snapshot, every SUID in entryidList that has no metadata yet is looked up in Outlook
        /// and inserted. That second pass picks up contacts the recordset did not return. count
        /// restarts at 0 for the second pass, which reports under sequence 10 + iSequence.
        /// </summary>
        private void getChangedItems_RC(outlook.MAPIFolder folder, ref Dictionary<string, object> metaTables, IList entryidList, int total, ref int count, int iSequence)
        {
            SetLastProcessMethodInfo("Begin : getChangedItems_RC");
            // A null table ends this folder's processing before the recordset is read.
            if (metaTables == null)
                return;

            string sStoreID = folder.StoreID;
            if (_rc == null)
            {
                _rc = new RedemptionControl(folder.Items);
            }
            else
            {
                _rc.SetFolderItem(folder.Items);
            }

            // After the group sync option changes, the last-sync date is reset to DateTime's
            // default, so the recordset covers every contact and each gets its categories
            // re-checked in setUpdateMeta. Because _lastSyncedDate is a field, the reset also
            // holds for the following folders and later calls.
            if (GroupSyncOptionChanged)
            {
                _lastSyncedDate = new DateTime();
            }

            // Rows are read forward until EOF, and MoveNext has to run on every path, including
            // the skip branch, for the loop to end.
            ADODB.Recordset objRecordSet = _rc.GetChangedRecordset(_lastSyncedDate, Redemption_Type.Contact);
            if (objRecordSet != null)
            {
                while (!objRecordSet.EOF)
                {
                    RedemptionParsing rpitem = new RedemptionParsing(objRecordSet.Fields);
                    string suid = makeOL2SUID(rpitem.GetEntryID, sStoreID);

                    // Rows with no name key, key phone and key email are skipped, the same filter
                    // getItems_OL applies to contact items.
                    if (string.IsNullOrEmpty(SyncHelper.MakeMataDataName(rpitem.GetLastName, rpitem.GetFirstName, _pbProfile)) &&
                        string.IsNullOrEmpty(rpitem.GetKeyPhoneNumber) &&
                        string.IsNullOrEmpty(rpitem.GetKeyEmailAddress))
                    {
                        objRecordSet.MoveNext();
                        continue;
                    }

                    if (!metaTables.ContainsKey(suid))
                    {
                        // insert
                        setInsertMeta(suid, SyncHelper.MakeMataDataName(rpitem.GetLastName, rpitem.GetFirstName, _pbProfile), rpitem.GetKeyPhoneNumber, rpitem.GetKeyEmailAddress, rpitem.GetLastModified);
                    }
                    else
                    {
                        // update
                        setUpdateMeta(suid, rpitem.GetLastModified, rpitem.Categories);
                    }
                    objRecordSet.MoveNext();

                    count++;
                    ProgressEventArgs pe = new ProgressEventArgs(count, total, iSequence);
                    CallFindLocalChangeEvent(pe);
                }
            }

            ProgressEventArgs pe2 = new ProgressEventArgs(0, 0, iSequence);
            CallFindLocalChangeEvent(pe2);

            // The snapshot is fetched again after the first pass's inserts and is checked against
            // entryidList below. Since metaTables is a ref parameter, the caller receives this new
            // dictionary too.
            metaTables.Clear();
            metaTables = metadataStore.GetTemporaryHashData();

            count = 0;
            // entryidList holds the SUIDs of every folder gathered so far, so this pass can
            // revisit items of earlier folders; any that already have metadata are skipped by
            // ContainsKey.
            foreach (string entryid in entryidList)
            {
                if (!metaTables.ContainsKey(entryid))
                {
                    // insert
                    outlook.ContactItem c = FindContactItem(entryid);
                    if (c != null)
                    {
                        if (!string.IsNullOrEmpty(SyncHelper.MakeMataDataName(c.LastName, c.FirstName, _pbProfile)) ||
                           !string.IsNullOrEmpty(GetKeyPhoneNumber(c)) ||
                           !string.IsNullOrEmpty(GetKeyEmailAddress(c)))
                        {
                            setInsertMeta(entryid, SyncHelper.MakeMataDataName(c.LastName, c.FirstName, _pbProfile), GetKeyPhoneNumber(c), GetKeyEmailAddress(c), c.LastModificationTime);

                            count++;
                            ProgressEventArgs pe = new ProgressEventArgs(count, total, 10 + iSequence);
                            CallFindLocalChangeEvent(pe);
                        }
                    }
                }
            }

            ProgressEventArgs pe3 = new ProgressEventArgs(0, 0, 10 + iSequence);
            CallFindLocalChangeEvent(pe3);

            SetLastProcessMethodInfo("End : getChangedItems_RC");
        }

        /// <summary>
        /// Tombstones each contact entry in the snapshot whose SUID is not in entryidList, and
        /// returns at once for a null or empty snapshot. Contains on the IList is a linear search,
        /// so n entries checked against m SUIDs cost up to n×m comparisons.
        /// </summary>
        private void getDeletedItems(Dictionary<string, object> metaTables, IList entryidList)
        {
            if (metaTables == null)
                return;
            if (metaTables.Count == 0)
                return;
            SetLastProcessMethodInfo("Begin : getDeletedItems");
            foreach (KeyValuePair<string, object> item in metaTables)
            {
                if (item.Value is ItemContactMetadata)
                {
                    if (!entryidList.Contains(item.Key))
                    {
                        setDeleteMeta(item.Key);
                    }
                }
            }
            SetLastProcessMethodInfo("End : getDeletedItems");
        }

        /// <summary>
        /// Creates metadata for a contact seen for the first time. It gets a new GUID-based SyncId,
        /// creation and change versions both set to (0, _tickCount), and the three key values used
        /// for duplicate matching. LastWriteTimeUtc stores the Outlook LastModificationTime as
        /// given; setUpdateMeta later compares against it at whole-second precision.
        /// </summary>
        private void setInsertMeta(string suid, string keyName, string keyPhone, string keyEmail, DateTime lastModified)
        {
            ItemContactMetadata item = new ItemContactMetadata();
            item.Uri = keyName;
            item.MobileNumberUri = keyPhone;
            item.EmailAddressUri = keyEmail;
            item.IsTombstone = false;
            item.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
            item.CreationVersion = new SyncVersion(0, _tickCount);
            item.ChangeVersion = item.CreationVersion;
            item.LastWriteTimeUtc = lastModified;
            item.Suid = suid;
            metadataStore.SetItemInfo(item);
        }

        /// <summary>
        /// Overload for callers without categories; the null list makes IsGroupNameChanged return
        /// false, leaving the time and queue checks as the only triggers.
        /// </summary>
        private void setUpdateMeta(string suid, DateTime lastModified)
        {
            setUpdateMeta(suid, lastModified, null);
        }

        /// <summary>
        /// Bumps an existing entry's ChangeVersion to (0, _tickCount) and stores the new
        /// modification time when any of three things holds. The times differ at whole-second
        /// precision, or the SUID is queued in lstFirstCustomSyncSuid while _bToPhoneSyncFirst is
        /// off, or one of the contact's categories was renamed. Unknown SUIDs are ignored. Example:
        /// a stored 10:15:30.700 and an Outlook 10:15:30.100 both compare as 10:15:30, so with no
        /// other trigger nothing changes.
        /// </summary>
        private void setUpdateMeta(string suid, DateTime lastModified, List<string> sCategories)
        {
            ItemMetadata item = null;
            metadataStore.TryGetItem<ItemMetadata>(suid, out item);
            if (item == null)
                return;

            DateTime dtMetadata = item.LastWriteTimeUtc;
            DateTime dtConvertedMetadata = new DateTime(dtMetadata.Year, dtMetadata.Month, dtMetadata.Day, dtMetadata.Hour, dtMetadata.Minute, dtMetadata.Second);
         
            dtConvertedMetadata = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(dtConvertedMetadata, TimeZoneInfo.Local.Id);

            DebugPrint(String.Format("[setUpdateMeta] lastModified : {0} / dtMetadata : {1} /lstFirstCustomSyncSuid.Count : {2} / lstFirstCustomSyncSuid.Exists(item => item == suid) : {3}", 
                lastModified.ToString(), dtConvertedMetadata.ToString(), lstFirstCustomSyncSuid.Count.ToString(), lstFirstCustomSyncSuid.Exists(s => s == suid).ToString()), SYNC_TYPE.Outlook_Contact);

            // The incoming time is cut to whole seconds the same way as the stored one, so only
            // differences of a second or more count.
            DateTime dtLastModified = new DateTime(lastModified.Year, lastModified.Month, lastModified.Day, lastModified.Hour, lastModified.Minute, lastModified.Second);

            if (dtLastModified != dtConvertedMetadata ||
                (!_bToPhoneSyncFirst && lstFirstCustomSyncSuid.Count > 0 && lstFirstCustomSyncSuid.Exists(s => s == suid)) ||
                IsGroupNameChanged(sCategories))
            {
                item.ChangeVersion = new SyncVersion(0, _tickCount);
                item.LastWriteTimeUtc = lastModified;
                metadataStore.SetItemInfo(item);
            }
        }

        /// <summary>
        /// Marks a live entry as deleted at the current tick. An entry already tombstoned returns
        /// early, so repeated scans do not bump its ChangeVersion again; unknown SUIDs are ignored.
        /// </summary>
        private void setDeleteMeta(string suid)
        {
            ItemMetadata item = null;
            metadataStore.TryGetItem<ItemMetadata>(suid, out item);
            if (item == null)
                return;

            if (item.IsTombstone)
                return;

            item.IsTombstone = true;
            item.ChangeVersion = new SyncVersion(0, _tickCount);
            metadataStore.SetItemInfo(item);
        }

        /// <summary>
        /// True only when the group sync option changed and at least one of the contact's category
        /// names is a key in _dicChangedGroupNameForOutlook; null categories give false.
        /// </summary>
        private bool IsGroupNameChanged(List<string> categories)
        {
            if (!GroupSyncOptionChanged)
                return false;
            if (categories == null)
                return false;
            foreach (string str in categories)
            {
                if (_dicChangedGroupNameForOutlook.ContainsKey(str))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Forces every SUID queued in lstFirstCustomSyncSuid to look changed at the current tick.
        /// LastWriteTimeUtc is refreshed from Outlook when the contact still exists, but a missing
        /// contact still gets the new version. The queue is cleared afterwards, so each queued
        /// entry is re-marked once.
        /// </summary>
        private void FindLocalChangesManualMerge(int iSequence)
        {
            ulong iTickCount = _tickCount;
            foreach (string suid in lstFirstCustomSyncSuid)
            {
                ItemMetadata item = null;
                bool result = metadataStore.TryGetItem(suid, out item);
                if (result)
                {
                    outlook.ContactItem c = FindContactItem(suid);
                    item.ChangeVersion = new SyncVersion(0, iTickCount);
                    if (c != null)
                    {
                        item.LastWriteTimeUtc = c.LastModificationTime;
                    }
                    metadataStore.SetItemInfo(item);
                }
            }
            lstFirstCustomSyncSuid.Clear();
        }

        /// <summary>
        /// Resolves a SUID to a live Outlook contact, or null. getSUID2OL splits the SUID into
        /// entry and store IDs, and a failed lookup is logged and gives null. A found item is still
        /// rejected when its parent folder has the deleted-items folder's name. In selected-folder
        /// mode it is also rejected when its parent's EntryID matches none of the folders listed in
        /// _folderList. Items that are not contacts come back null from the as-cast.
        /// </summary>
        protected outlook.ContactItem FindContactItem(string suid)
        {
            DebugPrint(string.Format("FindContactItem: {0}", suid), SYNC_TYPE.Outlook_Contact);
            outlook.ContactItem item = null;
            try
            {
                string entryId;
                string storeId;
                if (getSUID2OL(suid, out entryId, out storeId))
                {
                    item = _helper.GetNS().GetItemFromID(entryId, storeId) as outlook.ContactItem;
                }
            }
            catch (Exception e)
            {
                DebugPrint(e.Message, SYNC_TYPE.Outlook_Contact);
                return null;
            }
            if (item != null)
            {
                DebugPrint(string.Format("Name = {0},{1}", item.FirstName, item.LastName), SYNC_TYPE.Outlook_Contact);
                // The check compares folder names rather than folder identity.
                if (_oDeletedFolder.Name == ((outlook.MAPIFolder)item.Parent).Name)
                {
                    return null;
                }

                if (_bSelectedFolder)
                {
                    bool bFound = false;
                    foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                    {
                        if (_folderList.Contains(folderInfo.Key))
                        {
                            outlook.MAPIFolder folder = folderInfo.Value;
                            if (((outlook.MAPIFolder)item.Parent).EntryID == folder.EntryID)
                            {
                                bFound = true;
                                break;
                            }
                        }
                    }
                    if (!bFound)
                    {
                        return null;
                    }
                }
            }
           return item;
        }

        protected string NomalizeTelephoneNumber(string sTelNumber)
        {
            return SyncHelper.NormalizePhoneNumber(sTelNumber);
        }

        /// <summary>
        /// Converts one Outlook contact into a PhonebookItem for the device. It fills groups,
        /// photo, names, 17 typed number fields with their speed-dial shortcuts, home pages, three
        /// addresses, IM, dates, emails, organization and memo. The result then goes through the
        /// profile's ConvertValidTargetItem. Any exception yields null rather than a partial item.
        /// LoadChangeData, ApplyChangeData and CheckDuplicate all rely on it.
        /// </summary>
        protected PhonebookItem GetPhonebookItem(outlook.ContactItem c)
        {
            SetLastProcessMethodInfo("Begin : GetPhonebookItem");
            PhonebookItem PbItem;

            try
            {
                PbItem = new PhonebookItem();
                // Each call takes the next value from pb_recordid, so converting the same contact
                // twice gives two different RecordIDs.
                PbItem.RecordID = pb_recordid++;

                // Groups are read only when the device supports them. Category names are split on
                // commas with leading spaces trimmed, and names with no matching Outlook category
                // are dropped. Example: "Family, Work" gives the groups Family and Work.
                if ((SupportGroup) && (c.Categories != null) && (c.Categories.Length > 0))
                {
                    string[] sCategories = c.Categories.Split(',');
                    if ((sCategories != null) && (sCategories.Length > 0))
                    {
                        string sDebugMsg = string.Format("SupportGroup : '{0}' - grouplist : ", PbItem.FirstName + PbItem.LastName);
                        foreach (string sCategory in sCategories)
                        {
                            string sCategoryForSAP = sCategory.TrimStart(' ');
                            PhoneBookGroupItem groupItem = ConvertTargetGroup2Evvinor(GetCategoryByName(sCategoryForSAP));
                            if (groupItem != null)
                            {
                                PbItem.Groups.Add(groupItem);
                                sDebugMsg += "'" + groupItem.GroupName + "', ";
                            }
                        }
                        DebugPrint(sDebugMsg, SYNC_TYPE.Outlook_Contact);
                    }
                }

                // Photo export is gated on SupportLastModificationTime. A saved picture sets
                // Photo_Type to IMAGE_PHOTO with the file path; modifyContactItem checks that same
                // marker to choose between adding and removing the Outlook picture.
                if (SupportLastModificationTime)
                {
                    string path = SaveContactPicture(c);
                    if (path != null)
                    {
                        PbItem.Photo_Type = "IMAGE_PHOTO";
                        PbItem.ThumbNailPath = path;
                    }
                }

                if (c.FirstName != null)
                {
                    PbItem.FirstName = c.FirstName;
                }

                if (c.LastName != null)
                {
                    PbItem.LastName = c.LastName;
                }

                if (c.MiddleName != null)
                {
                    PbItem.MiddleName = c.MiddleName;
                }

                if (c.Suffix != null)
                {
                    PbItem.SuffixName = c.Suffix;
                }

                if (c.Title != null)
                {
                    PbItem.TitleName = c.Title;
                }

                if (c.NickName != null)
                {
                    PbItem.NickName = c.NickName;
                }

                // Each Outlook number field maps to one fixed TEL_TYPE and null fields are
                // skipped, so TelNum follows the order of the checks here.
                if (c.MobileTelephoneNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.MOBILE;
                    tn.Value = c.MobileTelephoneNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.HomeTelephoneNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.HOME;
                    tn.Value = c.HomeTelephoneNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.Home2TelephoneNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.HOME_2;
                    tn.Value = c.Home2TelephoneNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.BusinessTelephoneNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.OFFICE;
                    tn.Value = c.BusinessTelephoneNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.Business2TelephoneNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.OFFICE_2;
                    tn.Value = c.Business2TelephoneNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.HomeFaxNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.HOME_FAX;
                    tn.Value = c.HomeFaxNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.BusinessFaxNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.OFFICE_FAX;
                    tn.Value = c.BusinessFaxNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.OtherFaxNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.OTHER_FAX;
                    tn.Value = c.OtherFaxNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.CarTelephoneNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.CAR;
                    tn.Value = c.CarTelephoneNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.ISDNNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.ISDN;
                    tn.Value = c.ISDNNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.CompanyMainTelephoneNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.HADNSPHONE;
                    tn.Value = c.CompanyMainTelephoneNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.RadioTelephoneNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.RADIO;
                    tn.Value = c.RadioTelephoneNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.PagerNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.PAGER;
                    tn.Value = c.PagerNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.CallbackTelephoneNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.QUICK;
                    tn.Value = c.CallbackTelephoneNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.TelexNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.HADNSTEL;
                    tn.Value = c.TelexNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.TTYTDDTelephoneNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.TTY_TTD;
                    tn.Value = c.TTYTDDTelephoneNumber;
                    PbItem.TelNum.Add(tn);
                }

                if (c.OtherTelephoneNumber != null)
                {
                    TelNumbers tn = new TelNumbers();
                    tn.Type = TelNumbers.TEL_TYPE.OTHER;
                    tn.Value = c.OtherTelephoneNumber;
                    PbItem.TelNum.Add(tn);
                }

                // Speed-dial shortcuts are stored as user properties named
                // shortcut/<type>/<digits>, cut to 30 characters, holding a numeric value. A
                // mobile number is looked up under the CELL, MobilePrivate and MobileBusiness
                // names in that order, and a later hit overwrites an earlier one. Example: mobile
                // 555-0123 gives shortcut/CELL/5550123 (21 characters, kept whole). A failure on
                // one number is logged and the others continue.
                foreach (TelNumbers tn in PbItem.TelNum)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(tn.Value))
                        {
                            if (tn.Type == TelNumbers.TEL_TYPE.MOBILE)
                            {
                                string shortcutNameMobile = "shortcut/" + TelNumbers.TEL_TYPE.CELL.ToString() + "/" + Regex.Replace(tn.Value.ToString(), @"\D", "");

                                if (shortcutNameMobile.Length > 30)
                                    shortcutNameMobile = shortcutNameMobile.Substring(0, 30);

                                if (c.UserProperties.Find(shortcutNameMobile, true) != null)
                                    tn.TelShortCut = Convert.ToInt32(c.UserProperties.Find(shortcutNameMobile, true).Value);


                                // The prefix shortcut/MobilePrivate/ is 23 characters, so only the
                                // first 7 digits survive the 30-character cut, and numbers sharing
                                // those digits share one property name.
                                string shortcutNameMobilePrivate = "shortcut/MobilePrivate/" + Regex.Replace(tn.Value.ToString(), @"\D", "");

                                if (shortcutNameMobilePrivate.Length > 30)
                                    shortcutNameMobilePrivate = shortcutNameMobilePrivate.Substring(0, 30);

                                if (c.UserProperties.Find(shortcutNameMobilePrivate, true) != null)
                                    tn.TelShortCut = Convert.ToInt32(c.UserProperties.Find(shortcutNameMobilePrivate, true).Value);


                                // The prefix shortcut/MobileBusiness/ is 24 characters, leaving
                                // room for 6 digits.
                                string shortcutNameMobileBusiness = "shortcut/MobileBusiness/" + Regex.Replace(tn.Value.ToString(), @"\D", "");

                                if (shortcutNameMobileBusiness.Length > 30)
                                    shortcutNameMobileBusiness = shortcutNameMobileBusiness.Substring(0, 30);

                                if (c.UserProperties.Find(shortcutNameMobileBusiness, true) != null)
                                    tn.TelShortCut = Convert.ToInt32(c.UserProperties.Find(shortcutNameMobileBusiness, true).Value);
                            }
                            else
                            {
                                // Other types use the TEL_TYPE name, which matches what
                                // modifyContactItem writes for them, e.g.
                                // shortcut/OFFICE/<digits>.
                                string shortcutName = "shortcut/" + tn.Type.ToString() + "/" + Regex.Replace(tn.Value.ToString(), @"\D", "");

                                if (shortcutName.Length > 30)
                                    shortcutName = shortcutName.Substring(0, 30);

                                if (c.UserProperties.Find(shortcutName, true) != null)
                                    tn.TelShortCut = Convert.ToInt32(c.UserProperties.Find(shortcutName, true).Value);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Contact);
                    }
                }

                // Personal and business home pages become HOME and BUSINESS URLs, and
                // modifyContactItem routes those types back to the matching Outlook fields.
                if (c.PersonalHomePage != null)
                {
                    NormalData url = new NormalData();
                    url.Type = CommonTypeElement.TYPE.HOME;
                    url.Value = c.PersonalHomePage;
                    PbItem.Url.Add(url);
                }

                if (c.BusinessHomePage != null)
                {
                    NormalData url = new NormalData();
                    url.Type = CommonTypeElement.TYPE.BUSINESS;
                    url.Value = c.BusinessHomePage;
                    PbItem.Url.Add(url);
                }

                if (c.ManagerName != null)
                {
                    PbItem.Manager = c.ManagerName;
                }

                // Each postal address is copied only when its combined address text is non-null,
                // and then only the parts that are set are taken.
                if (c.BusinessAddress != null)
                {
                    Addresses address = new Addresses();
                    address.DomesticType = Addresses.DOMESTIC_TYPE.WORKADR;
                    address.Type = CommonTypeElement.TYPE.BUSINESS;

                    if (c.BusinessAddressCity != null)
                    {
                        address.AddrLocality = c.BusinessAddressCity;
                    }

                    if (c.BusinessAddressCountry != null)
                    {
                        address.AddrCountry = c.BusinessAddressCountry;
                    }

                    if (c.BusinessAddressPostOfficeBox != null)
                    {
                        address.AddrPobox = c.BusinessAddressPostOfficeBox;
                    }

                    if (c.BusinessAddressPostalCode != null)
                    {
                        address.AddrPostalCode = c.BusinessAddressPostalCode;
                    }

                    if (c.BusinessAddressState != null)
                    {
                        address.AddrRegion = c.BusinessAddressState;
                    }

                    if (c.BusinessAddressStreet != null)
                    {
                        address.AddrStreet = c.BusinessAddressStreet;
                    }

                    PbItem.Address.Add(address);
                }

                if (c.HomeAddress != null)
                {
                    Addresses address = new Addresses();
                    address.DomesticType = Addresses.DOMESTIC_TYPE.WORKADR;
                    address.Type = CommonTypeElement.TYPE.HOME;

                    if (c.HomeAddressCity != null)
                    {
                        address.AddrLocality = c.HomeAddressCity;
                    }

                    if (c.HomeAddressCountry != null)
                    {
                        address.AddrCountry = c.HomeAddressCountry;
                    }

                    if (c.HomeAddressPostOfficeBox != null)
                    {
                        address.AddrPobox = c.HomeAddressPostOfficeBox;
                    }

                    if (c.HomeAddressPostalCode != null)
                    {
                        address.AddrPostalCode = c.HomeAddressPostalCode;
                    }

                    if (c.HomeAddressState != null)
                    {
                        address.AddrRegion = c.HomeAddressState;
                    }

                    if (c.HomeAddressStreet != null)
                    {
                        address.AddrStreet = c.HomeAddressStreet;
                    }

                    PbItem.Address.Add(address);
                }

                if (c.OtherAddress != null)
                {
                    Addresses address = new Addresses();
                    address.DomesticType = Addresses.DOMESTIC_TYPE.WORKADR;
                    address.Type = CommonTypeElement.TYPE.OTHER;

                    if (c.OtherAddressCity != null)
                    {
                        address.AddrLocality = c.OtherAddressCity;
                    }

                    if (c.OtherAddressCountry != null)
                    {
                        address.AddrCountry = c.OtherAddressCountry;
                    }

                    if (c.OtherAddressPostOfficeBox != null)
                    {
                        address.AddrPobox = c.OtherAddressPostOfficeBox;
                    }

                    if (c.OtherAddressPostalCode != null)
                    {
                        address.AddrPostalCode = c.OtherAddressPostalCode;
                    }

                    if (c.OtherAddressState != null)
                    {
                        address.AddrRegion = c.OtherAddressState;
                    }

                    if (c.OtherAddressStreet != null)
                    {
                        address.AddrStreet = c.OtherAddressStreet;
                    }

                    PbItem.Address.Add(address);
                }

                // Outlook's single IM address becomes one custom-typed messenger entry labeled
                // custom(...) with Res.MNU_Etc.
                if (c.IMAddress != null)
                {
                    NormalData messenger = new NormalData();
                    messenger.Type = CommonTypeElement.TYPE.CUSTOM;
                    messenger.TypeString = "custom(" + Res.MNU_Etc + ")";
                    messenger.Value = c.IMAddress;
                    PbItem.Messenger.Add(messenger);
                }

                // Dates with a year of 4501 or later are not copied. modifyContactItem writes 1
                // Jan 4501 for an empty date, so both directions treat that value as no date.
                if (c.Anniversary != null)
                {
                    DateTime dt = c.Anniversary;
                    if (dt.Year < 4501)
                    {
                        PbItem.Anniversary = c.Anniversary;
                        PbItem.AnniversaryType = (short)0;
                    }
                }

                if (c.Birthday != null)
                {
                    DateTime dt = c.Birthday;
                    if (dt.Year < 4501)
                    {
                        PbItem.Birthday = c.Birthday;
                        PbItem.BirthdayType = (short)0;
                    }
                }

                if (c.Spouse != null)
                {
                    PbItem.Spouse = c.Spouse;
                }

                if (c.AssistantName != null)
                {
                    PbItem.AssistantName = c.AssistantName;
                }

                if (c.AssistantTelephoneNumber != null)
                {
                    PbItem.AsisstantNumber = c.AssistantTelephoneNumber;
                }

                if (c.OfficeLocation != null)
                {
                    PbItem.OfficeLocation = c.OfficeLocation;
                }

                if (c.CustomerID != null)
                {
                    PbItem.CustomerID = c.CustomerID;
                }

                if (c.Account != null)
                {
                    PbItem.Account = c.Account;
                }

                if (c.Children != null)
                {
                    PbItem.Children = c.Children;
                }

                // All three emails are typed HOME, so on the way back their list position, not
                // their type, decides which Outlook slot each one fills.
                if (c.Email1Address != null)
                {
                    NormalData email = new NormalData();
                    email.Value = c.Email1Address;
                    email.Type = CommonTypeElement.TYPE.HOME;
                    PbItem.Email.Add(email);
                }

                if (c.Email2Address != null)
                {
                    NormalData email = new NormalData();
                    email.Value = c.Email2Address;
                    email.Type = CommonTypeElement.TYPE.HOME;
                    PbItem.Email.Add(email);
                }

                if (c.Email3Address != null)
                {
                    NormalData email = new NormalData();
                    email.Value = c.Email3Address;
                    email.Type = CommonTypeElement.TYPE.HOME;
                    PbItem.Email.Add(email);
                }

                if (c.GovernmentIDNumber != null)
                {
                    PbItem.GovermentID = c.GovernmentIDNumber;
                }

                if (c.Hobby != null)
                {
                    PbItem.Hobby = c.Hobby;
                }

                if (c.Title != null)
                {
                    PbItem.TitleName = c.Title;
                }

                if (c.Suffix != null)
                {
                    PbItem.SuffixName = c.Suffix;
                }

                // One organization entry is made when any of company, job title or department is
                // set, and the parts not set stay null.
                if ((c.CompanyName != null) || (c.JobTitle != null) || (c.Department != null))
                {
                    Organization organization = new Organization();
                    organization.Name = c.CompanyName;
                    organization.Type = CommonTypeElement.TYPE.BUSINESS;
                    organization.Position = c.JobTitle;
                    organization.Department = c.Department;

                    PbItem.CompanyList.Add(organization);
                }

                /* Bring contact notes
                 */
                string strMemo = null;                
                // Body is read inside its own try, so a failure there loses only the memo and not
                // the whole item.
                try
                {
                    strMemo = c.Body;
                }
                catch { }

                if (strMemo != null)
                {
                    PbItem.Memo = strMemo;
                }
                PbItem.LastModificationTime = c.LastModificationTime;
                // The value returned by ConvertValidTargetItem replaces PbItem and is what callers
                // receive.
                PbItem = _pbProfile.ConvertValidTargetItem(PbItem);
                SetLastProcessMethodInfo("End : GetPhonebookItem");
                return PbItem;
            }
            catch(Exception e)
            {
                DebugPrint(string.Format("Exception in GetPhonebookItem : {0}", e.ToString()), SYNC_TYPE.Outlook_Contact);
                return null;
            }
        }

        /// <summary>
        /// Returns the text after the last backslash. With no backslash LastIndexOf gives -1 and
        /// Substring(0) returns the whole string; for example C:\data\a.jpg gives a.jpg.
        /// </summary>
        protected string ExtractFileName(string filePath)
        {
            int index = 0;
            index = filePath.LastIndexOf("\\");

            string fileName = filePath.Substring(index + 1);
            return fileName;
        }

        /// <summary>
        /// Overwrites an Outlook contact with a PhonebookItem. Multi-valued fields (numbers, home
        /// pages, emails, addresses) are reset first, then refilled by type, with extra values
        /// placed in free slots. The contact is saved once; for names that pass the check near the
        /// end, FullName and email display names are then set and it is saved again. Returns false
        /// only when saving throws; an exception before the save is not caught here and reaches the
        /// caller.
        /// </summary>
        private bool modifyContactItem(outlook.ContactItem contact, PhonebookItem item)
        {
            SetLastProcessMethodInfo("Begin : modifyContactItem");
            // Categories are replaced only when groups are supported and the item carries a Groups
            // list, and an empty list clears them. Names are joined with ';', so groups Family and
            // Work give "Family;Work".
            if ((SupportGroup) && (item.Groups != null))
            {
                contact.Categories = string.Empty;
                if (item.Groups.Count > 0)
                {
                    string sDebugMsg = string.Format("SupportGroup : '{0} {1}' - grouplist : ", SyncHelper.CheckNullString(item.FirstName), SyncHelper.CheckNullString(item.LastName));
                    string sGroups = string.Empty;
                    foreach (PhoneBookGroupItem groupItem in item.Groups)
                    {
                        if (!string.IsNullOrEmpty(sGroups))
                        {
                            sGroups += ";";
                        }
                        sGroups += groupItem.GroupName;
                    }
                    if (!string.IsNullOrEmpty(sGroups))
                    {
                        contact.Categories = sGroups;
                    }
                    DebugPrint(string.Format("Setting Category : Name:{0}, Category:{1}", sDebugMsg, sGroups), SYNC_TYPE.Outlook_Contact);
                }
            }

            // Name fields are copied unconditionally, so null values on the item overwrite
            // whatever Outlook held.
            contact.FirstName = item.FirstName;
            contact.LastName = item.LastName;
            contact.MiddleName = item.MiddleName;

            contact.Suffix = item.SuffixName;
            contact.Title = item.TitleName;
            contact.NickName = item.NickName;
            contact.JobTitle = item.JobTitle;
            // Company data comes from the first organization entry when there is one, otherwise
            // from the item's flat fields. Each field is written only if the device profile
            // supports it, so unsupported fields keep their Outlook value. JobTitle was already
            // set from item.JobTitle above and may be overwritten here.
            if ((item.CompanyList.Count > 0) && (item.CompanyList[0] != null))
            {
                if (IsPhoneBookFieldSupport(Evvinor.Interface.Device.PROFILECATEGORY_PHONEBOOK.PfCompanyDepartment.ToString()))
                {
                    contact.Department = item.CompanyList[0].Department;
                }

                if (IsPhoneBookFieldSupport(Evvinor.Interface.Device.PROFILECATEGORY_PHONEBOOK.PfCompanyName.ToString()))
                {
                    contact.CompanyName = item.CompanyList[0].Name;
                }

                if (IsPhoneBookFieldSupport(Evvinor.Interface.Device.PROFILECATEGORY_PHONEBOOK.PfCompanyPosition.ToString()))
                {
                    contact.JobTitle = item.CompanyList[0].Position;
                }
            }
            else
            {
                if (IsPhoneBookFieldSupport(Evvinor.Interface.Device.PROFILECATEGORY_PHONEBOOK.PfCompanyDepartment.ToString()))
                {
                    contact.Department = item.Department;
                }

                if (IsPhoneBookFieldSupport(Evvinor.Interface.Device.PROFILECATEGORY_PHONEBOOK.PfCompanyName.ToString()))
                {
                    contact.CompanyName = item.CompanyName;
                }

                if (IsPhoneBookFieldSupport(Evvinor.Interface.Device.PROFILECATEGORY_PHONEBOOK.PfJobTitle.ToString()))
                {
                    contact.JobTitle = item.JobTitle;
                }
            }

            // All number fields are cleared first, so in the overflow loop below a null field
            // means a slot not filled in this call.
            ResetOutlookTelephoneNumber(contact);

            // One counter per number slot, index 0 for mobile up to 16 for other, where -1 means
            // the slot is still unused in this call. Only 17 of the 20 entries are used for
            // numbers, and indexes 0 to 2 are reused later for addresses.
            int[] iCount = new int[20];

            for (int i = 0; i < 20; i++)
                iCount[i] = -1;

            int k = 1;
            DebugPrint("GetNumCount", SYNC_TYPE.Outlook_Contact);

            // Every existing shortcut/ user property is removed before new ones are added. The
            // collection is 1-based and shrinks on Delete, so k advances only when nothing was
            // deleted, and an exception also advances k. Example: with properties [a, shortcut/x,
            // b], k=1 keeps a, k=2 deletes shortcut/x so b moves to 2, k=2 keeps b, and k=3 ends
            // the loop.
            if (contact.UserProperties.Count > 0)
            {
                while (k <= contact.UserProperties.Count)
                {
                    try
                    {
                        if (contact.UserProperties[k].Name.Contains("shortcut/"))
                        {
                            contact.UserProperties[k].Delete();
                        }
                        else
                        {
                            k++;
                        }
                        if ((contact.UserProperties.Count == 0) || (k > contact.UserProperties.Count))
                        {
                            break;
                        }
                    }
                    catch
                    {
                        k++;
                    }
                }
            }

            List<string> TempPhoneNumberCollection = new List<string>();
            string telnum;
            string shortcutName;

            // Each number is hyphenated by SyncHelper.AddHypenNumber before use. The shortcut name
            // strips non-digits again, so it carries the same digits GetPhonebookItem looks up.
            foreach (TelNumbers tn in item.TelNum)
            {
                telnum = SyncHelper.AddHypenNumber(tn.Value);
                string type;
                // MOBILE and HOME_1 are written under the CELL and HOME names, which are the names
                // GetPhonebookItem reads back for MOBILE and HOME.
                switch(tn.Type)
                {
                    case TelNumbers.TEL_TYPE.MOBILE:
                        type = TelNumbers.TEL_TYPE.CELL.ToString();
                        break;
                    case TelNumbers.TEL_TYPE.HOME_1:
                        type = TelNumbers.TEL_TYPE.HOME.ToString();
                        break;
                    default:
                        type = tn.Type.ToString();
                        break;
                }
                // A TelShortCut of -1 means no shortcut, so no property is written for that
                // number.
                if (tn.TelShortCut != -1)
                {
                    shortcutName = "shortcut/" + type + "/" + Regex.Replace(telnum.ToString(), @"\D", "");

                    if (shortcutName.Length > 30)
                        shortcutName = shortcutName.Substring(0, 30);

                    // The property is added first, and its value is then set by finding it again
                    // under the same truncated name.
                    contact.UserProperties.Add(shortcutName, outlook.OlUserPropertyType.olNumber, false, "telshortcut");
                    contact.UserProperties.Find(shortcutName, true).Value = tn.TelShortCut;

                }
                // The first number of each type fills its dedicated Outlook field. Later numbers
                // of the same type, and types with no field here, are queued in
                // TempPhoneNumberCollection. Example: MOBILE A, MOBILE B and HOME C put A in
                // Mobile and C in Home, and queue B.
                switch (tn.Type)
                {
                    case TelNumbers.TEL_TYPE.MOBILE:
                    case TelNumbers.TEL_TYPE.CELL:
                        if (iCount[0] == -1)
                        {
                            contact.MobileTelephoneNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[0]++;
                        break;
                    case TelNumbers.TEL_TYPE.HOME:
                    case TelNumbers.TEL_TYPE.HOME_1:
                        if (iCount[1] == -1)
                        {
                            contact.HomeTelephoneNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[1]++;
                        break;
                    case TelNumbers.TEL_TYPE.HOME_2:
                        if (iCount[2] == -1)
                        {
                            contact.Home2TelephoneNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[2]++;
                        break;
                    case TelNumbers.TEL_TYPE.OFFICE:
                        if (iCount[3] == -1)
                        {
                            contact.BusinessTelephoneNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[3]++;
                        break;
                    case TelNumbers.TEL_TYPE.OFFICE_2:
                        if (iCount[4] == -1)
                        {
                            contact.Business2TelephoneNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[4]++;
                        break;
                    case TelNumbers.TEL_TYPE.OFFICE_FAX:
                        if (iCount[5] == -1)
                        {
                            contact.BusinessFaxNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[5]++;
                        break;
                    case TelNumbers.TEL_TYPE.HOME_FAX:
                        if (iCount[6] == -1)
                        {
                            contact.HomeFaxNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[6]++;
                        break;
                    case TelNumbers.TEL_TYPE.OTHER_FAX:
                        if (iCount[7] == -1)
                        {
                            contact.OtherFaxNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[7]++;
                        break;
                    case TelNumbers.TEL_TYPE.CAR:
                        if (iCount[8] == -1)
                        {
                            contact.CarTelephoneNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[8]++;
                        break;
                    case TelNumbers.TEL_TYPE.ISDN:
                        if (iCount[9] == -1)
                        {
                            contact.ISDNNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[9]++;
                        break;
                    case TelNumbers.TEL_TYPE.RADIO:
                        if (iCount[10] == -1)
                        {
                            contact.RadioTelephoneNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[10]++;
                        break;
                    case TelNumbers.TEL_TYPE.PAGER:
                    case TelNumbers.TEL_TYPE.LEVELPLUSUP:
                        if (iCount[11] == -1)
                        {
                            contact.PagerNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[11]++;
                        break;
                    case TelNumbers.TEL_TYPE.QUICK:
                        if (iCount[12] == -1)
                        {
                            contact.CallbackTelephoneNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[12]++;
                        break;
                    case TelNumbers.TEL_TYPE.HADNSTEL:
                        if (iCount[13] == -1)
                        {
                            contact.TelexNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[13]++;
                        break;
                    case TelNumbers.TEL_TYPE.TTY_TTD:
                        if (iCount[14] == -1)
                        {
                            contact.TTYTDDTelephoneNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[14]++;
                        break;
                    case TelNumbers.TEL_TYPE.HADNSPHONE:
                        if (iCount[15] == -1)
                        {
                            contact.CompanyMainTelephoneNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[15]++;
                        break;
                    case TelNumbers.TEL_TYPE.OTHER:
                        if (iCount[16] == -1)
                        {
                            contact.OtherTelephoneNumber = telnum;
                        }
                        else
                        {
                            TempPhoneNumberCollection.Add(telnum);
                        }
                        iCount[16]++;
                        break;
                    default:
                        //type check 하지 않고 etc. 에 저장
                        TempPhoneNumberCollection.Add(telnum);
                        break;
                }
            }
            
            DebugPrint("TempPhoneNumberCollection", SYNC_TYPE.Outlook_Contact);
            // Queued numbers take the first field still null, in this fixed order; in the example
            // above B lands in Home2. Once all 17 fields are filled, any further numbers are
            // dropped.
            foreach (string phone in TempPhoneNumberCollection)
            {
                if (contact.MobileTelephoneNumber == null)
                {
                    contact.MobileTelephoneNumber = phone;
                }
                else if (contact.HomeTelephoneNumber == null)
                {
                    contact.HomeTelephoneNumber = phone;
                }
                else if (contact.Home2TelephoneNumber == null)
                {
                    contact.Home2TelephoneNumber = phone;
                }
                else if (contact.BusinessTelephoneNumber == null)
                {
                    contact.BusinessTelephoneNumber = phone;
                }
                else if (contact.Business2TelephoneNumber == null)
                {
                    contact.Business2TelephoneNumber = phone;
                }
                else if (contact.BusinessFaxNumber == null)
                {
                    contact.BusinessFaxNumber = phone;
                }
                else if (contact.HomeFaxNumber == null)
                {
                    contact.HomeFaxNumber = phone;
                }
                else if (contact.OtherFaxNumber == null)
                {
                    contact.OtherFaxNumber = phone;
                }
                else if (contact.CarTelephoneNumber == null)
                {
                    contact.CarTelephoneNumber = phone;
                }
                else if (contact.ISDNNumber == null)
                {
                    contact.ISDNNumber = phone;
                }
                else if (contact.RadioTelephoneNumber == null)
                {
                    contact.RadioTelephoneNumber = phone;
                }
                else if (contact.PagerNumber == null)
                {
                    contact.PagerNumber = phone;
                }
                else if (contact.CallbackTelephoneNumber == null)
                {
                    contact.CallbackTelephoneNumber = phone;
                }
                else if (contact.TelexNumber == null)
                {
                    contact.TelexNumber = phone;
                }
                else if (contact.TTYTDDTelephoneNumber == null)
                {
                    contact.TTYTDDTelephoneNumber = phone;
                }
                else if (contact.CompanyMainTelephoneNumber == null)
                {
                    contact.CompanyMainTelephoneNumber = phone;
                }
                else if (contact.OtherTelephoneNumber == null)
                {
                    contact.OtherTelephoneNumber = phone;
                }
            }
            TempPhoneNumberCollection.Clear();

            DebugPrint("Home Page", SYNC_TYPE.Outlook_Contact);
            // A BUSINESS URL prefers BusinessHomePage and HOME, OTHER or BLOG URLs prefer
            // PersonalHomePage, each falling back to the other field. A URL arriving when both
            // fields are filled is dropped, as are empty values and other types.
            ResetOutlookHomePage(contact);

            foreach (NormalData url in item.Url)
            {
                if (!string.IsNullOrEmpty(url.Value))
                {
                    switch (url.Type)
                    {
                        case (CommonTypeElement.TYPE.BUSINESS):
                            if (contact.BusinessHomePage == null)
                            {
                                contact.BusinessHomePage = url.Value;
                            }
                            else if (contact.PersonalHomePage == null)
                            {
                                contact.PersonalHomePage = url.Value;
                            }
                            break;
                        case (CommonTypeElement.TYPE.HOME):
                        case (CommonTypeElement.TYPE.OTHER):
                        case (CommonTypeElement.TYPE.BLOG):
                            if (contact.PersonalHomePage == null)
                            {
                                contact.PersonalHomePage = url.Value;
                            }
                            else if (contact.BusinessHomePage == null)
                            {
                                contact.BusinessHomePage = url.Value;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }

            // Outlook holds one IM address, so only the first messenger entry is kept; with none
            // the field is set to an empty string.
            if (item.Messenger.Count > 0)
            {
                contact.IMAddress = item.Messenger[0].Value;
            }
            else
            {
                contact.IMAddress = "";
            }

            contact.ManagerName = item.Manager;

            // Up to three emails go to Email1 to Email3 in list order, each typed SMTP, and an
            // empty value leaves its slot as ResetOutlookEmail cleared it. A fourth or later email
            // is not written.
            ResetOutlookEmail(contact);
            if (item.Email.Count > 0)
            {
                if (item.Email[0].Value.Length > 0)
                {
                    contact.Email1Address = item.Email[0].Value;
                    contact.Email1AddressType = "SMTP";
                }

                if (item.Email.Count > 1)
                {
                    if (item.Email[1].Value.Length > 0)
                    {
                        contact.Email2Address = item.Email[1].Value;
                        contact.Email2AddressType = "SMTP";
                    }
                    if ((item.Email.Count > 2) && (item.Email[2].Value.Length > 0))
                    {
                        contact.Email3Address = item.Email[2].Value;
                        contact.Email3AddressType = "SMTP";
                    }
                }
            }

            // Only when the Outlook version string is "11", FullName is set as last name then
            // first name with inner spaces turned into hyphens; last "A B" and first "C D" give
            // "A-B C-D". Subject is always first name then last name.
            if (_sOutlookVersion == "11")
            {
                contact.FullName = (item.LastName ?? string.Empty).Replace(" ", "-") + " " + (item.FirstName ?? string.Empty).Replace(" ", "-");
            }
            contact.Subject = item.FirstName + " " + item.LastName;

            contact.GovernmentIDNumber = item.GovermentID;
            contact.CustomerID = item.CustomerID;
            contact.OfficeLocation = item.OfficeLocation;
            contact.Hobby = item.Hobby;
            contact.Spouse = item.Spouse;
            contact.Children = item.Children;
            contact.Account = item.Account;
            contact.AssistantName = item.AssistantName;
            contact.AssistantTelephoneNumber = item.AsisstantNumber;

            contact.Body = item.Memo;

            // image
            DebugPrint("Photo_Image", SYNC_TYPE.Outlook_Contact);            
            // Picture handling uses the same SupportLastModificationTime gate as the read side.
            // Without the IMAGE_PHOTO marker the Outlook picture is removed; errors are logged and
            // ignored.
            if (SupportLastModificationTime)
            {
                try
                {
                    if (item.Photo_Type == "IMAGE_PHOTO")
                    {
                        contact.AddPicture(item.ThumbNailPath);
                    }
                    else
                    {
                        contact.RemovePicture();
                    }
                }
                catch (Exception e)
                {
                    DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Contact);
                }
            }

            // DateTime.MinValue means no date on the item and is stored as 1 Jan 4501, which
            // GetPhonebookItem skips when reading back.
            if (item.Anniversary == DateTime.MinValue)
            {
                contact.Anniversary = new DateTime(4501, 1, 1);
            }
            else
            {
                contact.Anniversary = item.Anniversary;
            }

            if (item.Birthday == DateTime.MinValue)
            {
                contact.Birthday = new DateTime(4501, 1, 1);
            }
            else
            {
                contact.Birthday = item.Birthday;
            }

            // Addresses are cleared, then placed like the numbers. The first BUSINESS, the first
            // HOME and the first of any other type each fill their own Outlook address, with
            // iCount reused as three slot counters (0 business, 1 home, 2 other). Further
            // addresses are cloned into tempAddressCollection. When a placed address has no
            // street, AddrExt is used as the street.
            ResetOutlookAddress(contact);
            Collection<Addresses> tempAddressCollection = new Collection<Addresses>();
            for (int i = 0; i < 20; i++)
                iCount[i] = -1;

            foreach (Addresses address in item.Address)
            {
                switch (address.Type)
                {
                    case CommonTypeElement.TYPE.BUSINESS:
                        if (iCount[0] == -1)
                        {
                            contact.BusinessAddressStreet = address.AddrStreet;
                            contact.BusinessAddressState = address.AddrRegion;
                            contact.BusinessAddressCountry = address.AddrCountry;
                            contact.BusinessAddressPostalCode = address.AddrPostalCode;
                            contact.BusinessAddressPostOfficeBox = address.AddrPobox;
                            contact.BusinessAddressCity = address.AddrLocality;

                            if (string.IsNullOrEmpty(contact.BusinessAddressStreet))
                            {
                                contact.BusinessAddressStreet = address.AddrExt;
                            }
                        }
                        else
                        {
                            tempAddressCollection.Add((Addresses)address.Clone());
                        }
                        iCount[0]++;
                        break;
                    case CommonTypeElement.TYPE.HOME:
                        if (iCount[1] == -1)
                        {
                            contact.HomeAddressStreet = address.AddrStreet;
                            contact.HomeAddressState = address.AddrRegion;
                            contact.HomeAddressCountry = address.AddrCountry;
                            contact.HomeAddressPostalCode = address.AddrPostalCode;
                            contact.HomeAddressPostOfficeBox = address.AddrPobox;
                            contact.HomeAddressCity = address.AddrLocality;

                            if (string.IsNullOrEmpty(contact.HomeAddressStreet))
                            {
                                contact.HomeAddressStreet = address.AddrExt;
                            }
                        }
                        else
                        {
                            tempAddressCollection.Add((Addresses)address.Clone());
                        }
                        iCount[1]++;
                        break;
                    default:
                        if (iCount[2] == -1)
                        {
                            contact.OtherAddressStreet = address.AddrStreet;
                            contact.OtherAddressState = address.AddrRegion;
                            contact.OtherAddressCountry = address.AddrCountry;
                            contact.OtherAddressPostalCode = address.AddrPostalCode;
                            contact.OtherAddressPostOfficeBox = address.AddrPobox;
                            contact.OtherAddressCity = address.AddrLocality;

                            if (string.IsNullOrEmpty(contact.OtherAddressStreet))
                            {
                                contact.OtherAddressStreet = address.AddrExt;
                            }
                        }
                        else
                        {
                            tempAddressCollection.Add((Addresses)address.Clone());
                        }
                        iCount[2]++;
                        break;
                }
            }

            // A queued address goes to a slot type that got no address in the first pass, checked
            // in the order business, home, other. iCount is not advanced here, so every queued
            // address tests the same counters. Example: HOME H1 and HOME H2 with no business
            // address put H1 in Home and then H2 in Business.
            for (int i = 0; i < tempAddressCollection.Count; i++)
            {
                if (iCount[0] == -1)
                {
                    contact.BusinessAddressStreet = tempAddressCollection[i].AddrStreet;
                    contact.BusinessAddressState = tempAddressCollection[i].AddrRegion;
                    contact.BusinessAddressCountry = tempAddressCollection[i].AddrCountry;
                    contact.BusinessAddressPostalCode = tempAddressCollection[i].AddrPostalCode;
                    contact.BusinessAddressPostOfficeBox = tempAddressCollection[i].AddrPobox;
                    contact.BusinessAddressCity = tempAddressCollection[i].AddrLocality;
                }
                else if (iCount[1] == -1)
                {
                    contact.HomeAddressStreet = tempAddressCollection[i].AddrStreet;
                    contact.HomeAddressState = tempAddressCollection[i].AddrRegion;
                    contact.HomeAddressCountry = tempAddressCollection[i].AddrCountry;
                    contact.HomeAddressPostalCode = tempAddressCollection[i].AddrPostalCode;
                    contact.HomeAddressPostOfficeBox = tempAddressCollection[i].AddrPobox;
                    contact.HomeAddressCity = tempAddressCollection[i].AddrLocality;
                }
                else if (iCount[2] == -1)
                {
                    contact.OtherAddressStreet = tempAddressCollection[i].AddrStreet;
                    contact.OtherAddressState = tempAddressCollection[i].AddrRegion;
                    contact.OtherAddressCountry = tempAddressCollection[i].AddrCountry;
                    contact.OtherAddressPostalCode = tempAddressCollection[i].AddrPostalCode;
                    contact.OtherAddressPostOfficeBox = tempAddressCollection[i].AddrPobox;
                    contact.OtherAddressCity = tempAddressCollection[i].AddrLocality;
                }
            }

            tempAddressCollection.Clear();

            // Save Part
            DebugPrint("Saving...", SYNC_TYPE.Outlook_Contact);
            // The first Save commits everything set above; any exception from here on is logged
            // and becomes a false return.
            try
            {
                
                contact.Save();

                // The second pass runs when FirstName is empty or SyncHelper.GetHangulCategory
                // returns true for it. It sets FullName as last then first and builds each display
                // name as last+first+" ("+address+")"; last L, first F and address e give "LF
                // (e)". The contact is then saved again.
                bool isKorean = false;
                if (!string.IsNullOrEmpty(item.FirstName))
                {
                    isKorean = !SyncHelper.GetHangulCategory(item.FirstName);
                }

                if (!isKorean)
                {
                    contact.FullName = item.LastName + " " + item.FirstName;

                    if (item.Email.Count > 0)
                    {
                        if (item.Email[0].Value.Length > 0)
                        {
                            contact.Email1DisplayName = item.LastName + item.FirstName + " (" + item.Email[0].Value + ")";
                        }

                        if (item.Email.Count > 1)
                        {
                            if (item.Email[1].Value.Length > 0)
                            {
                                contact.Email2DisplayName = item.LastName + item.FirstName + " (" + item.Email[1].Value + ")";
                            }
                            if ((item.Email.Count > 2) && (item.Email[2].Value.Length > 0))
                            {
                                contact.Email3DisplayName = item.LastName + item.FirstName + " (" + item.Email[2].Value + ")";
                            }
                        }
                    }
                    contact.Save();
                }
            }
            catch (Exception e)
            {
                DebugPrint(e.Message, SYNC_TYPE.Outlook_Contact);
                return false;
            }
            SetLastProcessMethodInfo("End: modifyContactItem");
            return true;
        }

        /// <summary>
        /// Supplies the device-bound data for one metadata entry. An Update whose change version
        /// still equals its creation version counts against the device capacity. Once
        /// PhonePrevItemCount + PhoneRealAddedCount reaches PhoneMaxItemCount, the metadata is
        /// deleted and null returned; for example 995 existing plus 5 added against a maximum of
        /// 1000 gives 1000 ≥ 1000, so the item is dropped. Otherwise the Outlook contact is
        /// converted and wrapped with its key values. A contact that cannot be found yields null.
        /// </summary>
        public override Object LoadChangeData(LoadChangeContext context)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeData");
            // Not Creation or Include Creation with first sync limit
            // then remove metadata and continue.

            if (context.ItemChange.ChangeKind == ChangeKind.Update &&
                context.ItemChange.ChangeVersion.ReplicaKey == context.ItemChange.CreationVersion.ReplicaKey &&
                context.ItemChange.ChangeVersion.TickCount == context.ItemChange.CreationVersion.TickCount)
            {
                if ((PhonePrevItemCount + PhoneRealAddedCount) >= PhoneMaxItemCount)
                {
                    metadataStore.DeleteItem(context.ItemChange.ItemId);
                    return null;
                }
                // Only items that pass the capacity check are counted in PhoneRealAddedCount.
                this.PhoneRealAddedCount++;
            }

            DebugPrint("Enter LoadChangeData Function...", SYNC_TYPE.Outlook_Contact);
            ItemMetadata itemMetadata;
            metadataStore.TryGetItem<ItemMetadata>(context.ItemChange.ItemId, out itemMetadata);
            ItemContactMetadata itemContactMetadata = itemMetadata as ItemContactMetadata;

            if (itemMetadata.IsTombstone)
                throw new InvalidOperationException("Cannot load change data for a deleted item.");

            TransferContactMechanism transferMechanism = null;
            outlook.ContactItem contact = FindContactItem(itemMetadata.Suid);
            if (contact != null)
            {
                PhonebookItem pbItem = GetPhonebookItem(contact);
                transferMechanism = new TransferContactMechanism(pbItem, itemContactMetadata.Uri
                    , itemContactMetadata.MobileNumberUri, itemContactMetadata.EmailAddressUri);
                // OldContact carries ItemOldData, the snapshot stored when this contact was last
                // written or merged by ApplyChangeData or CheckDuplicate.
                transferMechanism.OldContact = itemContactMetadata.ItemOldData;
            }
            
            DebugPrint("Leave LoadChangeData Function...", SYNC_TYPE.Outlook_Contact);
            SetLastProcessMethodInfo("End : LoadChangeData");
            return transferMechanism;
        }

        /// <summary>
        /// Writes one incoming change into Outlook and updates its metadata. A merge action
        /// combines incoming and Outlook fields. A non-delete change creates or overwrites the
        /// contact; an Update with Create on a tombstone is also handled there and revives the
        /// item. A tombstoned item deletes the contact. A null item returns at once; otherwise
        /// MappedItem is set, and AddedCount, UpdatedCount or DeletedCount records the outcome.
        /// </summary>
        public override void ApplyChangeData(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
            if (item == null)
                return;            

            DebugPrint("Enter ApplyChangeData Function...", SYNC_TYPE.Outlook_Contact);
            SetLastProcessMethodInfo("Begin : ApplyChangeData");
            TransferContactMechanism transferMechanism = saveChangeContext.ChangeData as TransferContactMechanism;
            

            item.MappedItem = true;

            #region Merge Case            
            if (saveAction == SaveChangeAction.UpdateVersionAndMergeData)
            {
                //merge 시는 먼저 outlook item 을 읽어서 속성별 비교후 merge item 을 구해와야 한다
                outlook.ContactItem contact = FindContactItem(item.Suid);
                // For a merge the current Outlook contact is read first. GetMergeItemSource2Target
                // returns the fields to write, and GetContactItemFromDiffDic sets only those keys
                // before saving. With no contact or no merge result nothing is written, and the
                // later branches are not tried.
                PhonebookItem targetItem = GetPhonebookItem(contact);
                Dictionary<string, string> dctMerged = null;

                if (transferMechanism != null)
                {
                    dctMerged = PhonebookSyncHelper.GetMergeItemSource2Target(PhonebookSyncHelper.GetDataDictionary(transferMechanism.Contact), PhonebookSyncHelper.GetDataDictionary(targetItem));
                }


                if (contact != null && dctMerged != null)
                {
                    GetContactItemFromDiffDic(contact, dctMerged);
                    contact.Save();
                    // LastWriteTimeUtc and ItemOldData are taken after Save, so the next local
                    // scan finds the stored time equal to Outlook's and does not report this write
                    // as a local change.
                    item.LastWriteTimeUtc = contact.LastModificationTime;
                    if (item is ItemContactMetadata)
                    {
                        (item as ItemContactMetadata).ItemOldData = GetPhonebookItem(contact);
                    }
                    AddedCount += 1;
                    return;
                }
            }
            #endregion Merge Case
            #region New or Modified Case
            else if (((change.ChangeKind != ChangeKind.Deleted) && (saveAction != SaveChangeAction.UpdateVersionOnly) && !(item.IsTombstone))
                    || ((change.ChangeKind == ChangeKind.Update) && (saveAction == SaveChangeAction.Create) && (item.IsTombstone)))
            {
                DebugPrint("Applying changes..", SYNC_TYPE.Outlook_Contact);
                // Without transfer data there is nothing to write, and the item is left as it is.
                if (transferMechanism == null)
                    return;
                item.IsTombstone = false;
                PhonebookItem pbItem = transferMechanism.Contact;
                outlook.ContactItem contact = null;

                contact = FindContactItem(item.Suid);

                // A contact FindContactItem cannot return, including one in deleted items or
                // outside the selected folders, is created anew in the selected folder, or in the
                // default contacts folder when none is set.
                if (contact == null)
                {
                    DebugPrint("Creating new contact..", SYNC_TYPE.Outlook_Contact);
                    
                    outlook.MAPIFolder folder = _oDefaultFolder;

                    if(_oSelectedFolder != null)
                    {
                        folder = _oSelectedFolder;
                    }
                    // Items.Add creates a new contact that is stored when modifyContactItem saves
                    // it.
                    contact = folder.Items.Add(outlook.OlItemType.olContactItem) as outlook.ContactItem;
                    DebugPrint("Created new contact..", SYNC_TYPE.Outlook_Contact);
                    AddedCount += 1;
                }
                else
                {
                    UpdatedCount += 1;
                }
                if (contact != null)
                {
                    // A failed save aborts the whole apply with CustomOutlookException.
                    if (!modifyContactItem(contact, pbItem))
                    {
                        throw new CustomOutlookException(Res.SYN_ERR_CannotUse);
                    }
                    //LastWriteTimeUtc = outlook.ContactItem 의 LastModificationTime
                    item.LastWriteTimeUtc = contact.LastModificationTime;
                    // The SUID is rebuilt from the saved contact, so a newly created item, or one
                    // whose old SUID no longer resolved, is keyed by its current entry and store
                    // IDs.
                    item.Suid = makeOL2SUID(contact.EntryID, ((outlook.MAPIFolder)contact.Parent).StoreID);
                    if (item is ItemContactMetadata)
                    {
                        (item as ItemContactMetadata).ItemOldData = GetPhonebookItem(contact);
                    }
                }

                DebugPrint("END", SYNC_TYPE.Outlook_Contact);
            }
            #endregion New or Modified Case
            #region Delete Case
            else if (item.IsTombstone)
            {
                // Deleting a contact that is already gone still increments DeletedCount.
                outlook.ContactItem contact = FindContactItem(item.Suid);

                if (contact != null)
                {
                    contact.Delete();
                }
                DeletedCount += 1;
            }
            #endregion Delete Case

            DebugPrint("Leave ApplyChangeData Function...", SYNC_TYPE.Outlook_Contact);
            SetLastProcessMethodInfo("End : ApplyChangeData");
            return;
        }

        #region Outlook Contact Item Reset
		/// <summary>
		/// Nulls all 17 number fields, so modifyContactItem's overflow loop can find free fields by
		/// their null value.
		/// </summary>
		private void ResetOutlookTelephoneNumber(outlook.ContactItem contact)
        {
            contact.MobileTelephoneNumber = null;
            contact.HomeTelephoneNumber = null;
            contact.Home2TelephoneNumber = null;
            contact.BusinessTelephoneNumber = null;
            contact.Business2TelephoneNumber = null;
            contact.BusinessFaxNumber = null;
            contact.HomeFaxNumber = null;
            contact.CarTelephoneNumber = null;
            contact.ISDNNumber = null;
            contact.PagerNumber = null;
            contact.RadioTelephoneNumber = null;
            contact.OtherTelephoneNumber = null;
            contact.OtherFaxNumber = null;
            contact.CallbackTelephoneNumber = null;
            contact.TelexNumber = null;
            contact.TTYTDDTelephoneNumber = null;
            contact.CompanyMainTelephoneNumber = null;
        }

        /// <summary>
        /// Clears both home-page fields, so the URL loop in modifyContactItem can use null to find
        /// a free one.
        /// </summary>
        private void ResetOutlookHomePage(outlook.ContactItem contact)
        {
            contact.PersonalHomePage = null;
            contact.BusinessHomePage = null;
        }

        /// <summary>
        /// Clears the three email addresses with their types and display names, so a shorter
        /// incoming list leaves no stale entries behind.
        /// </summary>
        private void ResetOutlookEmail(outlook.ContactItem contact)
        {
            contact.Email1Address = null;
            contact.Email1AddressType = null;
            contact.Email1DisplayName = null;
            contact.Email2Address = null;
            contact.Email2AddressType = null;
            contact.Email2DisplayName = null;
            contact.Email3Address = null;
            contact.Email3AddressType = null;
            contact.Email3DisplayName = null;
        }

        /// <summary>
        /// Empties the combined text and every part of all three postal addresses with empty
        /// strings before modifyContactItem refills them.
        /// </summary>
        private void ResetOutlookAddress(outlook.ContactItem contact)
        {
            contact.BusinessAddress = string.Empty;
            contact.BusinessAddressStreet = string.Empty;
            contact.BusinessAddressState = string.Empty;
            contact.BusinessAddressCountry = string.Empty;
            contact.BusinessAddressPostalCode = string.Empty;
            contact.BusinessAddressPostOfficeBox = string.Empty;
            contact.BusinessAddressCity = string.Empty;

            contact.HomeAddress = string.Empty;
            contact.HomeAddressStreet = string.Empty;
            contact.HomeAddressState = string.Empty;
            contact.HomeAddressCountry = string.Empty;
            contact.HomeAddressPostalCode = string.Empty;
            contact.HomeAddressPostOfficeBox = string.Empty;
            contact.HomeAddressCity = string.Empty;

            contact.OtherAddress = string.Empty;
            contact.OtherAddressStreet = string.Empty;
            contact.OtherAddressState = string.Empty;
            contact.OtherAddressCountry = string.Empty;
            contact.OtherAddressPostalCode = string.Empty;
            contact.OtherAddressPostOfficeBox = string.Empty;
            contact.OtherAddressCity = string.Empty;
        }
        #endregion Outlook Contact Item Reset
        /// <summary>
        /// Writes each key of a merged field dictionary to the Outlook property it names, and
        /// ignores keys not listed. HomeAddress, BusinessAddress and OtherAddress write only the
        /// street part, and Memo writes Body. Anniversary and Birthday are written only when the
        /// text parses as a date. Example: {"Memo":"x","Birthday":"bad"} sets Body to x and leaves
        /// Birthday unchanged.
        /// </summary>
        private void GetContactItemFromDiffDic(outlook.ContactItem oldContact, Dictionary<string, string> srcDic)
        {
            foreach (KeyValuePair<string, string> kvPair in srcDic)
            {
                if (kvPair.Key == "FirstName")
                {
                    oldContact.FirstName = kvPair.Value;
                }
                else if (kvPair.Key == "LastName")
                {
                    oldContact.LastName = kvPair.Value;
                }
                else if (kvPair.Key == "MiddleName")
                {
                    oldContact.MiddleName = kvPair.Value;
                }
                else if (kvPair.Key == "Suffix")
                {
                    oldContact.Suffix = kvPair.Value;
                }
                else if (kvPair.Key == "Title")
                {
                    oldContact.Title = kvPair.Value;
                }
                else if (kvPair.Key == "NickName")
                {
                    oldContact.NickName = kvPair.Value;
                }
                else if (kvPair.Key == "JobTitle")
                {
                    oldContact.JobTitle = kvPair.Value;
                }
                else if (kvPair.Key == "Department")
                {
                    oldContact.Department = kvPair.Value;
                }
                else if (kvPair.Key == "CompanyName")
                {
                    oldContact.CompanyName = kvPair.Value;
                }
                else if (kvPair.Key == "Memo")
                {
                    oldContact.Body = kvPair.Value;
                }
                else if (kvPair.Key == "ManagerName")
                {
                    oldContact.ManagerName = kvPair.Value;
                }
                else if (kvPair.Key == "GovernmentIDNumber")
                {
                    oldContact.GovernmentIDNumber = kvPair.Value;
                }
                else if (kvPair.Key == "CustomerID")
                {
                    oldContact.CustomerID = kvPair.Value;
                }
                else if (kvPair.Key == "OfficeLocation")
                {
                    oldContact.OfficeLocation = kvPair.Value;
                }
                else if (kvPair.Key == "Hobby")
                {
                    oldContact.Hobby = kvPair.Value;
                }
                else if (kvPair.Key == "Spouse")
                {
                    oldContact.Spouse = kvPair.Value;
                }
                else if (kvPair.Key == "Account")
                {
                    oldContact.Account = kvPair.Value;
                }
                else if (kvPair.Key == "AssistantName")
                {
                    oldContact.AssistantName = kvPair.Value;
                }
                else if (kvPair.Key == "IMAddress")
                {
                    oldContact.IMAddress = kvPair.Value;
                }
                else if (kvPair.Key == "MobileTelephoneNumber")
                {
                    oldContact.MobileTelephoneNumber = kvPair.Value;
                }
                else if (kvPair.Key == "HomeTelephoneNumber")
                {
                    oldContact.HomeTelephoneNumber = kvPair.Value;
                }
                else if (kvPair.Key == "Home2TelephoneNumber")
                {
                    oldContact.Home2TelephoneNumber = kvPair.Value;
                }
                else if (kvPair.Key == "BusinessTelephoneNumber")
                {
                    oldContact.BusinessTelephoneNumber = kvPair.Value;
                }
                else if (kvPair.Key == "Business2TelephoneNumber")
                {
                    oldContact.Business2TelephoneNumber = kvPair.Value;
                }
                else if (kvPair.Key == "HomeFaxNumber")
                {
                    oldContact.HomeFaxNumber = kvPair.Value;
                }
                else if (kvPair.Key == "BusinessFaxNumber")
                {
                    oldContact.BusinessFaxNumber = kvPair.Value;
                }
                else if (kvPair.Key == "CarTelephoneNumber")
                {
                    oldContact.CarTelephoneNumber = kvPair.Value;
                }
                else if (kvPair.Key == "ISDNNumber")
                {
                    oldContact.ISDNNumber = kvPair.Value;
                }
                else if (kvPair.Key == "RadioTelephoneNumber")
                {
                    oldContact.RadioTelephoneNumber = kvPair.Value;
                }
                else if (kvPair.Key == "OtherTelephoneNumber")
                {
                    oldContact.OtherTelephoneNumber = kvPair.Value;
                }
                else if (kvPair.Key == "Email1Address")
                {
                    oldContact.Email1Address = kvPair.Value;
                }
                else if (kvPair.Key == "Email2Address")
                {
                    oldContact.Email2Address = kvPair.Value;
                }
                else if (kvPair.Key == "Email3Address")
                {
                    oldContact.Email3Address = kvPair.Value;
                }
                else if (kvPair.Key == "HomeAddress")
                {
                    oldContact.HomeAddressStreet = kvPair.Value;
                }
                else if (kvPair.Key == "HomeAddressCity")
                {
                    oldContact.HomeAddressCity = kvPair.Value;
                }
                else if (kvPair.Key == "HomeAddressCountry")
                {
                    oldContact.HomeAddressCountry = kvPair.Value;
                }
                else if (kvPair.Key == "HomeAddressPostalCode")
                {
                    oldContact.HomeAddressPostalCode = kvPair.Value;
                }
                else if (kvPair.Key == "HomeAddressPostOfficeBox")
                {
                    oldContact.HomeAddressPostOfficeBox = kvPair.Value;
                }
                else if (kvPair.Key == "HomeAddressState")
                {
                    oldContact.HomeAddressState = kvPair.Value;
                }
                else if (kvPair.Key == "HomeAddressStreet")
                {
                    oldContact.HomeAddressStreet = kvPair.Value;
                }
                else if (kvPair.Key == "BusinessAddress")
                {
                    oldContact.BusinessAddressStreet = kvPair.Value;
                }
                else if (kvPair.Key == "BusinessAddressCity")
                {
                    oldContact.BusinessAddressCity = kvPair.Value;
                }
                else if (kvPair.Key == "BusinessAddressCountry")
                {
                    oldContact.BusinessAddressCountry = kvPair.Value;
                }
                else if (kvPair.Key == "BusinessAddressPostalCode")
                {
                    oldContact.BusinessAddressPostalCode = kvPair.Value;
                }
                else if (kvPair.Key == "BusinessAddressPostOfficeBox")
                {
                    oldContact.BusinessAddressPostOfficeBox = kvPair.Value;
                }
                else if (kvPair.Key == "BusinessAddressState")
                {
                    oldContact.BusinessAddressState = kvPair.Value;
                }
                else if (kvPair.Key == "BusinessAddressStreet")
                {
                    oldContact.BusinessAddressStreet = kvPair.Value;
                }
                else if (kvPair.Key == "OtherAddress")
                {
                    oldContact.OtherAddressStreet = kvPair.Value;
                }
                else if (kvPair.Key == "OtherAddressCity")
                {
                    oldContact.OtherAddressCity = kvPair.Value;
                }
                else if (kvPair.Key == "OtherAddressCountry")
                {
                    oldContact.OtherAddressCountry = kvPair.Value;
                }
                else if (kvPair.Key == "OtherAddressPostalCode")
                {
                    oldContact.OtherAddressPostalCode = kvPair.Value;
                }
                else if (kvPair.Key == "OtherAddressPostOfficeBox")
                {
                    oldContact.OtherAddressPostOfficeBox = kvPair.Value;
                }
                else if (kvPair.Key == "OtherAddressState")
                {
                    oldContact.OtherAddressState = kvPair.Value;
                }
                else if (kvPair.Key == "OtherAddressStreet")
                {
                    oldContact.OtherAddressStreet = kvPair.Value;
                }
                else if (kvPair.Key == "PersonalHomePage")
                {
                    oldContact.PersonalHomePage = kvPair.Value;
                }
                else if (kvPair.Key == "BusinessHomePage")
                {
                    oldContact.BusinessHomePage = kvPair.Value;
                }
                else if (kvPair.Key == "Anniversary")
                {
                    DateTime dt = DateTime.MinValue;
                    if (DateTime.TryParse(kvPair.Value.ToString(), out dt))
                    {
                        oldContact.Anniversary = dt;
                    }
                }
                else if (kvPair.Key == "Birthday")
                {
                    DateTime dt = DateTime.MinValue;
                    if (DateTime.TryParse(kvPair.Value.ToString(), out dt))
                    {
                        oldContact.Birthday = dt;
                    }
                }
            }
        }

        /// <summary>
        /// Supplies the metadata entry for an incoming change. For an UnknownItem change a new
        /// ItemContactMetadata is made, taking its ItemId and three key values from the transfer
        /// data when present; without transfer data its ItemId stays unset. Otherwise the stored
        /// entry is used. Only when none exists is a new one made with the change's ItemId, and
        /// with an empty Uri when no data came or the transfer keys when it did.
        /// </summary>
        public override void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
            TransferContactMechanism transferMechanism = data as TransferContactMechanism;

            if ((change.ChangeKind & ChangeKind.UnknownItem) == ChangeKind.UnknownItem)
            {
                item = new ItemContactMetadata();
                ItemContactMetadata _item = item as ItemContactMetadata;
                if ((_item != null) && (transferMechanism != null))
                {
                    _item.ItemId = change.ItemId;
                    _item.Uri = transferMechanism.Uri;
                    _item.MobileNumberUri = transferMechanism.MobileNumberUri;
                    _item.EmailAddressUri = transferMechanism.EmailAddressUri;
                }
            }
            else if (!metadataStore.TryGetItem(change.ItemId, out item))
            {
                item = new ItemContactMetadata();
                ItemContactMetadata _item = item as ItemContactMetadata;
                if (_item != null)
                {
                    item.ItemId = change.ItemId;
                    if (data == null)
                    {
                        _item.Uri = string.Empty;
                    }
                    else
                    {
                        if (transferMechanism != null)
                        {
                            _item.Uri = transferMechanism.Uri;
                            _item.MobileNumberUri = transferMechanism.MobileNumberUri;
                            _item.EmailAddressUri = transferMechanism.EmailAddressUri;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches an incoming device item against existing Outlook metadata during first sync. It
        /// acts only when the incoming entry's ItemId is not stored yet, its Uri is non-empty, and
        /// TryGetDuplicateItem finds an entry for the name, phone and email keys under
        /// _pbSettingInfo. The result is TotallySame, SameCanMerge, NoItemMerge or SameButConflict,
        /// depending on how the data compares, or NoDuplicate when no match is made.
        /// </summary>
        public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, Object sourceItem, out Object targetItem)
        {
            SetLastProcessMethodInfo("Begin : CheckDuplicate");
            ItemContactMetadata itemContact = item as ItemContactMetadata;

            PhonebookItem pbitem = sourceItem as PhonebookItem;

            targetItem = null;
            if (itemContact == null)
                return FirstSyncDuplicateState.NoDuplicate;

            ItemMetadata duplicateItem;

            //namecard sync bug fix
            if (!(metadataStore.Has(itemContact.ItemId)) && itemContact.Uri.Length > 0 && metadataStore.TryGetDuplicateItem(itemContact.Uri, itemContact.MobileNumberUri, itemContact.EmailAddressUri, out duplicateItem, _pbSettingInfo))
            {
                // A null duplicate, or one that is not contact metadata, counts as no duplicate.
                if(duplicateItem == null)
                    return FirstSyncDuplicateState.NoDuplicate;
                
                if (!(duplicateItem is ItemContactMetadata))
                    return FirstSyncDuplicateState.NoDuplicate;

                // The matched Outlook contact is read into ItemOldData, and GetDataDiff between
                // that snapshot and the incoming item's dictionary decides whether anything
                // differs.
                outlook.ContactItem dstItem = FindContactItem(duplicateItem.Suid);

                if (dstItem != null)
                {
                    (duplicateItem as ItemContactMetadata).ItemOldData = GetPhonebookItem(dstItem);
                }

                Dictionary<string, string> dic = null;
                Dictionary<string, string> srcDic = null;
                if ((pbitem != null) && ((duplicateItem as ItemContactMetadata).ItemOldData != null))
                {
                    srcDic = PhonebookSyncHelper.GetDataDictionary(pbitem);
                    dic = PhonebookSyncHelper.GetDataDiff(PhonebookSyncHelper.GetDataDictionary((duplicateItem as ItemContactMetadata).ItemOldData), srcDic);
                }

                // Suid, write time, hash and ItemOldData are copied from the duplicate, so the
                // incoming entry points at the existing Outlook contact rather than leading to a
                // second one.
                itemContact.Suid = duplicateItem.Suid;
                itemContact.LastWriteTimeUtc = duplicateItem.LastWriteTimeUtc;
                itemContact.Hash = duplicateItem.Hash;
                itemContact.MappedItem = true;
                itemContact.ItemOldData = (duplicateItem as ItemContactMetadata).ItemOldData;
                // ChangeItemInfo swaps the old entry for the incoming one, and AddedCount rises
                // for every match, including those later reported as TotallySame.
                metadataStore.ChangeItemInfo(duplicateItem, itemContact);
                AddedCount += 1;
                
                DebugPrint(string.Format("Merged {0} {1} {2} {3}", itemContact.ItemId.ToString(), itemContact.Suid, itemContact.ChangeVersion.ToString(), itemContact.Uri), SYNC_TYPE.Outlook_Contact);
                // 아웃룩<->폰  병합에서는 양쪽다 수정하기 때문에 bool 이 false 일때는 단말에서 변경 사항 적용 필요
                if (dic != null && dic.Count == 0) 
                    return FirstSyncDuplicateState.TotallySame;

                // item is the same object as itemContact, whose Suid was just set to the
                // duplicate's, so this reads the same Outlook contact again as the merge target
                // returned through targetItem.
                outlook.ContactItem target = FindContactItem(item.Suid);
                PhonebookItem targetPbItem = GetPhonebookItem(target);

                targetItem = targetPbItem;
                Dictionary<string, string> dicMerged = null;

                // srcDic is still null when the diff above was skipped, so it is built here.
                if (srcDic == null)
                {
                    srcDic = PhonebookSyncHelper.GetDataDictionary(pbitem);    
                }

                // A null merge result is reported as a conflict; otherwise the count of fields to
                // apply chooses between SameCanMerge and NoItemMerge.
                dicMerged = PhonebookSyncHelper.GetMergeItemSource2Target(srcDic, PhonebookSyncHelper.GetDataDictionary(targetPbItem));

                if (dicMerged == null)
                    return FirstSyncDuplicateState.SameButConflict;
                if (dicMerged.Count > 0)
                {
                    return FirstSyncDuplicateState.SameCanMerge;
                }
                else // null값이 모두 target 을 사용하는 거니까 수정 안해도 되므로 이것도 토탈리 같은거임
                {
                    return FirstSyncDuplicateState.NoItemMerge;
                }
            }
            SetLastProcessMethodInfo("End : CheckDuplicate");

            return FirstSyncDuplicateState.NoDuplicate;
        }

        /// <summary>
        /// Exports the contact's picture. The first attachment whose FileName is ContactPicture.jpg
        /// is saved as folderPath\Photo\EntryID.jpg, replacing an older file of that name, and that
        /// path is returned. The Photo directory is created when needed. Errors on one attachment
        /// are logged and the search continues; the result is null when no such attachment exists
        /// or every attempt fails.
        /// </summary>
        private string SaveContactPicture(outlook.ContactItem contact)
        {
            SetLastProcessMethodInfo("Begin : SaveContactPicture");
            StringBuilder sb = new StringBuilder(folderPath);
            sb.Append("\\Photo\\");
            try
            {
                if ((contact != null) && (contact.Attachments.Count > 0))
                {
                    IEnumerator iEnum = contact.Attachments.GetEnumerator();
                    while (iEnum.MoveNext())
                    {
                        try
                        {
                            outlook.Attachment attachment = (outlook.Attachment)iEnum.Current;
                            if (attachment.FileName == "ContactPicture.jpg")
                            {
                                System.IO.Directory.CreateDirectory(sb.ToString());
                                // The builder is extended only on a match and the method returns
                                // right after, so the file name is appended once.
                                sb.Append(contact.EntryID).Append(".jpg");
                                if (System.IO.File.Exists(sb.ToString()))
                                {
                                    System.IO.File.Delete(sb.ToString());
                                }
                                attachment.SaveAsFile(sb.ToString());
                                return sb.ToString();
                            }
                        }
                        catch(Exception e)
                        {
                            DebugPrint("[SaveContactPicture] : " + e.ToString(), SYNC_TYPE.Outlook_Contact);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DebugPrint("[SaveContactPicture] : " + e.ToString(), SYNC_TYPE.Outlook_Contact);
            }
            SetLastProcessMethodInfo("End : SaveContactPicture");
            return null;
        }

        /// <summary>
        /// Picks the key phone used for duplicate matching: the first non-null number in this fixed
        /// order, or an empty string. Other fax, pager, callback, telex and TTY/TDD numbers are
        /// never chosen. Example: a contact with only Business and Car numbers yields the Business
        /// number.
        /// </summary>
        private string GetKeyPhoneNumber(outlook.ContactItem c)
        {
            if (c.MobileTelephoneNumber != null)
            {
                return c.MobileTelephoneNumber;
            }
            if (c.HomeTelephoneNumber != null)
            {
                return c.HomeTelephoneNumber;
            }
            if (c.Home2TelephoneNumber != null)
            {
                return c.Home2TelephoneNumber;
            }
            if (c.BusinessTelephoneNumber != null)
            {
                return c.BusinessTelephoneNumber;
            }
            if (c.Business2TelephoneNumber != null)
            {
                return c.Business2TelephoneNumber;
            }
            if (c.HomeFaxNumber != null)
            {
                return c.HomeFaxNumber;
            }
            if (c.BusinessFaxNumber != null)
            {
                return c.BusinessFaxNumber;
            }
            if (c.CarTelephoneNumber != null)
            {
                return c.CarTelephoneNumber;
            }
            if (c.ISDNNumber != null)
            {
                return c.ISDNNumber;
            }
            if (c.CompanyMainTelephoneNumber != null)
            {
                return c.CompanyMainTelephoneNumber;
            }
            if (c.RadioTelephoneNumber != null)
            {
                return c.RadioTelephoneNumber;
            }
            if (c.OtherTelephoneNumber != null)
            {
                return c.OtherTelephoneNumber;
            }
            return string.Empty;
        }

        /// <summary>
        /// Key email for duplicate matching: Email1, then Email2, then Email3, where the first
        /// non-null wins; an empty string when all three are null.
        /// </summary>
        private string GetKeyEmailAddress(outlook.ContactItem c)
        {
            if (c.Email1Address != null)
            {
                return c.Email1Address;
            }
            if (c.Email2Address != null)
            {
                return c.Email2Address;
            }
            if (c.Email3Address != null)
            {
                return c.Email3Address;
            }
            return string.Empty;
        }

        /// <summary>
        /// Wraps an Outlook category as a phonebook group using the category name for both
        /// GroupName and DisplayGroupName and the next group_recordid. A null category or name, or
        /// any exception while reading it, gives null.
        /// </summary>
        protected PhoneBookGroupItem ConvertTargetGroup2Evvinor(outlook.Category cat)
        {
            try
            {
                if (cat == null || cat.Name == null)
                    return null;

                PhoneBookGroupItem group = new PhoneBookGroupItem();
                group.RecordID = group_recordid++;
                group.GroupName = cat.Name;

                group.DisplayGroupName = cat.Name;
                return group;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Collects the categories used by contacts in scope, deciding once whether to use
        /// Redemption. If the first attempt throws, it is retried with the same setting and then
        /// logged; an exception from the retry reaches the caller.
        /// </summary>
        protected Dictionary<string, PhoneBookGroupItem_Custom> GetUsedCategoryInfo()
        {
            bool bUseRedemption = isUseRedemption();
            Dictionary<string, PhoneBookGroupItem_Custom> dicGroupInfo = null;
            try
            {
                dicGroupInfo = GetUsedCategoryInfo(bUseRedemption);
            }
            catch (Exception e)
            {
                dicGroupInfo = GetUsedCategoryInfo(bUseRedemption);
                DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Contact);
            }
            return dicGroupInfo;
        }

        /// <summary>
        /// The result is keyed by CategoryID, so a category used in several folders appears once,
        /// with the entry made for the first folder that used it.
        /// </summary>
        protected Dictionary<string, PhoneBookGroupItem_Custom> GetUsedCategoryInfo(bool bUseRedemption)
        {
            Dictionary<string, PhoneBookGroupItem_Custom> dicGroupInfo = new Dictionary<string, PhoneBookGroupItem_Custom>();

            if (_bAllFolders)
            {
                foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                {
                    outlook.MAPIFolder folder = folderInfo.Value;
                    GetUsedCategoryInfoFromFolder(folder, dicGroupInfo, bUseRedemption);
                }
            }
            else
            {
                foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                {
                    if (_folderList.Contains(folderInfo.Key))
                    {
                        outlook.MAPIFolder folder = folderInfo.Value;
                        GetUsedCategoryInfoFromFolder(folder, dicGroupInfo, bUseRedemption);
                    }
                }
            }
            return dicGroupInfo;
        }

        /// <summary>
        /// Gets the category names in use in one folder, either from RedemptionControl (re-pointing
        /// the shared _rc) or from GetAllCategoriesName. A result that is not a List&lt;String&gt;
        /// adds nothing. Names with no Outlook category of exactly that name are skipped. Each new
        /// CategoryID gets a group wrapper whose OriginalName records the name at collection time.
        /// </summary>
        private void GetUsedCategoryInfoFromFolder(outlook.MAPIFolder folder, Dictionary<string, PhoneBookGroupItem_Custom> dicGroupInfo, bool bUseRedemption)
        {
            object categoryNames = null;
            if (bUseRedemption)
            {
                if (_rc == null)
                {
                    _rc = new RedemptionControl(folder.Items);
                }
                else
                {
                    _rc.SetFolderItem(folder.Items);
                }
                categoryNames = _rc.GetAllCategoryName();
            }
            else
            {
                categoryNames = GetAllCategoriesName(folder);
            }

            List<String> categoryNameList = categoryNames as List<String>;
            if (categoryNameList == null)
                return;
            foreach (string categoryName in categoryNameList)
            {
                outlook.Category cat = GetCategoryByName(categoryName);
                if (cat != null)
                {
                    if (!dicGroupInfo.ContainsKey(cat.CategoryID))
                    {
                        PhoneBookGroupItem_Custom custom = new PhoneBookGroupItem_Custom();
                        custom.GroupItem = ConvertTargetGroup2Evvinor(cat);
                        custom.OriginalName = custom.GroupItem.GroupName;
                        dicGroupInfo.Add(cat.CategoryID, custom);
                    }
                }
            }
        }

        /// <summary>
        /// Linear, case-sensitive search of the namespace's categories for an exact name, returning
        /// null when none matches.
        /// </summary>
        public outlook.Category GetCategoryByName(string sName)
        {
            foreach (outlook.Category category in _helper.GetNS().Categories)
            {
                if (category.Name == sName)
                    return category;
            }
            return null;
        }

        /// <summary>
        /// Indexes the namespace's Categories collection with the given string; a failed lookup is
        /// logged and returns null.
        /// </summary>
        public outlook.Category FindCategoryInfo(string suid)
        {
            outlook.Category cat = null;
            try
            {
                cat = _helper.GetNS().Categories[suid];
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Contact);
            }
            return cat;
        }

        /// <summary>
        /// Adds a category with the given name, dark blue colour and no shortcut key; a failing Add
        /// is logged and returns null.
        /// </summary>
        public outlook.Category InsertCategoryInfo(string sCatName)
        {
            outlook.NameSpace ns = _helper.GetNS();
            outlook.Categories cats = ns.Categories;
            outlook.Category cat = null;
            try
            {
                cat = cats.Add(sCatName, outlook.OlCategoryColor.olCategoryColorDarkBlue, outlook.OlCategoryShortcutKey.olCategoryShortcutKeyNone);
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Contact);
            }
            return cat;
        }

        /// <summary>
        /// Renames the category found by FindCategoryInfo and returns it, or returns null without
        /// changes when none is found.
        /// </summary>
        public outlook.Category ModifyCategoryInfo(string sSuid, string sGroupName)
        {
            outlook.Category cat = FindCategoryInfo(sSuid);
            if (cat == null)
                return null;
            cat.Name = sGroupName;
            return cat;
        }

        /// <summary>
        /// Removes one category name from every contact in the folders in scope: all folders, or
        /// only those listed in _folderList.
        /// </summary>
        protected void DeleteCategoryForAllContact(string sName)
        {
            if (_bAllFolders)
            {
                foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                {
                    outlook.MAPIFolder folder = folderInfo.Value;
                    DeleteCategoryForAllContact(folder, sName);
                }
            }
            else
            {
                foreach (KeyValuePair<string, outlook.MAPIFolder> folderInfo in _listAllFolders)
                {
                    if (_folderList.Contains(folderInfo.Key))
                    {
                        outlook.MAPIFolder folder = folderInfo.Value;
                        DeleteCategoryForAllContact(folder, sName);
                    }
                }
            }
        }

        /// <summary>
        /// Splits each contact's categories on commas, trims leading spaces, drops exact matches of
        /// sName and rejoins the rest with ';'. Every contact with any categories is saved, whether
        /// or not sName was present. Example: "Family, Work" with sName Work becomes "Family".
        /// </summary>
        private void DeleteCategoryForAllContact(outlook.MAPIFolder folder, string sName)
        {
            foreach (object objItem in folder.Items)
            {
                if (objItem is outlook.ContactItem)
                {
                    outlook.ContactItem c = objItem as outlook.ContactItem;
                    if (c.Categories != null && c.Categories.Length > 0)
                    {
                        string[] sCategories = c.Categories.Split(',');
                        String categories = string.Empty;
                        foreach (string sCategory in sCategories)
                        {
                            string sCategoryForSAP = sCategory.TrimStart(' ');
                            if (sCategoryForSAP != sName)
                            {
                                if (!string.IsNullOrEmpty(categories))
                                {
                                    categories += ";";
                                }
                                categories += sCategoryForSAP;
                            }
                        }
                        c.Categories = categories;
                        c.Save();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Releases resources in a fixed order. The Outlook helper goes first; then the metadata
        /// store is saved unless the sync was cancelled, the data provider is disposed, references
        /// are dropped, the store is closed and the folder map emptied. The save comes before
        /// CloseStore, after which the store reference is nulled. Since each member is set to null,
        /// a second call finds nothing left to release.
        /// </summary>
        public override void Dispose()
        {
            if (_helper != null)
            {
                _helper.Dispose();
                _helper = null;
            }
            if (metadataStore != null)
            {
                if (!IsSyncCancel)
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
                metadataStore.CloseStore();
                metadataStore = null;
            }

            if (_listAllFolders != null)
            {
                _listAllFolders.Clear();
                _listAllFolders = null;
            }
        }
    }
}
