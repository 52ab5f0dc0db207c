/*
 * Lets the Outlook contact provider also sync Outlook categories as phone book groups alongside
 * contacts. Each sync entry point (find changes, load, apply, duplicate check, metadata lookup)
 * checks whether the item or transfer data is contact or group: contacts go to the base class, and
 * groups go to the category handlers here. The category scan compares the categories in use with
 * the non-tombstone group metadata keyed by Suid, and stamps inserts, updates and deletes with the
 * current _tickCount. _dicChangedGroupNameForOutlook is cleared on each category scan and collects
 * the category names seen in it. Group applies create, rename or remove Outlook categories and
 * rebind the metadata's Suid and Uri to the real category.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Microsoft.Synchronization;
using Evvinor.Common.DeviceServiceLib.Interface;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Outlook = Microsoft.Office.Interop.Outlook;
using Evvinor.Interface;
using Evvinor.Common.Pims;
using System.Runtime.InteropServices;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class OutlookContactProviderWithGroup : OutlookContactProvider
    {
        public OutlookContactProviderWithGroup(SYNC_DATASTORE datastore, Guid replicaId, string folderPath, string knowledgeFilePath, string metadataFilePath, string tickCountFilePath, IDeviceConnection connection, bool allFolder, bool defaultFolder, bool selectedFolder, string selectedFolerPath, ArrayList FolderList)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection, allFolder, defaultFolder, selectedFolder, selectedFolerPath, FolderList)
        {
            // Sets the inherited group-support flag for every instance of this subclass.
            SupportGroup = true;
        }

        #region Override

        /// <summary>
        /// Categories are scanned only on sequence 1, before the contact pass of the same call, so
        /// group metadata is up to date when contacts are scanned; later sequences only rescan
        /// contacts.
        /// </summary>
        protected override void FindLocalChanges(int iSequence)
        {
            if (iSequence == 1)
            {
                FindLocalChangeforCategories(iSequence);
            }
            FindLocalChangeforContact(iSequence);
        }

        private void FindLocalChangeforContact(int iSequence)
        {
            base.FindLocalChanges(iSequence);
        }

        private void FindLocalChangeforCategories(int iSequence)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChangeforCategories");

            // Emptied first so names from an earlier scan do not carry over; by the end it holds
            // every in-use category name plus the last known name of each deleted one.
            _dicChangedGroupNameForOutlook.Clear();

            //
            // Handle New / Modified
            //
            Dictionary<string, PhoneBookGroupItem_Custom> pbGroupItems = GetUsedCategoryInfo();

            // A null category list ends the scan with no insert, update or delete metadata
            // written.
            if (pbGroupItems == null)
            {
                return;
            }

            // Existing non-tombstone group metadata keyed by Suid, so each category's record ID
            // can be matched directly against it.
            Dictionary<string, object> dicOldHash = MakeTargetMetadataHash(SYNC_TABLES.SYNC_TABLE_GROUP);
            foreach (KeyValuePair<string, PhoneBookGroupItem_Custom> item in pbGroupItems)
            {
                string recordID = item.Key;
                PhoneBookGroupItem_Custom pbGroupItem = item.Value;

                // New Item
                if (!dicOldHash.ContainsKey(recordID))
                {
                    // A category with no metadata yet gets a new entry whose Uri is the group
                    // name; that stored name is what later scans compare against to detect
                    // renames.
                    SetInsertMetaForGroup(recordID, pbGroupItem.GroupItem.GroupName);
                }
                else
                {
                    // Update Item
                    if (((ItemGroupMetadata)dicOldHash[recordID]).Uri != pbGroupItem.GroupItem.GroupName)
                    {
                        // Only a name change bumps the version, e.g. stored Uri "Family" against
                        // current name "Relatives"; an unchanged name leaves the entry alone.
                        SetUpdateMetaForGroup(recordID);
                    }
                }
                // Every in-use category name is recorded, whether or not it changed in this scan.
                if (!_dicChangedGroupNameForOutlook.ContainsKey(pbGroupItem.GroupItem.GroupName))
                {
                    _dicChangedGroupNameForOutlook.Add(pbGroupItem.GroupItem.GroupName, pbGroupItem.GroupItem.GroupName);
                }
            }

            //
            // Handle Deleted
            //
            List<string> lRemoveKeyInDic = null;
            ItemGroupMetadata groupMetaData = null;
            foreach (KeyValuePair<string, object> item in dicOldHash)
            {
                // Metadata without a matching in-use category is deleted only if FindCategoryInfo
                // cannot find the category either, so a category that exists but is not in use
                // keeps its metadata.
                if (!pbGroupItems.ContainsKey(item.Key))
                {
                    //if Category is not exist then delete
                    if (FindCategoryInfo(item.Key) == null)
                    {
                        // Keys to delete are gathered here and marked after the scan; the list
                        // stays null when nothing is deleted.
                        if (lRemoveKeyInDic == null) lRemoveKeyInDic = new List<string>();
                        lRemoveKeyInDic.Add(item.Key);

                        if (item.Value != null && item.Value is ItemGroupMetadata)
                        {
                            groupMetaData = item.Value as ItemGroupMetadata;
                            // The deleted category's last known name, taken from the metadata Uri,
                            // joins the changed-name set.
                            if (!_dicChangedGroupNameForOutlook.ContainsKey(groupMetaData.Uri))
                            {
                                _dicChangedGroupNameForOutlook.Add(groupMetaData.Uri, groupMetaData.Uri);
                            }
                        }
                    }
                }
            }
            if (lRemoveKeyInDic != null && lRemoveKeyInDic.Count > 0)
            {
                foreach (string removeItem in lRemoveKeyInDic)
                {
                    SetDeleteMetaForGroup(removeItem);
                }
            }

            SetLastProcessMethodInfo("End : FindLocalChangeforCategories");
        }

        public override object LoadChangeData(LoadChangeContext context)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeData");

            // An Update whose change version equals its creation version (same replica key and
            // tick) is an item not changed since it was created, which is counted here as an
            // addition to the phone. Additions are capped: with 995 items before sync, 5 already
            // added and a maximum of 1000, 995 + 5 >= 1000, so the item is removed from the
            // metadata store and null is returned; otherwise the added count goes up by one.
            if (context.ItemChange.ChangeKind == ChangeKind.Update)
            {
                // prevItemCount : Item Count before sync
                // realItemCount : Added Item Count from sync
                if (context.ItemChange.ChangeVersion.ReplicaKey == context.ItemChange.CreationVersion.ReplicaKey && context.ItemChange.ChangeVersion.TickCount == context.ItemChange.CreationVersion.TickCount)
                {
                    if (this.PhonePrevItemCount + this.PhoneRealAddedCount >= this.PhoneMaxItemCount)
                    {
                        metadataStore.DeleteItem(context.ItemChange.ItemId);
                        return null;
                    }
                    this.PhoneRealAddedCount++;
                }
            }

            DebugPrint("Enter LoadChangeData Function...", SYNC_TYPE.common);
            ItemMetadata item;
            // Reads the stored metadata for the change; its concrete type decides which loader
            // runs.
            metadataStore.TryGetItem(context.ItemChange.ItemId, out item);  // ***** TOMBSTONE *****
            // A tombstoned item has no data to send, so the load is refused with an exception.
            if (item.IsTombstone)
                throw new InvalidOperationException("Cannot load change data for a deleted item.");

            // Metadata that is neither contact nor group falls through and null is returned.
            object transferData = null;
            // Contact
            if (item is ItemContactMetadata)
                return LoadChangeDataForContact(item);

            // Group
            if (item is ItemGroupMetadata)
                return LoadChangeDataForGroup(item);

            DebugPrint("Leave LoadChangeData Function with NULL !!", SYNC_TYPE.common);

            SetLastProcessMethodInfo("End : LoadChangeData");
            return transferData;
        }

        private object LoadChangeDataForContact(ItemMetadata item)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeDataForContact");

            TransferContactMechanism transferData = null;

            ItemContactMetadata md = item as ItemContactMetadata;

            // Find target data
            Outlook.ContactItem outlookItemDatas = FindContactItem(item.Suid);

            if (outlookItemDatas != null)
            {
                PhonebookItem evvinorItemDatas = GetPhonebookItem(outlookItemDatas);

                if (evvinorItemDatas != null)
                {
                    if (md != null)
                    {
                        // The transfer carries the stored Uri, mobile number Uri and email Uri,
                        // plus the stored old contact data for comparison on the other side.
                        transferData = new TransferContactMechanism(evvinorItemDatas, md.Uri, md.MobileNumberUri, md.EmailAddressUri);
                        transferData.OldContact = md.ItemOldData;
                    }
                }
            }

            SetLastProcessMethodInfo("End : LoadChangeDataForContact");

            return transferData;
        }

        private object LoadChangeDataForGroup(ItemMetadata item)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeDataForGroup");

            TransferGroupMechanism transferData = null;

            // Normalize 결과를 metadataStore 의 정보에 갱신
            ItemGroupMetadata md = item as ItemGroupMetadata;
            // Non-group metadata yields null.
            if (md == null) return null;

            // Find target data
            Outlook.Category outlookItemDatas = FindCategoryInfo(item.Suid);

            // A category that no longer exists yields null, with no metadata change.
            if (outlookItemDatas != null)
            {
                PhoneBookGroupItem evvinorItemDatas = ConvertTargetGroup2Evvinor(outlookItemDatas);
                if (evvinorItemDatas == null) return null;

                // The metadata's Uri and old data are refreshed to the live category and saved, so
                // the next category scan compares against the name being sent now.
                transferData = new TransferGroupMechanism(evvinorItemDatas, evvinorItemDatas.GroupName);
                md.ItemOldData = evvinorItemDatas;
                md.Uri = evvinorItemDatas.GroupName;
                metadataStore.SetItemInfo(item);

                // Old item data is set to the same object as the data being sent.
                transferData.OldItemData = evvinorItemDatas;
                return transferData;
            }

            SetLastProcessMethodInfo("End : LoadChangeDataForGroup");

            return transferData;
        }

        public override void ApplyChangeData(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
            DebugPrint("Enter ApplyChangeData Function...", SYNC_TYPE.Outlook_Contact);
            SetLastProcessMethodInfo("Begin : ApplyChangeData");

            // Contact
            if (item is ItemContactMetadata)
                ApplyChangeDataForContact(saveAction, change, item, saveChangeContext);

            // Group
            else if (item is ItemGroupMetadata)
                ApplyChangeDataForGroup(saveAction, change, item, saveChangeContext);

            DebugPrint("Leave ApplyChangeData Function...", SYNC_TYPE.Outlook_Contact);
            SetLastProcessMethodInfo("End : ApplyChangeData");
        }

        private void ApplyChangeDataForContact(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
            base.ApplyChangeData(saveAction, change, item, saveChangeContext);
        }

        private void ApplyChangeDataForGroup(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataForGroup");

            if (item == null) return;
            if (!(item is ItemGroupMetadata)) return;

            // Null when the change data is not group transfer data.
            TransferGroupMechanism transferGroupData = saveChangeContext.ChangeData as TransferGroupMechanism;
            // The item is marked mapped before any branch runs, including the early return when a
            // category write fails.
            item.MappedItem = true;

            // UpdateVersionAndMergeData writes nothing to Outlook; only the mapped flag above is
            // set.
            if (saveAction != SaveChangeAction.UpdateVersionAndMergeData)
            {
                // Create/Update the item in Target(Outlook) based on the contained item data
                if ((change.ChangeKind != ChangeKind.Deleted && saveAction != SaveChangeAction.UpdateVersionOnly && !item.IsTombstone)
                    || (change.ChangeKind == ChangeKind.Update && saveAction == SaveChangeAction.Create && item.IsTombstone))
                {
                    item.IsTombstone = false;
                    PhoneBookGroupItem PBGroupItem = transferGroupData.ItemData as PhoneBookGroupItem;
                    Outlook.Category newItem = FindCategoryInfo(item.Suid);

                    // Insert
                    if (newItem == null)
                    {
                        // Read-only groups that have a display name are created under that display
                        // name instead of their group name.
                        if (PBGroupItem.Attribute.Equals("READ_ONLY") && !string.IsNullOrEmpty(PBGroupItem.DisplayGroupName))
                        {
                            PBGroupItem.GroupName = PBGroupItem.DisplayGroupName;
                        }

                        // A category with the same name is reused rather than created again; both
                        // cases count as an addition.
                        newItem = GetCategoryByName(PBGroupItem.GroupName);

                        if (newItem == null)
                            newItem = InsertCategoryInfo(PBGroupItem.GroupName);

                        AddedCount++;
                    }
                    // Modify
                    else
                    {
                        // An existing category found by Suid is renamed to the incoming group
                        // name.
                        newItem = ModifyCategoryInfo(item.Suid, PBGroupItem.GroupName);
                        UpdatedCount++;
                    }
                    // When the category could not be created or renamed, the metadata keeps its
                    // previous Suid and Uri.
                    if (newItem == null)
                    {
                        DebugPrint("Add or Update Category fail !! - ApplyChangeDataForGroup, Caetegory Name:" + PBGroupItem.GroupName, SYNC_TYPE.Outlook_Contact);
                        return;
                    }
                    // Suid, Uri and old data are rebound to the actual category, so the next scan
                    // matches it by ID and sees no rename.
                    item.Suid = newItem.CategoryID;
                    ((ItemGroupMetadata)item).Uri = newItem.Name;
                    ((ItemGroupMetadata)item).ItemOldData = ConvertTargetGroup2Evvinor(newItem);
                }
                // Delete
                else if (item.IsTombstone)
                {
                    // The name is captured before the category is removed so it can then be
                    // stripped from all contacts; the deletion is counted even if the category was
                    // already gone.
                    bool bDeleteContact = false;
                    string sCategoryName = null;
                    Outlook.Category tempCategory = FindCategoryInfo(item.Suid);
                    if (tempCategory != null)
                    {
                        sCategoryName = tempCategory.Name;
                        _helper.GetNS().Categories.Remove(item.Suid);
                        bDeleteContact = true;
                    }
                    if (bDeleteContact) DeleteCategoryForAllContact(sCategoryName);
                    DeletedCount++;
                }
            }

            DebugPrint("Leave ApplyChangeDataForGroup Function...", SYNC_TYPE.Outlook_Contact);
            SetLastProcessMethodInfo("End : ApplyChangeDataForGroup");
        }

        /// <summary>
        /// Contact metadata goes to the base check, group metadata to the group check, and anything
        /// else is reported as no duplicate.
        /// </summary>
        public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            SetLastProcessMethodInfo("Begin : CheckDuplicate");
            targetItem = null;

            // Contact
            if (item is ItemContactMetadata)
                return CheckDuplicateForContact(ref item, sourceItem, out targetItem);

            // Group
            else if (item is ItemGroupMetadata)
                return CheckDuplicateForGroup(ref item, sourceItem, out targetItem);

            // error..
            else return FirstSyncDuplicateState.NoDuplicate;
        }

        private FirstSyncDuplicateState CheckDuplicateForContact(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            return base.CheckDuplicate(ref item, sourceItem, out targetItem);
        }

        private FirstSyncDuplicateState CheckDuplicateForGroup(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            SetLastProcessMethodInfo("Begin : CheckDuplicateForGroup");
            ItemGroupMetadata groupMetadata = item as ItemGroupMetadata;
            targetItem = null;

            // error
            if (groupMetadata == null)
                return FirstSyncDuplicateState.NoDuplicate;

            // An item already in the metadata store is not treated as a first-sync duplicate.
            if (metadataStore.Has(groupMetadata.ItemId))
                return FirstSyncDuplicateState.NoDuplicate;

            ItemMetadata duplicateItem;
            // Duplicates are matched by group name; an empty name skips matching.
            if (groupMetadata.Uri.Length > 0 && metadataStore.TryGetDuplicateItem(groupMetadata.Uri, out duplicateItem))
            {
                if (duplicateItem == null || !(duplicateItem is ItemGroupMetadata))
                    return FirstSyncDuplicateState.NoDuplicate;
                // The existing entry's old data is refreshed from the live category when it still
                // exists.
                Outlook.Category newItem = FindCategoryInfo(duplicateItem.Suid);
                if (newItem != null)
                    ((ItemGroupMetadata)duplicateItem).ItemOldData = ConvertTargetGroup2Evvinor(newItem);
                // The incoming metadata takes over the local category's Suid and old data and
                // replaces the duplicate entry in the store, so both sides map to one category;
                // this counts as an addition.
                groupMetadata.Suid = duplicateItem.Suid;
                groupMetadata.MappedItem = true;
                groupMetadata.ItemOldData = ((ItemGroupMetadata)duplicateItem).ItemOldData;
                metadataStore.ChangeItemInfo(duplicateItem, groupMetadata);
                AddedCount++;
                DebugPrint(string.Format("Merged {0} {1} {2} {3}", groupMetadata.ItemId.ToString(), groupMetadata.Suid, groupMetadata.ChangeVersion.ToString(), groupMetadata.Uri), SYNC_TYPE.Outlook_Contact);
                return FirstSyncDuplicateState.TotallySame;
            }

            return FirstSyncDuplicateState.NoDuplicate;
        }

        /// <summary>
        /// Builds a Suid-keyed map of non-tombstone metadata, limited to contacts or groups for
        /// those two tables and unfiltered for any other table value. Entries with an empty Suid
        /// are skipped, and for a repeated Suid the first entry wins.
        /// </summary>
        public Dictionary<string, object> MakeTargetMetadataHash(SYNC_TABLES type)
        {
            Dictionary<string, object> hash = new Dictionary<string, object>();
            foreach (ItemMetadata metadata in metadataStore)
            {
                if (!metadata.IsTombstone)
                {
                    if (type == SYNC_TABLES.SYNC_TABLE_CONTACTS)
                    {
                        if (!(metadata is ItemContactMetadata))
                            continue;
                    }
                    else if (type == SYNC_TABLES.SYNC_TABLE_GROUP)
                    {
                        if (!(metadata is ItemGroupMetadata))
                            continue;
                    }
                    if (!string.IsNullOrEmpty(metadata.Suid))
                    {
                        if (!hash.ContainsKey(metadata.Suid))
                            hash.Add(metadata.Suid, metadata);
                    }
                }
            }

            return hash;
        }

        public void SetInsertMetaForGroup(string suid, string keyName)
        {
            ItemGroupMetadata md = new ItemGroupMetadata();

            md.Uri = keyName;
            md.IsTombstone = false;
            // A fresh global ID from a new Guid; creation and change versions share replica key 0
            // and the current tick, which LoadChangeData treats as a never-changed addition.
            md.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
            md.CreationVersion = new SyncVersion(0, _tickCount);
            md.ChangeVersion = md.CreationVersion;
            md.Suid = suid;

            // update metadataStore.
            metadataStore.SetItemInfo(md);

            DebugPrint(string.Format("SetInsertMetaForGroup name='{0}'", keyName), SYNC_TYPE.Outlook_Contact);

            SetLastProcessMethodInfo("End : SetInsertMetaForGroup");
        }

        public void SetUpdateMetaForGroup(string suid)
        {
            ItemMetadata data = null;
            // Metadata is found by Suid; an unknown Suid is ignored.
            metadataStore.TryGetItemGroup(suid, out data);
            if (data == null)
                return;

            // Only the change version moves; once _tickCount has passed the creation tick, the
            // item is no longer seen as a new addition.
            data.ChangeVersion = new SyncVersion(0, _tickCount);
            data.LastWriteTimeUtc = DateTime.UtcNow;

            metadataStore.SetItemInfo(data);
            SetLastProcessMethodInfo("End : SetUpdateMetaForGroup");
        }

        public void SetDeleteMetaForGroup(string suid)
        {
            ItemMetadata data = null;
            metadataStore.TryGetItemGroup(suid, out data);
            if (data == null)
                return;
            // An already tombstoned entry is left as is, so repeated scans do not bump its version
            // again.
            if (data.IsTombstone)
                return;

            data.IsTombstone = true;
            data.ChangeVersion = new SyncVersion(0, _tickCount);

            metadataStore.SetItemInfo(data);

            DebugPrint(string.Format("SetDeleteMetaForGroup name='{0}'", ((ItemGroupMetadata)data).Uri), SYNC_TYPE.Outlook_Contact);
            SetLastProcessMethodInfo("End : SetDeleteMetaForGroup");
        }

        /// <summary>
        /// Resolves the metadata for an incoming change: contact transfer data goes to the base
        /// class and group transfer data to the group resolver.
        /// </summary>
        public override void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
            // Contact
            if (data is TransferContactMechanism)
            {
                base.GetMetadataItem(ref item, data, change);
                return;
            }

            // Group
            if (data is TransferGroupMechanism)
            {
                GetMetadataItemForGroup(ref item, data, change);
                return;
            }

            // With no transfer data and nothing stored for the item ID, new contact metadata with
            // that ID and an empty Uri is created; stored items are returned as found.
            if ((data == null) && (!metadataStore.TryGetItem(change.ItemId, out item)))
            {
                item = new ItemContactMetadata();
                ItemContactMetadata itemMD = item as ItemContactMetadata;
                if (itemMD != null)
                {
                    item.ItemId = change.ItemId;
                    if (data == null)
                    {
                        itemMD.Uri = string.Empty;
                        return;
                    }

                    TransferContactMechanism cData = data as TransferContactMechanism;
                    itemMD.Uri = cData.Uri;
                    itemMD.MobileNumberUri = cData.MobileNumberUri;
                    itemMD.EmailAddressUri = cData.EmailAddressUri;
                }
            }
        }

        private void GetMetadataItemForGroup(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
            TransferGroupMechanism cData = data as TransferGroupMechanism;

            // must create
            if ((change.ChangeKind & ChangeKind.UnknownItem) == ChangeKind.UnknownItem)
            {
                item = new ItemGroupMetadata();
                ItemGroupMetadata itemMD = item as ItemGroupMetadata;
                if (itemMD != null && cData != null)
                {
                    itemMD.ItemId = change.ItemId;
                    itemMD.Uri = cData.Uri;
                }
            }
            else if (!metadataStore.TryGetItem(change.ItemId, out item))
            {
                item = new ItemGroupMetadata();
                ItemGroupMetadata itemMD = item as ItemGroupMetadata;

                if (itemMD != null)
                {
                    item.ItemId = change.ItemId;
                    if (data == null)
                    {
                        itemMD.Uri = string.Empty;
                        return;
                    }

                    if (cData != null)
                        itemMD.Uri = cData.Uri;
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion
    }
}
