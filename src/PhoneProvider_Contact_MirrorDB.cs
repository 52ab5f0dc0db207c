/*
 * Mirrors phone contacts and groups kept in OLE DB tables into sync metadata, and writes incoming
 * sync changes back to those tables. FindLocalChanges scans the group table first and then the
 * contact table. Each contact row is compared with its metadata by a last-modified column or by a
 * hash, and inserts, updates and deletions are reported to the parent provider. The Apply* methods
 * find a row's ID from its SUID and write through the SQL builder. They then either send the phone
 * action at once or add it to a buffer, and count it in _requestCount. _phonePrevItemCount, set
 * during the scan, bounds later contact creates, and the parent's _groupList caches groups by row
 * ID.
 */
namespace Evvinor.Plugin.SyncProviderLib
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Synchronization;
    using System.Data.OleDb;

    using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
    using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
    using System.Diagnostics;

    public class PhoneProvider_Contact_MirrorDB : PhoneProvider_Contact_Common
    {
        public PhoneProvider_Contact_MirrorDB(Object parent, ActionResultHandler handler)
            : base(parent, handler)
        {
        }

        ~PhoneProvider_Contact_MirrorDB()
        {
        }

        /// <summary>
        /// Groups and contacts share one progress counter and one total, so the reported progress
        /// runs across both scans in a single pass.
        /// </summary>
        public override void FindLocalChanges(int iSequence, int iTicketCount)
        {
            DebugPrint("FindLocalChanges");

            int iTotalPhoneItemCount = GetLocalItemCount(getTableName(SYNC_TABLES.CONTACT));
            int iPhoneCurrent = 0; // inner counter
            // Holds the contact count seen before any insert, so that ApplyChangeDataCU_forContact
            // can check _phonePrevItemCount + _phoneRealAddedCount against _phoneMaxItemCount. For
            // example, 95 rows plus 5 added against a maximum of 100 stops further creates.
            _phonePrevItemCount = iTotalPhoneItemCount;

            ///////////////////////////////////////////////////////////
            // group
            if (_supportGroup)
            {
                // Example: 40 contacts and 10 groups give a total of 50; the group scan advances
                // iPhoneCurrent to 10, and the contact scan continues from 11 to 50.
                iTotalPhoneItemCount += GetLocalItemCount(getTableName(SYNC_TABLES.GROUP));
                FindLocalChange_forGroup(iSequence, ref iPhoneCurrent, iTotalPhoneItemCount);
            }


            ///////////////////////////////////////////////////////////
            // contact
            List<string> lstPhoneItemId = null;

            // When both counts are zero no query runs, and lstPhoneItemId stays null for the
            // setDeleteMeta call at the end.
            if (iTotalPhoneItemCount > 0)
            {
                using (OleDbConnection conn_phone = new OleDbConnection(_connectionString))
                {
                    string phoneQuery = "SELECT * FROM " + getTableName(SYNC_TABLES.CONTACT);
                    // Limits the rows to the current account and two-phone mode, the same filter
                    // the group scan uses.
                    phoneQuery += checkCondition();

                    OleDbCommand cmd_phone = new OleDbCommand(phoneQuery, conn_phone);
                    conn_phone.Open();

                    OleDbDataReader reader = cmd_phone.ExecuteReader();
                    while (reader.Read())
                    {
                        // On cancel the loop stops early, and the list given to setDeleteMeta then
                        // holds only the SUIDs read so far.
                        if (getSyncCancel())
                            break;

                        string suid = reader["SUID"].ToString();
                        // The list is created on the first row only, so it stays null when the
                        // query returns nothing.
                        if (lstPhoneItemId == null)
                        {
                            lstPhoneItemId = new List<string>();
                        }
                        lstPhoneItemId.Add(suid);

                        string uri = GetItemUri(reader);

                        ItemMetadata existingItem;
                        // A SUID without metadata is a new row; otherwise the row is checked for a
                        // change.
                        if (false == getMeta().TryGetItemContact(suid, out existingItem))
                        {
                            // new item
                            PhonebookItem newItem = getSqlBuilder().GetContact(reader);
                            DateTime lastModificationTime = new DateTime();
                            string hash = null;

                            // With last-modified support the row's own time is stored; otherwise
                            // the current time is stored with a hash, which later scans compare
                            // against.
                            if (_supportLastModified)
                            {
                                lastModificationTime = newItem.LastModificationTime;
                            }
                            else
                            {
                                lastModificationTime = DateTime.Now;

                                if (_supportGroup)
                                    hash = GetHashString_withGroup(reader, reader["ID"].ToString());
                                else
                                    hash = GetHashString(reader);
                            }

                            getParent().setInsertMeta_forContact(suid, uri,
                                GetMobileNumber(reader), GetEmailAddress(reader),
                                lastModificationTime, hash, newItem);
                        }
                        else
                        {
                            // changed or not changed
                            bool bSame = false;
                            String strNewHash = string.Empty;
                            // A row counts as unchanged when its time equals the
                            // _lastModifiedUnchange marker or the stored LastWriteTimeUtc. A value
                            // that is not a DateTime, such as DBNull, falls through to the hash
                            // check.
                            if (_supportLastModified && reader[_lastModifiedFieldName] is DateTime)
                            {
                                // last modification check
                                if (((DateTime)reader[_lastModifiedFieldName]) == _lastModifiedUnchange)
                                {
                                    bSame = true;
                                }
                                else if (((DateTime)reader[_lastModifiedFieldName]) == existingItem.LastWriteTimeUtc)
                                {
                                    bSame = true;
                                }
                            }
                            else
                            {
                                // hash check
                                if (_supportGroup)
                                    strNewHash = GetHashString_withGroup(reader, reader["ID"].ToString());
                                else
                                    strNewHash = GetHashString(reader);
                                // In the time branch strNewHash stays empty, so setUpdateMeta then
                                // receives an empty hash.
                                bSame = strNewHash.Equals(existingItem.Hash);
                            }

                            if (bSame == true)
                            {
                                // On the first sync toward the phone, rows whose SUID is in the
                                // first custom sync list are reported as updated even when
                                // unchanged.
                                if (GetbToPhoneSyncFirst() == true &&
                                    GetlstFirstCustomSyncSuid().Count > 0)
                                {
                                    // initial sync: items listed for the first custom sync are updated anyway
                                    List<String> listFirstCustomSyncSuid = GetlstFirstCustomSyncSuid();
                                    bSame = !listFirstCustomSyncSuid.Exists(item => item == existingItem.Suid);
                                }
                            }

                            if (bSame == false)
                            {
                                DateTime lastModificationTime = new DateTime();
                                // Uses the same time rule as the new-item branch: the row time
                                // when present, otherwise now.
                                if (_supportLastModified && reader[_lastModifiedFieldName] is DateTime)
                                {
                                    lastModificationTime = (DateTime)reader[_lastModifiedFieldName];
                                }
                                else
                                {
                                    lastModificationTime = DateTime.Now;
                                }

                                // update
                                getParent().setUpdateMeta(SYNC_TABLES.CONTACT, suid, lastModificationTime, strNewHash);
                            }
                        }

                        // Advanced for every row read, unchanged ones included, so progress
                        // reaches the total.
                        iPhoneCurrent++;
                        callProgressEvent(iPhoneCurrent, iTotalPhoneItemCount, iSequence);
                    }
                    reader.Close();
                }
            }

            // Runs even when nothing was read, and receives every SUID read in this scan, or null
            // when none were read.
            getParent().setDeleteMeta(SYNC_TABLES.CONTACT, lstPhoneItemId);
        }

        /// <summary>
        /// Builds the WHERE clause, or an empty string when there is no account and two-phone mode
        /// is off. Example: account "ab'c " with two-phone mode gives " WHERE SYNCACCOUNT = 'ab''c'
        /// AND TWOPHONE_MODE = '&lt;mode&gt;'". The account is trimmed and its quotes are doubled.
        /// </summary>
        string checkCondition()
        {
            string strCondition = "";

            if( String.IsNullOrEmpty(_currentAccount) == false)
            {
                strCondition += String.Format(" WHERE SYNCACCOUNT = '{0}'", _currentAccount.Trim().Replace("'", "''"));
            }

            if (_supportTwoPhone)
            {
                // Decides whether the mode test joins an account test with AND or opens the clause
                // itself.
                if (strCondition.Contains("WHERE"))
                {
                    strCondition += String.Format(" AND ");
                }
                else
                {
                    strCondition += String.Format(" WHERE ");
                }
                strCondition += String.Format("TWOPHONE_MODE = '{0}'", _currentTwoPhoneMode);
            }

            return strCondition;
        }

        /// <summary>
        /// Joins the two name columns with no separator: LAST_NAME "Doe" and FIRST_NAME "Jo" give
        /// "DoeJo".
        /// </summary>
        public string GetItemUri(OleDbDataReader reader)
        {
            return reader["LAST_NAME"].ToString() + reader["FIRST_NAME"].ToString();
        }

        public string GetMobileNumber(OleDbDataReader reader)
        {
            string strNumber = "";
            string strKey = "";

            if (!string.IsNullOrEmpty(reader["TEL_COUNT"].ToString()))
            {
                int.Parse(reader["TEL_COUNT"].ToString());
            }

            // The number comes from the TEL_NUM_0 column.
            strKey = "TEL_NUM_0";
            strNumber = reader[strKey].ToString();
            return strNumber;
        }

        /// <summary>
        /// Takes the first e-mail column only.
        /// </summary>
        public string GetEmailAddress(OleDbDataReader reader)
        {
            return reader["EMAIL_ADDR_0"].ToString();
        }

        #region get/set data
        /// <summary>
        /// Returns null when the metadata is not contact metadata, when no row has this SUID, or
        /// when the builder yields no contact. Otherwise the row data, plus its groups when groups
        /// are supported, is wrapped with the URIs and old data taken from the metadata.
        /// </summary>
        public override object LoadChangeData_forContact(ItemMetadata item, uint suid)
        {
            ItemContactMetadata item_contact = item as ItemContactMetadata;
            if (null == item_contact)
            {
                return null;
            }
            TransferContactMechanism tm = null;
            using (OleDbConnection connection = new OleDbConnection(_connectionString))
            {
                string query = string.Format("SELECT TOP 1 * FROM {0} WHERE SUID = {1}",
                    getTableName(SYNC_TABLES.CONTACT), suid);

                OleDbCommand cmd = new OleDbCommand(query, connection);
                connection.Open();

                OleDbDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    PhonebookItem contact = getSqlBuilder().GetContact(reader);
                    if (null == contact)
                    {
                        // not exist item after deleting
                        return null;
                    }

                    if (_supportGroup)
                    {
                        // The group list is looked up by the contact's row ID and replaces the
                        // contact's groups only when the lookup returns something.
                        object groups = getParent().FindGroupList(contact.RecordID);
                        if (groups != null)
                        {
                            List<PhoneBookGroupItem> recordGroups
                                = groups as List<PhoneBookGroupItem>;

                            // add group
                            if (contact.Groups == null)
                            {
                                contact.Groups = new List<PhoneBookGroupItem>();
                            }
                            contact.Groups = recordGroups;
                        }
                    }

                    // Pairs the fresh row data with the URIs stored in the metadata, and
                    // OldContact carries the earlier data alongside.
                    tm = new TransferContactMechanism(
                        contact, item_contact.Uri,
                        item_contact.MobileNumberUri, item_contact.EmailAddressUri);
                    tm.OldContact = item_contact.ItemOldData;
                }
                reader.Close();
            }

            return tm;
        }

        /// <summary>
        /// Writes the merged data first and only then reads the row ID, because the phone action is
        /// keyed by that ID. Errors from UpdateData are not caught here, while errors in the ID
        /// query are only traced.
        /// </summary>
        public override void ApplyChangeDataMerge_forContact(ItemMetadata item, PhonebookItem updatedData)
        {
            using (OleDbConnection connection = new OleDbConnection(_connectionString))
            {
                connection.Open();

                // 1. update to the phone database
                getSqlBuilder().UpdateData(connection, updatedData, item.Suid, getProvider());

                // 2. to query to inform circumstances
                string query = string.Format("SELECT ID FROM {0} where SUID={1}",
                    getTableName(SYNC_TABLES.CONTACT), item.Suid);

                OleDbCommand cmd = new OleDbCommand(query, connection);
                try
                {
                    OleDbDataReader reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        // 3. one phone action requests are in progress, if the event is in the contents of the queue.
                        string id = reader["ID"].ToString();
                        // Stores the phone row ID in the metadata for the replica.
                        item.InsertID = id;

                        // Group membership is resolved and saved for the merged contact before the
                        // phone action is issued.
                        getParent().FindGroupList(updatedData);
                        getParent().saveGroupMembers(updatedData);

                        // Either sends the action now with the result handler, or queues it in
                        // phoneActionBuffer. Both ways count as one request.
                        if (_supportDirectSendAction)
                        {
                            getParent().SendActionToPhoneImmediately(PhoneActionType.Update, (uint)int.Parse(id), _actionResultHandler);
                        }
                        else
                        {
                            getParent().phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (uint)int.Parse(id)));
                        }
                        _requestCount++;
                    }
                    reader.Close();
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message);
                }
            }
        }

        /// <summary>
        /// Returns silently when the transfer object or its data has the wrong type. The account
        /// and two-phone mode are set before writing, so the row matches checkCondition in later
        /// scans.
        /// </summary>
        public override void ApplyChangeDataCU_forContact(SaveChangeAction saveAction, ItemMetadata item, object tm, object updatedData)
        {
            TransferContactMechanism tmCU = tm as TransferContactMechanism;
            if (tmCU == null)
            {
                return;
            }
            PhonebookItem contact = tmCU.ItemData as PhonebookItem;
            if (null == contact)
            {
                return;
            }

            using (OleDbConnection conn = new OleDbConnection(_connectionString))
            {
                conn.Open();

                contact.SyncAccountName = _currentAccount;
                if (_supportTwoPhone)
                    contact.TwophoneMode = _currentTwoPhoneMode;

                int id = -1;
                PhoneActionType at = PhoneActionType.Insert;
                if (saveAction == SaveChangeAction.Create)
                {
                    // The create is skipped, with no change to the metadata, once the contacts
                    // already present plus those added reach the maximum.
                    if (_phonePrevItemCount + _phoneRealAddedCount >= _phoneMaxItemCount)
                    {
                        return;
                    }

                    // Created items get _unknownUri as their SUID; the insert itself passes an
                    // empty string.
                    item.Suid = _unknownUri;
                    getParent().FindGroupList(contact);
                    // InsertData returns the new row ID, or -1 when it fails.
                    id = getSqlBuilder().InsertData(conn, contact, getProvider(), "");

                    if (id == -1)
                    {
                        return;
                    }
                    DebugPrint(string.Format("New Contact ID = {0}", id));

                    contact.RecordID = id;
                    getParent().saveGroupMembers(contact);
                    // Only a successful insert counts toward the capacity check above.
                    _phoneRealAddedCount++;
                }
                else
                {
                    // For updates the row ID is read by SUID. A failed query records OTHERERROR
                    // and leaves id at -1, which ends the method.
                    string query = string.Format("SELECT ID FROM {0} where SUID={1}",
                                    getTableName(SYNC_TABLES.CONTACT), item.Suid);
                    OleDbCommand cmd = new OleDbCommand(query, conn);
                    try
                    {
                        OleDbDataReader reader = cmd.ExecuteReader();

                        if (reader.Read())
                        {
                            string str_id = reader["ID"].ToString();
                            id = int.Parse(str_id);
                        }
                        reader.Close();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.Message);
                        getParent().ErrorReason = Error_Reason.OTHERERROR;
                    }

                    if (id == -1)
                    {
                        return;
                    }

                    contact.RecordID = id;
                    getParent().FindGroupList(contact);
                    getParent().saveGroupMembers(contact);

                    // A result of -1 from UpdateData means the write failed, and no action is
                    // sent.
                    if (getSqlBuilder().UpdateData(conn, contact, item.Suid, getProvider()) == -1)
                    {
                        return;
                    }
                    at = PhoneActionType.Update;
                }

                if (id == -1)
                {
                    return;
                }

                // save id for replica
                item.InsertID = id.ToString();

                // With last-modified support the contact's own time is stored, so the next scan's
                // time comparison can find the row unchanged.
                if (_supportLastModified)
                    item.LastWriteTimeUtc = contact.LastModificationTime;
                else
                    item.LastWriteTimeUtc = System.DateTime.Now;

                // at is Insert for creates and Update for updates, and is sent or queued as in the
                // merge path.
                if (_supportDirectSendAction)
                {
                    getParent().SendActionToPhoneImmediately(at, (uint)id, _actionResultHandler);
                }
                else
                {
                    getParent().phoneActionBuffer.Add(new PhoneActionArgs(at, (uint)id));
                }
                _requestCount++;
            }
        }

        /// <summary>
        /// The write time is set before the lookup, so it changes even when no row is found. No row
        /// is removed from the table here; only a Delete action for its ID is sent or queued.
        /// </summary>
        public override void ApplyChangeDataDelete_forContact(ItemMetadata item)
        {
            DateTime syncTime = DateTime.Now;
            item.LastWriteTimeUtc = syncTime;

            int id = -1;
            using (OleDbConnection conn = new OleDbConnection(_connectionString))
            {
                conn.Open();
                string phoneQuery2 = string.Format("SELECT ID FROM {0} where SUID={1}",
                                    getTableName(SYNC_TABLES.CONTACT), item.Suid);
                OleDbCommand cmd_phone2 = new OleDbCommand(phoneQuery2, conn);
                OleDbDataReader reader2 = cmd_phone2.ExecuteReader();
                if (reader2.Read())
                {
                    string str_id = reader2["ID"].ToString();
                    // int.Parse throws on a non-numeric ID, and nothing here catches it.
                    id = int.Parse(str_id);
                }

                reader2.Close();
            }
            if (id == -1)
            {
                return;
            }

            if (_supportDirectSendAction)
            {
                getParent().SendActionToPhoneImmediately(PhoneActionType.Delete, (uint)id, _actionResultHandler);
            }
            else
            {
                getParent().phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Delete, (uint)id));
            }
            _requestCount++;
        }

        #endregion

        #region group
        /// <summary>
        /// Scans the group rows with the same filter as contacts, and advances the caller's shared
        /// progress counter through iCurrent.
        /// </summary>
        private void FindLocalChange_forGroup(int iSequence, ref int iCurrent, int iTotal)
        {
            if (_supportGroup == false)
                return;

            DebugPrint("FindLocalChangeFromMirrorDB_forGroup");

            List<string> lstPhoneItemId = null;
            // Creates the parent's group dictionary when missing, so the group apply and delete
            // methods can index and remove entries.
            if (getParent()._groupList == null)
            {
                getParent()._groupList = new Dictionary<int, PhoneBookGroupItem_Custom>();
            }

            if (GetLocalItemCount(getTableName(SYNC_TABLES.GROUP)) > 0)
            {
                using (OleDbConnection conn_phone = new OleDbConnection(_connectionString))
                {
                    string phoneQuery = "SELECT * FROM " + getTableName(SYNC_TABLES.GROUP);
                    phoneQuery += checkCondition();

                    OleDbCommand cmd_phone = new OleDbCommand(phoneQuery, conn_phone);
                    conn_phone.Open();

                    OleDbDataReader reader = cmd_phone.ExecuteReader();
                    while (reader.Read())
                    {
                        if (getSyncCancel())
                            break;

                        string suid = reader["SUID"].ToString();
                        if (lstPhoneItemId == null)
                            lstPhoneItemId = new List<string>();
                        lstPhoneItemId.Add(suid);

                        string uri = reader["NAME"].ToString();
                        // Groups are always hashed; comparing them is left to
                        // FindLocalChangeCommon_forGroup.
                        string hash = GetHashString(reader);
                        getParent().FindLocalChangeCommon_forGroup(suid, uri, hash,
                            reader["ID"].ToString(), reader);

                        iCurrent++;
                        callProgressEvent(iCurrent, iTotal, iSequence);
                    }
                    reader.Close();
                }
            }

            // Reports the SUIDs of the group rows seen, or null when none, just as the contact
            // scan does.
            getParent().setDeleteMeta(SYNC_TABLES.GROUP, lstPhoneItemId);
        }

        /// <summary>
        /// Loads every membership row, with no account or mode filter, into the parent's
        /// _matchList. Rows with an empty ID, PB_ID or GROUP_ID are skipped, and nothing here
        /// clears the list before appending.
        /// </summary>
        public override void FindLocalChange_forGroupMembers()
        {
            if (_supportGroup == false)
                return;

            using (OleDbConnection conn = new OleDbConnection(_connectionString))
            {
                string pimQuery = string.Format("SELECT * FROM {0}",
getTableName(SYNC_TABLES.GROUP_MEMBERS));

                OleDbCommand pimCmd = new OleDbCommand(pimQuery, conn);
                conn.Open();
                OleDbDataReader pimReader = pimCmd.ExecuteReader();

                while (pimReader.Read())
                {
                    string strID = pimReader["ID"].ToString();
                    if (string.IsNullOrEmpty(strID))
                        continue;

                    string strPB_ID = pimReader["PB_ID"].ToString();
                    if (string.IsNullOrEmpty(strPB_ID))
                        continue;

                    string strGROUP_ID = pimReader["GROUP_ID"].ToString();
                    if (string.IsNullOrEmpty(strGROUP_ID))
                        continue;

                    GroupMacthItem item = new GroupMacthItem();
                    // int.Parse throws on a non-numeric value, and this is not caught.
                    item.RecordID = int.Parse(strID);
                    item.PB_ID = int.Parse(strPB_ID);
                    item.GROUP_ID = int.Parse(strGROUP_ID);

                    getParent()._matchList.Add(item);
                }
                pimReader.Close();
            }
        }

        /// <summary>
        /// Apart from building the transfer object, this updates the metadata's old data and Uri
        /// from the row and saves it with SetItemInfo. It returns null when no row has the SUID.
        /// </summary>
        public override object LoadChangeData_forGroup(ItemMetadata item, uint suid)
        {
            if (_supportGroup == false)
                return null;

            TransferGroupMechanism tm = null;
            using (OleDbConnection connection = new OleDbConnection(_connectionString))
            {
                string query = string.Format("SELECT * FROM {0} where SUID={1}",
                    getTableName(SYNC_TABLES.GROUP), suid);

                OleDbCommand cmd = new OleDbCommand(query, connection);
                connection.Open();

                OleDbDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    PhoneBookGroupItem group = getSqlBuilder().GetGroup(reader);

                    tm = new TransferGroupMechanism(group, group.GroupName);
                    // The old data is the same object as the new group data.
                    tm.OldItemData = group;// change only group item....

                    (item as ItemGroupMetadata).ItemOldData = group;
                    (item as ItemGroupMetadata).Uri = group.GroupName;

                    getMeta().SetItemInfo(item);
                }
                reader.Close();
            }

            return tm;
        }

        /// <summary>
        /// iSUID stays -1 for a null SUID or _unknownUri, and a non-numeric SUID ends the method.
        /// OriginalName keeps the name as received, even if convertValideGroup then changes
        /// GroupName.
        /// </summary>
        public override void ApplyChangeDataCU_forGroup(SaveChangeAction saveAction, ItemMetadata item, object tm, object updatedData)
        {
            if (_supportGroup == false)
                return;

            TransferGroupMechanism tmCU = tm as TransferGroupMechanism;

            if (tmCU == null)
            {

                return;
            }
            PhoneBookGroupItem group_item = tmCU.ItemData as PhoneBookGroupItem;

            if (null == group_item)
            {
                return;
            }

            using (OleDbConnection conn = new OleDbConnection(_connectionString))
            {
                conn.Open();

                int iSUID = -1;
                if (item.Suid != null && item.Suid != _unknownUri)
                {
                    if (int.TryParse(item.Suid, out iSUID) == false)
                        return;
                }

                PhoneBookGroupItem_Custom newItem = new PhoneBookGroupItem_Custom();
                newItem.GroupItem = group_item;
                newItem.OriginalName = group_item.GroupName;

                // convert name of default group like 'Family'
                getParent().convertValideGroup(group_item, iSUID);

                int id = -1;
                PhoneActionType at = PhoneActionType.Insert;
                if (saveAction == SaveChangeAction.Create)
                {
                    // 1. criterion excesses the auxiliary memory full item.
                    if (getParent()._groupList.Count >= getGroupInfo().GroupMaxItemCount)
                    {
                        return;
                    }

                    // 2. database insert
                    id = getSqlBuilder().InsertData(conn, group_item, getProvider(), "");
                    if (id == -1)
                    {
                        return;
                    }

                    group_item.RecordID = id;

                    // 3. Phone dictionary memory update
                    getParent()._groupList[id] = newItem;

                    DebugPrint(string.Format("New Group ID = {0}", id.ToString()));

                    item.Suid = _unknownUri;
                }
                else
                {
                    // Updates take the row ID from the cached groups first and fall back to a
                    // query by SUID.
                    PhoneBookGroupItem found_item = getParent().FindGroupItemBySUID(iSUID);
                    if (found_item != null)
                    {
                        id = group_item.RecordID = found_item.RecordID;
                    }
                    else
                    {
                        string query = string.Format("SELECT ID FROM {0} where SUID={1}",
                            getTableName(SYNC_TABLES.GROUP), item.Suid);
                        OleDbCommand cmd = new OleDbCommand(query, conn);
                        OleDbDataReader reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            string str_id = reader["ID"].ToString();
                            id = group_item.RecordID = int.Parse(str_id);
                        }
                        reader.Close();
                    }

                    if (id == -1)
                    {
                        return;
                    }

                    if (getSqlBuilder().UpdateData(conn, group_item, item.Suid, getProvider()) == -1)
                    {
                        return;
                    }
                    // 3. Phone dictionary memory update
                    getParent()._groupList[id] = newItem;
                    at = PhoneActionType.Update;
                }

                if (id == -1)
                {
                    return;
                }


                // 4. replica information update
                item.Suid = _unknownUri;
                item.InsertID = id.ToString();
                item.LastWriteTimeUtc = DateTime.Now;

                (item as ItemGroupMetadata).Uri = group_item.GroupName;

                // 5. synchronization action
                if (_supportDirectSendAction)
                {
                    getParent().SendActionToPhoneImmediately_forGroup(at, (uint)id, _actionResultHandler);
                }
                else
                {
                    // Group actions go to phoneActionBuffer2nd, kept apart from the contact
                    // buffer.
                    getParent().phoneActionBuffer2nd.Add(new PhoneActionArgs(at, (uint)id));
                }
                _requestCount++;
            }
        }


        public override void ApplyChangeDataDelete_forGroup(ItemMetadata item)
        {
            if (_supportGroup == false)
                return;

            item.LastWriteTimeUtc = System.DateTime.Now;

            int id = -1;

            // int.Parse throws when the SUID is not numeric.
            int iSUID = int.Parse(item.Suid);
            // Takes the row ID from the cache when possible and otherwise reads it from the table.
            PhoneBookGroupItem group_item = getParent().FindGroupItemBySUID(iSUID);
            if (group_item != null)
            {
                id = group_item.RecordID;
            }
            else
            {
                using (OleDbConnection conn = new OleDbConnection(_connectionString))
                {
                    conn.Open();

                    item.LastWriteTimeUtc = System.DateTime.Now;
                    string phoneQuery2 = string.Format("SELECT ID FROM {0} where SUID={1}",
                        getTableName(SYNC_TABLES.GROUP), item.Suid);
                    OleDbCommand cmd_phone2 = new OleDbCommand(phoneQuery2, conn);
                    OleDbDataReader reader2 = cmd_phone2.ExecuteReader();
                    if (reader2.Read())
                    {
                        string str_id = reader2["ID"].ToString();
                        id = int.Parse(str_id);
                    }
                    reader2.Close();
                }
            }

            if (id == -1)
            {
                return;
            }

            if (_supportDirectSendAction)
            {
                getParent().SendActionToPhoneImmediately_forGroup(PhoneActionType.Delete, (uint)id, _actionResultHandler);
            }
            else
            {
                getParent().phoneActionBuffer2nd.Add(new PhoneActionArgs(PhoneActionType.Delete, (uint)id));
            }
            // The cached entry is removed after the action is issued; removing an absent ID just
            // returns false.
            getParent()._groupList.Remove(id);
            _requestCount++;
        }

        /// <summary>
        /// group member
        /// </summary>
        public override void initGroupMemebers()
        {
            // Removes every row of GROUP_MEMBERS, with no account or mode filter.
            if (_supportGroup == false)
                return;

            using (OleDbConnection conn = new OleDbConnection(_connectionString))
            {
                string phoneQuery = "Delete * From GROUP_MEMBERS";

                OleDbCommand cmd_phone = new OleDbCommand(phoneQuery, conn);
                conn.Open();

                cmd_phone.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one membership row per call, each on a new connection, and returns 0 whenever
        /// the insert does not throw. It does not check _supportGroup.
        /// </summary>
        public override int saveGroupMembers(GroupMacthItem match)
        {
            using (OleDbConnection conn = new OleDbConnection(_connectionString))
            {
                string phoneQuery = string.Format("INSERT INTO GROUP_MEMBERS (PB_ID, GROUP_ID ) VALUES ({0}, {1})", match.PB_ID, match.GROUP_ID);

                OleDbCommand cmd_phone = new OleDbCommand(phoneQuery, conn);
                conn.Open();
                cmd_phone.ExecuteNonQuery();
            }
            return 0;
        }
        #endregion
    }
}
