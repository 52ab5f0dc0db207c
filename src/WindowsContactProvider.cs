/*
 * Synchronizes the Windows Contacts store with a device phonebook by keeping a metadata store for
 * the sync framework. FindLocalChanges scans the local contacts and stamps new, changed and
 * vanished ones with the current tick count. LoadChangeData then turns a stored contact into a
 * PhonebookItem for sending, and ApplyChangeData writes incoming PhonebookItems back as inserted,
 * modified or removed Windows contacts. Each metadata entry points to its contact through Suid,
 * the contact's default id as a string, and contact lookups by Suid go through FindContact.
 * ConvertEvvinor2Win and ConvertWin2Evvinor hold the field-by-field mapping in both directions,
 * and CheckDuplicate pairs first-sync items with existing local entries.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using Microsoft.Communications.Contacts; 
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Phonebook;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Microsoft.Synchronization;
using Evvinor.Common.Util;

namespace Evvinor.Plugin.SyncProviderLib 
{
    /// <summary>
    /// Disposing saves the metadata store unless the sync was cancelled, then closes it and drops
    /// the reference.
    /// </summary>
    public class WindowsContactProvider : GeneralProvider, IDisposable
    {
        /// <summary>
        /// Built in the constructor. GetKeyName uses it to form metadata key names, and
        /// ConvertWin2Evvinor uses it to adjust every converted item.
        /// </summary>
        PhonebookProfile _pbProfile = null;
        /// <summary>
        /// EndSession reads this to decide whether pending batch work is flushed. This class only
        /// reads processType and never assigns it.
        /// </summary>
        public enum WINCONTACT_TYPE {REALTIME, BATCH};
        /// <summary>
        /// The contact enumerable fetched at the start of each normal scan. It also supplies the
        /// progress total.
        /// </summary>
        private IEnumerable<Contact> winAddressColl = null;
        public Dictionary<String, PhonebookItem> phonbookList = null;
        /// <summary>
        /// Running counter that ConvertWin2Evvinor hands out as RecordID. It grows on every
        /// conversion, including conversions made only for comparison in CheckDuplicate and
        /// ApplyChangeData.
        /// </summary>
        public int pb_recordid;
        bool _bAllFolders = false;
        bool _bSelectedFolder = false;
        string _selectedFullFolderPath;
        protected WINCONTACT_TYPE processType = WINCONTACT_TYPE.BATCH;

        List<Contact> contactBatchList = new List<Contact>();
        List<ItemMetadata> toUpdate = new List<ItemMetadata>();
        /// <summary>
        /// Singleton helper whose contactManager is used to enumerate, create and remove Windows
        /// contacts.
        /// </summary>
        WindowsContactHelper winAddress = WindowsContactHelper.Instance;
        /// <summary>
        /// Rebuilt on each ConvertEvvinor2Win call. It holds the phone label slots still free on
        /// the contact being written: supported numbers remove their own slot, and unsupported
        /// numbers take whatever slots are left.
        /// </summary>
        ArrayList telTypeList;
        /// <summary>
        /// The folder flags and the selected path are only stored here. The phonebook profile is
        /// built from the base class device profiles, and the connection's Parent is passed
        /// null-safely through ?. when connection is null.
        /// </summary>
        public WindowsContactProvider(Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService.SYNC_DATASTORE datastore, Guid replicaId, String folderPath, String knowledgeFilePath, String metadataFilePath,
                                       String tickCountFilePath, IDeviceConnection connection, bool allFolder, bool defaultFolder, bool selectedFolder, String selectedFolerPath)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
        {
            PrintLog(LOGLEVEL.METHODSTART, "WindowsContactProvider()");
            _bAllFolders = allFolder;
            _bSelectedFolder = selectedFolder;
            _selectedFullFolderPath = selectedFolerPath;
            _pbProfile = new PhonebookProfile(base._deviceProfile, null, default(SIMType), base._deviceProfileForDevice, connection?.Parent);

            PrintLog(LOGLEVEL.METHODEND, "WindowsContactProvider()");
        }

        /// <summary>
        /// Wraps the counters in ProgressEventArgs and raises the base class local-change event.
        /// The scans call it with 0, 0 after each phase.
        /// </summary>
        private void CallProgressEvent(int current, int total, int seq)
        {
            ProgressEventArgs PEA = new ProgressEventArgs(current, total, seq);
            CallFindLocalChangeEvent(PEA);
        }

        /// <summary>
        /// Produces the metadata entry for an incoming change. An item flagged unknown always gets
        /// a fresh ItemContactMetadata that carries the sender's key name, mobile number and email,
        /// which CheckDuplicate later matches on. Otherwise the existing store entry is reused, and
        /// only a miss creates a new one.
        /// </summary>
        public override void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
            PrintLog(LOGLEVEL.METHODSTART, "GetMetadataItem()");
            SetLastProcessMethodInfo("Begin : GetMetadataItem");
            TransferContactMechanism pbitem = data as TransferContactMechanism;
            // UnknownItem is a flag bit, so it is tested by masking rather than by equality.
            if ((change.ChangeKind & ChangeKind.UnknownItem) == ChangeKind.UnknownItem)
            {
                // create a new GetMetadataItem
                item = new ItemContactMetadata();
                ItemContactMetadata _item = item as ItemContactMetadata;

                // With no transfer data the new entry keeps its default key fields, and ItemId is
                // left unset here.
                if (_item != null && pbitem != null)
                {
                    _item.ItemId = change.ItemId;
                    _item.Uri = pbitem.Uri;
                    _item.MobileNumberUri = pbitem.MobileNumberUri;
                    _item.EmailAddressUri = pbitem.EmailAddressUri;
                }
            }
            else if (!metadataStore.TryGetItem(change.ItemId, out item))
            {
                // If the missed item does not exist in metadataStore, we should create a new ItemContactMetadata
                item = new ItemContactMetadata();
                ItemContactMetadata _item = item as ItemContactMetadata;
                if (_item != null)
                {
                    item.ItemId = change.ItemId;
                    // Without data Uri becomes an empty string. CheckDuplicate requires Uri.Length
                    // > 0, so such an entry is never matched as a duplicate.
                    if (data == null)
                    {
                        _item.Uri = string.Empty;
                    }
                    else if (pbitem != null)
                    {
                        _item.Uri = pbitem.Uri;
                        _item.MobileNumberUri = pbitem.MobileNumberUri;
                        _item.EmailAddressUri = pbitem.EmailAddressUri;
                    }
                }
            }
            PrintLog(LOGLEVEL.METHODEND, "GetMetadataItem()");
            SetLastProcessMethodInfo("End : GetMetadataItem");
        }

        public override void EndSession(SyncSessionContext syncSessionContext)
        {
            PrintLog(LOGLEVEL.METHODSTART, "EndSession()");
            SetLastProcessMethodInfo("Begin : EndSession");

            // Only batch mode flushes. DoContact_BatchProcess is given noCount = true, so any
            // non-empty pending list is handled regardless of its size.
            if (processType == WINCONTACT_TYPE.BATCH)
            {
                // In EndSession() , If there are not sent contacts yet, they would be sent to device.
                DoContact_BatchProcess(true);
            }

            PrintLog(LOGLEVEL.METHODEND, "EndSession()");
        }

        public void Dispose()
        {
            PrintLog(LOGLEVEL.METHODSTART, "Dispose()");
            if (metadataStore != null)
            {
                // A cancelled run skips Save, so changes stamped during that run are not written
                // out. The store is still closed and nulled, which makes a second Dispose a no-op.
                if (!IsSyncCancel)
                {
                    metadataStore.Save();
                }
                
                metadataStore.CloseStore();
                metadataStore = null;
            }
            PrintLog(LOGLEVEL.METHODEND, "Dispose()");
        }

        /// <summary>
        /// Lets FindLocalChanges pick one of the two scan methods and call it the same way.
        /// </summary>
        private delegate void FindLocalChange(int seq);

        /// <summary>
        /// Sequence 1 runs the full scan of the contact store. Any other value runs the
        /// manual-merge pass, which only re-stamps the Suids queued in lstFirstCustomSyncSuid.
        /// </summary>
        protected override void FindLocalChanges(int iSequence)
        {
            PrintLog(LOGLEVEL.METHODSTART, "FindLocalChanges()");
            SetLastProcessMethodInfo("Begin : FindLocalChanges");
            FindLocalChange find = null;
            if (iSequence == 1)
            {
                find = this.FindLocalChangesNormal;
            }
            else
            {
                find = this.FindLocalChangeManualMerge;
            }
            find(iSequence);
            PrintLog(LOGLEVEL.METHODEND, "FindLocalChanges()");
            SetLastProcessMethodInfo("End : FindLocalChanges");
        }

        /// <summary>
        /// Runs in two phases that share currTickCount. Phase one walks every Windows contact: an
        /// unknown Suid gets a new entry, and a known one gets a new change version when its file
        /// write time changed or its Suid is queued. Phase two tombstones every live entry whose
        /// Suid was not seen. Example: the store holds A and B and Windows has B and C, so C is
        /// added, B is checked by write time, and A is tombstoned.
        /// </summary>
        private void FindLocalChangesNormal(int iSequence)
        {
            PrintLog(LOGLEVEL.METHODSTART, "FindLocalChangesNormal()");
            SetLastProcessMethodInfo("Begin : FindLocalChangesNormal");
            // Every change found in one scan is stamped with this same tick, for both creation and
            // change versions.
            ulong currTickCount = this._tickCount;

            // Collects every Suid seen in phase one. Phase two relies on it to tell which entries
            // no longer have a contact.
            List<string> suidList = new List<string>();

            try
            {
                int index = 0;
                // Keyed by Suid, so phase one can test whether a contact is already known without
                // walking the metadata store.
                Dictionary<string, object> tmpHashData = this.metadataStore.GetTemporaryHashData();

                // The collection is fetched fresh on each scan.
                winAddressColl = winAddress.contactManager.GetContactCollection();
                if (winAddress != null && winAddressColl.ToList().Count > 0)
                {
                    foreach (Contact aContact in winAddressColl)
                    {
                        // Cancelling ends phase one early. Phase two checks the same flag before
                        // each entry, so while it stays set nothing is tombstoned.
                        if (IsSyncCancel)
                        {
                            break;
                        }

                        // The default contact id as a string is the link between an entry and its
                        // contact. LoadChangeData, ApplyChangeData and CheckDuplicate find the
                        // contact again by this string.
                        String suid = aContact.ContactIds.Default.ToString();
                        suidList.Add(suid);

                        bool bExisted = tmpHashData.ContainsKey(suid);

                        if (!bExisted)
                        {
                            // ADD 
                            ItemContactMetadata metadataItem = new ItemContactMetadata();
                            // Uri, MobileNumberUri and EmailAddressUri are the three key fields
                            // that CheckDuplicate passes to TryGetDuplicateItem.
                            metadataItem.Uri = GetKeyName(aContact);
                            metadataItem.MobileNumberUri = GetPhoneNumber(aContact);
                            // A null or empty default email is stored as "".
                            metadataItem.EmailAddressUri = CheckNullString(aContact.EmailAddresses.Default.Address);
                            metadataItem.IsTombstone = false;
                            // A new local item id is a random GUID with a zero prefix. Only Suid
                            // ties it back to the contact.
                            metadataItem.ItemId = new SyncId(new SyncGlobalId(0, System.Guid.NewGuid()));
                            metadataItem.CreationVersion = new SyncVersion(0,currTickCount);
                            metadataItem.ChangeVersion = metadataItem.CreationVersion;
                            // The contact file's last write time is the change detector. The next
                            // scan compares the file against this stored value.
                            metadataItem.LastWriteTimeUtc = File.GetLastWriteTimeUtc(aContact.Path);
                            metadataItem.Suid = suid;
                            this.metadataStore.SetItemInfo(metadataItem);
                        }
                        else
                        {
                            // UPDATE  
                            ItemMetadata itemMetaData = tmpHashData[suid] as ItemMetadata;
                            // Either condition forces a new change version. When the write time is
                            // equal and the Suid is not queued, the entry is left untouched.
                            if (File.GetLastWriteTimeUtc(aContact.Path) != itemMetaData.LastWriteTimeUtc || (lstFirstCustomSyncSuid.Count > 0 && lstFirstCustomSyncSuid.Exists(item=>item==suid)))
                            {
                                itemMetaData.ChangeVersion = new SyncVersion(0, currTickCount);
                                itemMetaData.LastWriteTimeUtc = File.GetLastWriteTimeUtc(aContact.Path);
                                metadataStore.SetItemInfo(itemMetaData);
                            }
                        }
                        index++;
                        // The total is recounted with ToList on every iteration, which enumerates
                        // the contact collection again each time.
                        CallProgressEvent(index, winAddressColl.ToList().Count,iSequence);
                    }
                }
            }
            catch (System.Xml.Schema.XmlSchemaValidationException e)
            {
                PrintLog(LOGLEVEL.ALEART, "FindLocalChangesNormal() Exception\n" + e.ToString());
                throw new SyncProviderLib.CustomAPILoadingException(e.InnerException.Message.ToString());
            }
            catch (Exception ex)
            {
                ErrorReason = Error_Reason.OTHERERROR;
                throw new Exception(ex.Message);
            }

            // Resets progress for this sequence before the tombstone phase, which reports under
            // its own id.
            CallProgressEvent(0, 0, iSequence);
            {
                int index = 0;

                // Tombstoned entries are gathered here and saved after the loop, so the metadata
                // store is not changed while it is being enumerated.
                List<ItemMetadata> tmpList = new List<ItemMetadata>();
                foreach (ItemContactMetadata itemMetaData in this.metadataStore)
                {
                    if (IsSyncCancel)
                    {
                        break;
                    }

                    bool bExists = false;

                    // A linear search of suidList for each entry, so the cost grows with the store
                    // size times the contact count.
                    foreach (String itemSUID in suidList)
                    {
                        if (itemSUID == itemMetaData.Suid)
                        {
                            bExists = true;
                            break;
                        }
                    }

                    // Entries that are already tombstones are skipped, so their change version is
                    // not bumped again on every scan.
                    if (!bExists && !itemMetaData.IsTombstone)
                    {
                        itemMetaData.IsTombstone = true;
                        itemMetaData.ChangeVersion = new SyncVersion(0, currTickCount);
                        tmpList.Add(itemMetaData);
                    }
                    
                    index++;
                    // This phase reports under 10 + iSequence, for example 11 when the normal scan
                    // runs as sequence 1.
                    CallProgressEvent(index, metadataStore.NumEntries, 10+iSequence);
                }
                CallProgressEvent(0, 0, 10+iSequence);

                foreach (ItemMetadata itemMetaData in tmpList)
                {
                    metadataStore.SetItemInfo(itemMetaData);
                }

                PrintLog(LOGLEVEL.METHODEND, "FindLocalChangesNormal()");
                SetLastProcessMethodInfo("End : FindLocalChangesNormal");
            }
        }

        /// <summary>
        /// For each queued Suid that has a metadata entry and a contact that still exists, stamps a
        /// new change version and refreshes the stored write time. Suids without an entry or a
        /// contact are passed over. The queue is cleared afterwards, so each queued Suid is forced
        /// at most once.
        /// </summary>
        private void FindLocalChangeManualMerge(int iSequence)
        {
            PrintLog(LOGLEVEL.METHODSTART, "FindLocalChangeManualMerge()");
            SetLastProcessMethodInfo("Begin : FindLocalChangeManualMerge");
            ulong currTickCount = this._tickCount;

            bool bExist = false;
            ItemMetadata item = null;

            foreach (string suid in lstFirstCustomSyncSuid)
            {
                // The lookup is made by the Suid string, not by a SyncId.
                bExist = this.metadataStore.TryGetItem(suid, out item);
                if (bExist)
                {
                    Microsoft.Communications.Contacts.Contact contact = FindContact(suid);
                    if (contact != null)
                    {
                        item.ChangeVersion = new SyncVersion(0, currTickCount);
                        item.LastWriteTimeUtc = System.IO.File.GetLastWriteTimeUtc(contact.Path);
                        this.metadataStore.SetItemInfo(item);
                    }
                }
            }
            lstFirstCustomSyncSuid.Clear();
            PrintLog(LOGLEVEL.METHODEND, "FindLocalChangeManualMerge()");
            SetLastProcessMethodInfo("End : FindLocalChangeManualMerge");
        }

        /// <summary>
        /// Builds the transfer payload for an outgoing change. A Deleted change whose change
        /// version equals its creation version is checked against the device capacity. Once
        /// PhonePrevItemCount plus PhoneRealAddedCount reaches PhoneMaxItemCount, the entry is
        /// removed and null is returned. Otherwise PhoneRealAddedCount grows by one. Example: with
        /// a maximum of 500, 498 previous items and 2 already added, 500 &gt;= 500, so the item is
        /// dropped.
        /// </summary>
        public override object LoadChangeData(LoadChangeContext context)
        {
            PrintLog(LOGLEVEL.METHODSTART, "LoadChangeData()");
            SetLastProcessMethodInfo("Begin : LoadChangeData");
            if (context.ItemChange.ChangeKind == ChangeKind.Deleted && context.ItemChange.ChangeVersion.ReplicaKey == context.ItemChange.CreationVersion.ReplicaKey && context.ItemChange.ChangeVersion.TickCount == context.ItemChange.CreationVersion.TickCount)
            {
                if (this.PhonePrevItemCount + this.PhoneRealAddedCount >= this.PhoneMaxItemCount)
                {
                    this.metadataStore.DeleteItem(context.ItemChange.ItemId);
                    return null;
                }
                this.PhoneRealAddedCount++;
            }

            ItemMetadata itData;
            metadataStore.TryGetItem(context.ItemChange.ItemId, out itData);

            ItemContactMetadata item = itData as ItemContactMetadata;
            // A tombstoned entry has no contact to load, so the request fails with
            // InvalidOperationException.
            if (itData.IsTombstone)
            {
                throw new InvalidOperationException("Can't Load Metadata");
            }

            TransferContactMechanism data = null;
            Contact contact = FindContact(itData.Suid);
            // When the contact can no longer be found, data stays null and null is returned.
            if (contact != null)
            {
                PhonebookItem pbitem = ConvertWin2Evvinor(contact);
                // The payload carries the converted contact and the three key fields. OldContact
                // is the last snapshot stored in ItemOldData.
                data = new TransferContactMechanism(pbitem, item.Uri, item.MobileNumberUri, item.EmailAddressUri);
                data.OldContact = item.ItemOldData;
            }
            
            PrintLog(LOGLEVEL.METHODEND, "LoadChangeData()");
            SetLastProcessMethodInfo("End : LoadChangeData");
            return data;
        }

        /// <summary>
        /// Writes an incoming change into Windows contacts and updates the metadata entry. A merge
        /// updates an existing contact only. A create or update inserts the contact when none is
        /// found and modifies it otherwise. A tombstoned item deletes the contact. Any failed write
        /// throws an Exception carrying a resource key. The entry is always marked MappedItem, even
        /// when nothing is written.
        /// </summary>
        public override void ApplyChangeData(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
            PrintLog(LOGLEVEL.METHODSTART, "ApplyChangeData()");
            SetLastProcessMethodInfo("Begin : ApplyChangeData");
            
            TransferContactMechanism data = saveChangeContext.ChangeData as TransferContactMechanism;
            item.MappedItem = true;

            Contact contact = FindContact(item.Suid);

            // A merge with no data returns at once. With no existing contact or no item, the merge
            // falls through to the end without writing anything.
            if (saveAction == SaveChangeAction.UpdateVersionAndMergeData)
            {
                if (data == null)
                {
                    return;
                }
                
                PhonebookItem pbitem = data.Contact;

                if (contact != null && pbitem != null)
                {
                    // ModifyContact fetches the contact by Suid again and rewrites all of its
                    // fields from pbitem.
                    Contact updatedContact = ModifyContact(item.Suid,pbitem);

                    if (updatedContact == null)
                    {
                        throw new Exception("Res.SYN_ERR_CannotUse");
                    }

                    // Storing the write time from after the write keeps the next
                    // FindLocalChangesNormal from reporting this write as a local edit.
                    item.LastWriteTimeUtc = File.GetLastWriteTimeUtc(updatedContact.Path);
                    (item as ItemContactMetadata).ItemOldData = ConvertWin2Evvinor(contact);
                    // This merge path counts under AddedCount, not UpdatedCount.
                    AddedCount++;
                    return;
                }
            }
            else if ((change.ChangeKind != ChangeKind.Deleted && saveAction != SaveChangeAction.UpdateVersionOnly && !item.IsTombstone) || 
                     (change.ChangeKind == ChangeKind.Update && saveAction == SaveChangeAction.Create && item.IsTombstone))
            {
                if (data == null)
                {
                    return;
                }
                // Clearing the tombstone revives an entry that had been deleted locally.
                item.IsTombstone = false;

                PhonebookItem pbitem = data.Contact;

                if (contact == null)
                {
                    // A missing contact, whether the item is new or was deleted locally, is
                    // inserted with a new contact id.
                    contact = InsertContact(pbitem);
                    AddedCount++;
                }
                else
                {
                    contact = ModifyContact(item.Suid, pbitem);
                    UpdatedCount++;
                }

                if (contact == null)
                {
                    throw new Exception("Res.SYN_ERR_CannotUse");
                }

                item.LastWriteTimeUtc = File.GetLastWriteTimeUtc(contact.Path);
                // Suid is read back from the written contact, so an inserted contact's new id
                // replaces the old value. All later lookups depend on this.
                item.Suid = contact.ContactIds.Default.ToString();
                (item as ItemContactMetadata).ItemOldData = ConvertWin2Evvinor(contact);
            }
            else if (item.IsTombstone)
            {
                // DeleteContact also returns true when the contact is already gone, so only an
                // empty Suid or a failed remove throws here.
                if (!DeleteContact(item.Suid))
                {
                    throw new Exception("Res.SYN_ERR_CannotUse");
                }
                DeletedCount++;
            }
            PrintLog(LOGLEVEL.METHODEND, "ApplyChangeData()");
            SetLastProcessMethodInfo("End : ApplyChangeData");
        }


        /// <summary>
        /// During a first sync, tries to pair an incoming item with an existing local entry by key
        /// name, mobile number and email through TryGetDuplicateItem and the phonebook settings. On
        /// a match the incoming entry takes over the local entry's Suid, write time, hash and
        /// snapshot and replaces it in the store. The result is then graded: TotallySame when no
        /// field differs, NoDuplicate if the contact is gone, then SameButConflict, SameCanMerge or
        /// NoItemMerge depending on the merge result.
        /// </summary>
        public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            PrintLog(LOGLEVEL.METHODSTART, "CheckDuplicate()");
            SetLastProcessMethodInfo("Begin : CheckDuplicate");
            ItemContactMetadata _item = item as ItemContactMetadata;
            PhonebookItem pbitem = sourceItem as PhonebookItem;

            targetItem = null;

            // Entries of another metadata type, and entries already in the store, skip matching
            // altogether.
            if (_item == null)
            {
                return FirstSyncDuplicateState.NoDuplicate;
            }

            // Skip CheckDuplicate if the item has already been in it
            if (metadataStore.Has(_item.ItemId))
            {
                return FirstSyncDuplicateState.NoDuplicate;
            }

            ItemMetadata dupItem;

            // An empty Uri, meaning the contact has no name or nickname key, never matches.
            if (_item.Uri.Length > 0 && metadataStore.TryGetDuplicateItem(_item.Uri, _item.MobileNumberUri, _item.EmailAddressUri, out dupItem,this._pbSettingInfo))
            {
                if (dupItem == null || !(dupItem is ItemContactMetadata))
                {
                    return FirstSyncDuplicateState.NoDuplicate;
                }

                // The snapshot is refreshed from the current contact, so the diff below compares
                // against the contact as it is now. If the contact is gone, the stored snapshot is
                // kept.
                Contact contact = FindContact(dupItem.Suid);
                if (contact != null)
                {
                    (dupItem as ItemContactMetadata).ItemOldData = ConvertWin2Evvinor(contact);
                }
                Dictionary<string, string> sourceItemDataDiff = null;

                // When either side is missing, the diff stays null, and a null diff never counts
                // as TotallySame.
                if (pbitem != null && (dupItem as ItemContactMetadata).ItemOldData != null)
                {
                    sourceItemDataDiff = PhonebookSyncHelper.GetDataDiff(PhonebookSyncHelper.GetDataDictionary((dupItem as ItemContactMetadata).ItemOldData), PhonebookSyncHelper.GetDataDictionary(pbitem));
                }

                _item.Suid = dupItem.Suid;
                _item.LastWriteTimeUtc = dupItem.LastWriteTimeUtc;
                _item.Hash = dupItem.Hash;
                _item.MappedItem = true;
                _item.ItemOldData = (dupItem as ItemContactMetadata).ItemOldData;

                // The local entry is replaced by the incoming one, which now carries the local
                // Suid. From here on both sides refer to this contact by the incoming item id.
                metadataStore.ChangeItemInfo(dupItem, _item);

                // A matched duplicate is counted as added before it is graded, whichever state is
                // returned.
                AddedCount++;

                if (sourceItemDataDiff != null && sourceItemDataDiff.Count() == 0)
                {
                    return FirstSyncDuplicateState.TotallySame;
                }

                // item and _item are the same object, so item.Suid is now the matched local
                // contact's id.
                Contact targetContact = FindContact(item.Suid);
                if (targetContact == null)
                {
                    return FirstSyncDuplicateState.NoDuplicate;
                }
                PhonebookItem targetPhonebookitem = ConvertWin2Evvinor(targetContact);

                // targetItem is set only once the local contact has been found and converted.
                targetItem = targetPhonebookitem;
                Dictionary<string, string> mergeItem = null;

                // Example of the grading: a null merge result gives SameButConflict, a result with
                // entries gives SameCanMerge, and an empty result gives NoItemMerge.
                mergeItem = PhonebookSyncHelper.GetMergeItemSource2Target(PhonebookSyncHelper.GetDataDictionary(pbitem), PhonebookSyncHelper.GetDataDictionary(targetPhonebookitem));
                
                if (mergeItem == null)
                {
                    return FirstSyncDuplicateState.SameButConflict;
                }

                if (mergeItem.Count() > 0)
                {
                    return FirstSyncDuplicateState.SameCanMerge;
                }

                return FirstSyncDuplicateState.NoItemMerge;
            }
            PrintLog(LOGLEVEL.METHODEND, "CheckDuplicate()");
            return FirstSyncDuplicateState.NoDuplicate;
        }
        //------------------------------------------------------
        // batch 작업 
        // ------------------------------------------------------
        private int DoContact_BatchProcess(bool noCount)
        {
            PrintLog(LOGLEVEL.METHODSTART, "DoContact_BatchProcess()");
            if (this.processType != WINCONTACT_TYPE.BATCH)
            {
                PrintLog(LOGLEVEL.METHODEND, "DoContact_BatchProcess() / processType != WINCONTACT_TYPE.BATCH");
                return 0;
            }

            if ((noCount && this.contactBatchList.Count > 0) || this.contactBatchList.Count == 100)
            {
                this.contactBatchList.Clear();
            }
            
            PrintLog(LOGLEVEL.METHODEND, "DoContact_BatchProcess()");
            return 0;
        }

        /// <summary>
        /// Finds the contact by id again, overwrites it with the item through ConvertEvvinor2Win
        /// and commits the change. Returns null for a null item, an empty id, a contact that is not
        /// found, or any logged exception, and callers treat null as a failure.
        /// </summary>
        private Contact ModifyContact(String contactId, PhonebookItem item)
        {
            PrintLog(LOGLEVEL.METHODSTART, "ModifyContact()");
            if (item == null)
            {
                return null;
            }

            if (String.IsNullOrEmpty(contactId))
            {
                return null;
            }

            try
            {
                Contact contact = FindContact(contactId);

                if (contact == null)
                {
                    return null;
                }

                // ConvertEvvinor2Win changes and returns the same object it was given, so
                // committing contact persists result.
                Contact result = ConvertEvvinor2Win(contact, item);
                if (result != null)
                {
                    contact.CommitChanges();
                    PrintLog(LOGLEVEL.ALEART, item.ToString());

                    PrintLog(LOGLEVEL.METHODEND, "ModifyContact()");
                    return result;
                }
            }
            catch (Exception e)
            {
                PrintLog(LOGLEVEL.ALEART, "ModifyContact() Exception : " + item.ToString() + "\n" + e.ToString());

            }
            PrintLog(LOGLEVEL.METHODEND, "ModifyContact()");
            return null;
        }

        /// <summary>
        /// Creates an empty contact, strips illegal characters from the item's first and last names
        /// in place, so the caller's item changes too, then maps all fields and commits. Exceptions
        /// are logged and give null.
        /// </summary>
        private Contact InsertContact(PhonebookItem item)
        {
            PrintLog(LOGLEVEL.METHODSTART, "InsertContact()");
            if (item == null)
            {
                return null;
            }

            try
            {
                WindowsContactHelper winAddress = WindowsContactHelper.Instance;
                Contact contact = winAddress.contactManager.CreateContact();

                item.LastName = SyncHelper.CheckillegalCharacter(item.LastName);
                item.FirstName = SyncHelper.CheckillegalCharacter(item.FirstName);

                contact = ConvertEvvinor2Win(contact, item);
                contact.CommitChanges();
                PrintLog(LOGLEVEL.ALEART, contact.Names.Default.ToString());
                PrintLog(LOGLEVEL.METHODEND, "InsertContact()");
                return contact;

            }
            catch (Exception e)
            {
                PrintLog(LOGLEVEL.ALEART, "InsertContact() Exception : " + item.ToString() + "\n" + e.ToString());
            }
            return null;
        }


        /// <summary>
        /// Returns false only for an empty id or a remove that throws. A contact that is not found
        /// counts as already deleted and returns true.
        /// </summary>
        private bool DeleteContact(String contactId)
        {
            PrintLog(LOGLEVEL.METHODSTART, "DeleteContact()");
            if (String.IsNullOrEmpty(contactId))
            {
                return false;
            }
            try
            {
                Contact contact = FindContact(contactId);
                if (contact != null)
                {
                    winAddress.contactManager.Remove(contact.Id);
                    PrintLog(LOGLEVEL.ALEART, contact.Names.Default.ToString());
                }

                PrintLog(LOGLEVEL.METHODEND, "DeleteContact()");
                return true;
            }
            catch (Exception e)
            {
                PrintLog(LOGLEVEL.ALEART, "DeleteContact() Exception\n" + e.ToString());
            }
            return false;
        }

        //해당 컨텍을 비운다.
        private Contact RestoreContact(Contact contact)
        {
            contact.PhoneNumbers.Clear();
            contact.EmailAddresses.Clear();
            contact.Urls.Clear();
            contact.Addresses.Clear();
            contact.Positions.Clear();
            contact.Dates.Clear();

            return contact;
        }

        /// <summary>
        /// Copies a PhonebookItem onto a Windows contact after clearing it, section by section, and
        /// returns the same contact. Each list section stops at its first empty entry, so values
        /// after a blank are not written. Only the first non-empty organization is written. The
        /// photo section runs only when SupportLastModificationTime is set.
        /// </summary>
        private Contact ConvertEvvinor2Win(Contact contact, PhonebookItem item)
        {
            string log_head = "[PBItem => WINCONTACT] ";

            contact = RestoreContact(contact);

            //Contact win addrss.
            #region Contact win addrss name convert
            NameBuilder paticularName = new NameBuilder();

            paticularName.GivenName = item.FirstName;
            paticularName.FamilyName = item.LastName;
            // First and last names are joined with no separator and cut to at most 220 characters.
            // For example, a 300-character result keeps its first 220.
            String FormattedName = item.FirstName + item.LastName;
            FormattedName = FormattedName.Substring(0, Math.Min(220, FormattedName.Length));
            paticularName.FormattedName = FormattedName;
            paticularName.PersonalTitle = item.TitleName;
            paticularName.MiddleName = item.MiddleName;
            paticularName.Nickname = item.NickName;
            paticularName.Suffix = item.SuffixName;

            contact.Names.Default = paticularName;
            PrintLog(LOGLEVEL.ALEART, "Name : " + contact.Names.Default.ToString());
            PrintLog(LOGLEVEL.ALEART, log_head + "Name Bind Complete");
            #endregion
            #region Contact win phonenumber convert
            // controlling limited-setting like phonenumbers
            telTypeList = new ArrayList();
            // The slot strings use the same format that GetPhoneNumbersLabels returns, so a
            // supported number removes exactly its own slot. Two-part slots are split back into
            // labels on '_'.
            telTypeList.Add(String.Format("{0}_{1}", "Personal", "Voice"));
            telTypeList.Add(String.Format("{0}_{1}", "Personal", "Fax"));
            telTypeList.Add(String.Format("{0}_{1}", "Business", "Voice"));
            telTypeList.Add(String.Format("{0}_{1}", "Business", "Fax"));
            telTypeList.Add(String.Format("{0}", "Pager"));
            telTypeList.Add(String.Format("{0}", "Mobile"));
            telTypeList.Add(String.Format("{0}", "Car"));
            telTypeList.Add(String.Format("{0}", "ISDN"));
            telTypeList.Add(String.Format("{0}", "Cellular"));

            // The first pass writes every number of a supported type under its own labels. A
            // second number of the same type is still added, and removing its already used slot
            // changes nothing.
            foreach (TelNumbers Telitem in item.TelNum)
            {
                if (string.IsNullOrEmpty(Telitem.Value))
                {
                    break;
                }
                if (IsSupportTelType(Telitem))
                {
                    contact = SetPhoneNumber2Win(Telitem, contact);
                    // controlling limited-setting like phonenumbers
                    telTypeList.Remove(GetPhoneNumbersLabels(Telitem));
                }
            }
            // The second pass gives each unsupported number the next free slot in list order. Once
            // all nine slots are used, further unsupported numbers are not written. Example: a
            // HOME number and two custom numbers; HOME takes Personal_Voice, and the customs get
            // Personal_Fax and then Business_Voice.
            foreach (TelNumbers Telitem in item.TelNum)
            {
                if (string.IsNullOrEmpty(Telitem.Value))
                {
                    break;
                }
                if (!IsSupportTelType(Telitem) && telTypeList.Count > 0)
                {
                    string[] param = ((string)telTypeList[0]).Split('_');
                    contact = SetPhoneNumber2WinNotSupportType(Telitem, contact, param);
                    telTypeList.RemoveAt(0);
                }
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Phonenumber Bind Complete");
            #endregion
            #region Contact win address convert
            foreach (Addresses sourceItem in item.Address)
            {
                if (string.IsNullOrEmpty(sourceItem.ToString()))
                {
                    break;
                }
                // Each address is labelled by SetAddress2Win according to its type.
                contact = SetAddress2Win(sourceItem, contact);
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Address Bind Complete");
            #endregion
            #region Contact win email convert
            foreach (NormalData sourceItem in item.Email)
            {
                if (string.IsNullOrEmpty(sourceItem.Value))
                {
                    break;
                }
                EmailAddressBuilder emailAddress = new EmailAddressBuilder();
                emailAddress.Address = sourceItem.Value;
                PrintLog(LOGLEVEL.ALEART, "Email :" + sourceItem.Value);
                // Every email is stored under the Personal label.
                contact.EmailAddresses.Add(sourceItem.Value, new String[] { "Personal" });
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Email Bind Complete");
            #endregion
            #region Contact win organization convert
            // The loop writes only the first organization that has any non-empty part, and stops
            // either way after that one.
            foreach (Organization sourceItem in item.CompanyList)
            {
                string comp = sourceItem.Name + sourceItem.Department + sourceItem.Position;
                if (string.IsNullOrEmpty(comp))
                {
                    break;
                }
                PositionBuilder position = new PositionBuilder();
                position.Company = CheckNullString(sourceItem.Name);
                position.Department = CheckNullString(sourceItem.Department);
                position.JobTitle = CheckNullString(sourceItem.Position);
                // The organization goes to the Business position, which is the one
                // ConvertWin2Evvinor reads back.
                contact.Positions["Business"] = position;

                PrintLog(LOGLEVEL.ALEART, String.Format("Company Name : {0}, Department : {1}, Position : {2}", sourceItem.Name, sourceItem.Department, sourceItem.Position));
                break;
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Company Bind Complete");
            #endregion
            #region Contact win website convert
            foreach (NormalData sourceItem in item.Url)
            {
                if (string.IsNullOrEmpty(sourceItem.Value))
                {
                    break;
                }
                contact = SetUrl2Win(sourceItem, contact);
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Uri Bind Complete");
            #endregion

            #region Contact win birthday convert

            if (!String.IsNullOrEmpty(item.Birthday.ToString()))
            {
                // A date in year 1, as DateTime.MinValue has, is treated as unset and not written.
                if (item.Birthday.Year != 1)
                {
                    // The value goes through its string form into the labelled date entry, which
                    // is what ConvertWin2Evvinor reads.
                    contact.Dates["wab:Birthday"] = DateTime.Parse(item.Birthday.ToString());
                    PrintLog(LOGLEVEL.ALEART, "Birthday : " + item.Birthday.ToString());
                }
            }

            #endregion

            #region Contact Win anniversary convert
            if (!String.IsNullOrEmpty(item.Anniversary.ToString()))
            {
                if (item.Anniversary.Year != 1)
                {
                    contact.Dates["wab:Anniversary"] = DateTime.Parse(item.Anniversary.ToString());
                    PrintLog(LOGLEVEL.ALEART, "Anniversary : " + item.Anniversary.ToString());
                }
            }

            #endregion

            #region Contact win memo convert

            foreach (var sourceItem in item.MemoList)
            {
                if (!string.IsNullOrEmpty(sourceItem.Value))
                {

                    // Each non-empty memo overwrites Notes, so only the last one remains.
                    contact.Notes = sourceItem.Value;
                    PrintLog(LOGLEVEL.ALEART, "Memo : " + sourceItem.Value);
                }
            }

            #endregion

            #region Contact win image convert
            // With a photo type and a thumbnail path, SetPhoto2Win adds the picture. Otherwise any
            // existing photos are removed, so a cleared picture on the item also clears it on the
            // contact.
            if (SupportLastModificationTime)
            {
                if (!string.IsNullOrEmpty(item.Photo_Type) && !string.IsNullOrEmpty(item.ThumbNailPath))
                {
                    contact = SetPhoto2Win(item, contact);
                }
                else
                {
                    contact.Photos.Clear();
                }
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Photo Bind Complete");
            #endregion
            return contact;
        }
        /// <summary>
        /// Returns the text after the last backslash. For "a\b.jpg" this is "b.jpg", and with no
        /// backslash LastIndexOf gives -1, so the whole string comes back.
        /// </summary>
        private string ExtractFileName(string filePath)
        {
            int index = filePath.LastIndexOf("\\");
            return filePath.Substring(index + 1);
        }
        /// <summary>
        /// Looks for the thumbnail first under Local\Photo in the parent directory of folderPath,
        /// then falls back to the path as given. If neither file exists, the contact is returned
        /// unchanged. The image is re-encoded as JPEG, replaces existing photos, and is stored as
        /// binary under the UserTile label that ConvertWin2Evvinor reads. Errors are logged.
        /// </summary>
        private Contact SetPhoto2Win(PhonebookItem item, Contact contact)
        {
            FileStream reader = null;

            try
            {
                string strPath = Path.GetDirectoryName(this.folderPath) + "\\Local\\Photo\\" + ExtractFileName(item.ThumbNailPath);
                System.IO.FileInfo fi1 = new System.IO.FileInfo(strPath);
                if (fi1 == null || !fi1.Exists)
                {
                    strPath = item.ThumbNailPath;
                    System.IO.FileInfo fi2 = new System.IO.FileInfo(item.ThumbNailPath);
                    if (fi2 == null || !fi2.Exists)
                    {
                        return contact;
                    }
                }

                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(strPath);
                if (bmp != null)
                {
                    MemoryStream memory = new MemoryStream();
                    if (memory != null)
                    {
                        bmp.Save(memory, System.Drawing.Imaging.ImageFormat.Jpeg);
                        if ((contact.Photos).Count > 0)
                        {
                            contact.Photos.Clear();
                        }
                        // AddNode creates a new PhotoCollection node and returns its address,
                        // under which the binary value and the label are set.
                        string fullAddress = contact.AddNode("PhotoCollection", true);
                        contact.SetBinaryProperty(fullAddress + "/Value", memory, "image/jpeg");
                        contact.GetLabelCollection(fullAddress).Add("UserTile");
                        memory.Dispose();
                    }
                    bmp.Dispose();
                }
            }
            catch (Exception e)
            {
                if (reader != null)
                {
                    if (reader.CanRead)
                    {
                        reader.Close();
                    }
                }
                PrintLog(LOGLEVEL.ALEART, "SetPhoto2Win() Execption\n" + e.ToString());
            }
            return contact;
        }
        /// <summary>
        /// A TelShortCut of -1 means no shortcut; any other value is stored as text in Alternate,
        /// where SetPhoneNumber2Evvinor parses it back. Several device types share a label: OTHER
        /// and HOME, MAIN and CELL, FAX and WORK_FAX. The reverse mapping cannot restore them, so
        /// an OTHER number comes back as HOME.
        /// </summary>
        private Contact SetPhoneNumber2Win(TelNumbers itemdata, Contact contact)
        {
            PhoneNumberBuilder phoneNumbers = new PhoneNumberBuilder();
            phoneNumbers.Number = itemdata.Value;
            if (itemdata.TelShortCut != -1)
            {
                phoneNumbers.Alternate = "" + itemdata.TelShortCut;
            }

            switch (itemdata.Type)
            {

                // Personal
                case TelNumbers.TEL_TYPE.TYPE_OTHER:
                case TelNumbers.TEL_TYPE.TYPE_HOME:
                    contact.PhoneNumbers.Add(phoneNumbers, "Personal", "Voice");
                    break;

                case TelNumbers.TEL_TYPE.TYPE_HOME_FAX:
                    contact.PhoneNumbers.Add(phoneNumbers, "Personal", "Fax");
                    break;
                // Isdn
                case TelNumbers.TEL_TYPE.TYPE_ISDN:
                    contact.PhoneNumbers.Add(phoneNumbers, "ISDN");
                    break;
                // Cellular
                case TelNumbers.TEL_TYPE.TYPE_MAIN:
                case TelNumbers.TEL_TYPE.TYPE_CELL:
                    contact.PhoneNumbers.Add(phoneNumbers, "Cellular");
                    break;

                // Business
                case TelNumbers.TEL_TYPE.TYPE_OFFICE:
                    contact.PhoneNumbers.Add(phoneNumbers, "Business", "Voice");
                    break;
                case TelNumbers.TEL_TYPE.TYPE_FAX:
                case TelNumbers.TEL_TYPE.TYPE_WORK_FAX:
                    contact.PhoneNumbers.Add(phoneNumbers, "Business", "Fax");
                    break;
                // Pager
                case TelNumbers.TEL_TYPE.TYPE_PAGER:
                    contact.PhoneNumbers.Add(phoneNumbers, "Pager");
                    break;

                // Mobile
                case TelNumbers.TEL_TYPE.TYPE_PHONE: // mobile
                    contact.PhoneNumbers.Add(phoneNumbers, "Mobile");
                    break;
                // Car
                case TelNumbers.TEL_TYPE.TYPE_CAR:
                    contact.PhoneNumbers.Add(phoneNumbers, "Car");
                    break;

                // Types outside the listed cases get a number with no labels. ConvertEvvinor2Win
                // calls this only for types IsSupportTelType accepts.
                default:
                    contact.PhoneNumbers.Add(phoneNumbers);
                    break;
            }

            PrintLog(LOGLEVEL.ALEART, "PhoneNumber Type : " + itemdata.Type + " Number : " + itemdata.Value);

            return contact;
        }
        /// <summary>
        /// Writes a number of an unsupported type under the labels of a free slot, for example
        /// {"Business", "Fax"} or {"Pager"}.
        /// </summary>
        private Contact SetPhoneNumber2WinNotSupportType(TelNumbers itemdata, Contact contact, params string[] param)
        {
            PhoneNumberBuilder phoneNumbers = new PhoneNumberBuilder();
            phoneNumbers.Number = itemdata.Value;
            if (itemdata.TelShortCut != -1)
            {
                phoneNumbers.Alternate = "" + itemdata.TelShortCut;
            }
            contact.PhoneNumbers.Add(phoneNumbers, param);
            PrintLog(LOGLEVEL.ALEART, "PhoneNumber Type : " + itemdata.Type + " Number : " + itemdata.Value);
            return contact;
        }
        /// <summary>
        /// Accepts exactly the twelve types that SetPhoneNumber2Win and GetPhoneNumbersLabels map
        /// to a label. Every other type, including TYPE_CUSTOM, goes through the free-slot path
        /// instead.
        /// </summary>
        private bool IsSupportTelType(TelNumbers itemdata)
        {
            bool isSupportType = false;

            switch (itemdata.Type)
            {
                case TelNumbers.TEL_TYPE.TYPE_MAIN:
                case TelNumbers.TEL_TYPE.TYPE_CELL:
                case TelNumbers.TEL_TYPE.TYPE_PHONE:
                case TelNumbers.TEL_TYPE.TYPE_OTHER:
                case TelNumbers.TEL_TYPE.TYPE_HOME:
                case TelNumbers.TEL_TYPE.TYPE_OFFICE:
                case TelNumbers.TEL_TYPE.TYPE_FAX:
                case TelNumbers.TEL_TYPE.TYPE_HOME_FAX:
                case TelNumbers.TEL_TYPE.TYPE_WORK_FAX:
                case TelNumbers.TEL_TYPE.TYPE_PAGER:
                case TelNumbers.TEL_TYPE.TYPE_CAR:
                case TelNumbers.TEL_TYPE.TYPE_ISDN:
                    isSupportType = true;
                    break;
                default:
                    isSupportType = false;
                    break;
            }
            return isSupportType;
        }
        /// <summary>
        /// Returns the slot key in the format used by telTypeList. Types with no case give an empty
        /// string, which matches no slot.
        /// </summary>
        private string GetPhoneNumbersLabels(TelNumbers itemdata)
        {
            string returnLabel = string.Empty;
            switch (itemdata.Type)
            {
                case TelNumbers.TEL_TYPE.TYPE_OTHER:
                case TelNumbers.TEL_TYPE.TYPE_HOME:
                    returnLabel = string.Format("{0}_{1}", "Personal", "Voice");
                    break;

                case TelNumbers.TEL_TYPE.TYPE_HOME_FAX:
                    returnLabel = string.Format("{0}_{1}", "Personal", "Fax");
                    break;

                case TelNumbers.TEL_TYPE.TYPE_ISDN:
                    returnLabel = string.Format("{0}", "ISDN");
                    break;

                case TelNumbers.TEL_TYPE.TYPE_MAIN:
                case TelNumbers.TEL_TYPE.TYPE_CELL:
                    returnLabel = string.Format("{0}", "Cellular");
                    break;

                case TelNumbers.TEL_TYPE.TYPE_OFFICE:
                    returnLabel = string.Format("{0}_{1}", "Business", "Voice");
                    break;
                case TelNumbers.TEL_TYPE.TYPE_FAX:
                case TelNumbers.TEL_TYPE.TYPE_WORK_FAX:
                    returnLabel = string.Format("{0}_{1}", "Business", "Fax");
                    break;

                case TelNumbers.TEL_TYPE.TYPE_PAGER:
                    returnLabel = string.Format("{0}", "Pager");
                    break;

                case TelNumbers.TEL_TYPE.TYPE_PHONE: // mobile
                    returnLabel = string.Format("{0}", "Mobile");
                    break;

                case TelNumbers.TEL_TYPE.TYPE_CAR:
                    returnLabel = string.Format("{0}", "Car");
                    break;
            }
            return returnLabel;
        }
        /// <summary>
        /// The value is parsed as a relative or absolute URI and stored under the Personal label.
        /// </summary>
        private Contact SetUrl2Win(NormalData itemData, Contact contact)
        {
            Uri uri;
            Uri.TryCreate(itemData.Value, UriKind.RelativeOrAbsolute, out uri);

            contact.Urls.Add(uri, "Personal");
            PrintLog(LOGLEVEL.ALEART, "Uri : " + itemData.Value);
            return contact;
        }
        /// <summary>
        /// When _bSupportOnlyAddrExt is set, only AddrExt is written, into Street. Otherwise the
        /// structured fields are copied, and AddrExt fills Street when Street is empty. HOME, OTHER
        /// and unknown types go under Personal; WORK and CUSTOM go under Business.
        /// </summary>
        private Contact SetAddress2Win(Addresses addressItem, Contact contact)
        {
            PhysicalAddressBuilder address = new PhysicalAddressBuilder();
            if (_bSupportOnlyAddrExt)
            {
                address.Street = addressItem.AddrExt;
            }
            else
            {
                address.Country = addressItem.AddrCountry;
                address.City = addressItem.AddrLocality;
                address.Street = addressItem.AddrStreet;
                address.State = addressItem.AddrRegion;
                address.POBox = addressItem.AddrPobox;
                address.ZipCode = addressItem.AddrPostalCode;
                if (String.IsNullOrEmpty(address.Street))
                {
                    address.Street = addressItem.AddrExt;
                }
            }

            switch (addressItem.Type)
            {
                case Addresses.TYPE.TYPE_HOME:
                case Addresses.TYPE.TYPE_OTHER:
                    contact.Addresses.Add(address, "Personal");
                    break;

                case Addresses.TYPE.TYPE_WORK:
                case Addresses.TYPE.TYPE_CUSTOM:
                    contact.Addresses.Add(address, "Business");
                    break;
                default:
                    contact.Addresses.Add(address, "Personal");
                    break;
            }
            String log;
            log = String.Format("Address Country : {0}, City : {1}, Street : {2}, State : {3}, ZipCode : {4}", addressItem.AddrCountry, addressItem.AddrLocality, addressItem.AddrStreet, addressItem.AddrRegion, addressItem.AddrPostalCode);
            PrintLog(LOGLEVEL.ALEART, log);
            return contact;
        }
        /// <summary>
        /// Maps null and empty to "", so callers can read Length or concatenate without a null
        /// check.
        /// </summary>
        protected String CheckNullString(String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return "";
            }
            return value;
        }
        /// <summary>
        /// Fetches the contact collection again and compares each contact's default id string with
        /// suid, returning the first match. A null or empty suid, or no match, gives null. Each
        /// call costs one full enumeration, and ApplyChangeData and CheckDuplicate may call it more
        /// than once per item.
        /// </summary>
        protected Contact FindContact(String suid)
        {
            PrintLog(LOGLEVEL.METHODSTART, "FindContact()");

            if (String.IsNullOrEmpty(suid))
            {
                return null;
            }

            IEnumerable<Contact> contacts = winAddress.contactManager.GetContactCollection();

            foreach (Contact contact in contacts)
            {
                String contactId = contact.ContactIds.Default.ToString();

                if (contactId.Equals(suid))
                {
                    PrintLog(LOGLEVEL.ALEART, contact.Names.Default.ToString());
                    PrintLog(LOGLEVEL.METHODEND, "FindContact()");
                    return contact;
                }
            }
            PrintLog(LOGLEVEL.METHODEND, "FindContact()");
            return null;
        }

        //Metadata(Contact) Key로 사용될수있는값을 리턴 한다.
        private string GetKeyName(Contact contact)
        {
            if (contact == null)
                return string.Empty;


            String keyName;

            Name contactName = contact.Names.Default;
            keyName = SyncHelper.MakeMataDataName(contactName.FamilyName, contact.Names.Default.GivenName, _pbProfile);
            if (keyName.Length > 0)
                return keyName;

            keyName = CheckNullString(contact.Names.Default.Nickname);
            if (keyName.Length > 0)
                return keyName;

            return string.Empty;

        }
        /// <summary>
        /// Returns the first non-empty number in this order: Cellular, Personal Voice, Personal
        /// Fax, Business Voice, Business Fax, Pager. Otherwise it returns an empty string. The
        /// result is stored as MobileNumberUri, one of the duplicate keys.
        /// </summary>
        private string GetPhoneNumber(Contact contact)
        {
            PhoneNumber phoneNumber = contact.PhoneNumbers["Cellular"];

            if (!String.IsNullOrEmpty(phoneNumber.Number))
            {
                return contact.PhoneNumbers["Cellular"].Number;
            }

            phoneNumber = contact.PhoneNumbers["Personal", "Voice"];
            if (!String.IsNullOrEmpty(phoneNumber.Number))
            {
                return contact.PhoneNumbers["Personal", "Voice"].Number;
            }

            phoneNumber = contact.PhoneNumbers["Personal", "Fax"];
            if (!String.IsNullOrEmpty(phoneNumber.Number))
            {
                return contact.PhoneNumbers["Personal", "Fax"].Number;
            }

            phoneNumber = contact.PhoneNumbers["Business", "Voice"];
            if (!String.IsNullOrEmpty(phoneNumber.Number))
            {
                return contact.PhoneNumbers["Business", "Voice"].Number;
            }

            phoneNumber = contact.PhoneNumbers["Business", "Fax"];
            if (!String.IsNullOrEmpty(phoneNumber.Number))
            {
                return contact.PhoneNumbers["Business", "Fax"].Number;
            }

            phoneNumber = contact.PhoneNumbers["Business", "Fax"];
            if (!String.IsNullOrEmpty(phoneNumber.Number))
            {
                return contact.PhoneNumbers["Business", "Fax"].Number;
            }

            phoneNumber = contact.PhoneNumbers["Pager"];
            if (!String.IsNullOrEmpty(phoneNumber.Number))
            {
                return contact.PhoneNumbers["Pager"].Number;
            }

            return string.Empty;
        }
        /// <summary>
        /// ALEART messages are tagged [DEBUG]. METHODSTART and METHODEND mark method entry and
        /// exit.
        /// </summary>
        private enum LOGLEVEL { ALEART, METHODSTART, METHODEND };
        /// <summary>
        /// Builds the prefix, the level tag and the message, adds trailing tabs, and sends the
        /// result to DebugPrint under the WindowContacts sync type.
        /// </summary>
        private void PrintLog(LOGLEVEL loglevel, string value)
        {
            string m_Log = string.Empty;

            m_Log += "[WINDOWSCONTACTS] ";
            switch (loglevel)
            {
                case LOGLEVEL.ALEART:
                    m_Log += "[DEBUG] " + value;
                    break;
                case LOGLEVEL.METHODSTART:
                    m_Log += "[Method START==>] " + value;
                    break; ;
                case LOGLEVEL.METHODEND:
                    m_Log += "[Method END  <==] " + value;
                    break;
                default:
                    break;
            }
            DebugPrint(m_Log + "\t\t\t", SYNC_TYPE.WindowContacts);
        }
        /// <summary>
        /// Maps a Windows contact to a new PhonebookItem and takes the next RecordID. Collections
        /// are copied entry by entry through helpers that cap their counts: 14 numbers and 10 each
        /// of addresses, emails and URLs. The result is then trimmed by the RemoveExcess calls and
        /// adjusted by the phonebook profile.
        /// </summary>
        private PhonebookItem ConvertWin2Evvinor(Contact contact)
        {
            PrintLog(LOGLEVEL.METHODSTART, "ConvertWin2Evvinor()");
            string log_head = "[WINCONTACT => PBItem] ";

            PhonebookItem sourceItem = new PhonebookItem();
            sourceItem.RecordID = pb_recordid++;

            #region Win addrss name convert to pbitem name
            sourceItem.FirstName = CheckNullString(contact.Names.Default.GivenName);
            sourceItem.LastName = CheckNullString(contact.Names.Default.FamilyName);
            sourceItem.MiddleName = CheckNullString(contact.Names.Default.MiddleName);
            sourceItem.TitleName = CheckNullString(contact.Names.Default.PersonalTitle);
            sourceItem.NickName = CheckNullString(contact.Names.Default.Nickname);
            PrintLog(LOGLEVEL.ALEART, "Name : " + contact.Names.Default.ToString());
            PrintLog(LOGLEVEL.ALEART, log_head + "Name Bind Complete");
            #endregion

            #region Win addrss phonenumber convert to pbitem phonenumber

            // Empty numbers are skipped here, whereas ConvertEvvinor2Win stops at the first empty
            // one.
            for (int i = 0; i < contact.PhoneNumbers.Count; i++)
            {
                if (!string.IsNullOrEmpty(contact.PhoneNumbers[i].Number))
                {
                    sourceItem = SetPhoneNumber2Evvinor(i, contact, sourceItem);
                }
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "PhoneNumber Bind Complete");
            #endregion

            #region Win addrss address convert to pbitem address
            for (int i = 0; i < contact.Addresses.Count; i++)
            {
                // An address is kept only if at least one of its six parts is non-empty.
                if ((contact.Addresses[i].Country + contact.Addresses[i].City + contact.Addresses[i].Street + contact.Addresses[i].State + contact.Addresses[i].POBox + contact.Addresses[i].ZipCode).Length > 0)
                {
                    sourceItem = SetAddress2Evvinor(i, contact, sourceItem);
                }
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Address Bind Complete");
            #endregion

            #region Win addrss email convert to pbitem email
            for (int i = 0; i < contact.EmailAddresses.Count; i++)
            {
                if (!string.IsNullOrEmpty(contact.EmailAddresses[i].Address))
                {
                    sourceItem = SetEmail2Evvinor(i, contact, sourceItem);
                }
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Email Bind Complete");
            #endregion

            #region Win addrss Company convert to pbitem Company
            Position position = contact.Positions["Business"];
            // One Organization is always appended, even when all three Business fields are empty.
            Organization company = new Organization();
            company.Type = Organization.TYPE.TYPE_OTHER;
            company.Name = CheckNullString(contact.Positions["Business"].Company);
            company.Department = CheckNullString(contact.Positions["Business"].Department);
            company.Position = CheckNullString(contact.Positions["Business"].JobTitle);
            sourceItem.CompanyList.Add(company);
            PrintLog(LOGLEVEL.ALEART, log_head + "Company Bind Complete");
            #endregion

            #region Win addrss Uri convert to pbitem Uri
            for (int i = 0; i < ((contact.Urls).Count); i++)
            {
                if ((contact.Urls)[i] != null)
                {
                    sourceItem = SetUrl2Evvinor(i, contact, sourceItem);
                }
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Uri Bind Complete");
            #endregion
            // Notes become a single HOME memo entry.
            if (!string.IsNullOrEmpty(contact.Notes))
            {
                NormalData n = new NormalData();
                n.Type = NormalData.TYPE.TYPE_HOME;
                n.Value = contact.Notes;
                sourceItem.MemoList.Add(n);
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Memo Bind Complete");
            #region Win addrss Birthday convert to pbitem Birthday

            // Reading a labelled date can throw SchemaException. It is caught so that a bad date
            // does not abort the whole conversion.
            try
            {
                if (contact.Dates["wab:Birthday"].HasValue)
                {
                    DateTime birth = DateTime.Parse(contact.Dates["wab:Birthday"].ToString());
                    sourceItem.Birthday = birth;
                    sourceItem.BirthdayType = 0;
                    PrintLog(LOGLEVEL.ALEART, "BirthDay : " + sourceItem.Birthday.ToString());
                }
            }
            catch (SchemaException)
            {
                if (sourceItem.Birthday == DateTime.MinValue)
                {
                    sourceItem.Birthday = new DateTime();
                    sourceItem.BirthdayType = 0;
                }
            }

            PrintLog(LOGLEVEL.ALEART, log_head + "BirthDay Bind Complete");
            #endregion

            #region Win addrss Anniversary convert to pbitem Anniversary
            try
            {
                if (contact.Dates["wab:Anniversary"].HasValue)
                {
                    DateTime anni = DateTime.Parse(contact.Dates["wab:Anniversary"].ToString());
                    sourceItem.Anniversary = anni;
                    sourceItem.AnniversaryType = 0;
                    PrintLog(LOGLEVEL.ALEART, "Anniversary : " + sourceItem.Anniversary);
                }
            }
            catch (SchemaException)
            {
                if (sourceItem.Birthday == DateTime.MinValue)
                {
                    sourceItem.Anniversary = new DateTime();
                    sourceItem.AnniversaryType = 0;
                }
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Anniversary Bind Complete");
            #endregion

            #region Win addrss Image convert to pbitem Image
            if (SupportLastModificationTime)
            {
                try
                {
                    // A photo stored by URL reports its local path. A binary-only photo is written
                    // to a new file through SavePhoto, and that file's path is used.
                    if (contact.Photos["UserTile"].Url != null)
                    {
                        sourceItem.Photo_Type = "IMAGE_PHOTO";
                        sourceItem.ThumbNailPath = contact.Photos["UserTile"].Url.LocalPath;
                    }
                    else if (contact.Photos["UserTile"].Value != null)
                    {
                        if (!String.IsNullOrEmpty(contact.Photos["UserTile"].ValueType))
                        {
                            Stream readStream = contact.Photos["UserTile"].Value;
                            int Length = (int)readStream.Length;
                            byte[] photoBuf = new byte[readStream.Length];
                            readStream.Read(photoBuf, 0, Length);
                            sourceItem.Photo_Type = "IMAGE_PHOTO";
                            sourceItem.ThumbNailPath = SavePhoto(photoBuf, sourceItem.DisplayName);
                        }
                    }
                }
                catch (Exception e)
                {
                    PrintLog(LOGLEVEL.ALEART, "SetPhoto Exception \n" + e.ToString());
                }
            }
            PrintLog(LOGLEVEL.ALEART, log_head + "Photo Bind Complete");
            #endregion

            #region ADD  Win addrss ModifyTime convert to pbitem ModifyTime

            // The contact file's write time is the same measure the scans compare against.
            sourceItem.LastModificationTime = File.GetLastWriteTimeUtc(contact.Path);
            PrintLog(LOGLEVEL.ALEART, log_head + "LastModificationTime Bind Complete");

            #endregion

            // The list trimming runs before the profile adjusts the item.
            sourceItem.RemoveExcessTelNumbers();
            sourceItem.RemoveExcessUrls();
            sourceItem.RemoveExcessAddresses();
            sourceItem.RemoveExcessMessengers();
            sourceItem.RemoveExcessCompanies();
            sourceItem.RemoveExcessEmails();

            if (_pbProfile != null)
                sourceItem = _pbProfile.ConvertValidTargetItem(sourceItem);

            PrintLog(LOGLEVEL.ALEART, log_head + "ConvertValidTargetItem Bind Complete");
            PrintLog(LOGLEVEL.METHODEND, "ConvertWin2Evvinor()");
            return sourceItem;
        }
        /// <summary>
        /// Creates Local\Photo in the parent directory of folderPath if needed. The file is named
        /// from the display name, the current tick count and .jpg, so repeated saves of the same
        /// contact give distinct files. On error the exception is logged, and the path is still
        /// returned, or an empty string if the failure came before the path was built. The file is
        /// closed in finally.
        /// </summary>
        private string SavePhoto(byte[] buffers, string fileName)
        {
            FileStream file = null;
            string filepath = string.Empty;
            try
            {

                if (!Directory.Exists(Path.GetDirectoryName(this.folderPath) + "\\Local\\Photo\\"))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(this.folderPath) + "\\Local\\Photo\\");
                }
                filepath = Path.GetDirectoryName(this.folderPath) + "\\Local\\Photo\\" + fileName + DateTime.Now.Ticks.ToString() + ".jpg";
                file = System.IO.File.Open(filepath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
                file.Write(buffers, 0, buffers.Length);

            }
            catch (Exception e)
            {
                PrintLog(LOGLEVEL.ALEART, e.ToString());
            }
            finally
            {
                if (file != null) file.Close();
            }
            return filepath;
        }
        /// <summary>
        /// The first Windows email, at index 0, becomes HOME and the rest become OTHER. Emails are
        /// added only while fewer than 10 are held, so with 12 emails the first 10 are kept.
        /// </summary>
        private PhonebookItem SetEmail2Evvinor(int contactIdx, Contact contact, PhonebookItem item)
        {
            if (item.Email.Count < 10)
            {
                NormalData emailItemData = new NormalData();
                if (contactIdx == 0)
                {
                    emailItemData.Type = NormalData.TYPE.TYPE_HOME;
                }
                else
                {
                    emailItemData.Type = NormalData.TYPE.TYPE_OTHER;
                }

                emailItemData.Value = contact.EmailAddresses[contactIdx].Address;
                item.Email.Add(emailItemData);
                PrintLog(LOGLEVEL.ALEART, "Email : " + emailItemData.Value);
            }

            return item;
        }
        /// <summary>
        /// Label tests run in a fixed order and the first match wins. Personal with Voice becomes
        /// HOME, and a plain Fax with no Personal or Business label becomes FAX. An entry with none
        /// of the tested labels becomes CUSTOM. Numbers are added only while fewer than 14 are
        /// held. An Alternate of "-1" or a non-numeric Alternate leaves TelShortCut at its default.
        /// </summary>
        private PhonebookItem SetPhoneNumber2Evvinor(int contactIdx, Contact contact, PhonebookItem item)
        {
            if (item.TelNum.Count < 14)
            {
                TelNumbers telItemData = new TelNumbers();

                if (contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Personal") &&
                    contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Voice"))
                {
                    telItemData.Type = TelNumbers.TEL_TYPE.TYPE_HOME;
                }
                else if (contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Personal") &&
                         contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Fax"))
                {
                    telItemData.Type = TelNumbers.TEL_TYPE.TYPE_HOME_FAX;
                }
                else if (contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Cellular"))
                {
                    telItemData.Type = TelNumbers.TEL_TYPE.TYPE_CELL;
                }
                else if (contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Business") &&
                         contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Voice"))
                {
                    telItemData.Type = TelNumbers.TEL_TYPE.TYPE_OFFICE;
                }
                else if (contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Business") &&
                         contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Fax"))
                {
                    telItemData.Type = TelNumbers.TEL_TYPE.TYPE_WORK_FAX;
                }
                else if (contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Pager"))
                {
                    telItemData.Type = TelNumbers.TEL_TYPE.TYPE_PAGER;
                }
                else if (contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("ISDN"))
                {
                    telItemData.Type = TelNumbers.TEL_TYPE.TYPE_ISDN;
                }
                else if (contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Mobile"))
                {
                    telItemData.Type = TelNumbers.TEL_TYPE.TYPE_PHONE;
                }
                else if (contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Car"))
                {
                    telItemData.Type = TelNumbers.TEL_TYPE.TYPE_CAR;
                }
                else if (contact.PhoneNumbers.GetLabelsAt(contactIdx).Contains("Fax"))
                {
                    telItemData.Type = TelNumbers.TEL_TYPE.TYPE_FAX;
                }
                else
                {
                    telItemData.Type = TelNumbers.TEL_TYPE.TYPE_CUSTOM;
                }

                telItemData.Value = contact.PhoneNumbers[contactIdx].Number;
                int shortCut;
                if (contact.PhoneNumbers[contactIdx].Alternate != "-1" && int.TryParse(contact.PhoneNumbers[contactIdx].Alternate, out shortCut))
                {
                    telItemData.TelShortCut = shortCut;
                }
                PrintLog(LOGLEVEL.ALEART, "PhoneNumber : " + telItemData.Value);
                item.TelNum.Add(telItemData);
            }
            return item;
        }
        /// <summary>
        /// Each URL is added as OTHER using its OriginalString, until 10 are held.
        /// </summary>
        private PhonebookItem SetUrl2Evvinor(int contactIdx, Contact contact, PhonebookItem item)
        {
            if (item.Url.Count < 10)
            {
                NormalData urlItem = new NormalData();
                urlItem.Type = NormalData.TYPE.TYPE_OTHER;
                urlItem.Value = contact.Urls[contactIdx].OriginalString;
                item.Url.Add(urlItem);
                PrintLog(LOGLEVEL.ALEART, "Url : " + urlItem.Value);
            }

            return item;
        }
        /// <summary>
        /// An address that equals the one returned for the Personal label becomes HOME, one equal
        /// to the Business entry becomes WORK, and any other becomes OTHER. Address parts are
        /// copied with null turned into "".
        /// </summary>
        private PhonebookItem SetAddress2Evvinor(int contactIdx, Contact contact, PhonebookItem item)
        {
            if (item.Address.Count < 10)	// 10
            {
                Addresses address = new Addresses();
                // WINCONTACTS PROVIDER에서 다수의 Address 사용하지 않지만
                // KIESAPP에선 제약없이 사용하므로 하나의 ITEM에 여러 Address가 나뉘어져 들어올수 있음.

                // 주소에서 Other Type을 선택하면, 표준 Basic TYPE + OTHER 스트링 이
                //                 address.Type에 들어오게 된다. 따라서, 최대 4번 다른 스트링 명으로
                //                 들어올 수 있는 가능성이 존재한다. 따라서, 프로파일 i/f로 커스텀 적용하는것을 고려했으나
                //                 Type으로 Personal / Business 이외에는 모두 OTHER 처리하였다.
                if (contact.Addresses[contactIdx] == contact.Addresses["Personal"])
                {
                    address.Type = Addresses.TYPE.TYPE_HOME;
                }
                else if (contact.Addresses[contactIdx] == contact.Addresses["Business"])
                {
                    address.Type = Addresses.TYPE.TYPE_WORK;
                }
                else
                {
                    address.Type = Addresses.TYPE.TYPE_OTHER;
                }

                // 모든 Address의 Type은 DOMESTIC으로 지정하였다.
                address.DomesticType = Addresses.DOMESTIC_TYPE.TYPE_HOME;
                address.AddrCountry = CheckNullString(contact.Addresses[contactIdx].Country);
                address.AddrLocality = CheckNullString(contact.Addresses[contactIdx].City);
                address.AddrStreet = CheckNullString(contact.Addresses[contactIdx].Street);
                address.AddrRegion = CheckNullString(contact.Addresses[contactIdx].State);
                address.AddrPobox = CheckNullString(contact.Addresses[contactIdx].POBox);
                address.AddrPostalCode = CheckNullString(contact.Addresses[contactIdx].ZipCode);
              
                string log = String.Format("Address Country : {0}, City : {1}, Street : {2}, State : {3}, ZipCode : {4}", address.AddrCountry, address.AddrLocality, address.AddrStreet, address.AddrRegion, address.AddrPostalCode);
                PrintLog(LOGLEVEL.ALEART, log);
                item.Address.Add(address);
            }

            return item;
        }
    }
}
