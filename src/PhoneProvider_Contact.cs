/*
 * Keeps phone contacts and their groups in step with the sync framework by splitting the work
 * between shared bookkeeping and a storage-specific mediator chosen once in the constructor from
 * USEMemDB. A sync pass starts in FindLocalChanges, which empties the group caches and has the
 * mediator read group members and then the changed rows. The mediator calls back into the public
 * helpers to stamp metadata and to look up groups. LoadChangeData and ApplyChangeData pick the
 * mediator's group or contact method by the metadata's kind. On Dispose, after an uncancelled
 * sync, items written in this pass get their SUID and hash read back from the phone.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Text;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Interface.Device;
using Microsoft.Synchronization;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Phone contacts with their groups (PHONEBOOK, PB_GROUP, GROUP_MEMBERS). It is the phone contact
    /// provider (connection, agent, hashing, contact duplicate check, SUID read-back) whose reading and
    /// writing is done by a mediator: PhoneProvider_Contact_MemDB when the model uses the in-memory database,
    /// else PhoneProvider_Contact_MirrorDB. It keeps what the mediators share: the phone's groups
    /// (_groupList, by record ID), the contact-to-group rows (_matchList) and the metadata of both.
    /// </summary>
    public class PhoneProvider_Contact : PhoneContactProvider
    {
        #region Member Variables

        /// <summary>
        /// Group limits from the phone profile: the count comes from GetProfileCountInfo and the
        /// name length from GetProfileMaxLength; convertValideGroup cuts names only when the length
        /// is above 0.
        /// </summary>
        public GroupInfo _groupInfo;
        /// <summary>
        /// Phone groups seen in this pass, keyed by their record ID (not SUID); emptied at the
        /// start of each FindLocalChanges sequence 1.
        /// </summary>
        public Dictionary<int, PhoneBookGroupItem_Custom> _groupList = new Dictionary<int, PhoneBookGroupItem_Custom>();
        /// <summary>
        /// Contact-to-group pairs (PB_ID, GROUP_ID) as GROUP_MEMBERS holds them; FindGroupList and
        /// saveGroupMembers read and rebuild it.
        /// </summary>
        public List<GroupMacthItem> _matchList = new List<GroupMacthItem>();

        private PhoneProvider_Contact_Common _mediator;
        /// <summary>
        /// SUID to record ID, filled beside _groupList so FindGroupItemBySUID can go from a SUID to
        /// the cached group in two lookups.
        /// </summary>
        private Dictionary<int, int> _groupIdBySuid = new Dictionary<int, int>();

        #endregion

        #region Constructor

        public PhoneProvider_Contact(SYNC_DATASTORE datastore, Guid replicaId,
            string folderPath, string knowledgeFilePath, string metadataFilePath, string tickCountFilePath,
            IDeviceConnection connection, ActionResultHandler actionHandler, string sAccount)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath,
               connection, actionHandler, sAccount)
        {
            _groupInfo = new GroupInfo();
            _groupInfo.GroupMaxItemCount = GetProfileCountInfo((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_MEMBER_MEMU_MAXLIMIT);
            _groupInfo.GroupNameLength = GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_MEMBER_MEMU_MAXLIMIT);

            // Only one mediator is made per provider, so the storage kind cannot change during its
            // life.
            if (USEMemDB)
            {
                _mediator = new PhoneProvider_Contact_MemDB(this, OnDeviceResponse);
            }
            else
            {
                _mediator = new PhoneProvider_Contact_MirrorDB(this, OnDeviceResponse);
            }
        }

        #endregion

        #region Sync Framework

        /// <summary>
        /// Only sequence 1 is handled here; every other sequence goes to the base provider
        /// unchanged.
        /// </summary>
        protected override void FindLocalChanges(int iSequence)
        {
            if (iSequence == 1)
            {
                SetLastProcessMethodInfo("Begin : FindLocalChanges");
                // The caches are emptied first so group lookups during this pass see only what the
                // mediator reads now, not groups from an earlier pass.
                _groupList.Clear();
                _groupIdBySuid.Clear();
                _matchList.Clear();
                // Group members are read before the contacts; the cached groups and pairs are then
                // in place when the contact reads follow.
                _mediator.FindLocalChange_forGroupMembers();
                _mediator.FindLocalChanges(iSequence, (int)_tickCount);
                SetLastProcessMethodInfo("End : FindLocalChanges");
            }
            else
            {
                base.FindLocalChanges(iSequence);
            }
        }

        public override object LoadChangeData(LoadChangeContext context)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeData");
            ItemMetadata item;
            metadataStore.TryGetItem(context.ItemChange.ItemId, out item);
            // An item missing from the store or whose SUID is not an unsigned number yields null
            // rather than an error; only a tombstone throws.
            if (item == null)
            {
                return null;
            }
            if (item.IsTombstone)
            {
                throw new InvalidOperationException("Cannot load change data for a deleted item.");
            }

            uint suid;
            if (!uint.TryParse(item.Suid, out suid))
            {
                return null;
            }

            SetLastProcessMethodInfo("End : LoadChangeData");
            // Group metadata goes to the group loader; every other kind is treated as a contact.
            if (item is ItemGroupMetadata)
            {
                return _mediator.LoadChangeData_forGroup(item, suid);
            }
            return _mediator.LoadChangeData_forContact(item, suid);
        }

        public override void ApplyChangeData(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeData");
            if (item == null)
            {
                return;
            }

            TransferMechanism data = saveChangeContext.ChangeData as TransferMechanism;
            if (saveAction == SaveChangeAction.Create && data == null)
            {
                return;
            }
            // "TempHash" marks the item as written in this pass; InvalidateMetadata_withGroup
            // later replaces it with the real SUID and hash for items that qualify.
            item.Hash = "TempHash";
            item.MappedItem = true;

            // A merge starts from the phone's current copy of the contact and applies only the
            // fields the diff reports from the PC's copy.
            if (saveAction == SaveChangeAction.UpdateVersionAndMergeData)
            {
                TransferContactMechanism contact = data as TransferContactMechanism;
                if (contact == null)
                {
                    return;
                }

                PhonebookItem updatedData = GetPhonebookItem(item.Suid);
                Dictionary<string, string> diffDic = PhonebookSyncHelper.GetMergeItemSource2Target(
                    PhonebookSyncHelper.GetDataDictionary(contact.Contact), PhonebookSyncHelper.GetDataDictionary(updatedData));
                if (diffDic != null)
                {
                    GetPhonebookItemFromDiffDic(diffDic, updatedData);
                }

                // the merge fills what the phone lacks: its groups, else the PC's
                updatedData.Groups = (List<PhoneBookGroupItem>)FindGroupList(updatedData.RecordID);
                // When the phone contact is in no cached group, the PC contact's groups are used
                // instead, so a merge never drops the PC's groups onto an ungrouped phone contact.
                if (updatedData.Groups.Count == 0)
                {
                    updatedData.Groups = contact.Contact.Groups;
                }
                _mediator.ApplyChangeDataMerge_forContact(item, updatedData);
            }
            else if (((change.ChangeKind != ChangeKind.Deleted) && (saveAction != SaveChangeAction.UpdateVersionOnly) && (!item.IsTombstone)) ||
                (change.ChangeKind == ChangeKind.Update && saveAction == SaveChangeAction.Create && item.IsTombstone))
            {
                if (data == null)
                {
                    return;
                }

                // The tombstone flag is cleared before writing so the re-created item counts as
                // live from here on.
                item.IsTombstone = false;
                if (item is ItemGroupMetadata)
                {
                    _mediator.ApplyChangeDataCU_forGroup(saveAction, item, data, data.ItemData);
                }
                else
                {
                    _mediator.ApplyChangeDataCU_forContact(saveAction, item, data, data.ItemData);
                }
            }
            else if (item.IsTombstone)
            {
                if (item is ItemGroupMetadata)
                {
                    _mediator.ApplyChangeDataDelete_forGroup(item);
                }
                else
                {
                    _mediator.ApplyChangeDataDelete_forContact(item);
                }
            }

            // TotalRequestCount keeps the highest _requestCount seen across calls.
            if (_requestCount > TotalRequestCount)
            {
                TotalRequestCount = _requestCount;
            }
            SetLastProcessMethodInfo("End : ApplyChangeData");
        }

        public override void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
            TransferGroupMechanism group = data as TransferGroupMechanism;
            if (group == null)
            {
                base.GetMetadataItem(ref item, data, change);
                return;
            }

            // A group unknown to the store gets fresh ItemGroupMetadata carrying the change's id
            // and the group name as Uri; a known one is returned by TryGetItem through the ref
            // parameter.
            if ((change.ChangeKind & ChangeKind.UnknownItem) == ChangeKind.UnknownItem || !metadataStore.TryGetItem(change.ItemId, out item))
            {
                ItemGroupMetadata groupMeta = new ItemGroupMetadata();
                groupMeta.ItemId = change.ItemId;
                groupMeta.Uri = group.Uri;
                item = groupMeta;
            }
        }

        public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            ItemGroupMetadata groupMeta = item as ItemGroupMetadata;
            if (groupMeta == null)
            {
                return base.CheckDuplicate(ref item, sourceItem, out targetItem);
            }

            // a group of the same name on the phone is the same group
            targetItem = null;
            ItemMetadata duplicateItem;
            // No match when the item is already stored, has no name, no stored item has that name,
            // or the match is a contact rather than a group.
            if (metadataStore.Has(groupMeta.ItemId) || string.IsNullOrEmpty(groupMeta.Uri)
                || !metadataStore.TryGetDuplicateItem(groupMeta.Uri, out duplicateItem) || !(duplicateItem is ItemGroupMetadata))
            {
                return FirstSyncDuplicateState.NoDuplicate;
            }

            // The incoming item takes over the phone group's SUID, hash and old data, and replaces
            // it in the store, so both sides map to one phone row.
            groupMeta.Suid = duplicateItem.Suid;
            groupMeta.Hash = duplicateItem.Hash;
            groupMeta.MappedItem = true;
            groupMeta.ItemOldData = ((ItemGroupMetadata)duplicateItem).ItemOldData;
            metadataStore.ChangeItemInfo(duplicateItem, groupMeta);
            AddedCount++;
            return FirstSyncDuplicateState.TotallySame;
        }

        #endregion

        #region Called by the mediators

        public string getTableName(SYNC_TABLES table)
        {
            // Any table other than GROUP and GROUP_MEMBERS maps to PHONEBOOK.
            switch (table)
            {
                case SYNC_TABLES.GROUP:
                    return "PB_GROUP";
                case SYNC_TABLES.GROUP_MEMBERS:
                    return "GROUP_MEMBERS";
                default:
                    return "PHONEBOOK";
            }
        }

        /// <summary>The contact's hash, with the names of its groups when it is in any.</summary>
        public string GetHashString_withGroup(object value, string recordID)
        {
            // value must be a MemDBRecord or an OleDbDataReader; anything else fails the cast. For
            // a contact in "Family" and "Work" the result is HashString(hash + "Family;Work;");
            // with no groups the row hash is returned as is.
            string hash = value is MemDBRecord ? GetHashString((MemDBRecord)value) : GetHashString((OleDbDataReader)value);
            StringBuilder names = new StringBuilder();
            foreach (PhoneBookGroupItem group in (List<PhoneBookGroupItem>)FindGroupList(int.Parse(recordID)))
            {
                names.Append(group.GroupName).Append(';');
            }
            return names.Length == 0 ? hash : HashString(hash + names.ToString());
        }

        public void setInsertMeta_forContact(string suid, string uri, string mobile, string email, DateTime lastModified, string hash, PhonebookItem oldData)
        {
            ItemContactMetadata item = new ItemContactMetadata();
            item.Uri = uri;
            item.MobileNumberUri = mobile;
            item.EmailAddressUri = email;
            item.IsTombstone = false;
            // Each new item gets a fresh global id, and its creation and change versions are both
            // the current tick count.
            item.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
            item.CreationVersion = new SyncVersion(0, _tickCount);
            item.ChangeVersion = item.CreationVersion;
            item.LastWriteTimeUtc = lastModified;
            item.Hash = hash;
            item.Suid = suid;
            item.ItemOldData = oldData;
            metadataStore.SetItemInfo(item);
        }

        public void setUpdateMeta(SYNC_TABLES table, string suid, DateTime lastModified, string hash)
        {
            // Nothing happens when the table has no metadata for that SUID.
            ItemMetadata item = FindMeta(table, suid);
            if (item == null)
            {
                return;
            }
            item.ChangeVersion = new SyncVersion(0, _tickCount);
            item.LastWriteTimeUtc = lastModified;
            item.Hash = hash;
            metadataStore.SetItemInfo(item);
        }

        /// <summary>Marks deleted every item of the table whose SUID the phone no longer has.</summary>
        public void setDeleteMeta(SYNC_TABLES table, List<string> presentSuids)
        {
            List<string> gone = new List<string>();
            // SUIDs are collected first and tombstoned afterwards, so the store is not changed
            // while it is being enumerated.
            foreach (ItemMetadata item in metadataStore)
            {
                // Group metadata is matched only for the GROUP table and contact metadata for any
                // other; a null list marks every live item of that kind deleted. With presentSuids
                // {"3","5"}, live items "3", "4" and "5" leave only "4" tombstoned.
                if (!item.IsTombstone && (item is ItemGroupMetadata) == (table == SYNC_TABLES.GROUP)
                    && (presentSuids == null || !presentSuids.Contains(item.Suid)))
                {
                    gone.Add(item.Suid);
                }
            }
            foreach (string suid in gone)
            {
                setDeleteMeta(table, suid);
            }
        }

        public void setDeleteMeta(SYNC_TABLES table, string suid)
        {
            ItemMetadata item = FindMeta(table, suid);
            if (item == null)
            {
                return;
            }
            item.IsTombstone = true;
            item.ChangeVersion = new SyncVersion(0, _tickCount);
            metadataStore.SetItemInfo(item);
        }

        /// <summary>Remembers a phone group and stamps its metadata as new or changed (by its hash).</summary>
        public void FindLocalChangeCommon_forGroup(string suid, string uri, string hash, string recordId, object readerOrRecord)
        {
            // The group read from the row is renamed to uri, so the cache holds the name the
            // metadata uses.
            PhoneBookGroupItem group = readerOrRecord is MemDBRecord
                ? _sqlBuilder.GetGroup((MemDBRecord)readerOrRecord) : _sqlBuilder.GetGroup((OleDbDataReader)readerOrRecord);
            group.GroupName = uri;
            PhoneBookGroupItem_Custom custom = new PhoneBookGroupItem_Custom();
            custom.GroupItem = group;
            custom.OriginalName = uri;
            int id = int.Parse(recordId);
            _groupList[id] = custom;
            int iSuid;
            if (int.TryParse(suid, out iSuid))
            {
                _groupIdBySuid[iSuid] = id;
            }
            // The first entry for a name is kept; later groups with the same name do not replace
            // it.
            if (!_dicChangedGroupNameForPhone.ContainsKey(uri))
            {
                _dicChangedGroupNameForPhone.Add(uri, uri);
            }

            ItemMetadata existing = FindMeta(SYNC_TABLES.GROUP, suid);
            ItemGroupMetadata item = existing as ItemGroupMetadata;
            if (item == null)
            {
                item = new ItemGroupMetadata();
                item.IsTombstone = false;
                item.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
                item.CreationVersion = new SyncVersion(0, _tickCount);
                item.Suid = suid;
            }
            else if (item.Hash == hash)
            {
                return;
            }
            item.ChangeVersion = new SyncVersion(0, _tickCount);
            item.LastWriteTimeUtc = DateTime.Now;
            item.Hash = hash;
            item.Uri = uri;
            item.ItemOldData = group;
            metadataStore.SetItemInfo(item);
        }

        /// <summary>The groups (List&lt;PhoneBookGroupItem&gt;) of the contact with this record ID.</summary>
        public object FindGroupList(int recordId)
        {
            List<PhoneBookGroupItem> groups = new List<PhoneBookGroupItem>();
            // Pairs whose group is not in _groupList are skipped, so a member row pointing at an
            // unread group adds nothing. The list is returned as object; callers cast it to
            // List<PhoneBookGroupItem>.
            foreach (GroupMacthItem match in _matchList)
            {
                PhoneBookGroupItem_Custom group;
                if (match.PB_ID == recordId && _groupList.TryGetValue(match.GROUP_ID, out group))
                {
                    groups.Add(group.GroupItem);
                }
            }
            return groups;
        }

        /// <summary>Gives each of the contact's groups the record ID of the phone group of that name (0: none).</summary>
        public void FindGroupList(PhonebookItem item)
        {
            foreach (PhoneBookGroupItem group in item.Groups)
            {
                group.RecordID = 0;
                // A group matches by phone name or display name; when several phone groups match,
                // the last one visited wins.
                foreach (PhoneBookGroupItem_Custom phoneGroup in _groupList.Values)
                {
                    if (phoneGroup.GroupItem.GroupName == group.GroupName || phoneGroup.GroupItem.DisplayGroupName == group.GroupName)
                    {
                        group.RecordID = phoneGroup.GroupItem.RecordID;
                    }
                }
            }
        }

        /// <summary>Makes the contact's groups its rows of GROUP_MEMBERS (the table is written anew).</summary>
        public void saveGroupMembers(PhonebookItem item)
        {
            // Skipped when the model has no group support or the contact has no phone record yet.
            if (!SupportGroup || item.RecordID <= 0)
            {
                return;
            }

            // The contact's old pairs are dropped and only groups with a record ID above 0 are
            // added back, so names FindGroupList(item) could not resolve are left out.
            _matchList.RemoveAll(match => match.PB_ID == item.RecordID);
            foreach (PhoneBookGroupItem group in item.Groups)
            {
                if (group.RecordID > 0)
                {
                    GroupMacthItem match = new GroupMacthItem();
                    match.PB_ID = item.RecordID;
                    match.GROUP_ID = group.RecordID;
                    _matchList.Add(match);
                }
            }

            // The mediator is reset and then given every pair of every contact, not just this
            // contact's.
            _mediator.initGroupMemebers();
            foreach (GroupMacthItem match in _matchList)
            {
                _mediator.saveGroupMembers(match);
            }
        }

        /// <summary>
        /// A PC group written onto an existing phone group: a read-only phone group (the phone's own, e.g.
        /// "Family") keeps its name and attribute and shows the PC's name; a name is cut to the phone's length.
        /// </summary>
        public void convertValideGroup(PhoneBookGroupItem group, int suid)
        {
            PhoneBookGroupItem current = FindGroupItemBySUID(suid);
            // Example: PC group "Relatives" written onto read-only phone group "Family" keeps
            // GroupName "Family" and READ_ONLY, and shows "Relatives".
            if (current != null && current.Attribute == "READ_ONLY")
            {
                group.DisplayGroupName = group.GroupName;
                group.GroupName = current.GroupName;
                group.Attribute = current.Attribute;
            }
            // The cut applies after the read-only swap; with a limit of 10, "Colleagues Abroad"
            // becomes "Colleagues".
            if (_groupInfo.GroupNameLength > 0 && group.GroupName.Length > _groupInfo.GroupNameLength)
            {
                group.GroupName = group.GroupName.Substring(0, _groupInfo.GroupNameLength);
            }
        }

        public PhoneBookGroupItem FindGroupItemBySUID(int suid)
        {
            int id;
            PhoneBookGroupItem_Custom group;
            // Only groups cached by FindLocalChangeCommon_forGroup in this pass are found; any
            // other SUID gives null.
            if (_groupIdBySuid.TryGetValue(suid, out id) && _groupList.TryGetValue(id, out group))
            {
                return group.GroupItem;
            }
            return null;
        }

        #endregion

        #region Private Methods

        private ItemMetadata FindMeta(SYNC_TABLES table, string suid)
        {
            ItemMetadata item;
            // GROUP uses the group lookup; every other table uses the contact lookup.
            if (table == SYNC_TABLES.GROUP)
            {
                metadataStore.TryGetItemGroup(suid, out item);
            }
            else
            {
                metadataStore.TryGetItemContact(suid, out item);
            }
            return item;
        }

        /// <summary>
        /// Items put on the phone in this sync: their SUID and hash from the row the phone answered, a group's
        /// from PB_GROUP, a contact's with its groups (PhoneProvider's read-back would read groups from PHONEBOOK
        /// and hash contacts without their groups).
        /// </summary>
        private void InvalidateMetadata_withGroup()
        {
            foreach (ItemMetadata item in metadataStore.Data)
            {
                uint id;
                bool isGroup = item is ItemGroupMetadata;
                // Skipped: items already holding a real SUID and hash, tombstones, items without a
                // numeric InsertID, and contacts when the model supports last modification times.
                if ((item.Suid != UnknownUri && item.Hash != "TempHash") || item.IsTombstone || !uint.TryParse(item.InsertID, out id) || (!isGroup && SupportLastModificationTime))
                {
                    continue;
                }

                string table = isGroup ? "PB_GROUP" : "PHONEBOOK";
                if (USEMemDB)
                {
                    // With the in-memory database the record is fetched by InsertID; a missing
                    // record or SUID field leaves the item as it was.
                    MemDBRecord record = _dataProvider.GetMemDBTable(table).GetRecord(id);
                    if (record != null && record.GetField("SUID") != null)
                    {
                        item.Suid = record.GetField("SUID").ToString();
                        item.Hash = isGroup ? GetHashString(record) : GetHashString_withGroup(record, id.ToString());
                    }
                    continue;
                }

                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    // The row is selected by the numeric InsertID; only the first row is read and
                    // an empty SUID leaves the item unchanged.
                    OleDbCommand command = new OleDbCommand("SELECT * FROM " + table + " WHERE ID = " + id, connection);
                    connection.Open();
                    OleDbDataReader reader = command.ExecuteReader();
                    if (reader.Read() && !string.IsNullOrEmpty(reader["SUID"].ToString()))
                    {
                        item.Suid = reader["SUID"].ToString();
                        item.Hash = isGroup ? GetHashString(reader) : GetHashString_withGroup(reader, id.ToString());
                    }
                    reader.Close();
                }
            }
        }

        #endregion

        #region IDisposable Members

        public override void Dispose()
        {
            // Read-back runs only after a sync that was not cancelled and only while the metadata
            // store and data provider exist, and it runs before base.Dispose.
            if (IsSyncCancel == false && metadataStore != null && _dataProvider != null)
            {
                InvalidateMetadata_withGroup();
            }
            base.Dispose();
        }

        #endregion
    }
}
