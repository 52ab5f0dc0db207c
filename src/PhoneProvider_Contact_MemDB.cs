/*
 * Synchronizes phonebook contacts, phonebook groups and their membership map between the sync
 * framework's metadata and the in-memory device tables reached through getProvider().
 * FindLocalChanges scans the group table first and then the contact table. It decides each
 * record's state from a last-modified field or a hash, reports inserts, updates and the set of
 * seen SUIDs through getParent(), and advances one shared progress counter across both scans. The
 * ApplyChangeData methods write incoming changes through getSqlBuilder(), resolve device record
 * IDs from the cache or the table LUID, and then send each action at once or queue it. Contact
 * actions go to phoneActionBuffer and group actions to phoneActionBuffer2nd.
 */
#region Using...

using System;
using System.Collections.Generic;
using System.Linq;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Microsoft.Synchronization;
using common = Evvinor.Common.DeviceServiceLib.DeviceDataService;
using data = Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using sec = Evvinor.Common.DeviceServiceLib.DeviceDataService.Security;

#endregion
namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Limits on group support for the phone. Only GroupMaxItemCount is read in this file.
    /// </summary>
    public class GroupInfo
    {
        /// <summary>
        /// Read in ApplyChangeDataCU_forGroup: a Create is dropped without error once
        /// getParent()._groupList already holds this many entries.
        /// </summary>
        public int GroupMaxItemCount { get; set; }  //maximum count of supported groups
        public bool MultiGroup { get; set; }        // multiple group (one contact can have more than one group)
        public int MultiGroupMaxCount { get; set; } // maximum of group count of one contact.
        public int GroupNameLength { get; set; }    // maximum length of group name
    }
    //-----------------------------------------------------------------------
    public class PhoneProvider_Contact_MemDB : PhoneProvider_Contact_Common
    {


        /// <summary>
        /// Walks every group record and reports each one that passes checkCondition to
        /// FindLocalChangeCommon_forGroup. iCurrent is passed by ref so the contact scan in
        /// FindLocalChanges continues the same progress count against the combined iTotal.
        /// </summary>
        private void FindLocalChange_forGroup(int iSequence, ref int iCurrent, int iTotal ) {
            if (!_supportGroup)
                return;
            // Emptied before the group pass, so the IsGroupNameChanged checks made later in the
            // contact scan of the same run only see entries added during this run.
            getParent()._dicChangedGroupNameForPhone.Clear();

            DebugPrint("FindLocalChange_forGroup");
            // Despite its name, this collects every SUID that passed checkCondition. It stays null
            // when none did, and is handed to setDeleteMeta after the loop.
            List<string> deleteSUID = null;
            List<string> deleteReadOnlySUIDs = null; // API DB structure is far from perfect in getting deleted groups
            if (getParent()._groupList == null)
                getParent()._groupList = new Dictionary<int, PhoneBookGroupItem_Custom>();

            MemDBTable table = getProvider().GetMemDBTable(getTableName(SYNC_TABLES.PHONEBOOK_GROUP));
            MemDBRecord rs = table.LoadFirstRecord();

            while (rs != null) {
                // On cancel the loop stops and the SUIDs gathered so far are still passed to
                // setDeleteMeta.
                if (getSyncCancel())
                    break;
                if (!checkCondition(rs, ref deleteReadOnlySUIDs)) {
                    rs = table.LoadNextRecord();
                    continue;
                }
                string suid = rs.GetField("SUID").ToString();
                if (deleteSUID == null)
                    deleteSUID = new List<string>();
                deleteSUID.Add(suid);

                string groupName = string.Empty;
                // For Outlook contact sync, a READ_ONLY group with a non-empty DISPLAY_NAME is
                // reported under that display name. Every other group uses NAME.
                if (getParent()._enSyncType == SYNC_TYPE.Outlook_Contact && rs.GetField("ATTRIBUTE").ToString().Equals("READ_ONLY") && !string.IsNullOrEmpty(rs.GetField("DISPLAY_NAME").ToString()))
                {
                    groupName = rs.GetField("DISPLAY_NAME").ToString();
                }
                else
                {
                    groupName = rs.GetField("NAME").ToString();
                }
                string hashstring = GetHashString(rs);
                getParent().FindLocalChangeCommon_forGroup(suid, groupName, hashstring, rs.GetField("ID").ToString(), rs);

                iCurrent++;
                callProgressEvent(iCurrent, iTotal, iSequence);
                rs = table.LoadNextRecord();
            }
            getParent().setDeleteMeta(SYNC_TABLES.PHONEBOOK_GROUP, deleteSUID);
        }

        /// <summary>
        /// Copies every row of the membership map table into getParent()._matchList without
        /// clearing that list first. A row missing ID, PB_ID or GROUP_ID is skipped. A non-empty
        /// value that is not an integer makes int.Parse throw.
        /// </summary>
        public override void FindLocalChange_forGroupMembers() {
            if (!_supportGroup)
                return;
            // don't need to compare and get the info of group member relation.
            // just collect the relation table.
            MemDBTable table = getProvider().GetMemDBTable(getTableName(SYNC_TABLES.PHONEBOOK_MAP));
            if (table == null)
                return;
            MemDBRecord record = table.LoadFirstRecord();
            if (record == null)
                return;
            while (record != null) {
                //Id
                string idStr = record.GetField("ID").ToString();
                if (string.IsNullOrEmpty(idStr)) {
                    record = table.LoadNextRecord();
                    continue;
                }
                string pbIdStr = record.GetField("PB_ID").ToString();
                if (string.IsNullOrEmpty(pbIdStr)) {
                    record = table.LoadNextRecord();
                    continue;
                }
                //PHONEBOOK_GROUP_ID
                string phonebookGroupIdStr = record.GetField("GROUP_ID").ToString();
                if (string.IsNullOrEmpty(phonebookGroupIdStr)) {
                    record = table.LoadNextRecord();
                    continue;
                }
                data.GroupMacthItem item = new data.GroupMacthItem();
                item.RecordID = int.Parse(idStr);
                item.PB_ID = int.Parse(pbIdStr);
                item.GROUP_ID = int.Parse(phonebookGroupIdStr);

                getParent()._matchList.Add(item);
                record = table.LoadNextRecord();
            }
        }

        /// <summary>
        /// Builds the outgoing group change for a SUID. The same PhoneBookGroupItem serves as the
        /// new data, the old data and, through its GroupName, the URI. The metadata item is updated
        /// and stored with SetItemInfo before returning. The item must be an ItemGroupMetadata, or
        /// the casts throw.
        /// </summary>
        public override object LoadChangeData_forGroup(ItemMetadata item, uint suid) {
            if (!_supportGroup)
                return null;
            MemDBTable table = getProvider().GetMemDBTable(getTableName(SYNC_TABLES.PHONEBOOK_GROUP));
            if (table == null)
                return null;
            MemDBRecord record = table.GetRecordBySuid(suid);
            if (record == null)
                return null;
            data.PhoneBookGroupItem newData = getSqlBuilder().GetGroup(record);
            TransferGroupMechanism result = new TransferGroupMechanism(newData, newData.GroupName){OldItemData = newData};
            ((ItemGroupMetadata)item).ItemOldData = newData;
            ((ItemGroupMetadata)item).Uri = newData.GroupName;
            getMeta().SetItemInfo(item);
            return result;
        }

        /// <summary>
        /// Creates or updates a group on the device and records the result in
        /// getParent()._groupList, keyed by device record ID. Every failed step returns silently
        /// without queuing an action.
        /// </summary>
        public override void ApplyChangeDataCU_forGroup(Microsoft.Synchronization.SaveChangeAction saveAction, ItemMetadata item, object tm, object updatedData) {
            if (!_supportGroup)
                return;
            TransferGroupMechanism target = tm as TransferGroupMechanism;
            if (target == null)
                return;
            data.PhoneBookGroupItem dstData = target.ItemData as data.PhoneBookGroupItem;
            if (dstData == null)
                return;
            // suid stays -1 when the metadata has no SUID yet (null or _unknownUri). A SUID that
            // is not an integer aborts the whole change.
            int suid = -1;
            if (item.Suid != null && item.Suid!=_unknownUri) {
                if (!int.TryParse(item.Suid, out suid))
                    return;
            }
            PhoneBookGroupItem_Custom newData = new PhoneBookGroupItem_Custom();
            newData.GroupItem = dstData;
            // Captured before convertValideGroup runs on dstData, so the cache keeps the name as
            // it arrived from the other side.
            newData.OriginalName = dstData.GroupName;

            getParent().convertValideGroup(dstData, suid);

            int result = -1;
            PhoneActionType action = PhoneActionType.Insert;
            if (saveAction == SaveChangeAction.Create) {
                // Capacity check on creates: with GroupMaxItemCount 10 and 10 cached groups, the
                // new group is not written.
                if (getParent()._groupList.Count >= getGroupInfo().GroupMaxItemCount)
                    return;
                result = getSqlBuilder().InsertData(null, dstData, getProvider(), "");
                if (result == -1)
                    return;
                dstData.RecordID = result;
                getParent()._groupList[result] = newData;
                DebugPrint(string.Format("New Group ID = {0}", result.ToString()));
                // The new group's SUID is not known here, so the metadata is reset to the unknown
                // marker. InsertID below carries the new record ID.
                item.Suid = _unknownUri;
            }
            else {
                // For updates, the device record ID comes from the cached group if one has this
                // SUID. Otherwise it comes from the table record's LUID. If neither is found, the
                // change is abandoned.
                data.PhoneBookGroupItem orgGroup = getParent().FindGroupItemBySUID(suid);
                if (orgGroup!=null)
                    result = dstData.RecordID = orgGroup.RecordID;
                else {
                    MemDBTable table = getProvider().GetMemDBTable(getTableName(SYNC_TABLES.PHONEBOOK_GROUP));
                    if (table == null)
                        return;
                    MemDBRecord record = table.GetRecordBySuid((uint)suid);
                    if (record == null)
                        return;
                    result = dstData.RecordID = (int)record.LUID;
                }
                if (result == -1)
                    return;
                if (getSqlBuilder().UpdateData(null, dstData, item.Suid, getProvider()) == -1)
                    return;
                getParent()._groupList[result] = newData;
                action = PhoneActionType.Update;
            }
            if (result == -1)
                return;
            item.InsertID = result.ToString();
            item.LastWriteTimeUtc = DateTime.Now;
            ((ItemGroupMetadata)item).Uri = dstData.GroupName;
            // Group actions go to phoneActionBuffer2nd, separate from contact actions in
            // phoneActionBuffer, unless direct sending is enabled. _requestCount counts each
            // action issued.
            if (_supportDirectSendAction)
                getParent().SendActionToPhoneImmediately_forGroup(action, (uint) result, _actionResultHandler);
            else
                getParent().phoneActionBuffer2nd.Add(new PhoneActionArgs(action, (uint) result));
            _requestCount++;
        }

        /// <summary>
        /// Deletes a group by resolving its device record ID, first from the cache and then from
        /// the table LUID. It issues a Delete action and then drops the ID from _groupList.
        /// </summary>
        public override void ApplyChangeDataDelete_forGroup(ItemMetadata item) {
            if (!_supportGroup)
                return;
            // The write time is stamped before the SUID is validated, so it changes even when the
            // method returns early.
            item.LastWriteTimeUtc = DateTime.Now;

            uint suid;
            if (!uint.TryParse(item.Suid, out suid))
                return;

            int result = -1;
            data.PhoneBookGroupItem orgGroup = getParent().FindGroupItemBySUID((int) suid);
            if (orgGroup!=null)
                result = orgGroup.RecordID;
            else {
                MemDBTable table = getProvider().GetMemDBTable(getTableName(SYNC_TABLES.PHONEBOOK_GROUP));
                if (table == null)
                    return;
                MemDBRecord record = table.GetRecordBySuid(suid);
                if (record == null)
                    return;
                result = (int)record.LUID;
            }
            if (result == -1)
                return;
            if (_supportDirectSendAction)
                getParent().SendActionToPhoneImmediately_forGroup(PhoneActionType.Delete, (uint) result, _actionResultHandler);
            else
                getParent().phoneActionBuffer2nd.Add(new PhoneActionArgs(PhoneActionType.Delete, (uint) result));
            
            getParent()._groupList.Remove(result);
            _requestCount++;
        }

        /// <summary>
        /// Empties the entire membership map table, so any later saveGroupMembers calls start from
        /// no rows.
        /// </summary>
        public override void initGroupMemebers() {
            if (!_supportGroup)
                return;
            MemDBTable table = getProvider().GetMemDBTable(getTableName(SYNC_TABLES.PHONEBOOK_MAP));
            if (table == null)
                return;
            table.DeleteTable();
        }

        /// <summary>
        /// Writes one contact-to-group row and returns the builder's result. Other callers in this
        /// file treat -1 from InsertData as failure.
        /// </summary>
        public override int saveGroupMembers(data.GroupMacthItem match) {
            return getSqlBuilder().InsertData(null, match, getProvider(), "");
        }

        public PhoneProvider_Contact_MemDB(object parent, ActionResultHandler handler) : base(parent, handler){
        }
        ~PhoneProvider_Contact_MemDB() {
        }
        
        /// <summary>
        /// Entry point of local change detection: groups first (when supported), then contacts,
        /// then the deletion report. iTotal is the sum of both tables' record counts, so the
        /// progress events cover both passes.
        /// </summary>
        public override void FindLocalChanges(int iSequence, int iTicketCount)        {
            DebugPrint("FindLocalChanges");

            int iTotal = GetLocalItemCountAtMemDB(getTableName(SYNC_TABLES.PHONEBOOK));
            int iCurrent = 0;
            // Holds the phonebook-only count, before group records are added to iTotal.
            // ApplyChangeDataCU_forContact uses it as the starting item count for its capacity
            // check.
            _phonePrevItemCount = iTotal;
            if (_supportGroup) {
                iTotal += GetLocalItemCountAtMemDB(getTableName(SYNC_TABLES.PHONEBOOK_GROUP));
                FindLocalChange_forGroup(iSequence, ref iCurrent, iTotal);
            }

            // This member tracks all item ids in metadata so that updates can be captured.
            List<string> deleteSUID = null;
            List<string> deleteReadOnlySUIDs = null; // API DB structure is far from perfect in getting deleted groups

            // Find new, updated, or possibly deleted items. 
            MemDBTable table = getProvider().GetMemDBTable(getTableName(SYNC_TABLES.PHONEBOOK));

            MemDBRecord rs = table.LoadFirstRecord();

            while (rs != null)
            {
                if (getSyncCancel())
                    break;
                // In history mode, records flagged as modified are diverted into
                // deleteReadOnlySUIDs here instead of being compared.
                if (!checkCondition(rs, ref deleteReadOnlySUIDs)) {
                    rs = table.LoadNextRecord();
                    continue;
                }

                string suid = rs.GetField("SUID").ToString();
                if (deleteSUID == null)
                    deleteSUID = new List<string>();
                deleteSUID.Add(suid);

                string itemid = GetItemUri(rs); // name of item
                ItemMetadata existingItem;
                
                // An SUID with no stored metadata is a new item. Its hash is only computed when
                // there is no last-modified field; otherwise hashstring stays null and the
                // record's LastModificationTime is stored.
                if (!getMeta().TryGetItemContact(suid, out existingItem))
                {
                    PhonebookItem newData = getSqlBuilder().GetContact(rs);
                    DateTime lmu = new DateTime();
                    string hashstring = null;
                    if (_supportLastModified)
                        lmu = newData.LastModificationTime;
                    else {
                        lmu = DateTime.Now;
                        if (_supportGroup)
                            hashstring = GetHashString_withGroup(rs, rs.GetField("ID").ToString());
                        else
                            hashstring = GetHashString(rs);

                    }
                    // The metadata is keyed by SUID and carries the name URI (last name then first
                    // name), the first mobile number and the first e-mail address.
                    getParent().setInsertMeta_forContact(suid, itemid, GetMobileNumber(rs), GetEmailAddress(rs), lmu, hashstring, newData);
                }
                else // Known item.
                {

                    string hashstring = string.Empty;
                    bool isNoChange = false;
                    // With a last-modified field, the record counts as unchanged when the field is
                    // null, equals the _lastModifiedUnchange sentinel, or equals the stored
                    // LastWriteTimeUtc. Without that field, the current hash must match the stored
                    // one.
                    if (_supportLastModified)
                    {
                        if (rs.GetField(_lastModifiedFieldName) == null)
                            isNoChange = true;
                        else if ((DateTime)rs.GetField(_lastModifiedFieldName) == _lastModifiedUnchange)
                            isNoChange = true;
                        else if ((DateTime)rs.GetField(_lastModifiedFieldName) == existingItem.LastWriteTimeUtc)
                            isNoChange = true;
                    }
                    else
                    {
                        if (_supportGroup)
                            hashstring = GetHashString_withGroup(rs, rs.GetField("ID").ToString());
                        else
                            hashstring = GetHashString(rs);

                        isNoChange = hashstring.Equals(existingItem.Hash);
                    }

                    // Unchanged PC contacts are still updated when the PIMS database was initialized.
                    ItemContactMetadata itemCopy = existingItem as ItemContactMetadata;
                    // The cached phonebook item gets its current group list attached so that
                    // IsGroupNameChanged below can inspect the group names.
                    PhonebookItem phitem = getParent().GetPhonebookItem(itemCopy.Suid);
                    getContactGroups(phitem);

                    if (isNoChange)
                    {
                        // On the first phone-bound sync, any SUID listed in the first-custom-sync
                        // list is forced to update even when unchanged.
                        if( GetbToPhoneSyncFirst() && GetlstFirstCustomSyncSuid().Count > 0 )
                        {
                            List<string> lst = GetlstFirstCustomSyncSuid();
                            if( lst.Exists( item=> (item == existingItem.Suid)) )
                                isNoChange = false;
                        }
                        // A contact that is otherwise unchanged is still updated when one of its
                        // groups is in the changed-name set.
                        if (isNoChange && IsGroupNameChanged(phitem.Groups))
                            isNoChange = false;
                    }

                    if (!isNoChange)
                    {
                        // Need to check this item for updates.
                        DateTime lmu = new DateTime();
                        // The record's own timestamp is used when it is a DateTime; otherwise the
                        // current time is used. hashstring is empty here when the last-modified
                        // path was taken.
                        if (_supportLastModified && rs.GetField(_lastModifiedFieldName) is DateTime)
                            lmu = (DateTime)rs.GetField(_lastModifiedFieldName);
                        else
                            lmu = DateTime.Now;

                        getParent().setUpdateMeta(SYNC_TABLES.PHONEBOOK, suid, lmu, hashstring);
                    }
                }
                iCurrent++;
                callProgressEvent(iCurrent, iTotal, iSequence);
                rs = table.LoadNextRecord();
            }

            // In history mode, only SUIDs flagged by checkCondition are reported, one by one, as
            // deletions. Otherwise the full list of seen SUIDs is handed over in one call.
            if (_supportSyncHistory && !_firstSyncHistory) {
                if (deleteReadOnlySUIDs!=null && deleteReadOnlySUIDs.Count>0) {
                    foreach(string suid in deleteReadOnlySUIDs)
                        getParent().setDeleteMeta(SYNC_TABLES.PHONEBOOK, suid);
                }
            } else
                getParent().setDeleteMeta(SYNC_TABLES.PHONEBOOK, deleteSUID);
        }

        /// <summary>
        /// Replaces phitem.Groups with the list from FindGroupList. A null result leaves Groups as
        /// it was. A non-null result of another type sets Groups to null through the as cast.
        /// </summary>
        protected void getContactGroups(PhonebookItem phitem){

            if(_supportGroup)
            {
                object groups = getParent().FindGroupList(phitem.RecordID);
                if (groups != null)
                {
                    List<PhoneBookGroupItem> newGroup = groups as List<PhoneBookGroupItem>;
                    if (phitem.Groups == null)
                        phitem.Groups = new List<PhoneBookGroupItem>();
                    phitem.Groups = newGroup;
                }
            }
        }

        
        /// <summary>
        /// Returns true only when the group sync option changed and any of the contact's groups has
        /// its name as a key in _dicChangedGroupNameForPhone. Example: groups "Work" and "Family"
        /// with "Family" in the dictionary gives true.
        /// </summary>
        private bool IsGroupNameChanged(List<PhoneBookGroupItem> categories){
            if( getParent().GroupSyncOptionChanged == false )
                return false;

            if( categories == null )
                return false;

            foreach (PhoneBookGroupItem i in categories){
                if (getParent()._dicChangedGroupNameForPhone.ContainsKey(i.GroupName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// check for sync condition 
        /// </summary>
        private bool checkCondition(MemDBRecord record, ref List<string> deletedID) {
            // check history sync
            if (_supportSyncHistory && !_firstSyncHistory) {
                // In history mode, a record whose SYNC_MODIFIED_TYPE is present and is neither
                // "-1" nor the UNCHANGE value has its SUID added to deletedID and is excluded from
                // comparison. The list is created on first use, so the caller's reference is
                // filled in.
                if (record.GetField("SYNC_MODIFIED_TYPE") != null && record.GetField("SYNC_MODIFIED_TYPE").ToString() != "-1" && record.GetField("SYNC_MODIFIED_TYPE").ToString() != ((int)ITEM_MODIFY_TYPE.UNCHANGE).ToString()) {
                    if (deletedID == null)
                        deletedID = new List<string>();
                    deletedID.Add(record.GetField("SUID").ToString());
                    return false;
                }
            }

            // check current account
            if (!string.IsNullOrEmpty(_currentAccount) && record.GetField("SYNCACCOUNT").ToString() != _currentAccount.Trim()) {
                // When an account is set, records of any other account are skipped. The record's
                // SYNCACCOUNT is compared with the trimmed account name.
                return false;
            }

            // With two-phone support, only records whose TWOPHONE_MODE string equals the current
            // mode pass.
            if (_supportTwoPhone && record.GetField("TWOPHONE_MODE").ToString() != _currentTwoPhoneMode) {
                return false;
            } 
            return true;
        }        

        /// <summary>
        /// Concatenates last and first name with no separator. LAST_NAME "Ab" and FIRST_NAME "Cd"
        /// give "AbCd", and missing fields count as empty.
        /// </summary>
        public string GetItemUri(MemDBRecord record)
        {
            string lastName = record.GetField("LAST_NAME")==null ? string.Empty : record.GetField("LAST_NAME").ToString();
            string firstName = record.GetField("FIRST_NAME")==null? string.Empty : record.GetField("FIRST_NAME").ToString();
            return lastName + firstName;
        }

        /// <summary>
        /// Returns TEL_NUM_0 only when TEL_COUNT parses to more than zero. TEL_COUNT "2" returns
        /// the first number, while "0", empty or missing returns an empty string. Non-numeric text
        /// makes int.Parse throw.
        /// </summary>
        public string GetMobileNumber(MemDBRecord record) {
            int telCount = 0;
            if (record.GetField("TEL_COUNT") != null ) {
                telCount = string.IsNullOrEmpty(record.GetField("TEL_COUNT").ToString()) ? 0 : int.Parse(record.GetField("TEL_COUNT").ToString());
            }

            string field = "TEL_NUM_0";
            if (telCount > 0) {
                if (record.GetField(field)!=null)
                    return record.GetField(field).ToString();
                return string.Empty;
            } else
                return string.Empty;
        }
        /// <summary>
        /// Returns the first e-mail slot, or an empty string when the field is missing.
        /// </summary>
        public string GetEmailAddress(MemDBRecord record){
            return record.GetField("EMAIL_ADDR_0")==null? string.Empty : record.GetField("EMAIL_ADDR_0").ToString();
        }

        /// <summary>
        /// Builds the outgoing contact change for a SUID. It returns null when the metadata is not
        /// contact metadata, the table or record is missing, or the builder gives no item. The URIs
        /// and old contact come from the stored metadata, not from the record.
        /// </summary>
        public override object LoadChangeData_forContact(ItemMetadata item, uint suid)
        {
            ItemContactMetadata current = item as ItemContactMetadata;
            if (current == null)
                return null;
            MemDBTable table = getProvider().GetMemDBTable(getTableName(SYNC_TABLES.PHONEBOOK));
            if (table == null)
                return null;
            MemDBRecord record = table.GetRecordBySuid(suid);
            if (record == null)
                return null;
            PhonebookItem newData = getSqlBuilder().GetContact(record);
            if (newData == null)
                return null;
            // Set the group info.
            if (_supportGroup)
            {
                // Same group attachment as getContactGroups, applied to the freshly loaded item.
                object groups = getParent().FindGroupList(newData.RecordID);
                if (groups != null)
                {
                    List<PhoneBookGroupItem> newGroup = groups as List<PhoneBookGroupItem>;
                    if (newData.Groups == null)
                        newData.Groups = new List<PhoneBookGroupItem>();
                    newData.Groups = newGroup;
                }
            }
            TransferContactMechanism result = new TransferContactMechanism(newData, current.Uri, current.MobileNumberUri, current.EmailAddressUri){ OldContact = current.ItemOldData };

            return result;
        }

        /// <summary>
        /// Writes the merged contact first, then looks up its record to take the LUID as InsertID.
        /// A SUID that fails to parse, or a missing record, returns after the update has already
        /// been written.
        /// </summary>
        public override void ApplyChangeDataMerge_forContact(ItemMetadata item, data.PhonebookItem updatedData) {
            int result = getSqlBuilder().UpdateData(null, updatedData, item.Suid, getProvider());
            if (result == -1)
                return;
            uint suid;
            if (!uint.TryParse(item.Suid, out suid))
                return;

            MemDBTable table = getProvider().GetMemDBTable(getTableName(SYNC_TABLES.PHONEBOOK));
            if (table == null)
                return;
            MemDBRecord record = table.GetRecordBySuid(suid);
            if (record == null)
                return;

            item.InsertID = record.LUID.ToString();

            // The group list is resolved on the merged data before its membership rows are saved.
            getParent().FindGroupList(updatedData);
            getParent().saveGroupMembers(updatedData);
			


            if (_supportDirectSendAction)
                getParent().SendActionToPhoneImmediately(PhoneActionType.Update, (uint) record.LUID, _actionResultHandler);
            else
            	getParent().phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (uint) record.LUID));
            _requestCount++;
        }


        /// <summary>
        /// Creates or updates a contact on the device. The current sync account and, with two-phone
        /// support, the current mode are stamped on the data before any write.
        /// </summary>
        public override void ApplyChangeDataCU_forContact(Microsoft.Synchronization.SaveChangeAction saveAction, ItemMetadata item, object tm, object updatedData)
        {
            TransferContactMechanism target = tm as TransferContactMechanism;
            if (target == null)
                return;
            PhonebookItem dstData = target.ItemData as PhonebookItem;
            if (dstData == null)
                return;

            MemDBTable table = getProvider().GetMemDBTable(getTableName(SYNC_TABLES.PHONEBOOK));
            if (table == null)
                return;

            dstData.SyncAccountName = _currentAccount;
            if (_supportTwoPhone) {
                dstData.TwophoneMode = _currentTwoPhoneMode;
            }

            int result = -1;
            PhoneActionType action = PhoneActionType.Insert;


            if (saveAction == Microsoft.Synchronization.SaveChangeAction.Create)
            {
                // Capacity check on creates: with 998 items at scan time, 2 already added in this
                // run and a maximum of 1000, the create is dropped. _phoneRealAddedCount grows
                // only after a successful insert.
                if (_phonePrevItemCount + _phoneRealAddedCount >= _phoneMaxItemCount)
                    return;
                item.Suid = _unknownUri;

                getParent().FindGroupList(dstData);

                result = getSqlBuilder().InsertData(null, dstData, getProvider(), "");
                if (result == -1)
                    return;
                DebugPrint(string.Format("New Contact ID = {0}", result.ToString()));
                // RecordID must be set before saveGroupMembers so the map rows point at the new
                // contact's ID.
                dstData.RecordID = result;
                getParent().saveGroupMembers(dstData);
                _phoneRealAddedCount++;
            }
            else
            {
                uint suid;
                if (!uint.TryParse(item.Suid, out suid))
                    return;

                getParent().FindGroupList(dstData);

                bool bInsert = false;
                MemDBRecord record = table.GetRecordBySuid(suid);
                // A SUID with no device record is re-inserted under that SUID in history mode.
                // bInsert then skips the UpdateData call below. Outside history mode the change is
                // abandoned.
                if (record == null)
                {
                    if (_supportSyncHistory && !_firstSyncHistory) 
                    {
                        result = getSqlBuilder().InsertData(null, dstData, getProvider(), suid.ToString());
                        bInsert = true;
                    }
                    else
                        return;
                }
                else
                    result = (int)record.LUID;

                if (result == -1)
                    return;
                dstData.RecordID = result;
                // Membership rows are saved before the contact update is written. A failed update
                // therefore still leaves the new membership in place, and no action is queued.
                getParent().saveGroupMembers(dstData);
                if (!bInsert)
                {
                    if (getSqlBuilder().UpdateData(null, dstData, item.Suid, getProvider()) == -1)
                        return;
                }
                action = PhoneActionType.Update;
            }

            if (result == -1)
                return;
            item.InsertID = result.ToString();
            // With last-modified support, the stored write time is the contact's own
            // LastModificationTime, so the next scan's timestamp comparison can match it.
            if (_supportLastModified)
                item.LastWriteTimeUtc = dstData.LastModificationTime;
            else
                item.LastWriteTimeUtc = DateTime.Now;
			


            if (_supportDirectSendAction)
                getParent().SendActionToPhoneImmediately(action, (uint) result, _actionResultHandler);
            else
                getParent().phoneActionBuffer.Add(new PhoneActionArgs(action, (uint) result));
            _requestCount++;
        }

        /// <summary>
        /// Deletes a contact by device record ID. The write time is stamped first, even when the
        /// method returns early.
        /// </summary>
        public override void ApplyChangeDataDelete_forContact(ItemMetadata item)
        {
            DateTime lmu = DateTime.Now;
            item.LastWriteTimeUtc = lmu;

            uint suid;
            if (!uint.TryParse(item.Suid, out suid))
                return;

            MemDBTable table = getProvider().GetMemDBTable(getTableName(SYNC_TABLES.PHONEBOOK));
            if (table == null)
                return;

            int result = -1;
            MemDBRecord record = table.GetRecordBySuid(suid);
            // In history mode, a SUID with no record gets a placeholder record inserted under that
            // SUID, so the Delete action has a record ID to target.
            if (record == null) // Maybe, It was deleted in API DB because READ ONLY case(outlook), have to open PIMS-06
            {
                if (_supportSyncHistory && !_firstSyncHistory) 
                {
                    data.PhonebookItem emptyData = new data.PhonebookItem();
                    emptyData.FirstName = "DeletingItem";
                    emptyData.TelNum.Add(new Evvinor.Common.DeviceServiceLib.DeviceDataService.Data.TelNumbers());
                    emptyData.TelNum[0].Type = data.TelNumbers.TEL_TYPE.CELL;
                    emptyData.TelNum[0].Value = "1234";

                    result = getSqlBuilder().InsertData(null, emptyData, getProvider(), suid.ToString());
                }
                else
                    return;
                
            } else {
                string syncModifiedType = record.GetField("SYNC_MODIFIED_TYPE")==null ? "" : record.GetField("SYNC_MODIFIED_TYPE").ToString();
                // A record already marked with the REMOVED modify type gets no second Delete
                // action.
                if (syncModifiedType == ((int)ITEM_MODIFY_TYPE.REMOVED).ToString())            
                    return;
                
                result = (int)record.LUID;
            }
            if (result == -1)
                return;
            // Unlike the group delete, no cache entry is removed here. The Delete action is sent
            // directly or queued in phoneActionBuffer.
            if (_supportDirectSendAction)
                getParent().SendActionToPhoneImmediately(PhoneActionType.Delete, (uint) result, _actionResultHandler);
            else
            	getParent().phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Delete, (uint) result));
            _requestCount++;
        }

    }
}
