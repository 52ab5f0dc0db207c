/*
 * Synchronizes Outlook notes with device memos through the Microsoft.Synchronization provider
 * model, keeping per-note metadata keyed by a SUID built from the note's EntryID and StoreID. The
 * constructor records the folder choices and the default Notes folder, and prepareProvider then
 * resolves the folder list and any selected folder. FindLocalChanges runs before a session: it
 * versions new or modified notes and tombstones notes that can no longer be found. LoadChangeData
 * packages local notes for sending, GetMetadataItem and CheckDuplicate prepare incoming items, and
 * ApplyChangeData writes them into Outlook. FindNoteItem is the shared lookup that decides whether
 * a SUID still points at a visible note.
 */
using Evvinor.Plugin.DeviceLib;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Synchronization;
using System;
using System.Collections.Generic;
using Evvinor.Plugin.PluginMigrationLib.Service;
using System.Linq;
using OutlookCategory = Microsoft.Office.Interop.Outlook.Category;
using OutlookCategories = Microsoft.Office.Interop.Outlook.Categories;
using System.Web;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Interface.Device;
using Exception = System.Exception;
using DeviceDataService = Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class OutlookMemoProvider : OutlookProvider
    {
        /// <summary>
        /// The folder flags are stored before prepareProvider runs because it reads them. Any
        /// failure is logged and recorded as "FailToLoadFolder", then replaced by a
        /// CustomOutlookException carrying only the generic localized message. This includes the
        /// more detailed exception from prepareProvider, whose text reaches only the debug log.
        /// </summary>
        public OutlookMemoProvider(DeviceDataService.SYNC_DATASTORE datastore,
                                    System.Guid replicaId,
                                    string folderPath,
                                    string knowledgeFilePath,
                                    string metadataFilePath,                                 
                                    string tickCountFilePath,
                                    IDeviceConnection connection,
                                    bool allFolder,
                                    bool selectedFolder,
                                    string selectedFolerPath)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
        {
            try
            {
                _bAllFolders = allFolder;
                _bSelectedFolder = selectedFolder;
                _selectedFullFolderPath = selectedFolerPath;

                MAPIFolder oDefaultFolder = _helper.GetNS().GetDefaultFolder(OlDefaultFolders.olFolderNotes);
                _oDefaultFolder = oDefaultFolder;

                // Two-phone mode is turned on only when the parent connection reports both support
                // and service. The current mode is kept as a lowercase string.
                if (_deviceConnection.Parent.TwoPhoneSupport && _deviceConnection.Parent.TwoPhoneService)
                {
                    _bIsTwoPhoneModeService = true;
                    _sCurrentTwoPhoneMode = _deviceConnection.Parent.CurrentTwoPhoneMode.ToString().ToLower();
                }
                
                prepareProvider();
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Memo);
                SetLastProcessMethodInfo("FailToLoadFolder");
                throw new CustomOutlookException(Evvinor.Locale.Resources.Res.MSG_SyncOutlookFolderLoadFail);
            }
        }

        /// <summary>
        /// Fills _listAllFolders with every folder holding note items. A specific folder is
        /// resolved only when all-folders mode is off, the selection flag is set and the path is
        /// non-empty. In every other case _oSelectedFolder keeps whatever value it already had.
        /// </summary>
        protected override void prepareProvider()
        {
            // make folder list           
            _helper.getFolderList(OlItemType.olNoteItem, _listAllFolders);
                                    
            if (!_bAllFolders && _bSelectedFolder && !string.IsNullOrEmpty(_selectedFullFolderPath))
            {
                // searching select folder
                _oSelectedFolder = _helper.getFolder(_listAllFolders, _selectedFullFolderPath);

                // A configured selection that cannot be found is fatal. The message appends the
                // folder label and the path so the missing folder can be identified.
                if (null == _oSelectedFolder)
                {
                    SetLastProcessMethodInfo("FailToLoadFolder");
                    throw new CustomOutlookException(Evvinor.Locale.Resources.Res.MSG_SyncOutlookFolderLoadFail + "\n" + Evvinor.Locale.Resources.Res.MNU_SelectFolder + " : " + _selectedFullFolderPath);
                }
            }
        }
      
        /// <summary>
        /// Walks one folder's items and adds or updates their metadata for the current scan.
        /// Non-note items are skipped without incrementing count, so count can finish below total.
        /// An exception is logged and swallowed: the rest of this folder is skipped, but the caller
        /// still goes on to the next folder.
        /// </summary>
        private void getItemsMemo(MAPIFolder folder, ulong tickCount, int total, ref int count, int iSequence)
        {
            SetLastProcessMethodInfo("Begin : getItemsMemo");
            try
            {
                string sSUID;
                ItemMetadata pitem;
                var c = folder.Items;
                foreach (Object item in c)
                {
                    // A cancel request stops the walk. Items after that point in this folder get
                    // no metadata changes.
                    if (IsSyncCancel)
                    {
                        break;
                    }
                    NoteItem noteItem = null;
                    noteItem = item as NoteItem;
                    if (noteItem == null)
                    {
                        continue;
                    }
                    // The SUID combines the note's EntryID with its folder's StoreID, which is how
                    // FindNoteItem locates the note again later.
                    sSUID = makeOL2SUID(noteItem.EntryID, folder.StoreID);

                    if (!metadataStore.TryGetItem(sSUID, out pitem))
                    {
                        // On first sighting, the metadata stores the body and a GetMemoItem
                        // snapshot as ItemOldData. ApplyChangeData and CheckDuplicate later use
                        // that snapshot as the previous state.
                        pitem = new ItemMemoMetadata();
                        ((ItemMemoMetadata)pitem).Body = noteItem.Body;
                        pitem.IsTombstone = false;
                        // Each first sighting gets a fresh random global id. The same note is
                        // never given an existing id, even if an identical note exists elsewhere.
                        pitem.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));

                        // Creation and change versions start equal. LoadChangeData relies on this
                        // equality to recognize items that are new to the device.
                        pitem.CreationVersion = new SyncVersion(0, tickCount);
                        pitem.ChangeVersion = pitem.CreationVersion;
                        pitem.LastWriteTimeUtc = noteItem.LastModificationTime;
                        pitem.Suid = sSUID;

                        ((ItemMemoMetadata)pitem).ItemOldData = GetMemoItem(noteItem);
                        metadataStore.SetItemInfo(pitem);
                    }
                    else
                    {
                        // bug fix : 사용자 매핑 리스트 -> 첫 싱크 시 병합이 되지 않는 현상 --> 매핑된 정보 될 경우에는 이아래로
                        int iIndex = lstFirstCustomSyncSuid.FindIndex(item1 => item1 == sSUID);
                        bool bFirst = iIndex != -1;
                        // Example: if the note now shows 10:05 and the stored time is 10:00, the
                        // change version becomes (0, tickCount). The version is also bumped with
                        // unchanged times when the SUID is in lstFirstCustomSyncSuid, so mapped
                        // items are offered for merging on the first sync.
                        if (noteItem.LastModificationTime != pitem.LastWriteTimeUtc || bFirst)
                        {
                            pitem.ChangeVersion = new SyncVersion(0, tickCount);
                            pitem.LastWriteTimeUtc = noteItem.LastModificationTime;
                            metadataStore.SetItemInfo(pitem);
                        }
                    }
                    count++;
                    ProgressEventArgs arg = new ProgressEventArgs(count, total, iSequence);
                    CallFindLocalChangeEvent(arg);
                }
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Memo);
                return;
            }
            finally
            {
                SetLastProcessMethodInfo("End : getItemsMemo");
            }
        }

        /// <summary>
        /// Sequence 1 performs the full scan followed by a deletion pass. Any other sequence only
        /// re-versions the SUIDs in lstFirstCustomSyncSuid.
        /// </summary>
        protected override void FindLocalChanges(int iSequence)
        {
            if (iSequence == 1) // user sequence
            {
                SetLastProcessMethodInfo("Begin : FindLocalChanges");
                // Every change detected in this scan is stamped with the same tick count.
                ulong tickCount = _tickCount;
                int total = 0;
                int count = 0;

                //iter all folder                
                MAPIFolder folder;
                // The totals are summed over all folders before scanning, so progress runs across
                // the whole set rather than restarting for each folder.
                if (_bAllFolders)
                {
                    if (null == _listAllFolders)
                    {
                        return;
                    }
                    foreach (KeyValuePair<string, MAPIFolder> fd in _listAllFolders)
                    {
                        folder = fd.Value;
                        total += folder.Items.Count;
                    }

                    foreach (KeyValuePair<string, MAPIFolder> fd in _listAllFolders)
                    {
                        folder = fd.Value;
                        getItemsMemo(folder, tickCount, total, ref count, iSequence);
                    }                
                }
                else
                {
                    // The default Notes folder is scanned only when no selection is configured.
                    // When a selection is configured, only the resolved selected folder is
                    // scanned.
                    if (!_bSelectedFolder && null != _oDefaultFolder)
                    {                       
                        total += _oDefaultFolder.Items.Count;
                        getItemsMemo(_oDefaultFolder, tickCount, total, ref count, iSequence);
                    }

                    if (_bSelectedFolder && null != _oSelectedFolder)
                    {
                        total += _oSelectedFolder.Items.Count;
                        getItemsMemo(_oSelectedFolder, tickCount, total, ref count, iSequence);
                    }
                }
                // The mapped-SUID list applies to a single scan. Clearing it here also means a
                // later FindLocalChangesManualMerge call in the same run finds nothing to do.
                lstFirstCustomSyncSuid.Clear();

                {
                    // A (0, 0) progress event marks the phase boundary. Deletion-pass progress is
                    // then reported under sequence 10 + iSequence.
                    ProgressEventArgs arg = new ProgressEventArgs(0, 0, iSequence);
                    CallFindLocalChangeEvent(arg);

                    // delete modified
                    List<ItemMetadata> storageItems = new List<ItemMetadata>();

                    // Tombstoned entries are collected in storageItems and written after this loop
                    // finishes, so metadataStore is not modified while it is being enumerated.
                    int i = 0;

                    // The foreach casts every stored entry to ItemMemoMetadata. An entry of any
                    // other metadata type would throw InvalidCastException.
                    foreach (ItemMemoMetadata itemdata in metadataStore)
                    {
                        if (IsSyncCancel)
                        {
                            break;
                        }

                        // FindNoteItem also returns null for notes in the deleted-items folder or
                        // outside the selected folder. Those notes are tombstoned here just like
                        // notes that no longer exist.
                        Object objItem = FindNoteItem(itemdata.Suid); // 객체가 없을 경우는 삭제일때(object no exsit) ...               

                        if (null == objItem)
                        {
                            // Entries that are already tombstones are left alone, so their change
                            // version is not bumped on every scan.
                            if (!itemdata.IsTombstone)
                            {
                                itemdata.IsTombstone = true;
                                itemdata.ChangeVersion = new SyncVersion(0, tickCount);

                                storageItems.Add(itemdata);
                            }
                        }

                        i++;
                        arg = new ProgressEventArgs(i, metadataStore.NumEntries, 10 + iSequence);
                        CallFindLocalChangeEvent(arg);
                    }

                    // award of performance
                    arg = new ProgressEventArgs(0, 0, 10 + iSequence);
                    CallFindLocalChangeEvent(arg);

                    foreach (ItemMetadata meta in storageItems)
                    {
                        metadataStore.SetItemInfo(meta);
                    }

                    SetLastProcessMethodInfo("End : FindLocalChanges");
                    return;
                }
            }
            FindLocalChangesManualMerge(iSequence);
        }

        /// <summary>
        /// For each SUID in lstFirstCustomSyncSuid that has metadata and a visible note, bumps the
        /// change version and copies the note's current modification time. SUIDs with no metadata
        /// or no findable note are skipped.
        /// </summary>
        private void FindLocalChangesManualMerge(int iSequence)
        {
            ulong tickCount = _tickCount;
            bool isSuidExist;
            ItemMetadata storageItem = null;

            foreach (string suid in lstFirstCustomSyncSuid)
            {
                isSuidExist = metadataStore.TryGetItem(suid, out storageItem);
                if (isSuidExist)
                {
                    Object objItem = null;
                    // The DateTime.Now value is only a placeholder. It is always overwritten
                    // before use, because a missing note continues the loop first.
                    DateTime t = DateTime.Now;

                    objItem = FindNoteItem(suid);
                    if (null == objItem)
                    {
                        continue;
                    }

                    t = ((NoteItem)objItem).LastModificationTime;
                    storageItem.ChangeVersion = new SyncVersion(0, tickCount);
                    storageItem.LastWriteTimeUtc = t;
                    metadataStore.SetItemInfo(storageItem);
                }
            }

            lstFirstCustomSyncSuid.Clear();
        }

        #region Find by Suid
        /// <summary>
        /// Splits the SUID back into an EntryID and StoreID with getSUID2OL and asks the Outlook
        /// namespace for the item. It returns null when the split fails, when the lookup throws, or
        /// when the note is not visible under the current folder rules.
        /// </summary>
        NoteItem FindNoteItem(string suid)
        {
            Object item = null;

            string strEID = "", strSID = "";
            try
            {
                if (getSUID2OL(suid, out strEID, out strSID))
                {
                    item = _helper.GetNS().GetItemFromID(strEID, strSID);
                }
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.common);
                return null; // because item is removed
            }

            // A direct cast is used here, so an id that resolves to a non-note item would throw
            // rather than return null.
            NoteItem noteItem = (NoteItem)item;

            if (noteItem != null)
            {
                // delete & move to deleted -> delete + add occur so need to delete        
                if (_oDeletedFolder.Name == ((MAPIFolder)noteItem.Parent).Name)
                {
                    return null; // because item is removed
                }

                // With a selection active, notes outside the selected folder are hidden by
                // comparing the parent's EntryID. FindLocalChanges then tombstones them.
                if (_bSelectedFolder && null != _oSelectedFolder && ((MAPIFolder)noteItem.Parent).EntryID != _oSelectedFolder.EntryID)
                {
                    return null;
                }
            }

            return noteItem;
        }

        #endregion

        #region Overrides
        /// <summary>
        /// Builds the TransferMemoMechanism sent for a change. It returns null when the metadata is
        /// not memo metadata, when the note is not found, or when the device item cap is reached.
        /// </summary>
        public override object LoadChangeData(LoadChangeContext context)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeData");

            // Equal change and creation versions (same replica key and tick count) mean an item
            // never modified since it was first versioned, so it counts as an addition on the
            // phone. Example: with 95 previous items, 4 real additions and a maximum of 100, the
            // next one is counted (99 < 100). Once the sum reaches 100, each further new item is
            // deleted from metadata and not sent.
            if (context.ItemChange.ChangeKind == ChangeKind.Update && context.ItemChange.ChangeVersion.ReplicaKey == context.ItemChange.CreationVersion.ReplicaKey && context.ItemChange.ChangeVersion.TickCount == context.ItemChange.CreationVersion.TickCount)
            {
                if ((PhonePrevItemCount + PhoneRealAddedCount) >= PhoneMaxItemCount) // prev phone item count + phone realAdded count > max count 
                {
                    metadataStore.DeleteItem(context.ItemChange.ItemId);
                    return null;
                }

                PhoneRealAddedCount++;
            }

            DebugPrint("Enter LoadChangeData Function...", SYNC_TYPE.common);

            ItemMetadata idMetaData;
            // The TryGetItem result is ignored. When nothing is found, idMetaData stays null, the
            // cast below gives null, and the method returns null.
            metadataStore.TryGetItem(context.ItemChange.ItemId, out idMetaData);
            ItemMemoMetadata memometadata = idMetaData as ItemMemoMetadata;
            if (memometadata == null)
            {
                return null;
            }
            if (idMetaData.IsTombstone)
            {
                throw new InvalidOperationException("Cannot load change data for a deleted item.");
            }

            TransferMemoMechanism memo = null;
            Object objItem = FindNoteItem(idMetaData.Suid);
            if (objItem != null)
            {
                NoteItem noteitem = (NoteItem)objItem;
                MemoItem item = GetMemoItem(noteitem);

                // The transfer carries the note's current content plus the stored body and times.
                // OldMemo is set to the previous snapshot so the receiving side has a base to
                // merge against.
                memo = new TransferMemoMechanism(item, memometadata.Body, memometadata.CreateTime, memometadata.LastTime);
                memo.OldMemo = memometadata.ItemOldData;
            }

            DebugPrint("Leave LoadChangeData Function...", SYNC_TYPE.Outlook_Memo);

            SetLastProcessMethodInfo("End : LoadChangeData");
            return memo;
        }

        /// <summary>
        /// Writes an incoming memo into Outlook. It has three paths: merging into an existing note,
        /// creating or overwriting a note, or deleting a note for a tombstone. MappedItem is set
        /// before any early return below.
        /// </summary>
        public override void ApplyChangeData(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
            DebugPrint("Enter ApplyChangeData Function...", SYNC_TYPE.Outlook_Memo);
            SetLastProcessMethodInfo("Begin : ApplyChangeData");

            if (item == null || (!(item is ItemMemoMetadata)))
            {
                return;
            }

            TransferMemoMechanism memo = saveChangeContext.ChangeData as TransferMemoMechanism;
            item.MappedItem = true;
                        
            if (SaveChangeAction.UpdateVersionAndMergeData == saveAction)
            {
                MemoItem oldMemo;

                NoteItem noteItemTarget = FindNoteItem(item.Suid);

                if (null == noteItemTarget || null == memo)
                {
                    return;
                }

                oldMemo = GetMemoItem(noteItemTarget);

                // Only keys reported by the source-to-target merge are considered. Of those, only
                // "Content" is written back to the note.
                Dictionary<string, string> memoMerging = SyncHelper.GetMergeItemSource2Target(memo.Memo.GetDataDictionary(), oldMemo.GetDataDictionary());
                if (null != noteItemTarget && null != memoMerging)
                {
                    foreach (KeyValuePair<string, string> pair in memoMerging)
                    {
                        if (pair.Key == "Content")
                        {
                            noteItemTarget.Body = memo.Memo.Content;
                        }             
                    }

                    noteItemTarget.Save(); // to upload new maxsspp suid
                    // The write time and snapshot are refreshed after Save, so the next
                    // getItemsMemo scan sees matching times and does not report this write back as
                    // a local change.
                    item.LastWriteTimeUtc = noteItemTarget.LastModificationTime;
                    ((ItemMemoMetadata)item).ItemOldData = GetMemoItem(noteItemTarget);
                    // A merge counts as an addition, not an update.
                    AddedCount++;
                    return;
                }
            }
            else if((change.ChangeKind != ChangeKind.Deleted && saveAction != SaveChangeAction.UpdateVersionOnly && !item.IsTombstone)
                    || (change.ChangeKind == ChangeKind.Update && saveAction == SaveChangeAction.Create && item.IsTombstone)) //2055181 (when phone sends delete - crash is fixed and pc side item should be added)
            {    
                // This path handles ordinary creates and updates of live items. It also handles an
                // Update arriving with SaveChangeAction.Create for a tombstoned item, which is
                // revived by clearing IsTombstone.
                DebugPrint("Applying changes..", SYNC_TYPE.Outlook_Memo);

                // apply before
                if (null == memo)
                {
                    return;
                }

                item.IsTombstone = false;

                MemoItem receivedSource = memo.Memo;

                NoteItem noteItem = null;

                //both add
                // see created data -> update version & LWT
                noteItem = FindNoteItem(item.Suid);
                // New notes go into the resolved selected folder when there is one, and otherwise
                // into the default Notes folder.
                if (null == noteItem) // create                
                {
                    DebugPrint("Creating new Memo..", SYNC_TYPE.Outlook_Memo);
                    
                    MAPIFolder folder = _oDefaultFolder;
                    
                    if (null != _oSelectedFolder)
                    {
                        folder = _oSelectedFolder;
                    }

                    noteItem = (NoteItem)folder.Items.Add(OlItemType.olNoteItem);
                    
                    DebugPrint("Created new Memo..", SYNC_TYPE.Outlook_Memo);
                    
                    AddedCount++;                    
                }
                else
                {
                    UpdatedCount++;
                }
                
                DebugPrint("Body", SYNC_TYPE.Outlook_Memo);
                // Only the body is copied from the received memo. Other MemoItem fields are not
                // applied to the note.
                noteItem.Body = receivedSource.Content;                

                DebugPrint("Saving...", SYNC_TYPE.Outlook_Memo);
                // Unlike most failures in this class, a failed save is rethrown after logging, so
                // the framework sees the error.
                try
                {
                    noteItem.Save();
                }
                catch (Exception e)
                {
                    DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Memo);
                    throw;
                } 

                DebugPrint("Save", SYNC_TYPE.Outlook_Memo);
                item.LastWriteTimeUtc = noteItem.LastModificationTime;
                DebugPrint("LastModificationTime", SYNC_TYPE.Outlook_Memo);
                // The SUID is rebuilt from the saved note's EntryID and its parent's StoreID. A
                // newly created note thereby gets the SUID that FindNoteItem and later scans will
                // use.
                item.Suid = makeOL2SUID(noteItem.EntryID, ((MAPIFolder)noteItem.Parent).StoreID);
                DebugPrint("EntryID", SYNC_TYPE.Outlook_Memo);

                ((ItemMemoMetadata)item).ItemOldData = GetMemoItem(noteItem);
                
                DebugPrint("END", SYNC_TYPE.Outlook_Memo);
            }
            else if (item.IsTombstone)
            {
                // For a tombstone, the Outlook note is deleted if it is still visible.
                // DeletedCount is incremented even when no note was found.
                NoteItem noteItem = FindNoteItem(item.Suid);
                if (null != noteItem)
                {
                    noteItem.Delete();
                }

                DeletedCount++;                
            }

            DebugPrint("Leave ApplyChangeData Function...", SYNC_TYPE.Outlook_Memo);
            SetLastProcessMethodInfo("End : LoadChangeData");
        }

        /// <summary>
        /// Supplies metadata for an incoming change. An UnknownItem change always gets fresh
        /// metadata, with id and body set only when the data is a memo transfer. Otherwise the
        /// stored entry is used, or a new one is built when none exists: its body is empty when no
        /// data came, and body and times are copied from a memo transfer.
        /// </summary>
        public override void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
            SetLastProcessMethodInfo("Begin : GetMetadataItem");

            TransferMemoMechanism transferMemo = data as TransferMemoMechanism;
            if ((change.ChangeKind & ChangeKind.UnknownItem) == ChangeKind.UnknownItem)
            {
                item = new ItemMemoMetadata();
                ItemMemoMetadata Memometadata = item as ItemMemoMetadata;
                if (Memometadata != null && transferMemo != null)
                {
                    Memometadata.ItemId = change.ItemId;
                    Memometadata.Body = transferMemo.Body;
                }
                
            }
            else if (!metadataStore.TryGetItem(change.ItemId, out item))
            {
                item = new ItemMemoMetadata();
                ItemMemoMetadata Memometadata = item as ItemMemoMetadata;

                if (Memometadata != null)
                {
                    item.ItemId = change.ItemId;
                    if (data == null)
                    {
                        Memometadata.Body = string.Empty;
                    }
                    else if (transferMemo != null)
                    {
                        Memometadata.Body = transferMemo.Body;
                        Memometadata.CreateTime = transferMemo.CreateTime;
                        Memometadata.LastTime = transferMemo.LastTime;
                    }
                }                
            }

            SetLastProcessMethodInfo("End : GetMetadataItem");
        }

        /// <summary>
        /// MemoType is always Normal, and Content stays unset when the body is null. CreateDate
        /// holds LastModificationTime formatted by ToString() under the current culture.
        /// </summary>
        private MemoItem GetMemoItem(NoteItem objMemoItem)
        {
            MemoItem memo = new MemoItem();

            memo.MemoType = MemoEnumType.Normal;

            if (objMemoItem.Body != null)
            {
                memo.Content = objMemoItem.Body;
            }

            memo.CreateDate = objMemoItem.LastModificationTime.ToString();

            return memo;
        }

        /// <summary>
        /// Matches an incoming first-sync item to an existing local note. Only items not yet in the
        /// store, with a non-empty body, are checked, using TryGetDuplicateItem with the body and
        /// _iMaxLengthDetail.
        /// </summary>
        public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, object sourceItem, out Object targetItem)
        {
            SetLastProcessMethodInfo("Begin : CheckDuplicate");

            ItemMemoMetadata metadata = item as ItemMemoMetadata;
            MemoItem source = sourceItem as MemoItem;
            targetItem = null;
            if (metadata == null)
            {
                return FirstSyncDuplicateState.NoDuplicate;
            }
            if (!metadataStore.Has(metadata.ItemId))
            {
                ItemMetadata sameItem;

                int iMaxItemCount = 0;
                iMaxItemCount = _iMaxLengthDetail;

                if (metadata.Body.Length > 0 && metadataStore.TryGetDuplicateItem(metadata.Body, iMaxItemCount, out sameItem))
                {
                    if (sameItem == null)
                    {
                        return FirstSyncDuplicateState.NoDuplicate;
                    }
                        NoteItem noteItemTarget;
                        noteItemTarget = FindNoteItem(sameItem.Suid);

                        // The matched entry's snapshot is refreshed from the live note first, so
                        // the comparison uses current content rather than content from the last
                        // scan.
                        if (noteItemTarget != null)
                        {
                            ((ItemMemoMetadata)sameItem).ItemOldData = GetMemoItem(noteItemTarget);
                        }

                        Dictionary<string, string> totallySame = null;

                        if (source != null && ((ItemMemoMetadata)sameItem).ItemOldData != null)
                        {
                            totallySame = SyncHelper.GetDataDiff(((ItemMemoMetadata)sameItem).ItemOldData.GetDataDictionary(), source.GetDataDictionary());
                        }

                        // The incoming metadata takes over the local note's SUID, write time and
                        // hash. ChangeItemInfo then swaps it in for the matched entry, so both
                        // sides share one item id from here on.
                        item.Suid = sameItem.Suid;
                        item.LastWriteTimeUtc = sameItem.LastWriteTimeUtc;
                        item.Hash = sameItem.Hash;

                        item.MappedItem = true;
                        metadata.ItemOldData = ((ItemMemoMetadata)sameItem).ItemOldData;

                        metadataStore.ChangeItemInfo(sameItem, metadata);

                        // AddedCount rises for every matched duplicate, whichever state is
                        // returned afterwards.
                        AddedCount++;

                        // An empty diff means the contents are identical. A null diff, which
                        // happens when the source or snapshot is missing, falls through to the
                        // merge check instead.
                        if (null != totallySame && 0 == totallySame.Count)
                        {
                            return FirstSyncDuplicateState.TotallySame;
                        }

                        noteItemTarget = FindNoteItem(item.Suid);

                        if (null == noteItemTarget)
                        {
                            return FirstSyncDuplicateState.NoDuplicate;
                        }

                        MemoItem cur = GetMemoItem(noteItemTarget);
                        targetItem = cur;

                        Dictionary<string, string> needMergeList = null;                                                
                        needMergeList = SyncHelper.GetMergeItemSource2Target(source.GetDataDictionary(), cur.GetDataDictionary());
                        
                        // A null merge list is reported as a conflict. A non-empty list means the
                        // fields can be merged, and an empty one means nothing needs merging.
                        if (needMergeList == null)
                        {
                            return FirstSyncDuplicateState.SameButConflict;
                        }
                        else if (needMergeList.Count > 0)
                        {
                            return FirstSyncDuplicateState.SameCanMerge;
                        }
                        else
                        {
                            return FirstSyncDuplicateState.NoItemMerge;
                        }
                }
            }

            return FirstSyncDuplicateState.NoDuplicate;
        }

        /// <summary>
        /// The Outlook helper is released first. Metadata is saved only when the sync was not
        /// cancelled, then the store is closed and the folder list cleared.
        /// </summary>
        public override void Dispose()
        {
            if (_helper != null)
            {
                _helper.Dispose();// close outlook
                _helper = null;
            }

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
                metadataStore.CloseStore();
                metadataStore = null;
            }
            if (_listAllFolders != null)
            {
                _listAllFolders.Clear();
                _listAllFolders = null;
            }


        }
        #endregion



    }

}
