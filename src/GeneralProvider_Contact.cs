/*
 * Keeps Microsoft Sync Framework metadata for phonebook contacts and groups, one record per string
 * suid, and routes the framework's provider callbacks to contact- or group-specific virtual hooks.
 * setInsertMeta, setInsertMeta_Group, setUpdateMeta and setDeleteMeta write records into
 * metadataStore, and each stamps the current _tickCount as its version with replica key 0.
 * GetMetadataItem, LoadChangeData, ApplyChangeData and CheckDuplicate look at whether the metadata
 * is an ItemContactMetadata or an ItemGroupMetadata and call the matching _forContact or _forGroup
 * method. Those hooks do nothing or return null, false or NoDuplicate here. LoadChangeData also
 * limits how many newly inserted items go out, using PhonePrevItemCount, PhoneRealAddedCount and
 * PhoneMaxItemCount.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Microsoft.Synchronization.Files;
using Evvinor.Interface.MainUI;
using Microsoft.Synchronization;
using Evvinor.Common.Util;
using Microsoft.Synchronization.MetadataStorage;
using Evvinor.Interface.Sync;
using Evvinor.Interface.Multimedia;
using Evvinor.Common.Locale;
using Evvinor.Common.Logger;
using Evvinor.Common.Pims.Evretec;

#pragma warning disable 0169

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Abstract because every per-type hook below is an empty default that a derived provider
    /// overrides with the real device work.
    /// </summary>
    public abstract class GeneralProvider_Contact : GeneralProvider, IDisposable
    {
        public GeneralProvider_Contact()
        {
        }

        public GeneralProvider_Contact(SYNC_DATASTORE datastore, Guid replicaId, string folderPath, string knowledgeFilePath, string metadataFilePath, string tickCountFilePath, IDeviceConnection connection)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
        {
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Empty hook for finding local contact changes; iSequence is passed on as the seq value
        /// that callProgressEvent reports.
        /// </summary>
        public virtual void FindLocalChange_forContact(int iSequence) { }

        /// <summary>
        /// Wraps the three counters in a ProgressEventArgs and raises it through
        /// CallFindLocalChangeEvent, so overrides can report progress without building event
        /// arguments themselves.
        /// </summary>
        public void callProgressEvent(int current, int total, int seq)
        {
            ProgressEventArgs args = new ProgressEventArgs(current, total, seq);
            CallFindLocalChangeEvent(args);
        }

        /// <summary>
        /// Empty hook for finding group changes; iCurrent is passed by ref so an override can
        /// advance a progress counter it shares with the caller.
        /// </summary>
        public virtual void FindLocalChange_forGroup
            (int iSequence, int iTotal, ref int iCurrent, object obj) { }

        /// <summary>
        /// Gets the hash table.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public Dictionary<string, object> getHashTable(SYNC_TABLES type)
        {
            // Result maps suid to metadata object for live items only, and setDeleteMeta uses it
            // as the set of records that might need tombstoning.
            Dictionary<string, object> hashTable = new Dictionary<string, object>();

            // The whole store is walked on each call, so the cost grows with the number of
            // contacts and groups together.
            foreach (ItemMetadata md in metadataStore)
            {
                if (!md.IsTombstone)
                {
                    // Only T_CONTACTS and T_GROUPS filter by metadata class; any other table value
                    // lets every non-tombstone item through.
                    if (type == SYNC_TABLES.T_CONTACTS)
                    {
                        if (!(md is ItemContactMetadata))
                            continue;
                    }
                    else if (type == SYNC_TABLES.T_GROUPS)
                    {
                        if (!(md is ItemGroupMetadata))
                            continue;
                    }

                    // If two live items share a suid, the first one met in the store is kept and
                    // later ones are dropped without notice.
                    if (!hashTable.ContainsKey(md.Suid))
                    {
                        hashTable.Add(md.Suid, md);
                    }
                }
            }
            return hashTable;
        }

        /// <summary>
        /// Sets the insert meta.
        /// </summary>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="lastModified">The last modified.</param>
        public void setInsertMeta(string suid, string keyName, string keyPhone, string keyEmail, DateTime lastModified)
        {
            // The record is filed under three key values (name, phone and email) besides the suid
            // that getHashTable and setDeleteMeta key on.
            ItemContactMetadata item = new ItemContactMetadata();

            item.Uri = keyName;
            item.MobileNumberUri = keyPhone;
            item.EmailAddressUri = keyEmail;
            item.IsTombstone = false;

            // Every insert gets a fresh global id (prefix 0 plus a new Guid), so calling this
            // twice for one suid creates two separate sync items.
            item.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
            item.CreationVersion = new SyncVersion(0, _tickCount);
            // Setting ChangeVersion equal to CreationVersion marks the item as created but never
            // updated, which is the exact pattern LoadChangeData checks before counting it against
            // the phone's capacity.
            item.ChangeVersion = item.CreationVersion;
            item.LastWriteTimeUtc = lastModified;
            item.Suid = suid;

            // SetItemInfo writes the record into the store, so it only reaches the framework
            // through metadataStore.
            metadataStore.SetItemInfo(item);
			
			DebugPrint(string.Format("setInsertMeta name='{0}'", keyName), SYNC_TYPE.common);

            SetLastProcessMethodInfo("End : setInsertMeta");
        }

		/// <summary>
		/// Group version of setInsertMeta: same id and version stamping, but with only the name
		/// kept as Uri.
		/// </summary>
		public void setInsertMeta_Group(string suid, string keyName, DateTime lastModified)
        {
            ItemGroupMetadata item = new ItemGroupMetadata();

            item.Uri = keyName;
            item.IsTombstone = false;

            item.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
            item.CreationVersion = new SyncVersion(0, _tickCount);
            item.ChangeVersion = item.CreationVersion;
            item.LastWriteTimeUtc = lastModified;
            item.Suid = suid;

            metadataStore.SetItemInfo(item);

			DebugPrint(string.Format("setInsertMeta_Group name='{0}'", keyName), SYNC_TYPE.common);

            SetLastProcessMethodInfo("End : setInsertMeta_Group");
        }

        /// <summary>
        /// Sets the update meta.
        /// </summary>
        /// <param name="suid">The suid.</param>
        /// <param name="lastModified">The last modified.</param>
        public void setUpdateMeta(SYNC_TABLES type, string suid, DateTime lastModified, bool noCheck)
        {
            // Any table other than contacts or groups leaves item null, so the method returns
            // without doing anything.
            ItemMetadata item = null;
            if (type == SYNC_TABLES.T_CONTACTS)
            {
                metadataStore.TryGetItemContact(suid, out item);
            } else if (type == SYNC_TABLES.T_GROUPS)
            {
                metadataStore.TryGetItemGroup(suid, out item);
            }

            if (item == null)
            {
                return;
            }

            DebugPrint(string.Format("noCheck = {0}", noCheck.ToString()), SYNC_TYPE.common);
            // noCheck true skips the timestamp tests below, so the record is always re-versioned.
            bool changed = true;
            if (!noCheck)
            {
                // An incoming time equal to or older than the stored one counts as no change.
                if (DateTime.Compare(lastModified, item.LastWriteTimeUtc) <= 0)
                {
                    changed = false;
                }
				
				// A newer time in the same minute whose seconds differ by at most 5 also counts as
				// no change; for example stored 10:15:30 and incoming 10:15:34 leaves changed
				// false, while 10:15:36 sets it true.
				if (lastModified.Year == item.LastWriteTimeUtc.Year
					&& lastModified.Month == item.LastWriteTimeUtc.Month
                    && lastModified.Day == item.LastWriteTimeUtc.Day
                    && lastModified.Hour == item.LastWriteTimeUtc.Hour
                    && lastModified.Minute == item.LastWriteTimeUtc.Minute
                    && ((lastModified.Second - item.LastWriteTimeUtc.Second) >= -5
                    && (lastModified.Second - item.LastWriteTimeUtc.Second) <= 5))
                {
                    changed = false;
                }
            }

            string printTxt = "";
            if (item is ItemContactMetadata)
            {
                printTxt = ((ItemContactMetadata)item).Uri;
            }
            else
            {
                printTxt = ((ItemGroupMetadata)item).Uri;
            }

            DebugPrint(string.Format("setUpdateMeta updated={0}, name='{1}', pc='{2}', server='{3}'"
                , changed.ToString(), printTxt, item.LastWriteTimeUtc.ToString(), lastModified.ToString())
                , SYNC_TYPE.common);
            // A suid listed in lstFirstCustomSyncSuid is re-versioned even when the timestamps say
            // unchanged, so it is sent again.
            if (changed
                || (lstFirstCustomSyncSuid.Count > 0 && lstFirstCustomSyncSuid.Exists(delegate(string value) { return value == suid; })))
            {
                // Moving ChangeVersion to the current tick makes it differ from CreationVersion
                // whenever the tick has advanced since the insert, so LoadChangeData no longer
                // treats the item as a fresh insert.
                item.ChangeVersion = new SyncVersion(0, _tickCount);
                item.LastWriteTimeUtc = lastModified;
                metadataStore.SetItemInfo(item);
            }

            SetLastProcessMethodInfo("End : setUpdateMeta");
        }

        /// <summary>
        /// Sets the delete meta.
        /// </summary>
        /// <param name="currentRecordId">The current record ids.</param>
        public void setDeleteMeta(SYNC_TABLES type, List<string> currentRecordId)
        {
            // Returns quietly when no store is open, before getHashTable would walk it.
            if (metadataStore == null) return;

            // currentRecordId holds the suids still present on the source, so every live record of
            // this type missing from it is deleted.
            Dictionary<string, object> hashTable = this.getHashTable(type);

            List<string> lstDeleteId = null;
            // Example: live suids A, B and C with currentRecordId [A, C] gives lstDeleteId [B]. A
            // null or empty currentRecordId marks every live record of the type for deletion.
            foreach (KeyValuePair<string, object> kv in hashTable)
            {
                if (currentRecordId != null && currentRecordId.Count > 0 && currentRecordId.Contains(kv.Key))
                {
                    continue;
                }
                if (lstDeleteId == null)
                {
                    lstDeleteId = new List<string>();
                }

                lstDeleteId.Add(kv.Key);
            }

            // The ids are gathered first and tombstoned afterwards, each through the single-suid
            // overload.
            if (lstDeleteId != null && lstDeleteId.Count > 0)
            {
                foreach (string suid in lstDeleteId)
                {
                    setDeleteMeta(type, suid);
                }
            }

            SetLastProcessMethodInfo("End : setDeleteMeta");
        }

        /// <summary>
        /// Tombstones one record by suid; unknown suids and tables other than contacts or groups
        /// are ignored.
        /// </summary>
        public void setDeleteMeta(SYNC_TABLES type, string suid)
        {
            ItemMetadata item = null;
            if (type == SYNC_TABLES.T_CONTACTS)
            {
                metadataStore.TryGetItemContact(suid, out item);
            }
            else if (type == SYNC_TABLES.T_GROUPS)
            {
                metadataStore.TryGetItemGroup(suid, out item);
            }

            if (item == null)
            {
                return;
            }

            // Deleting an already-deleted record is a no-op, so its ChangeVersion is not bumped a
            // second time.
            if (item.IsTombstone)
            {
                return;
            }

            // The record stays in the store as a tombstone with a new version, so the deletion can
            // be sent as a change.
            item.IsTombstone = true;
            item.ChangeVersion = new SyncVersion(0, _tickCount);

            metadataStore.SetItemInfo(item);

            string printTxt = "";
            if (item is ItemContactMetadata)
            {
                printTxt = ((ItemContactMetadata)item).Uri;
            }
            else
            {
                printTxt = ((ItemGroupMetadata)item).Uri;
            }

            DebugPrint(string.Format("setDeleteMeta name='{0}'", printTxt), SYNC_TYPE.common);

            SetLastProcessMethodInfo("End : setDeleteMeta");
        }

        /// <summary>
        /// Gets the metadata item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="data">The data.</param>
        /// <param name="change">The change.</param>
        public override void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
            // Resolves the local metadata for an incoming change. The kind of TransferMechanism
            // decides whether a contact or a group record is made, and a null data falls back to
            // contact.
            SetLastProcessMethodInfo("Begin : GetMetadataItem");

            // With no transfer data, a delete only looks up the existing record; an insert or
            // update for an unknown id gets a blank contact record with an empty Uri.
            if (data == null)
            {
                // ChangeKind is a flag set, so the Deleted bit is tested with a mask, not with
                // equality.
                if ((change.ChangeKind & Microsoft.Synchronization.ChangeKind.Deleted) == Microsoft.Synchronization.ChangeKind.Deleted)
                {
                    metadataStore.TryGetItem(change.ItemId, out item);
                }
                else if (!metadataStore.TryGetItem(change.ItemId, out item))
                {
                    item = new ItemContactMetadata();
                    ItemContactMetadata contactMetaData = item as ItemContactMetadata;
                    if (contactMetaData != null)
                    {
                        item.ItemId = change.ItemId;
                        contactMetaData.Uri = string.Empty;
                    }
                }
            }
            else if (data is TransferContactMechanism)
            {
                TransferContactMechanism mechaninsm = data as TransferContactMechanism;
                
                // For a delete, a new record is built from the transferred name, phone and email
                // values instead of being read from the store.
                if ((change.ChangeKind & Microsoft.Synchronization.ChangeKind.Deleted) == Microsoft.Synchronization.ChangeKind.Deleted)
                {
                    item = new ItemContactMetadata();
                    ItemContactMetadata contactMetaData = item as ItemContactMetadata;
                    if (contactMetaData != null && mechaninsm != null)
                    {
                        contactMetaData.ItemId = change.ItemId;
                        contactMetaData.Uri = mechaninsm.Uri;
                        contactMetaData.MobileNumberUri = mechaninsm.MobileNumberUri;
                        contactMetaData.EmailAddressUri = mechaninsm.EmailAddressUri;
                    }
                }
                else if (!metadataStore.TryGetItem(change.ItemId, out item))
                {
                    // Unknown id on insert or update: a new contact record takes the change's
                    // ItemId and the transferred key fields; a known id keeps the stored record as
                    // is.
                    item = new ItemContactMetadata();
                    ItemContactMetadata contactMetaData = item as ItemContactMetadata;
                    if (contactMetaData != null)
                    {
                        item.ItemId = change.ItemId;

                        if (mechaninsm != null)
                        {
                            contactMetaData.Uri = mechaninsm.Uri;
                            contactMetaData.MobileNumberUri = mechaninsm.MobileNumberUri;
                            contactMetaData.EmailAddressUri = mechaninsm.EmailAddressUri;
                        }
                    }
                }
            }
            else if (data is TransferGroupMechanism)
            {
                // Same rules as the contact branch, but only the name is carried over as Uri. If
                // data matches none of the three cases, item is left as passed in.
                TransferGroupMechanism mechaninsm = data as TransferGroupMechanism;

                if ((change.ChangeKind & Microsoft.Synchronization.ChangeKind.Deleted) == Microsoft.Synchronization.ChangeKind.Deleted)
                {
                    item = new ItemGroupMetadata();
                    ItemGroupMetadata groupMetaData = item as ItemGroupMetadata;
                    if (groupMetaData != null)
                    {
                        groupMetaData.ItemId = change.ItemId;
                        groupMetaData.Uri = mechaninsm.Uri;
                    }
                }
                else if (!metadataStore.TryGetItem(change.ItemId, out item))
                {
                    item = new ItemGroupMetadata();
                    ItemGroupMetadata groupMetaData = item as ItemGroupMetadata;
                    if (groupMetaData != null)
                    {
                        item.ItemId = change.ItemId;
                        groupMetaData.Uri = mechaninsm.Uri;
                    }
                }
            }

            SetLastProcessMethodInfo("End : GetMetadataItem");
        }

        /// <summary>
        /// Loads the change data.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public override object LoadChangeData(LoadChangeContext context)
        {
            // Builds the payload for one outgoing change after checking capacity and tombstone
            // state, then hands it to the contact or group hook.
            SetLastProcessMethodInfo("Begin : LoadChangeData");

            //불필요하게 많은 통신이 발생하는 부분을 차단하기 위함.(Address, VCARD)
            if (context.ItemChange.ChangeKind == ChangeKind.Update
                && context.ItemChange.ChangeVersion.ReplicaKey == context.ItemChange.CreationVersion.ReplicaKey
                && context.ItemChange.ChangeVersion.TickCount == context.ItemChange.CreationVersion.TickCount)
            {
                // The outer test matches an update whose change and creation versions are
                // identical, as setInsertMeta produces. For example with 98 items already on the
                // phone, 2 added this run and a maximum of 100, 98 + 2 >= 100 removes the item
                // from the store and returns null; with 1 added it is counted and loaded.
                if (PhonePrevItemCount + PhoneRealAddedCount >= PhoneMaxItemCount)
                {
                    // Deleting the record means the item is not on record as synced and can be
                    // picked up as a new insert later.
                    metadataStore.DeleteItem(context.ItemChange.ItemId);
                    return null;
                }
                else
                {
                    PhoneRealAddedCount++;
                }
            }

            DebugPrint("Enter LoadChangeData Function...", SYNC_TYPE.common);

            ItemMetadata metadata = null;
            // An id missing from the store yields null without an exception.
            metadataStore.TryGetItem(context.ItemChange.ItemId, out metadata);
            if (metadata == null)
            {
                return null;
            }
            
            // Tombstones have no data to send, so asking for one is treated as an error.
            if (metadata.IsTombstone)
            {
                throw new InvalidOperationException("Cannot load change data for a deleted item.");
            }

            Object item = null;

            // Contact and group metadata return straight from their hook; only other metadata
            // types reach the log lines below and return null.
            if (metadata is ItemContactMetadata)
            {
                return LoadChangeData_forContact(metadata);
            }
            else if (metadata is ItemGroupMetadata)
            {
                return LoadChangeData_forGroup(metadata);
            }

            DebugPrint("Leave LoadChangeData Function...", SYNC_TYPE.common);

            SetLastProcessMethodInfo("End : LoadChangeData");

            return item;
        }

        /// <summary>
        /// Default contact payload is null; overrides build the object to send from the stored
        /// metadata.
        /// </summary>
        public virtual object LoadChangeData_forContact(ItemMetadata item)
        {
            return null;
        }

        /// <summary>
        /// Default group payload is null, the same as the contact hook.
        /// </summary>
        public virtual object LoadChangeData_forGroup(ItemMetadata item)
        {
            return null;
        }

        /// <summary>
        /// Applies the change data.
        /// </summary>
        /// <param name="saveAction">The save action.</param>
        /// <param name="saveChangeContext">The save change context.</param>
        public override void ApplyChangeData(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
            // Passes the framework's save request to the hook for the metadata's type; other
            // metadata types are logged and ignored.
            DebugPrint("Enter ApplyChangeData Function...", SYNC_TYPE.common);

            SetLastProcessMethodInfo("Begin : ApplyChangeData");
            
            if (item is ItemContactMetadata)
            {
                ApplyChangeData_forContact(saveAction, change, item, saveChangeContext);
            }
            else if (item is ItemGroupMetadata)
            {
                ApplyChangeData_forGroup(saveAction, change, item, saveChangeContext);
            }
            
            DebugPrint("Leave ApplyChangeData Function...", SYNC_TYPE.common);

            SetLastProcessMethodInfo("End : ApplyChangeData");
        }

        /// <summary>
        /// Empty hooks: this base class applies nothing to the device.
        /// </summary>
        public virtual void ApplyChangeData_forContact(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext) { }

        public virtual void ApplyChangeData_forGroup(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext) { }

        /// <summary>
        /// Checks the duplicate.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="sourceItem">The source item.</param>
        /// <param name="targetItem">The target item.</param>
        /// <returns></returns>
        public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            // targetItem is cleared first so an out value is set even when neither hook runs.
            targetItem = null;

            // Only contact and group metadata are checked for first-sync duplicates; anything else
            // is reported as NoDuplicate.
            if (item is ItemContactMetadata)
            {
                return CheckDuplicate_forContact(ref item, sourceItem, out targetItem);
            }
            else if (item is ItemGroupMetadata)
            {
                return CheckDuplicate_forGroup(ref item, sourceItem, out targetItem);
            }
            
            return FirstSyncDuplicateState.NoDuplicate;
        }

        /// <summary>
        /// Default hook finds no duplicate, so first-sync items are treated as new.
        /// </summary>
        public virtual FirstSyncDuplicateState CheckDuplicate_forContact(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            targetItem = null;
            return FirstSyncDuplicateState.NoDuplicate;
        }

        public virtual FirstSyncDuplicateState CheckDuplicate_forGroup(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            targetItem = null;
            return FirstSyncDuplicateState.NoDuplicate;
        }

        /// <summary>
        /// Conversion hooks between the target's objects and PhonebookItem or PhoneBookGroupItem;
        /// defaults return null or false.
        /// </summary>
        public virtual PhonebookItem targetContact2kies(Object obj)
        {
            return null;
        }

        public virtual Boolean evvinorContact2target(Object obj1, Object obj2)
        {
            return false;
        }

        public virtual PhoneBookGroupItem targetGroup2kies(Object obj)
        {
            return null;
        }

        public virtual Boolean evvinorGroup2target(Object obj1, Object obj2)
        {
            return false;
        }
    }
}
