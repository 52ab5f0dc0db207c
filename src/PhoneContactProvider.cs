/*
 * Keeps a synchronization metadata store in step with a phone's phonebook and moves contact
 * changes between that store, a local copy of the phone's contacts and the phone itself. The local
 * copy is read either from an in-memory table supplied by the data provider or from an OLE DB
 * mirror table, and USEMemDB chooses which pair of methods runs. FindLocalChanges scans the copy.
 * It stamps new or changed contacts with the current tick count and tombstones metadata whose SUID
 * no longer appears. LoadChangeData packages a stored contact for the other replica.
 * ApplyChangeData writes incoming creates, updates, merges and deletes into the copy and either
 * sends or buffers a matching insert, update or delete action for the phone. Change detection
 * compares a last-modification field when the phone supplies usable values, and otherwise compares
 * a hash of normalised field values built by the GetHashString overloads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Evvinor.Plugin.SyncProviderLib.HelperClasses;
using Evvinor.Plugin.SyncProviderLib.SQLBuilder;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.InterfaceErrorCode;
using Evvinor.Common.DeviceServiceLib.Interface;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Microsoft.Synchronization;
using System.IO;
using System.Data.OleDb;
using System.Data;
using Evvinor.Common.DeviceServiceLib.InterfaceErrorCode.ErrorCodeAndReasons;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.HelperClasses;
using Evvinor.Plugin.SyncProviderLib.OutlookHelper;
using Evvinor.Interface;
using Evvinor.Interface.Device;
using System.Diagnostics;
using Evvinor.Common.DeviceServiceLib.InterfaceErrorCode.DataErrorCode;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Uses many members it does not declare, such as metadataStore, _tickCount, USEMemDB,
    /// phoneActionBuffer, the item and request counters and the sync-history flags; because the
    /// class is not partial these are inherited. Every public entry point branches on USEMemDB into
    /// a pair of private methods, one for the in-memory table and one for the mirror database. The
    /// two methods of a pair feed the same metadata store, so a rule changed in one usually has to
    /// change in its twin.
    /// </summary>
    public class PhoneContactProvider : PhoneProvider
    {
        /// <summary>
        /// Builds the provider in a fixed order. It creates and initialises the phonebook data
        /// provider, aborting on failure. It then fetches the SQL builder, decides on two-phone
        /// filtering and modification-time tracking, and finally calls GetPhoneSupportField.
        /// Progress is recorded through SetLastProcessMethodInfo after the builder and field steps,
        /// so a later failure can be traced to the last completed step.
        /// </summary>
        public PhoneContactProvider(SYNC_DATASTORE datastore, Guid replicaId, 
            string folderPath, string knowledgeFilePath, string metadataFilePath, string tickCountFilePath, 
            IDeviceConnection connection, ActionResultHandler actionHandler, string sAccount
            )
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, 
               connection, actionHandler, sAccount)
        {

            // The same name is used to look up the in-memory table through GetMemDBTable and is
            // concatenated directly into every SQL string in this class, so it must stay a plain
            // table identifier.
            _mirrorDBTableName = "PHONEBOOK";

            // Every later step goes through this provider, including Init, the in-memory scans and
            // Dispose. When the factory returns null, construction stops with CustomPhoneException
            // and no instance is produced.
            _dataProvider = DeviceDataProvider.CreatePhonebookInstance(_deviceConnection);
            if (_dataProvider == null)
            {
                SetLastProcessMethodInfo("Data Provider is NULL");
                throw new CustomPhoneException("Data Provider is NULL!");
            }
            // An exception from Init is rethrown as CustomPhoneException that carries only the
            // original message, after the failing step has been recorded.
            try
            {
                _dataProvider.Init(_deviceConnection);
            }
            catch (Exception e)
            {
                SetLastProcessMethodInfo("Data Provider Init Fail");
                throw new CustomPhoneException(e.Message);
            }
            // A null builder does not stop construction; it is only logged. The GetContact,
            // InsertData and UpdateData calls made later in this class all go through this field.
            _sqlBuilder = SQLBuilderFactory.GetSQLBuidler(_deviceConnection);

            SetLastProcessMethodInfo("Done GetSQLBuidler");

            //Create Sql Builder
            if (_sqlBuilder == null)
            {
                DebugPrint("SQLBuilder is null !!", SYNC_TYPE.common);
            }

          
            // Both the support flag and the service flag must be set. When they are, the
            // lower-cased mode string becomes a filter: it is added to the mirror query, compared
            // as plain text with each record's TWOPHONE_MODE in the in-memory scan, and stamped
            // onto contacts written to the phone.
            if (_deviceConnection.Parent.TwoPhoneSupport && _deviceConnection.Parent.TwoPhoneService)
            {
                _bIsTwoPhoneModeService = true;
                _sCurrentTwoPhoneMode = _deviceConnection.Parent.CurrentTwoPhoneMode.ToString().ToLower();
            }
            
            // A non-empty field name turns on modification-time comparison. The mirror scan can
            // turn it off again at the first row whose value is unusable, and nothing in this
            // class turns it back on.
            LastModificationField = GetLastModificationFieldName(SYNC_DATASTORE.CONTACT);
            if (string.IsNullOrEmpty(LastModificationField) == false)
            {
                SupportLastModificationTime = true;
            }


            GetPhoneSupportField();

            SetLastProcessMethodInfo("Done GetPhoneSupportField");
        }
        ~PhoneContactProvider()
        {
        }

        /// <summary>
        /// Sequence 1 runs the full detection pass: it scans for new or changed items, then finds
        /// deletions and writes them. Sequence 2 only re-stamps the items chosen for a phone-first
        /// custom sync. Any other sequence number does nothing.
        /// </summary>
        protected override void FindLocalChanges(int iSequence)
        {
            if (iSequence == 1)
            {
                SetLastProcessMethodInfo("Begin : FindLocalChanges");
                // The tick count is read once, so every item created, changed or tombstoned in
                // this pass shares the change version (0, tick). It is passed by ref, but the scan
                // methods shown here never reassign it.
                ulong currentLocalTickCount = _tickCount;
                if (USEMemDB)
                {
                    DebugPrint("UseMemDB : True ", SYNC_TYPE.common);
                    FindLocalChangeFromMemDB(iSequence, ref currentLocalTickCount);
                }
                else
                {
                    DebugPrint("UseMemDB : False ", SYNC_TYPE.common);
                    FindLocalChangeFromMirrorDB(iSequence, ref currentLocalTickCount);
                }

                DebugPrint("SupportLastModificationTime : " + SupportLastModificationTime.ToString() + " ", SYNC_TYPE.common);

                // The SUIDs currently present on the phone side come from GetCurrentItems. The
                // normal deletion pass uses them: any live metadata item whose SUID is missing
                // from this list becomes a tombstone.
                List<string> lstCurrentItemsSuid = new List<string>();
                GetCurrentItems(_dataProvider, _mirrorDBTableName, ref lstCurrentItemsSuid);
                lstCurrentItemsSuid.Sort();

                // Without a metadata store there is nothing to tombstone, so the pass ends after
                // the scan.
                if (metadataStore == null) return;
                List<ItemMetadata> toUpdate = new List<ItemMetadata>();

                // After the first history-aware sync, deletions are found by
                // FindLocalChangeDFastSync. Otherwise every metadata item is checked against the
                // current SUID list.
                if (SupportSyncHistory && IsFirstSyncHistory == false)
                    FindLocalChangeDFastSync(currentLocalTickCount, toUpdate);
                else
                    FindLocalChangeDNormal(currentLocalTickCount, lstCurrentItemsSuid, toUpdate);

                // Tombstones are collected first and written only after the pass over
                // metadataStore has finished, so the store is not written to while
                // FindLocalChangeDNormal is still enumerating it.
                foreach (ItemMetadata item in toUpdate)
                {
                    metadataStore.SetItemInfo(item);
                }

                SetLastProcessMethodInfo("End : FindLocalChanges");
            }
            else if (iSequence == 2 && _bToPhoneSyncFirst == true)
            {
                // Reached only for sequence 2 with _bToPhoneSyncFirst set. Sequence 2 without the
                // flag leaves the metadata untouched.
                FindLocalChangesManualMerge(iSequence);
            }
        }

        /// <summary>
        /// For each SUID queued in lstFirstCustomSyncSuid that the metadata store knows, raises the
        /// change version to the current tick so the item is offered again even when its content
        /// has not changed.
        /// </summary>
        private void FindLocalChangesManualMerge(int iSequence)
        {
            ulong currentLocalTickCount = _tickCount;
            bool isUpdated;

            ItemMetadata item = null;
            foreach (String sSuid in lstFirstCustomSyncSuid)
            {
                // A SUID that has no metadata entry is skipped without any record of it.
                isUpdated = metadataStore.TryGetItem(sSuid, out item);
                if (isUpdated == true)
                {
                    // GetPhonebookItem returns null for a SUID that is not an unsigned number. In
                    // that case the item still gets the new version but keeps its previous
                    // LastWriteTimeUtc.
                    PhonebookItem contact = GetPhonebookItem(sSuid);
                    item.ChangeVersion = new SyncVersion(0, currentLocalTickCount);
                    if (contact != null)
                        item.LastWriteTimeUtc = contact.LastModificationTime;
                    metadataStore.SetItemInfo(item);
                }
            }
            // After the list is cleared, both this method and the forced-change test in
            // FindLocalChangeFromMemDB find nothing to act on until the list is filled again.
            lstFirstCustomSyncSuid.Clear();
        }
        /// <summary>
        /// Marks live metadata items as deleted when their SUID is absent from the current phone
        /// list. The foreach casts each stored item to ItemContactMetadata, so the store must hold
        /// only that type or the cast throws. Example: the store holds live SUIDs "5" and "7" and
        /// the list holds only "5"; item "7" becomes a tombstone with version (0, tick) and is
        /// added to toUpdate.
        /// </summary>
        private void FindLocalChangeDNormal(ulong currentLocalTickCount, List<string> lstCurrentItemsSuid, List<ItemMetadata> toUpdate)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChangeDNormal");

            string existingUri;
            foreach (ItemContactMetadata item in metadataStore)
            {
                // On cancel the loop stops where it is. Items not yet visited stay unchanged, but
                // the tombstones already collected are still written by FindLocalChanges.
                if (IsSyncCancel == true) break;

                DebugPrint(string.Format("{0} {1} {2} {3}", item.ItemId, item.Suid, item.ChangeVersion, item.Uri), SYNC_TYPE.common);
                if (item.IsTombstone == false)
                {
                    // List.Find returns null when no element matches, and the empty-string check
                    // below treats that as "not present".
                    existingUri = lstCurrentItemsSuid.Find(delegate(string lstItem)
                    {
                        return lstItem == item.Suid;
                    });

                    if (string.IsNullOrEmpty(existingUri))
                    {
                        // The item has been deleted locally.
                        item.IsTombstone = true;
                        // The tombstone gets the pass's tick as its change version, so the
                        // deletion is offered as a local change at this tick.
                        item.ChangeVersion = new SyncVersion(0, currentLocalTickCount);

                        toUpdate.Add(item);
                    }
                }
            }
            SetLastProcessMethodInfo("End : FindLocalChangeDNormal");
        }

        /// <summary>
        /// Walks the mirror table row by row. Rows with an unknown SUID become new metadata items.
        /// Known rows have their modification time or hash compared with the stored value, and a
        /// change version is issued when the comparison differs.
        /// </summary>
        private void FindLocalChangeFromMirrorDB(int iSequence, ref ulong currentLocalTickCount)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChangeFromMirrorDB");

            // The row count sets the progress total and becomes PhonePrevItemCount. The create
            // paths use that value in their capacity check against PhoneMaxItemCount.
            int totalCount = GetLocalItemCount(_mirrorDBTableName);
            PhonePrevItemCount = totalCount;

            using (OleDbConnection localConnection = new OleDbConnection(connectionString))
            {
                // Filters are appended in a fixed order, and each one adds WHERE or AND depending
                // on what is already present. Example: with an account and two-phone mode but no
                // sync history, the text becomes "SELECT * FROM PHONEBOOK WHERE SYNCACCOUNT = ?
                // AND TWOPHONE_MODE = ?".
                string strSql = "SELECT * FROM " + _mirrorDBTableName;
                if (string.IsNullOrEmpty(_sCurrentAccount) == false)
                {
                    strSql += " WHERE SYNCACCOUNT = ?";
                }
                if (_bIsTwoPhoneModeService)
                {
                    if (strSql.Contains("WHERE"))
                        strSql += " AND TWOPHONE_MODE = ?";
                    else
                        strSql += " WHERE TWOPHONE_MODE = ?";
                }

                // After the first history-aware sync, only rows whose SYNC_MODIFIED_TYPE equals
                // the numeric value of SYNC_MODIFIED_TYPE_NONE are scanned. That value is
                // formatted into the text, not passed as a parameter.
                if (SupportSyncHistory && IsFirstSyncHistory == false)
                {
                    if (strSql.Contains("WHERE"))
                        strSql += string.Format(" AND SYNC_MODIFIED_TYPE = {0}", (Int32)SYNC_MODIFIED_TYPE.SYNC_MODIFIED_TYPE_NONE);
                    else
                        strSql += string.Format(" WHERE SYNC_MODIFIED_TYPE = {0}", (Int32)SYNC_MODIFIED_TYPE.SYNC_MODIFIED_TYPE_NONE);
                }

                OleDbCommand myOleDbCommand = new OleDbCommand(strSql, localConnection);
                // OLE DB binds "?" placeholders by position, not by name, so the parameters must
                // be added in the same order as the WHERE conditions above: account first, then
                // two-phone mode.
                if (string.IsNullOrEmpty(_sCurrentAccount) == false)
                    myOleDbCommand.Parameters.AddWithValue("@SYNCACCOUNT", _sCurrentAccount.Trim());
                if (_bIsTwoPhoneModeService)
                    myOleDbCommand.Parameters.AddWithValue("@TWOPHONE_MODE", _sCurrentTwoPhoneMode);
                localConnection.Open();
                OleDbDataReader myReader = myOleDbCommand.ExecuteReader();

                int currentItemCount = 0;

                while (myReader.Read())
                {
                    // A cancel stops the scan mid-table. The rows already processed keep their
                    // updated metadata.
                    if (IsSyncCancel == true) break;

                    // The name key is last name followed by first name. Together with the mobile
                    // number and e-mail keys it is what CheckDuplicate matches on.
                    string sName = GetItemUri(myReader);

                    ItemMetadata existingItem;

                    //  Find the item in the metadata store and see whether its version has changed.
                    if (metadataStore.TryGetItem(myReader["SUID"].ToString(), out existingItem) == false)
                    {
                        // The item is not known.  It must be new.
                        ItemContactMetadata newItem = new ItemContactMetadata();
                        newItem.Uri = sName;
                        newItem.MobileNumberUri = GetMobileNumber(myReader);
                        newItem.EmailAddressUri = GetEmailAddress(myReader);
                        newItem.IsTombstone = false;
                        // A new item gets a fresh GUID-based SyncId, and its creation and change
                        // versions are both (0, tick), so it is reported as created in this pass.
                        newItem.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
                        newItem.CreationVersion = new SyncVersion(0, currentLocalTickCount);
                        newItem.ChangeVersion = newItem.CreationVersion;
                        // In this path a new item keeps DateTime.Now, which is local time, even
                        // when modification-time tracking is on.
                        newItem.LastWriteTimeUtc = DateTime.Now;

                        // The row converted to a PhonebookItem is kept as ItemOldData.
                        // CheckDuplicate diffs against it and LoadChangeData sends it as
                        // OldContact.
                        PhonebookItem tmpPhonebook = _sqlBuilder.GetContact(myReader);

                        if (SupportLastModificationTime)
                        {
                            DateTime nowFileDateTime;
                            // A database null reads as DBNull, and its ToString is empty, so NULL
                            // is caught by the empty test. A value that is missing, empty,
                            // unparsable or earlier than the start of 1900 disqualifies the field.
                            if (string.IsNullOrEmpty(LastModificationField) ||
                                myReader[LastModificationField] == null ||
                                myReader[LastModificationField].ToString() == string.Empty ||
                                DateTime.TryParse(myReader[LastModificationField].ToString(), out nowFileDateTime) == false
                                || nowFileDateTime < new DateTime(1900, 1, 1)
                                )
                            {
                                // Turning the flag off affects every later row in this scan and
                                // every later apply, because the flag belongs to the provider and
                                // not to the row.
                                SupportLastModificationTime = false;
                            }
                        }

                        if (SupportLastModificationTime == false)
                        {
                            // The hash is computed only when time tracking is off. A new item
                            // created while tracking is on keeps whatever Hash ItemContactMetadata
                            // starts with.
                            newItem.Hash = GetHashString(myReader);
                        }

                        // Set the suid and mapped item state.
                        newItem.Suid = myReader["SUID"].ToString();
                        newItem.ItemOldData = tmpPhonebook;
                        metadataStore.SetItemInfo(newItem);


                    }
                    else
                    {
                        PhonebookItem tmpPhonebook = _sqlBuilder.GetContact(myReader);

                        if (SupportLastModificationTime)
                        {
                            DateTime nowFileDateTime;
                            if (string.IsNullOrEmpty(LastModificationField) ||
                                myReader[LastModificationField] == null ||
                                myReader[LastModificationField].ToString() == string.Empty ||
                                DateTime.TryParse(myReader[LastModificationField].ToString(), out nowFileDateTime) == false
                                || nowFileDateTime < new DateTime(1900, 1, 1)
                                )
                            {
                                SupportLastModificationTime = false;
                            }
                        }

                        string nHash = string.Empty;
                        if (SupportLastModificationTime == false)
                        {
                            nHash = GetHashString(myReader);
                        }

                        // The item is known.  Check whether it still has the same hash.                                          
                        bool IsItemSame = false;


                        // With time tracking on and a value present, the row's time must equal the
                        // stored LastWriteTimeUtc exactly. Otherwise the recomputed hash is
                        // compared. Example: stored hash "abc" and recomputed "abc" means
                        // unchanged, and no write reaches the store.
                        if (SupportLastModificationTime && String.IsNullOrEmpty(myReader[LastModificationField].ToString()) == false)
                        {
                            // The cast requires the column to hold a DateTime. Equality is exact
                            // to the tick, so any difference in the stored value counts as a
                            // change.
                            IsItemSame = (((DateTime)myReader[LastModificationField] == existingItem.LastWriteTimeUtc));
                        }
                        else
                        {
                            IsItemSame = ((nHash.Equals(existingItem.Hash)));
                        }

                        // A change gives the item a new change version at this pass's tick, and
                        // the updated item is written back to the store.
                        if (IsItemSame == false)
                        {
                            // The item has changed.
                            existingItem.ChangeVersion = new SyncVersion(0, currentLocalTickCount);


                            if (SupportLastModificationTime && String.IsNullOrEmpty(myReader[LastModificationField].ToString()) == false)
                            {
                                existingItem.LastWriteTimeUtc = (DateTime)myReader[LastModificationField];
                            }
                            else
                            {
                                // Without a usable modification time, the local clock at scan time
                                // becomes the write time.
                                existingItem.LastWriteTimeUtc = DateTime.Now;
                            }
                            existingItem.Hash = nHash;
                            metadataStore.SetItemInfo(existingItem);
                        }
                    }

                    // Progress is reported after every row, changed or not, as the count so far
                    // against the table total and the sequence number.
                    currentItemCount++;
                    //Notify Item change
                    ProgressEventArgs args = new ProgressEventArgs(currentItemCount, totalCount, iSequence);
                    CallFindLocalChangeEvent(args);
                }
                // The reader is closed here and the connection is released by the using block. A
                // cancel break also reaches this line.
                myReader.Close();
            }

            SetLastProcessMethodInfo("End : FindLocalChangeFromMirrorDB");
        }

        /// <summary>
        /// In-memory version of the scan. The account, two-phone and sync-history filters that the
        /// mirror path puts in SQL are applied here in code, one record at a time. The path also
        /// honours the forced-change list for phone-first syncs and sends a closing progress event.
        /// </summary>
        private void FindLocalChangeFromMemDB(int iSequence, ref ulong currentLocalTickCount)
        {
            DebugPrint("FindLocalChangeFromMemDB", SYNC_TYPE.common);
            SetLastProcessMethodInfo("Begin : FindLocalChangeFromMemDB");

            // The table and its count both come from the data provider. The count becomes
            // PhonePrevItemCount, which the create paths use in their capacity check.
            MemDBTable localMemDBTable = _dataProvider.GetMemDBTable(_mirrorDBTableName);
            int totalCount = GetLocalItemCountAtMemDB(_mirrorDBTableName);
            PhonePrevItemCount = totalCount;

            // LoadFirstRecord and LoadNextRecord move a cursor kept by the table. Every continue
            // below must load the next record first, or the loop would process the same record
            // again without end.
            MemDBRecord record = localMemDBTable.LoadFirstRecord();
            if (record != null)
            {
                int currentItemCount = 0;

                while (record != null)
                {

                    if (IsSyncCancel == true) break;

                    // When an account is set, SYNCACCOUNT must be present on each record, because
                    // ToString is called on the field directly. Records for other accounts are
                    // skipped and are not counted in progress.
                    if (string.IsNullOrEmpty(_sCurrentAccount) == false &&
                        record.GetField("SYNCACCOUNT").ToString() != _sCurrentAccount.Trim())
                    {
                        record = localMemDBTable.LoadNextRecord();
                        continue;
                    }

                    // Two-phone filtering is a case-sensitive comparison with the lower-cased mode
                    // taken in the constructor.
                    if (_bIsTwoPhoneModeService)
                    {
                        if (record.GetField("TWOPHONE_MODE").ToString() != _sCurrentTwoPhoneMode)
                        {
                            record = localMemDBTable.LoadNextRecord();
                            continue;
                        }
                    }

                    // A record with no SYNC_MODIFIED_TYPE value passes this filter. Only a present
                    // value that differs from NONE skips the record.
                    if (SupportSyncHistory && IsFirstSyncHistory == false)
                    {
                        if (record.GetField("SYNC_MODIFIED_TYPE") != null && record.GetField("SYNC_MODIFIED_TYPE").ToString() != ((Int32)SYNC_MODIFIED_TYPE.SYNC_MODIFIED_TYPE_NONE).ToString())
                        {
                            record = localMemDBTable.LoadNextRecord();
                            continue;
                        }
                    }

                    // GetItemUri treats missing name fields as empty, unlike the reader overload.
                    string sName = GetItemUri(record);

                    ItemMetadata existingItem;

                    //  Find the item in the metadata store and see whether its version has changed.
                    if (metadataStore.TryGetItem(record.GetField("SUID").ToString(), out existingItem) == false)
                    {
                        // The item is not known.  It must be new.
                        ItemContactMetadata newItem = new ItemContactMetadata();
                        newItem.Uri = sName;
                        newItem.MobileNumberUri = GetMobileNumber(record);
                        newItem.EmailAddressUri = GetEmailAddress(record);
                        newItem.IsTombstone = false;
                        newItem.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
                        newItem.CreationVersion = new SyncVersion(0, currentLocalTickCount);
                        newItem.ChangeVersion = newItem.CreationVersion;
                        newItem.LastWriteTimeUtc = DateTime.Now;

                        // Unlike the mirror path, a new item takes the contact's
                        // LastModificationTime directly, and the value is not checked for
                        // validity.
                        PhonebookItem tmpPhonebook = _sqlBuilder.GetContact(record);

                        if (SupportLastModificationTime)
                        {
                            newItem.LastWriteTimeUtc = tmpPhonebook.LastModificationTime;
                        }
                        else
                        {
                            newItem.Hash = GetHashString(record);
                        }

                        // Set the suid and mapped item state.
                        newItem.Suid = record.GetField("SUID").ToString();
                        newItem.ItemOldData = tmpPhonebook;

                        metadataStore.SetItemInfo(newItem);
                    }
                    else
                    {
                        _sqlBuilder.GetContact(record);

                        // When time tracking is on the hash stays empty, and a changed item's Hash
                        // is stored as that empty string.
                        String sHash = string.Empty;
                        if (SupportLastModificationTime == false)
                        {
                            sHash = GetHashString(record);
                        }
                        // The item is known.  Check whether it still has the same hash.                                          

                        bool IsItemSame = false;

                        // With time tracking on, a missing field or the LASTMODIFIEDTIME_UNCHANGE
                        // value means unchanged. Otherwise the boxed value must be a DateTime
                        // exactly equal to the stored write time.
                        if (SupportLastModificationTime)
                        {
                            if (record.GetField(LastModificationField) == null)
                                IsItemSame = true;
                            else if ((DateTime)record.GetField(LastModificationField) == LASTMODIFIEDTIME_UNCHANGE)
                                IsItemSame = true;
                            else
                                IsItemSame = (((DateTime)record.GetField(LastModificationField) == existingItem.LastWriteTimeUtc));
                        }
                        else
                        {
                            IsItemSame = ((sHash.Equals(existingItem.Hash)));
                        }

                        // An item is also treated as changed when its SUID is queued for a
                        // phone-first custom sync. Example: SUID "12" is in lstFirstCustomSyncSuid
                        // and its hash is identical; it still receives the new change version.
                        if (IsItemSame == false
                            || (_bToPhoneSyncFirst == true && lstFirstCustomSyncSuid.Count > 0
                                && lstFirstCustomSyncSuid.Exists(delegate(String item) { return item == existingItem.Suid; }) == true)
                            )
                        {
                            // The item has changed.
                            existingItem.ChangeVersion = new SyncVersion(0, currentLocalTickCount);
                            // The record's own modification time is used when present. Otherwise
                            // the write time becomes the local clock.
                            if (SupportLastModificationTime && record.GetField(LastModificationField) != null && string.IsNullOrEmpty(record.GetField(LastModificationField).ToString()) == false)
                            {
                                existingItem.LastWriteTimeUtc = (DateTime)record.GetField(LastModificationField);
                            }
                            else
                            {
                                existingItem.LastWriteTimeUtc = DateTime.Now;
                            }
                            existingItem.Hash = sHash;
                            metadataStore.SetItemInfo(existingItem);
                        }
                    }

                    currentItemCount++;
                    //Notify Item change
                    ProgressEventArgs args = new ProgressEventArgs(currentItemCount, totalCount, iSequence);
                    // Progress counts only records that passed the filters, so the count can end
                    // below totalCount.
                    CallFindLocalChangeEvent(args);

                    record = localMemDBTable.LoadNextRecord();
                }
            }

            //Notify Item change
            ProgressEventArgs endArgs = new ProgressEventArgs(0, 0, iSequence);
            CallFindLocalChangeEvent(endArgs);

            SetLastProcessMethodInfo("End : FindLocalChangeFromMemDB");
        }

        /// <summary>
        /// Reads one contact by SUID from whichever store is active. It returns null when the SUID
        /// is not an unsigned number, and in the mirror path also when no row matches.
        /// </summary>
        public PhonebookItem GetPhonebookItem(string sSuid)
        {
            PhonebookItem updatedData = null;

            if (USEMemDB)
            {
                MemDBTable localMemDBTable = _dataProvider.GetMemDBTable(_mirrorDBTableName);
                UInt32 ui32Suid;
                // Parsing the SUID as UInt32 means only digits ever reach the lookup and the SQL
                // text below.
                if (!UInt32.TryParse(sSuid, out ui32Suid))
                {
                    return null;
                }
                MemDBRecord record = localMemDBTable.GetRecordBySuid(ui32Suid);                

                updatedData = _sqlBuilder.GetContact(record);                
            }
            else
            {
                UInt32 ui32Suid;
                if (!UInt32.TryParse(sSuid, out ui32Suid))
                {
                    return null;
                }
                using (OleDbConnection localConnection = new OleDbConnection(connectionString))
                {

                    // TOP 1 limits the result to one row, so the read loop runs at most once.
                    string strSql = string.Format("SELECT TOP 1 * FROM {0} WHERE SUID={1}", _mirrorDBTableName, ui32Suid);
                    OleDbCommand myOleDbCommand = new OleDbCommand(strSql, localConnection);
                    localConnection.Open();
                    OleDbDataReader myReader = myOleDbCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        updatedData = _sqlBuilder.GetContact(myReader);
                    }
                    myReader.Close();
                }
            }
            
            return updatedData;
        }

        /// <summary>
        /// Builds the name key by concatenating last name and first name with no separator,
        /// treating missing fields as empty. Example: "Doe" and "Jane" give "DoeJane".
        /// </summary>
        private string GetItemUri(MemDBRecord record)
        {
            string lastName = record.GetField("LAST_NAME") == null ? string.Empty : record.GetField("LAST_NAME").ToString();
            string firstName = record.GetField("FIRST_NAME") == null ? string.Empty : record.GetField("FIRST_NAME").ToString();

            return lastName + firstName;
        }

        /// <summary>
        /// A DBNull column reads as an empty string through ToString, so missing names add nothing
        /// to the key.
        /// </summary>
        private string GetItemUri(OleDbDataReader reader)
        {
            return reader["LAST_NAME"].ToString() + reader["FIRST_NAME"].ToString();
        }

        /// <summary>
        /// Returns the TEL_NUM_0 column as text regardless of TEL_COUNT. A non-empty TEL_COUNT must
        /// still parse as an integer, or Int32.Parse throws FormatException.
        /// </summary>
        private string GetMobileNumber(OleDbDataReader reader)
        {
            int iTelNumCount;

            if (!String.IsNullOrEmpty(reader["TEL_COUNT"].ToString()))
            {
                iTelNumCount = Int32.Parse(reader["TEL_COUNT"].ToString());
            }

            string sFieldName = "TEL_NUM_0";
            return reader[sFieldName].ToString();
        }

        /// <summary>
        /// Returns TEL_NUM_0 only when TEL_COUNT is a positive number and the field exists;
        /// otherwise it returns empty. Example: TEL_COUNT "0" gives an empty key even if TEL_NUM_0
        /// holds a value.
        /// </summary>
        private string GetMobileNumber(MemDBRecord record)
        {
            int iTelNumCount = 0;

            if (record.GetField("TEL_COUNT") != null)
            {
                iTelNumCount = string.IsNullOrEmpty(record.GetField("TEL_COUNT").ToString()) ? 0 : Int32.Parse(record.GetField("TEL_COUNT").ToString());
            }

            string sFieldName = "TEL_NUM_0";

            if (iTelNumCount > 0)
            {
                if (record.GetField(sFieldName) != null)
                {
                    return record.GetField(sFieldName).ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Only the first e-mail column is used as the e-mail key, and a NULL column gives an empty
        /// string.
        /// </summary>
        private string GetEmailAddress(OleDbDataReader reader)
        {
            return reader["EMAIL_ADDR_0"].ToString();
        }

        /// <summary>
        /// A missing EMAIL_ADDR_0 field gives an empty key instead of throwing.
        /// </summary>
        private string GetEmailAddress(MemDBRecord record)
        {
            return record.GetField("EMAIL_ADDR_0") == null ? string.Empty : record.GetField("EMAIL_ADDR_0").ToString();
        }

        /// <summary>
        /// Returns the data sent to the other replica for one item: the current contact, the three
        /// matching keys from the metadata, and the ItemOldData baseline. It returns null when the
        /// item is unknown or not a contact item, when its SUID is not numeric, or when no record
        /// matches.
        /// </summary>
        public override object LoadChangeData(LoadChangeContext context)
        {
            DebugPrint("Enter LoadChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("Begin : LoadChangeData");

            ItemMetadata item;
            // The result of TryGetItem is not checked. A failed lookup leaves item null, and the
            // cast below then yields null.
            metadataStore.TryGetItem(context.ItemChange.ItemId, out item);
            ItemContactMetadata itemLocal = item as ItemContactMetadata;
            if (itemLocal == null)
            {
                return null;
            }
            // A tombstone has no local contact to load, so asking for its data throws
            // InvalidOperationException.
            if (item.IsTombstone)
            {
                throw new InvalidOperationException("Cannot load change data for a deleted item.");
            }

            TransferContactMechanism transferMechanism = null;

            // A null transfer object is passed in. Each helper returns it unchanged when no record
            // is found.
            if (USEMemDB)
            {
                transferMechanism = LoadChangeDataFromMemDB(item, itemLocal, transferMechanism);
            }
            else
            {
                transferMechanism = LoadChangeDataFromMirrorDB(item, itemLocal, transferMechanism);
            }

            DebugPrint("Leave LoadChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("End : LoadChangeData");
            return transferMechanism;
        }

        /// <summary>
        /// Reads the mirror row for the item's SUID. It pairs the current contact with the
        /// metadata's keys and with ItemOldData as the previous version.
        /// </summary>
        private TransferContactMechanism LoadChangeDataFromMirrorDB(ItemMetadata item, ItemContactMetadata itemLocal, TransferContactMechanism transferMechanism)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeDataFromMirrorDB");

            UInt32 ui32Suid;
            // A SUID that is not an unsigned number yields null before any database access.
            if (!UInt32.TryParse(item.Suid, out ui32Suid))
            {
                return null;
            }

            using (OleDbConnection localConnection = new OleDbConnection(connectionString))
            {
                string strSql = string.Format("SELECT TOP 1 * FROM {0} WHERE SUID = {1}", _mirrorDBTableName, ui32Suid);
                OleDbCommand myOleDbCommand = new OleDbCommand(strSql, localConnection);
                localConnection.Open();
                OleDbDataReader myReader = myOleDbCommand.ExecuteReader();

                // With no matching row, the transfer object stays null and LoadChangeData returns
                // null.
                if (myReader.Read())
                {
                    transferMechanism = new TransferContactMechanism(_sqlBuilder.GetContact(myReader), itemLocal.Uri, itemLocal.MobileNumberUri, itemLocal.EmailAddressUri);
                    transferMechanism.OldContact = itemLocal.ItemOldData;

                }
                myReader.Close();

            }

            SetLastProcessMethodInfo("End : LoadChangeDataFromMirrorDB");
            return transferMechanism;
        }

        /// <summary>
        /// In-memory counterpart of LoadChangeDataFromMirrorDB. It finds the record through
        /// GetRecordBySuid instead of a query.
        /// </summary>
        private TransferContactMechanism LoadChangeDataFromMemDB(ItemMetadata item, ItemContactMetadata itemLocal, TransferContactMechanism transferMechanism)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeDataFromMemDB");

            MemDBTable localMemDbTable = _dataProvider.GetMemDBTable(_mirrorDBTableName);
            UInt32 ui32Suid;
            if (!UInt32.TryParse(item.Suid, out ui32Suid))
            {
                return null;
            }
            // A missing record leaves the transfer object null.
            MemDBRecord foundValue = localMemDbTable.GetRecordBySuid(ui32Suid);

            if (foundValue != null)
            {

                transferMechanism = new TransferContactMechanism(_sqlBuilder.GetContact(foundValue), itemLocal.Uri, itemLocal.MobileNumberUri, itemLocal.EmailAddressUri);
                transferMechanism.OldContact = itemLocal.ItemOldData;
            }

            SetLastProcessMethodInfo("End : LoadChangeDataFromMemDB");

            return transferMechanism;

        }

        /// <summary>
        /// Applies one incoming change to the local store. The first branch handles a merge
        /// request, the second creates or updates, and the third deletes tombstoned contacts. After
        /// any branch, TotalRequestCount is raised to _requestCount if that is higher.
        /// </summary>
        public override void ApplyChangeData(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
            DebugPrint("Enter ApplyChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("Begin : ApplyChangeData");

            if (item == null) return;

            TransferContactMechanism data = saveChangeContext.ChangeData as TransferContactMechanism;
            // A create that carries no contact data is dropped before any branch runs.
            if (saveAction == SaveChangeAction.Create && data == null) return;


            if (saveAction == SaveChangeAction.UpdateVersionAndMergeData)
            {
                // Merging needs incoming data, so a merge request without it is dropped.
                if (data == null) return;

                // The current local contact becomes the merge target. GetMergeItemSource2Target
                // compares the incoming field dictionary with the local one and returns the values
                // to copy across.
                PhonebookItem updatedData = GetPhonebookItem(item.Suid);
                Dictionary<string, string> diffDic = PhonebookSyncHelper.GetMergeItemSource2Target(
                    PhonebookSyncHelper.GetDataDictionary(data.Contact), PhonebookSyncHelper.GetDataDictionary(updatedData));

                // nUpdatedData refers to the same PhonebookItem object as updatedData, so
                // GetPhonebookItemFromDiffDic changes the local contact in place. A null
                // dictionary writes the local contact back unchanged.
                PhonebookItem nUpdatedData = updatedData;
                if (diffDic != null)
                {
                    GetPhonebookItemFromDiffDic(diffDic, nUpdatedData);
                }

                if (USEMemDB)
                {
                    ApplyChangeDataMergeFromMemDB(item, nUpdatedData);
                }
                else
                {
                    ApplyChangeDataMergeFromMirrorDB(item, nUpdatedData);
                }

            }

            else if (
                ((change.ChangeKind != ChangeKind.Deleted) && (saveAction != SaveChangeAction.UpdateVersionOnly) && (!item.IsTombstone)) ||
                (change.ChangeKind == ChangeKind.Update && saveAction == SaveChangeAction.Create && item.IsTombstone)
                )
            {
                // This branch covers any non-delete change on a live item, unless only the version
                // is being updated. It also covers an update whose save action is Create on a
                // tombstoned item. Example: ChangeKind.Update, SaveChangeAction.Create and a
                // tombstoned item match the second clause; the item is revived and inserted as
                // new.
                if (data == null) return;

                object updatedData = data.Contact;
                // Clearing the tombstone before writing means a revived item is treated as live
                // from here on.
                item.IsTombstone = false;

                if (USEMemDB)
                {
                    ApplyChangeDataCUFromMemDB(saveAction, item, data, updatedData);
                }
                else
                {
                    ApplyChangeDataCUFromMirrorDB(saveAction, item, data, updatedData);
                }

            }
            else if (item.IsTombstone && item is ItemContactMetadata)
            {
                // A tombstoned contact is deleted on the phone side only if at least one matching
                // key is set. A null key also passes, because it differs from string.Empty.
                if (((ItemContactMetadata)item).Uri != string.Empty || ((ItemContactMetadata)item).MobileNumberUri != string.Empty || ((ItemContactMetadata)item).EmailAddressUri != string.Empty)
                {
                    if (USEMemDB)
                    {
                        ApplyChangeDataDeleteFromMemDB(item);
                    }
                    else
                    {
                        ApplyChangeDataDeleteFromMirrorDB(item);
                    }
                }
            }

            DebugPrint(string.Format("Request count = {0}", RequestCount), SYNC_TYPE.common);
            // TotalRequestCount keeps the highest request count seen across all ApplyChangeData
            // calls.
            if (_requestCount > TotalRequestCount)
            {
                TotalRequestCount = _requestCount;
            }
            
            DebugPrint("Leave ApplyChangeData Function...", SYNC_TYPE.common);
            SetLastProcessMethodInfo("End : ApplyChangeData");
        }

        /// <summary>
        /// Looks up the mirror row ID for the item's SUID and issues a Delete for that ID, either
        /// sent at once or buffered, counting one request.
        /// </summary>
        private void ApplyChangeDataDeleteFromMirrorDB(ItemMetadata item)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataDeleteFromMirrorDB");

            using (OleDbConnection localConnection = new OleDbConnection(connectionString))
            {
                localConnection.Open();

                // The write time is set before the SUID check, so it changes even when the SUID
                // cannot be parsed and nothing is deleted.
                DateTime dt = DateTime.Now;
                item.LastWriteTimeUtc = dt;

                UInt32 ui32Suid;
                if (!UInt32.TryParse(item.Suid, out ui32Suid))
                {
                    return;
                }
                // Only the ID column is needed, because phone actions address rows by ID and not
                // by SUID.
                string strSql = string.Format("SELECT ID FROM {0} where SUID={1}", _mirrorDBTableName, ui32Suid);

                OleDbCommand myOleDbCommand = new OleDbCommand(strSql, localConnection);
                OleDbDataReader myReader = myOleDbCommand.ExecuteReader();
                if (myReader.Read())
                {
                    string resultID = myReader["ID"].ToString();
                    // With direct send the delete goes to the phone at once and OnDeviceResponse
                    // handles the reply. Otherwise it waits in phoneActionBuffer.
                    if (SupportDirectSendAction)
                    {
                        SendActionToPhoneImmediately(PhoneActionType.Delete, (uint)Int32.Parse(resultID), OnDeviceResponse);
                    }
                    else
                    {
                        phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Delete, (uint)Int32.Parse(resultID)));
                    }
                    _requestCount++;
                }
                myReader.Close();
            }

            SetLastProcessMethodInfo("End : ApplyChangeDataDeleteFromMirrorDB");
        }

        /// <summary>
        /// Issues a Delete for the in-memory record with the item's SUID. When that record is
        /// missing after the first history-aware sync, it first inserts a minimal record under the
        /// same SUID so a delete can still be addressed to it. A record marked
        /// SYNC_MODIFIED_TYPE_CHANGE is not deleted.
        /// </summary>
        private void ApplyChangeDataDeleteFromMemDB(ItemMetadata item)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataDeleteFromMemDB");

            DateTime dt = DateTime.Now;
            item.LastWriteTimeUtc = dt;

            MemDBTable localMemDbTable = _dataProvider.GetMemDBTable(_mirrorDBTableName);
            UInt32 ui32Suid;
            if (!UInt32.TryParse(item.Suid, out ui32Suid))
            {
                return;
            }
            MemDBRecord foundRecord = localMemDbTable.GetRecordBySuid(ui32Suid);
            int ret = -1;

            // Without sync history, or on its first pass, a missing record means there is nothing
            // to delete.
            if (foundRecord == null)
            {
                if (SupportSyncHistory && IsFirstSyncHistory == false)
                {
                    PhonebookItem tmpDummyRecord = new PhonebookItem();
                    tmpDummyRecord.FirstName = "DeletingItem";
                    tmpDummyRecord.TelNum.Add(new TelNumbers());
                    tmpDummyRecord.TelNum[0].Type = TelNumbers.TEL_TYPE.TEL_TYPE_OTHER;
                    tmpDummyRecord.TelNum[0].Value = "1234";

                    // The inserted record carries the first name "DeletingItem" and one telephone
                    // entry of type Other. InsertData returns its record ID, or -1 on failure,
                    // which abandons the delete.
                    ret = _sqlBuilder.InsertData(null, tmpDummyRecord, _dataProvider, ui32Suid.ToString());
                    if (ret == -1)
                        return;
                }
                else
                {
                    return;
                }
            }
            else
            {
                // An existing record is addressed by its LUID.
                ret = (int)foundRecord.LUID;
            }

            string Syncmodifytype = string.Empty;
            if (foundRecord != null)
            {
                Syncmodifytype = foundRecord.GetField("SYNC_MODIFIED_TYPE") == null ? "" : foundRecord.GetField("SYNC_MODIFIED_TYPE").ToString();
            }

            // Example: an existing record with LUID 42 whose SYNC_MODIFIED_TYPE is NONE gets
            // Delete 42, and _requestCount rises by one. The same record marked CHANGE gets no
            // action. A record inserted just above has no stored type, so it is always deleted.
            if (ret != -1 && Syncmodifytype != ((Int32)SYNC_MODIFIED_TYPE.SYNC_MODIFIED_TYPE_CHANGE).ToString())
            {
                if (SupportDirectSendAction)
                {
                    SendActionToPhoneImmediately(PhoneActionType.Delete, (UInt32)ret, OnDeviceResponse);
                }
                else
                {
                    phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Delete, (UInt32)ret));
                }
                _requestCount++;
            }

            SetLastProcessMethodInfo("End : ApplyChangeDataDeleteFromMemDB");
        }

        /// <summary>
        /// Writes a created or updated contact into the mirror database, then issues an Insert or
        /// Update action for the resulting row ID. Failures during the ID lookup or the send are
        /// traced and reported through ErrorReason instead of being thrown.
        /// </summary>
        private void ApplyChangeDataCUFromMirrorDB(SaveChangeAction saveAction, ItemMetadata item, TransferContactMechanism data, object updatedData)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataCUFromMirrorDB");

            if (item == null)
                return;

            using (OleDbConnection localConnection = new OleDbConnection(connectionString))
            {
                localConnection.Open();
                // These metadata fields are set before the capacity check, so a create skipped for
                // capacity still leaves the item marked as mapped. The cast requires an
                // ItemContactMetadata, or it throws.
                item.Hash = "TempHash";
                item.MappedItem = true;
                (item as ItemContactMetadata).ItemOldData = (PhonebookItem)updatedData;

                if (saveAction == SaveChangeAction.Create) // Save New!!!
                {
                    // Creation stops silently once the count read at scan time plus the items
                    // added this session reaches the phone's limit. Example: 998 existing plus 2
                    // added against a limit of 1000 skips further inserts.
                    if (PhonePrevItemCount + PhoneRealAddedCount >= PhoneMaxItemCount)
                    {
                        return;
                    }

                    // New contacts are stamped with the current sync account and, in two-phone
                    // mode, with the current mode, so later scans with those filters still find
                    // them.
                    data.Contact.SyncAccountName = _sCurrentAccount;

                    if (_bIsTwoPhoneModeService)
                        data.Contact.TwophoneMode = _sCurrentTwoPhoneMode;

                    // InsertData reports failure as -1, which skips the ID lookup and the Insert
                    // action.
                    int ret = _sqlBuilder.InsertData(localConnection, updatedData, _dataProvider, "");
                    if (ret == -1)
                        return;

                    try
                    {
                        // The new row's ID is taken as the largest ID in the table, which assumes
                        // the row just inserted has the highest ID.
                        string strSql = string.Format("SELECT MAX(ID) AS ID FROM {0}", _mirrorDBTableName);
                        OleDbCommand myOleDbCommand = new OleDbCommand(strSql, localConnection);
                        OleDbDataReader myReader = myOleDbCommand.ExecuteReader();

                        if (myReader.Read())
                        {
                            string resultID = myReader["ID"].ToString();
                            DebugPrint(string.Format("New Contact ID = {0}", resultID), SYNC_TYPE.common);

                            item.InsertID = resultID;
                            // The SUID is set to UnknownUri, and InsertID carries the mirror row
                            // ID that the Insert action uses.
                            item.Suid = UnknownUri;

                            if (SupportLastModificationTime)
                            {
                                item.LastWriteTimeUtc = data.Contact.LastModificationTime;
                            }
                            else
                            {
                                item.LastWriteTimeUtc = DateTime.Now;
                            }

                            if (SupportDirectSendAction)
                            {
                                SendActionToPhoneImmediately(PhoneActionType.Insert, (UInt32)Int32.Parse(resultID), OnDeviceResponse);
                            }
                            else
                            {
                                phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Insert, (UInt32)Int32.Parse(resultID)));
                            }
                            // PhoneRealAddedCount feeds the capacity check for later creates in
                            // this session.
                            _requestCount++;
                            PhoneRealAddedCount++;
                        }
                        myReader.Close();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.Message);
                        ErrorReason = Error_Reason.OTHERERROR;
                    }
                }
                else
                {
                    if (_bIsTwoPhoneModeService)
                        data.Contact.TwophoneMode = _sCurrentTwoPhoneMode;

                    // The return value of UpdateData is not checked here. The ID lookup and Update
                    // action that follow run whatever it returned.
                    int ret = _sqlBuilder.UpdateData(localConnection, updatedData, item.Suid, _dataProvider);

                    UInt32 ui32Suid;
                    if (!UInt32.TryParse(item.Suid, out ui32Suid))
                    {
                        return;
                    }

                    //Get ID of Updated Contact.
                    string strSql = string.Format("SELECT ID FROM {0} where SUID={1}", _mirrorDBTableName, ui32Suid);
                    OleDbCommand myOleDbCommand = new OleDbCommand(strSql, localConnection);
                    try
                    {
                        OleDbDataReader myReader = myOleDbCommand.ExecuteReader();

                        if (myReader.Read())
                        {
                            string resultID = myReader["ID"].ToString();
                            item.InsertID = resultID;

                            if (SupportLastModificationTime)
                            {
                                item.LastWriteTimeUtc = data.Contact.LastModificationTime;
                            }
                            else
                            {
                                item.LastWriteTimeUtc = DateTime.Now;
                            }

                            if (SupportDirectSendAction)
                            {
                                SendActionToPhoneImmediately(PhoneActionType.Update, (UInt32)Int32.Parse(resultID), OnDeviceResponse);
                            }
                            else
                            {
                                phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (UInt32)Int32.Parse(resultID)));
                            }
                            _requestCount++;

                        }
                        myReader.Close();
                    }
                    catch (Exception e)
                    {
                        // The exception is traced and ErrorReason is set to OTHERERROR. The sync
                        // continues with the item's metadata already marked as mapped.
                        Trace.WriteLine(e.Message);
                        ErrorReason = Error_Reason.OTHERERROR;
                    }
                }
            }

            SetLastProcessMethodInfo("End : ApplyChangeDataCUFromMirrorDB");
        }

        /// <summary>
        /// In-memory counterpart of ApplyChangeDataCUFromMirrorDB. Record IDs come straight from
        /// InsertData or from the record's LUID, with no query. An update whose record is missing
        /// after the first history-aware sync is recreated under the same SUID.
        /// </summary>
        private void ApplyChangeDataCUFromMemDB(SaveChangeAction saveAction, ItemMetadata item, TransferContactMechanism data, object updatedData)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataCUFromMemDB");

            if (item == null)
            {
                return;
            }

            item.Hash = "TempHash";
            item.MappedItem = true;

            // The type test skips setting ItemOldData for items that are not contact metadata
            // instead of throwing.
            if (item is ItemContactMetadata)
            {
                ((ItemContactMetadata)item).ItemOldData = (PhonebookItem)updatedData;
            }

            MemDBTable localMemDbTable = _dataProvider.GetMemDBTable(_mirrorDBTableName);

            if (saveAction == SaveChangeAction.Create) // Save New!!!
            {
                // This is the same capacity rule as the mirror path, based on PhonePrevItemCount
                // and PhoneRealAddedCount.
                if (PhonePrevItemCount + PhoneRealAddedCount >= PhoneMaxItemCount)
                {
                    return;
                }

                data.Contact.SyncAccountName = _sCurrentAccount;

                if (_bIsTwoPhoneModeService)
                    data.Contact.TwophoneMode = _sCurrentTwoPhoneMode;

                // In this path InsertData returns the new record's ID directly, and -1 means
                // nothing was added.
                int ret = _sqlBuilder.InsertData(null, updatedData, _dataProvider, "");

                if (ret > -1)
                {
                    DebugPrint(string.Format("New Contact ID = {0}", ret.ToString()), SYNC_TYPE.common);

                    item.InsertID = ret.ToString();
                    item.Suid = UnknownUri;

                    if (SupportLastModificationTime)
                    {
                        item.LastWriteTimeUtc = data.Contact.LastModificationTime;
                    }
                    else
                    {
                        item.LastWriteTimeUtc = DateTime.Now;
                    }

                    if (SupportDirectSendAction)
                    {
                        SendActionToPhoneImmediately(PhoneActionType.Insert, (UInt32)ret, OnDeviceResponse);
                    }
                    else
                    {
                        phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Insert, (UInt32)ret));
                    }
                    
                    _requestCount++;
                    PhoneRealAddedCount++;
                }

            }
            else
            {
                UInt32 ui32Suid;
                if (!UInt32.TryParse(item.Suid, out ui32Suid))
                {
                    return;
                }
                // An update is addressed by the record currently holding the item's SUID.
                MemDBRecord foundRecord = localMemDbTable.GetRecordBySuid(ui32Suid);
                int ret = -1;
                bool bNotFound = false;

                // After the first history-aware sync, a missing record is reinserted under the
                // same SUID. It then needs no UpdateData call, because the insert already wrote
                // the data.
                if (foundRecord == null)
                {
                    if (SupportSyncHistory && IsFirstSyncHistory == false)
                    {
                        ret = _sqlBuilder.InsertData(null, updatedData, _dataProvider, ui32Suid.ToString());
                        if (ret == -1)
                            return;

                        bNotFound = true;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    // The existing record's LUID is both written into the contact as RecordID and
                    // used as the target of the Update action.
                    ret = (int)foundRecord.LUID;
                }

                ((PhonebookItem)updatedData).RecordID = ret;
                ((PhonebookItem)updatedData).SyncAccountName = _sCurrentAccount;

                if (_bIsTwoPhoneModeService)
                    ((PhonebookItem)updatedData).TwophoneMode = _sCurrentTwoPhoneMode;

                // A failed UpdateData on an existing record returns before any action is issued.
                if (bNotFound == false)
                {
                    int updateRet = _sqlBuilder.UpdateData(null, updatedData, item.Suid, _dataProvider);
                    if (updateRet == -1)
                        return;
                }

                // At this point ret holds either a valid LUID or the ID of the record just
                // inserted, because both failure returns happen above.
                if (ret != -1)
                {
                    item.InsertID = ret.ToString();

                    if (SupportLastModificationTime)
                    {
                        item.LastWriteTimeUtc = data.Contact.LastModificationTime;
                    }
                    else
                    {
                        item.LastWriteTimeUtc = DateTime.Now;
                    }

                    if (SupportDirectSendAction)
                    {
                        SendActionToPhoneImmediately(PhoneActionType.Update, (UInt32)ret, OnDeviceResponse);
                    }
                    else
                    {
                        phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (UInt32)ret));
                    }
                    
                    _requestCount++;
                }
            }

            SetLastProcessMethodInfo("End : ApplyChangeDataCUFromMemDB");
        }

        /// <summary>
        /// Writes the merged contact to the mirror row with the item's SUID, then issues an Update
        /// for that row's ID. Unlike the create/update path, it leaves LastWriteTimeUtc and Hash
        /// unchanged.
        /// </summary>
        private void ApplyChangeDataMergeFromMirrorDB(ItemMetadata item, PhonebookItem updatedData)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataMergeFromMirrorDB");

            if (item == null)
                return;

            using (OleDbConnection localConnection = new OleDbConnection(connectionString))
            {
                localConnection.Open();

                // The UpdateData result is not checked before the ID lookup runs.
                int ret = _sqlBuilder.UpdateData(localConnection, updatedData, item.Suid, _dataProvider);

                UInt32 ui32Suid;
                if (!UInt32.TryParse(item.Suid, out ui32Suid))
                {
                    return;
                }

                //Get ID of Updated Contact.
                string strSql = string.Format("SELECT ID FROM {0} where SUID={1}", _mirrorDBTableName, ui32Suid);
                OleDbCommand myOleDbCommand = new OleDbCommand(strSql, localConnection);
                try
                {
                    OleDbDataReader myReader = myOleDbCommand.ExecuteReader();

                    if (myReader.Read())
                    {
                        string resultID = myReader["ID"].ToString();
                        item.InsertID = resultID;

                        if (SupportDirectSendAction)
                        {
                            SendActionToPhoneImmediately(PhoneActionType.Update, (UInt32)Int32.Parse(resultID), OnDeviceResponse);
                        }
                        else
                        {
                            phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (UInt32)Int32.Parse(resultID)));
                        }
                        
                        _requestCount++;
                    }
                    myReader.Close();
                }
                catch (Exception e)
                {
                    // Failures here are only traced, and ErrorReason is left as it was.
                    Trace.WriteLine(e.Message);
                }
            }

            SetLastProcessMethodInfo("End : ApplyChangeDataMergeFromMirrorDB");
        }

        /// <summary>
        /// In-memory counterpart of the mirror merge. It stops when UpdateData reports -1 and
        /// otherwise issues an Update addressed by the record's LUID.
        /// </summary>
        private void ApplyChangeDataMergeFromMemDB(ItemMetadata item, PhonebookItem updatedData)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeDataMergeFromMemDB");

            if (item == null)
            {
                return;
            }

            // UpdateData runs before the SUID is parsed, so the update is attempted even for an
            // item whose SUID then fails to parse.
            int ret = _sqlBuilder.UpdateData(null, updatedData, item.Suid, _dataProvider);
            if (ret == -1)
                return;

            MemDBTable localMemDbTable = _dataProvider.GetMemDBTable(_mirrorDBTableName);
            UInt32 ui32Suid;
            if (!UInt32.TryParse(item.Suid, out ui32Suid))
            {
                return;
            }
            MemDBRecord foundValue = localMemDbTable.GetRecordBySuid(ui32Suid);


            if (foundValue != null)
            {
                item.InsertID = foundValue.LUID.ToString();
                if (SupportDirectSendAction)
                {
                    SendActionToPhoneImmediately(PhoneActionType.Update, (UInt32)foundValue.LUID, OnDeviceResponse);
                }
                else
                {
                    phoneActionBuffer.Add(new PhoneActionArgs(PhoneActionType.Update, (UInt32)foundValue.LUID));
                }
                _requestCount++;
            }

            SetLastProcessMethodInfo("End : ApplyChangeDataMergeFromMemDB");
        }


        /// <summary>
        /// Copies each key and value of a merge dictionary onto the matching PhonebookItem member,
        /// changing updatedData in place. Keys it does not recognise are ignored.
        /// </summary>
        protected void GetPhonebookItemFromDiffDic(Dictionary<string, string> srcDic, PhonebookItem updatedData)
        {
            int i;
            foreach (KeyValuePair<string, string> ret in srcDic)
            {
                if (ret.Key == "FirstName")
                    updatedData.FirstName = ret.Value;
                else if (ret.Key == "LastName")
                    updatedData.LastName = ret.Value;
                else if (ret.Key == "MiddleName")
                    updatedData.MiddleName = ret.Value;
                else if (ret.Key == "Suffix")
                    updatedData.SuffixName = ret.Value;
                else if (ret.Key == "Title")
                    updatedData.TitleName = ret.Value;
                else if (ret.Key == "NickName")
                    updatedData.NickName = ret.Value;
                else if (ret.Key == "JobTitle")
                    updatedData.JobTitle = ret.Value;
                else if (ret.Key == "Department")
                    updatedData.Department = ret.Value;
                else if (ret.Key == "CompanyName")
                    updatedData.CompanyName = ret.Value;
                else if (ret.Key == "Memo")
                    updatedData.Memo = ret.Value;
                else if (ret.Key == "ManagerName")
                    updatedData.Manager = ret.Value;
                else if (ret.Key == "GovernmentIDNumber")
                    updatedData.GovermentID = ret.Value;
                else if (ret.Key == "CustomerID")
                    updatedData.CustomerID = ret.Value;
                else if (ret.Key == "OfficeLocation")
                    updatedData.OfficeLocation = ret.Value;
                else if (ret.Key == "Hobby")
                    updatedData.Hobby = ret.Value;
                else if (ret.Key == "Spouse")
                    updatedData.Spouse = ret.Value;

                else if (ret.Key == "IMAddress")
                {
                    // IM addresses keep only one slot. The first messenger entry is created if
                    // needed, overwritten and retyped as home.
                    if (updatedData.Messenger.Count == 0)
                    {
                        updatedData.Messenger.Add(new NormalData());
                    }

                    updatedData.Messenger[0].Type = CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME;
                    updatedData.Messenger[0].Value = ret.Value;
                }
                else if (ret.Key == "MobileTelephoneNumber")
                {
                    TelNumbers TempTelNum = null;
                    // The loop does not stop at the first match, so the last entry of that
                    // telephone type wins. When none exists a new entry is appended. Example: two
                    // cell entries mean "MobileTelephoneNumber" updates the second. Every
                    // telephone key below repeats this pattern with its own type.
                    for (i = 0; i < updatedData.TelNum.Count; i++)
                    {
                        if (updatedData.TelNum[i].Type == TelNumbers.TEL_TYPE.TEL_TYPE_CELL)
                            TempTelNum = updatedData.TelNum[i];
                    }
                    if (TempTelNum == null)
                    {
                        TempTelNum = new TelNumbers();
                        updatedData.TelNum.Add(TempTelNum);
                    }
                    TempTelNum.Type = TelNumbers.TEL_TYPE.TEL_TYPE_CELL;
                    TempTelNum.Value = ret.Value;
                }
                else if (ret.Key == "HomeTelephoneNumber")
                {
                    TelNumbers TempTelNum = null;
                    for (i = 0; i < updatedData.TelNum.Count; i++)
                    {
                        if (updatedData.TelNum[i].Type == TelNumbers.TEL_TYPE.TEL_TYPE_HOME)
                            TempTelNum = updatedData.TelNum[i];
                    }
                    if (TempTelNum == null)
                    {
                        TempTelNum = new TelNumbers();
                        updatedData.TelNum.Add(TempTelNum);
                    }
                    TempTelNum.Type = TelNumbers.TEL_TYPE.TEL_TYPE_HOME;
                    TempTelNum.Value = ret.Value;
                }
                else if (ret.Key == "Home2TelephoneNumber")
                {
                    TelNumbers TempTelNum = null;
                    for (i = 0; i < updatedData.TelNum.Count; i++)
                    {
                        if (updatedData.TelNum[i].Type == TelNumbers.TEL_TYPE.TEL_TYPE_HOME2)
                            TempTelNum = updatedData.TelNum[i];
                    }
                    if (TempTelNum == null)
                    {
                        TempTelNum = new TelNumbers();
                        updatedData.TelNum.Add(TempTelNum);
                    }
                    TempTelNum.Type = TelNumbers.TEL_TYPE.TEL_TYPE_HOME2;
                    TempTelNum.Value = ret.Value;
                }
                else if (ret.Key == "BusinessTelephoneNumber")
                {
                    TelNumbers TempTelNum = null;
                    for (i = 0; i < updatedData.TelNum.Count; i++)
                    {
                        if (updatedData.TelNum[i].Type == TelNumbers.TEL_TYPE.TEL_TYPE_WORK)
                            TempTelNum = updatedData.TelNum[i];
                    }
                    if (TempTelNum == null)
                    {
                        TempTelNum = new TelNumbers();
                        updatedData.TelNum.Add(TempTelNum);
                    }
                    TempTelNum.Type = TelNumbers.TEL_TYPE.TEL_TYPE_WORK;
                    TempTelNum.Value = ret.Value;
                }
                else if (ret.Key == "Business2TelephoneNumber")
                {
                    TelNumbers TempTelNum = null;
                    for (i = 0; i < updatedData.TelNum.Count; i++)
                    {
                        if (updatedData.TelNum[i].Type == TelNumbers.TEL_TYPE.TEL_TYPE_WORK2)
                            TempTelNum = updatedData.TelNum[i];
                    }
                    if (TempTelNum == null)
                    {
                        TempTelNum = new TelNumbers();
                        updatedData.TelNum.Add(TempTelNum);
                    }
                    TempTelNum.Type = TelNumbers.TEL_TYPE.TEL_TYPE_WORK2;
                    TempTelNum.Value = ret.Value;
                }
                else if (ret.Key == "HomeFaxNumber")
                {
                    TelNumbers TempTelNum = null;
                    for (i = 0; i < updatedData.TelNum.Count; i++)
                    {
                        if (updatedData.TelNum[i].Type == TelNumbers.TEL_TYPE.TEL_TYPE_FAX_HOME)
                            TempTelNum = updatedData.TelNum[i];
                    }
                    if (TempTelNum == null)
                    {
                        TempTelNum = new TelNumbers();
                        updatedData.TelNum.Add(TempTelNum);
                    }
                    TempTelNum.Type = TelNumbers.TEL_TYPE.TEL_TYPE_FAX_HOME;
                    TempTelNum.Value = ret.Value;
                }
                else if (ret.Key == "BusinessFaxNumber")
                {
                    TelNumbers TempTelNum = null;
                    for (i = 0; i < updatedData.TelNum.Count; i++)
                    {
                        if (updatedData.TelNum[i].Type == TelNumbers.TEL_TYPE.TEL_TYPE_FAX_WORK)
                            TempTelNum = updatedData.TelNum[i];
                    }
                    if (TempTelNum == null)
                    {
                        TempTelNum = new TelNumbers();
                        updatedData.TelNum.Add(TempTelNum);
                    }
                    TempTelNum.Type = TelNumbers.TEL_TYPE.TEL_TYPE_FAX_WORK;
                    TempTelNum.Value = ret.Value;
                }
                else if (ret.Key == "CarTelephoneNumber")
                {
                    TelNumbers TempTelNum = null;
                    for (i = 0; i < updatedData.TelNum.Count; i++)
                    {
                        if (updatedData.TelNum[i].Type == TelNumbers.TEL_TYPE.TEL_TYPE_CAR)
                            TempTelNum = updatedData.TelNum[i];
                    }
                    if (TempTelNum == null)
                    {
                        TempTelNum = new TelNumbers();
                        updatedData.TelNum.Add(TempTelNum);
                    }
                    TempTelNum.Type = TelNumbers.TEL_TYPE.TEL_TYPE_CAR;
                    TempTelNum.Value = ret.Value;
                }
                else if (ret.Key == "ISDNNumber")
                {
                    TelNumbers TempTelNum = null;
                    for (i = 0; i < updatedData.TelNum.Count; i++)
                    {
                        if (updatedData.TelNum[i].Type == TelNumbers.TEL_TYPE.TEL_TYPE_ISDN)
                            TempTelNum = updatedData.TelNum[i];
                    }
                    if (TempTelNum == null)
                    {
                        TempTelNum = new TelNumbers();
                        updatedData.TelNum.Add(TempTelNum);
                    }
                    TempTelNum.Type = TelNumbers.TEL_TYPE.TEL_TYPE_ISDN;
                    TempTelNum.Value = ret.Value;
                }
                else if (ret.Key == "RadioTelephoneNumber")
                {
                    TelNumbers TempTelNum = null;
                    for (i = 0; i < updatedData.TelNum.Count; i++)
                    {
                        if (updatedData.TelNum[i].Type == TelNumbers.TEL_TYPE.TEL_TYPE_HANDSET)
                            TempTelNum = updatedData.TelNum[i];
                    }
                    if (TempTelNum == null)
                    {
                        TempTelNum = new TelNumbers();
                        updatedData.TelNum.Add(TempTelNum);
                    }
                    TempTelNum.Type = TelNumbers.TEL_TYPE.TEL_TYPE_HANDSET;
                    TempTelNum.Value = ret.Value;
                }
                else if (ret.Key == "OtherTelephoneNumber")
                {
                    TelNumbers TempTelNum = null;
                    for (i = 0; i < updatedData.TelNum.Count; i++)
                    {
                        if (updatedData.TelNum[i].Type == TelNumbers.TEL_TYPE.TEL_TYPE_OTHER)
                            TempTelNum = updatedData.TelNum[i];
                    }
                    if (TempTelNum == null)
                    {
                        TempTelNum = new TelNumbers();
                        updatedData.TelNum.Add(TempTelNum);
                    }
                    TempTelNum.Type = TelNumbers.TEL_TYPE.TEL_TYPE_OTHER;
                    TempTelNum.Value = ret.Value;
                }
                else if (ret.Key == "Email1Address")
                {
                    // The e-mail list is padded with empty entries up to the slot for this key.
                    while (updatedData.Email.Count < 1)
                        updatedData.Email.Add(new NormalData());
                    updatedData.Email[0].Type = CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME;
                    updatedData.Email[0].Value = ret.Value;
                }
                else if (ret.Key == "Email2Address")
                {
                    // Example: with one existing e-mail, Email3Address would append two entries
                    // and write slot 2, leaving slot 1 as an empty new entry. Every e-mail slot
                    // written here is typed as home.
                    while (updatedData.Email.Count < 2)
                        updatedData.Email.Add(new NormalData());
                    updatedData.Email[1].Type = CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME;
                    updatedData.Email[1].Value = ret.Value;
                }
                else if (ret.Key == "Email3Address")
                {
                    while (updatedData.Email.Count < 3)
                        updatedData.Email.Add(new NormalData());
                    updatedData.Email[2].Type = CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME;
                    updatedData.Email[2].Value = ret.Value;
                }
                else if (ret.Key == "HomeAddress" || ret.Key == "HomeAddressCity" || ret.Key == "HomeAddressCountry" ||
                    ret.Key == "HomeAddressPostalCode" || ret.Key == "HomeAddressPostOfficeBox" || ret.Key == "HomeAddressState" || ret.Key == "HomeAddressStreet")
                {
                    // Any home address key marks the home address as domestic and typed home. The
                    // bare "HomeAddress" key sets only these two fields and no text field. Each
                    // assignment fetches the address through PhonebookSyncHelper.GetAddressesInfo
                    // for that type.
                    PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME).DomesticType = Addresses.DOMESTIC_TYPE.DOMESTIC_TYPE_DOM;
                    PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME).Type = CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME;

                    if (ret.Key == "HomeAddressCity")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME).AddrLocality = ret.Value;
                    else if (ret.Key == "HomeAddressCountry")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME).AddrCountry = ret.Value;
                    else if (ret.Key == "HomeAddressPostalCode")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME).AddrPostalCode = ret.Value;
                    else if (ret.Key == "HomeAddressPostOfficeBox")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME).AddrPobox = ret.Value;
                    else if (ret.Key == "HomeAddressState")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME).AddrRegion = ret.Value;
                    else if (ret.Key == "HomeAddressStreet")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME).AddrStreet = ret.Value;
                }
                else if (ret.Key == "BusinessAddress" || ret.Key == "BusinessAddressCity" || ret.Key == "BusinessAddressCountry" ||
                    ret.Key == "BusinessAddressPostalCode" || ret.Key == "BusinessAddressPostOfficeBox" || ret.Key == "BusinessAddressState" || ret.Key == "BusinessAddressStreet")
                {
                    PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK).DomesticType = Addresses.DOMESTIC_TYPE.DOMESTIC_TYPE_DOM;
                    PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK).Type = CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK;

                    if (ret.Key == "BusinessAddressCity")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK).AddrLocality = ret.Value;
                    else if (ret.Key == "BusinessAddressCountry")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK).AddrCountry = ret.Value;
                    else if (ret.Key == "BusinessAddressPostalCode")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK).AddrPostalCode = ret.Value;
                    else if (ret.Key == "BusinessAddressPostOfficeBox")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK).AddrPobox = ret.Value;
                    else if (ret.Key == "BusinessAddressState")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK).AddrRegion = ret.Value;
                    else if (ret.Key == "BusinessAddressStreet")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK).AddrStreet = ret.Value;
                }
                else if (ret.Key == "OtherAddress" || ret.Key == "OtherAddressCity" || ret.Key == "OtherAddressCountry" ||
                    ret.Key == "OtherAddressPostalCode" || ret.Key == "OtherAddressPostOfficeBox" || ret.Key == "OtherAddressState" || ret.Key == "OtherAddressStreet")
                {
                    PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_OTHER).DomesticType = Addresses.DOMESTIC_TYPE.DOMESTIC_TYPE_DOM;
                    PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_OTHER).Type = CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_OTHER;

                    if (ret.Key == "OtherAddressCity")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_OTHER).AddrLocality = ret.Value;
                    else if (ret.Key == "OtherAddressCountry")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_OTHER).AddrCountry = ret.Value;
                    else if (ret.Key == "OtherAddressPostalCode")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_OTHER).AddrPostalCode = ret.Value;
                    else if (ret.Key == "OtherAddressPostOfficeBox")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_OTHER).AddrPobox = ret.Value;
                    else if (ret.Key == "OtherAddressState")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_OTHER).AddrRegion = ret.Value;
                    else if (ret.Key == "OtherAddressStreet")
                        PhonebookSyncHelper.GetAddressesInfo(updatedData, CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_OTHER).AddrStreet = ret.Value;
                }
                else if (ret.Key == "PersonalHomePage")
                {
                    // The personal page reuses the first URL that is not typed work and retypes it
                    // as home. A new entry is appended if no such URL exists.
                    NormalData TempUrl = updatedData.Url.Find(url => url.Type != CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK);
                    if (TempUrl == null)
                    {
                        TempUrl = new NormalData();
                        updatedData.Url.Add(TempUrl);
                    }
                    TempUrl.Type = CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_HOME;
                    TempUrl.Value = ret.Value;
                }
                else if (ret.Key == "BusinessHomePage")
                {
                    // The business page reuses the first work-typed URL or appends one.
                    NormalData TempUrl = updatedData.Url.Find(url => url.Type == CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK);
                    if (TempUrl == null)
                    {
                        TempUrl = new NormalData();
                        updatedData.Url.Add(TempUrl);
                    }
                    TempUrl.Type = CommonTypeElement.TYPE.COMMONTYPEELEMENT_TYPE_WORK;
                    TempUrl.Value = ret.Value;
                }
                else if (ret.Key == "Anniversary")
                {
                    // The type is reset to 0 even when the value is not a parsable date. In that
                    // case the existing date is kept.
                    updatedData.AnniversaryType = 0;
                    DateTime anniDate;
                    if (DateTime.TryParse(ret.Value, out anniDate))
                        updatedData.Anniversary = anniDate;
                }
                else if (ret.Key == "Birthday")
                {
                    updatedData.BirthdayType = 0;
                    DateTime birthDate;
                    if (DateTime.TryParse(ret.Value, out birthDate))
                        updatedData.Birthday = birthDate;
                }
            }
        }

        /// <summary>
        /// Supplies the metadata item that an incoming change is saved against. An unknown item
        /// gets fresh contact metadata. A known item is taken from the store, or created fresh when
        /// the store lacks it. New items copy the matching keys from the transfer data so that
        /// CheckDuplicate and the delete guard in ApplyChangeData can use them.
        /// </summary>
        public override void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
            SetLastProcessMethodInfo("Begin : GetMetadataItem");

            TransferContactMechanism dataContactMechanism = data as TransferContactMechanism;

            // UnknownItem is a flag inside ChangeKind, so it is tested with a bit mask.
            if ((change.ChangeKind & ChangeKind.UnknownItem) == ChangeKind.UnknownItem)
            {
                item = new ItemContactMetadata();

                ItemContactMetadata itemContactMeta = item as ItemContactMetadata;

                if (itemContactMeta != null && dataContactMechanism != null)
                {
                    itemContactMeta.ItemId = change.ItemId;
                    itemContactMeta.Uri = dataContactMechanism.Uri;
                    itemContactMeta.MobileNumberUri = dataContactMechanism.MobileNumberUri;
                    itemContactMeta.EmailAddressUri = dataContactMechanism.EmailAddressUri;
                }
            }
            else
            {
                // An item found in the store is returned as it is, and its keys are not refreshed
                // from the incoming data.
                if (!metadataStore.TryGetItem(change.ItemId, out item))
                {
                    item = new ItemContactMetadata();

                    ItemContactMetadata itemContactMeta = item as ItemContactMetadata;
                    if (itemContactMeta != null)
                    {
                        item.ItemId = change.ItemId;

                        // With no transfer data the name key is set to empty, and the mobile and
                        // e-mail keys keep their default values.
                        if (data == null)
                        {
                            itemContactMeta.Uri = string.Empty;
                        }
                        else if (dataContactMechanism != null)
                        {
                            itemContactMeta.Uri = dataContactMechanism.Uri;
                            itemContactMeta.MobileNumberUri = dataContactMechanism.MobileNumberUri;
                            itemContactMeta.EmailAddressUri = dataContactMechanism.EmailAddressUri;
                        }
                    }
                }
            }

            SetLastProcessMethodInfo("End : GetMetadataItem");
        }

        /// <summary>
        /// During a first sync, pairs an incoming item with an existing local contact that has the
        /// same matching keys. It takes over that contact's metadata, then reports how the two
        /// contacts compare. targetItem is set to the current local contact only on the
        /// merge-related outcomes.
        /// </summary>
        public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            SetLastProcessMethodInfo("Begin : CheckDuplicate");

            ItemContactMetadata metaItem = item as ItemContactMetadata;
            PhonebookItem srcItem = (sourceItem as PhonebookItem);
            targetItem = null;
            if (metaItem == null)
            {
                return FirstSyncDuplicateState.NoDuplicate;

            }
            ItemMetadata duplicateItem;

            // Matching is tried only for items not yet in the store that have a non-empty name
            // key. metaItem.Uri must not be null here.
            if (metadataStore.Has(metaItem.ItemId) == false && metaItem.Uri.Length > 0 &&
                    (metadataStore.TryGetDuplicateItem(metaItem.Uri, metaItem.MobileNumberUri, metaItem.EmailAddressUri, out duplicateItem, _pbSettingInfo))
                )
            {
                if (duplicateItem == null)
                {
                    return FirstSyncDuplicateState.NoDuplicate;
                }
                Dictionary<string, string> dupSameDic = null;

                // The diff between the stored baseline and the incoming contact is computed before
                // the metadata is rewritten, because ItemOldData is then copied from the
                // duplicate.
                if (srcItem != null && (duplicateItem as ItemContactMetadata).ItemOldData != null)
                {
                    dupSameDic = PhonebookSyncHelper.GetDataDiff(
                   PhonebookSyncHelper.GetDataDictionary((duplicateItem as ItemContactMetadata).ItemOldData), PhonebookSyncHelper.GetDataDictionary(srcItem));
                }

                // The new item takes over the duplicate's SUID, write time, hash and baseline.
                // ChangeItemInfo then replaces the duplicate entry in the store. item and metaItem
                // are the same object, so item.Suid below is the duplicate's SUID.
                metaItem.Suid = duplicateItem.Suid;
                metaItem.LastWriteTimeUtc = duplicateItem.LastWriteTimeUtc;
                metaItem.Hash = duplicateItem.Hash;
                metaItem.MappedItem = true;
                metaItem.ItemOldData = (duplicateItem as ItemContactMetadata).ItemOldData;

                metadataStore.ChangeItemInfo(duplicateItem, metaItem);
                AddedCount++;
                DebugPrint(string.Format("Merged {0} {1} {2} {3}", metaItem.ItemId, metaItem.Suid, metaItem.ChangeVersion, metaItem.Uri), SYNC_TYPE.common);

                // When the incoming contact has no differences from the stored baseline, the
                // result is TotallySame and targetItem stays null.
                if (dupSameDic != null)
                {
                    if (dupSameDic.Count == 0)
                        return FirstSyncDuplicateState.TotallySame;
                }


                // The current local contact becomes both the merge target and targetItem.
                PhonebookItem updatedData = GetPhonebookItem(item.Suid);
                targetItem = updatedData;


                Dictionary<string, string> diffDic = null;


                // A null merge result gives SameButConflict. A non-empty result gives
                // SameCanMerge, and an empty one gives NoItemMerge.
                diffDic = PhonebookSyncHelper.GetMergeItemSource2Target(
                    PhonebookSyncHelper.GetDataDictionary(srcItem), PhonebookSyncHelper.GetDataDictionary(updatedData));

                if (diffDic == null)
                {
                    return FirstSyncDuplicateState.SameButConflict;
                }
                else if (diffDic.Count > 0)
                {
                    return FirstSyncDuplicateState.SameCanMerge;
                }
                else
                {
                    return FirstSyncDuplicateState.NoItemMerge;

                }

            }

            return FirstSyncDuplicateState.NoDuplicate;

        }

        /// <summary>
        /// Hashes a mirror row by concatenating normalised column values. It starts at index 1, so
        /// the first column is never included. Values that read "0", "-1" or empty are left out, as
        /// are columns whose names match the exclusion list.
        /// </summary>
        public override string GetHashString(OleDbDataReader myReader)
        {
            StringBuilder sbHash = new StringBuilder();
            char[] delimiterChars = { ' ' };

            //	Field starts with 1. skip "ID"
            for (int i = 1; i < myReader.FieldCount; i++)
            {
                // If the value is NULL, doesn't consider above SyncError such as InvalidCast...
                if (myReader.GetValue(i).ToString() == "0"
                    || String.IsNullOrEmpty(myReader.GetValue(i).ToString())
                    || myReader.GetValue(i).ToString() == "-1"
                    || myReader.GetName(i).ToUpper() == "ID"
                    || myReader.GetName(i).Contains("TWOPHONE_MODE")
                    || myReader.GetName(i).Contains("LAST_REVISION")
                    || myReader.GetName(i).Contains("DISPLAY_NAME")
                    || myReader.GetName(i).Contains("ANNIVERSARY_TYPE")
                    || myReader.GetName(i).Contains("COMPANY_TYPE_")
                    || myReader.GetName(i).Contains("SYNCACCOUNT")
                    || myReader.GetName(i).Contains("LAST_MODIFIED")
                    || myReader.GetName(i).Contains("URL_TYPE_")
                    || myReader.GetName(i).Contains("ANNIVERSARY_COUNT")
                    )
                {
                    continue;
                }
                else
                {
                    // Trailing spaces are trimmed. Values are joined with no separator, so the
                    // column values "ab" then "c" and "a" then "bc" produce the same input string.
                    string sVal = myReader.GetValue(i).ToString().TrimEnd(delimiterChars);
                    if (myReader.GetName(i).Contains("BIRTHDAY") || myReader.GetName(i).Contains("ANNIVERSARY_DATE_"))
                    {
                        DateTime tmpdt;
                        if (DateTime.TryParse(sVal, out tmpdt))
                        {
                            // Parsable dates are rewritten in the universal sortable "u" pattern,
                            // so differences in date formatting do not change the hash.
                            sVal = tmpdt.ToString("u");
                        }
                    }
                    if (myReader.GetName(i).Contains("TEL_NUM_"))
                    {
                        // Telephone numbers go through NormalizePhoneNumber, and notes through
                        // SimpleString with all spaces removed, so only those normalised forms
                        // affect the hash.
                        sVal = SyncHelper.NormalizePhoneNumber(sVal, true);
                    }
                    if (myReader.GetName(i).Contains("NOTES_"))
                    {
                        sVal = SyncHelper.SimpleString(sVal);
                        sVal = sVal.Replace(" ", "");
                    }
                    sbHash.Append(sVal);
                }
            }
            // HashString turns the concatenated text into the value stored in ItemMetadata.Hash
            // and compared by the mirror scan.
            return HashString(sbHash.ToString());
        }

        /// <summary>
        /// Returns an empty string for every row.
        /// </summary>
        public override string GetExceptionHashString(OleDbDataReader myReader)
        {
            return "";
        }

        /// <summary>
        /// Hashes an in-memory record the same way as the reader overload, with three differences.
        /// Fields are visited in the order record.Fields enumerates them, and that order affects
        /// the result. Job-title, position and department fields are included depending on which
        /// fields the phone supports. Notes are simplified from the raw value rather than the
        /// trimmed one.
        /// </summary>
        public override string GetHashString(MemDBRecord record)
        {
            StringBuilder sbHash = new StringBuilder();
            StringBuilder sbDebugHash = new StringBuilder();
            char[] delimiterChars = { ' ' };

            // Fields named ID or matching the exclusion list are skipped, as are values that are
            // null, empty, "0" or "-1". A field cleared to 0 therefore hashes the same as one
            // never set.
            foreach (KeyValuePair<string, object> pair in record.Fields)
            {
                if (pair.Key.ToUpper() == "ID"
                    || pair.Key.ToUpper().Contains("TWOPHONE_MODE")
                    || pair.Key.ToUpper().Contains("LAST_REVISION")
                    || pair.Key.ToUpper().Contains("DISPLAY_NAME")
                    || pair.Key.ToUpper().Contains("ANNIVERSARY_TYPE")
                    || pair.Key.ToUpper().Contains("COMPANY_TYPE_")
                    || pair.Key.ToUpper().Contains("SYNCACCOUNT")
                    || pair.Key.ToUpper().Contains("LAST_MODIFIED")
                    || pair.Key.ToUpper().Contains("URL_TYPE_")
                    || pair.Key.ToUpper().Contains("ANNIVERSARY_COUNT")
                    || pair.Value == null
                    || String.IsNullOrEmpty(pair.Value.ToString())
                    || pair.Value.ToString() == "0"
                    || pair.Value == null
                    || String.IsNullOrEmpty(pair.Value.ToString())
                    || pair.Value.ToString() == "-1"
                    )
                {
                    continue;
                }

                // JOBTITLE is left out whenever COMPANY_POS_ is reported as supported.
                if (pair.Key.ToUpper() == "JOBTITLE"
                    && (IsPhoneBookFieldSupport(PROFILECATEGORY_PHONEBOOK.COMPANY_POS_.ToString()) == true)
                    )
                {
                    continue;
                }

                // COMPANY_POS_ fields count only when the phone supports that field, and
                // DEPARTMENT_ fields below follow the same rule.
                if (pair.Key.ToUpper().Contains("COMPANY_POS_")
                    && (IsPhoneBookFieldSupport(PROFILECATEGORY_PHONEBOOK.COMPANY_POS_.ToString()) == false)
                    )
                {
                    continue;
                }

                if (pair.Key.ToUpper().Contains("DEPARTMENT_")
                    && (IsPhoneBookFieldSupport(PROFILECATEGORY_PHONEBOOK.DEPARTMENT.ToString()) == false)
                    )
                {
                    continue;
                }

                string sVal = pair.Value.ToString().TrimEnd(delimiterChars);
                if (pair.Key.ToUpper().Contains("BIRTHDAY") || pair.Key.ToUpper().Contains("ANNIVERSARY_DATE_"))
                {
                    DateTime tmpdt;
                    if (DateTime.TryParse(pair.Value.ToString(), out tmpdt))
                    {
                        sVal = tmpdt.ToString("u");
                    }
                }
                if (pair.Key.ToUpper().Contains("TEL_NUM_"))
                {
                    sVal = SyncHelper.NormalizePhoneNumber(sVal, true);
                }
                if (pair.Key.ToUpper().Contains("NOTES_"))
                {
                    // Notes are simplified from the raw value with all spaces removed, so the
                    // trimmed sVal computed above is replaced for these fields.
                    sVal = SyncHelper.SimpleString(pair.Value.ToString());
                    sVal = sVal.Replace(" ", "");
                }

                sbHash.Append(sVal);
                sbDebugHash.Append(string.Format("[{0}]:{1},", pair.Key, sVal));
            }

            // Registry.GetValue returns null when the key does not exist and the default 0 when
            // only the value is missing. The value must be a DWORD for the (int) cast, which also
            // throws on null.
            String subkey = RegistryManager.Root;
            if ((int)Microsoft.Win32.Registry.GetValue(subkey, "ViewHashString", 0) != 0)
            {
                DebugPrint("[sync2] : " + sbDebugHash, SYNC_TYPE.common);
                DebugPrint(String.Format("[sync2] : [{0}] : {1}", sbHash.ToString(), sbHash.ToString().Length.ToString()), SYNC_TYPE.common);
                DebugPrint("[sync2] : " + HashString(sbHash.ToString()), SYNC_TYPE.common);
            }
            
            // The debug output above does not change the returned hash.
            return HashString(sbHash.ToString());
        }

        #region "[IDispose]"
        // override the Dispose method
        public override void Dispose()
        {
            // Cleanup runs in order. Metadata is invalidated unless the sync was cancelled. The
            // in-memory table is saved to its XML file before the data provider is disposed.
            // References are then dropped, the metadata store is closed, and the phone action
            // buffer is cleared last.
            if (IsSyncCancel == false)
            {
                InvalidateMetadata();
            }
            if (_dataProvider != null)
            {
                // The table has to be saved while the data provider is still alive, because
                // GetMemDBTable goes through it.
                if (USEMemDB)
                {
                    _dataProvider.GetMemDBTable(_mirrorDBTableName).SaveToXmlFile();
                }
                _dataProvider.Dispose(); _dataProvider = null;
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

            // Closing the store before nulling it lets any pending metadata be written by
            // CloseStore. After this line, methods that use metadataStore cannot be called.
            if (metadataStore != null)
            {
                metadataStore.CloseStore();
                metadataStore = null;
            }
           
            // Any actions still waiting in phoneActionBuffer are cleared here.
            ClearPhoneActionBuffer();
        }
        #endregion
    }
}
