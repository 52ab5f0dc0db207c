/*
 * Drives sync of one datastore (contacts, calendar or memos) between a local mirror database and a
 * connected phone, building on GeneralProvider. The constructor derives a Jet OLE DB connection
 * string for a per-connection .dat file and reads model flags that decide whether mirror data is
 * read from in-memory tables (MemDBTable) or through OleDb queries; most read methods branch on
 * that choice. Queued PhoneActionArgs in the two buffers are split by action type and sent to the
 * device in sessions, or sent one at a time by the immediate methods, which keep the open
 * session's type and id in fields. Device replies come back through OnDeviceResponse or
 * OnDeviceResponseForRecurException, which update a static outstanding-request counter, the
 * end-of-session flag, error flags and the added/updated/deleted tallies that the group sender
 * polls. TryInvalidateMetadata then fills in SUIDs and hashes of newly inserted items from the
 * mirror table and saves the metadata store.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.OleDb;
using Microsoft.Synchronization;
using Microsoft.Synchronization.MetadataStorage;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using System.Security.Cryptography;
using Microsoft.Win32;
using DeviceDataServiceLib;
using System.Windows.Forms;
using Evvinor.Plugin.SyncProviderLib.SQLBuilder;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Abstract base for phone-side providers; subclasses supply the row hashing that
    /// TryInvalidateMetadata uses to detect changed items.
    /// </summary>
    public abstract class PhoneProvider : GeneralProvider, IDisposable
    {
        #region Constructor and Destructor

        /// <summary>
        /// Builds the mirror-database path from the app data path and the connection id padded to
        /// eight digits, e.g. id 42 gives "00000042.dat", then stores the handler and account. The
        /// connection and profile checks run after the base constructor, so a null in either
        /// records the reason through SetLastProcessMethodInfo and then stops construction with
        /// CustomPhoneException.
        /// </summary>
        public PhoneProvider(SYNC_DATASTORE datastore, Guid replicaId, string folderPath,
        string knowledgeFilePath, string metadataFilePath, string tickCountFilePath, IDeviceConnection connection,
        ActionResultHandler actionHandler, string sAccount)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
        {
            // _requestCount is static, so this reset clears the outstanding-request count shared
            // by every PhoneProvider instance, not only this one.
            PhoneProvider._requestCount = 0;

            string sDeviceDIS = string.Format(PimsEnvironment._appDataPath + "\\{0:D8}.dat", connection.DeviceConnectionID);

            // Every instance for the same device connection opens this same .dat file through the
            // Jet OLE DB provider.
            connectionString = string.Format("Provider=Microsoft.Jet.OLEDB.4.0; Data Source={0}", sDeviceDIS);

            _actionHandler = actionHandler;
            _sCurrentAccount = sAccount;

            if (_deviceConnection == null)
            {
                this.SetLastProcessMethodInfo("Device Connection is NULL");
                throw new CustomPhoneException("Device Connection is NULL!");
            }

            if (_deviceProfile == null)
            {
                this.SetLastProcessMethodInfo("Device Profile is NULL");
                throw new CustomPhoneException("Device Profile is NULL!");
            }

            // Only an exact "true" turns the in-memory table path on; any other value, including
            // "True" or a missing property, leaves it off.
            if (_deviceConnection.Parent.GetModelDBProperty("UseMemDB") == "true")
            {
                _bUseMemDB = true;
            }
            else
            {
                _bUseMemDB = false;
            }

            // UseMemDBEx is honoured only for the calendar datastore; the read paths pair contacts
            // with USEMemDB and calendars with USEMemDBEx.
            if (((_deviceConnection.Parent.GetModelDBProperty("UseMemDBEx") == "true")) && (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CALENDAR))
            {
                _bUseMemDBEx = true;
            }
            else
            {
                _bUseMemDBEx = false;
            }
        }

        /// <summary>
        /// The finalizer only logs the shared request count; it releases nothing.
        /// </summary>
        ~PhoneProvider()
        {
            DebugPrint(string.Format("Destructor : RequestCount = {0}", RequestCount), SYNC_TYPE.common);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Reads the static counter, so all instances see the same value.
        /// </summary>
        public int RequestCount
        {
            get { return _requestCount; }
        }

        public int TotalRequestCount { get; set; }
        public bool SupportDirectSendAction { get; set; }

        /// <summary>
        /// Outstanding device requests. Nothing in this class increments it: it is set through
        /// getsetRequestCount, lowered by one in OnDeviceResponse for each added, updated or
        /// removed reply, and forced to zero on session end, start-session failure or cancel.
        /// </summary>
        protected static int _requestCount = 0;

        protected string _sCurrentAccount = string.Empty;
        /// <summary>
        /// False while an end of a batch is awaiting its reply; the send methods clear it when they
        /// finish a batch and the response handlers set it back to true on an end-session reply or
        /// a failed start-session reply.
        /// </summary>
        public bool _bReceivedEndSession = true;
        public bool USEMemDB
        {
            get { return _bUseMemDB; }
        }

        public bool USEMemDBEx
        {
            get { return _bUseMemDBEx; }
        }

        public string getConnectionString
        {
            get
            {
                return connectionString;
            }
        }


        public string getCurrentAccount
        {
            get
            {
                return _sCurrentAccount;
            }
        }

        public bool getSupportTwoPhoneMode
        {
            get
            {
                return _bIsTwoPhoneModeService;
            }
        }

        public string getCurrentTwoPhoneMode
        {
            get
            {
                return _sCurrentTwoPhoneMode;
            }
        }

        public DateTime getLastModifiedUnchange
        {
            get
            {
                return LASTMODIFIEDTIME_UNCHANGE;
            }
        }


        public DeviceDataProvider getDataProvider
        {
            get
            {
                return _dataProvider;
            }
        }

        public string getUnknownUri
        {
            get
            {
                return UnknownUri;
            }
        }

        public MetadataStore getMetadataStore
        {
            get
            {
                return metadataStore;
            }
        }
        public SQLBuilderBase getSqlBuilder
        {
            get {
                return _sqlBuilder;
            }
        }

        public int getsetPhonePrevItemCount
        {
            get
            {
                return PhonePrevItemCount;
            }
            set
            {
                PhonePrevItemCount = value;
            }
        }

        public int getsetPhoneRealAddedCount
        {
            get
            {
                return PhoneRealAddedCount;
            }
            set
            {
                PhoneRealAddedCount = value;
            }
        }

        public int getsetPhoneMaxItemCount
        {
            get
            {
                return PhoneMaxItemCount;
            }
            set
            {
                PhoneMaxItemCount = value;
            }
        }

        /// <summary>
        /// Writes the static counter, so a value set here is seen by every instance;
        /// OnDeviceResponse then counts it down as item replies arrive.
        /// </summary>
        public int getsetRequestCount
        {
            get
            {
                return _requestCount;
            }
            set
            {
                _requestCount = value;
            }
        }
        #endregion

        #region Member Variables

        /// <summary>
        /// Pending device actions for the datastore's own items; SendAction2Phone splits them by
        /// type. ClearPhoneActionBuffer sets it to null.
        /// </summary>
        public List<PhoneActionArgs> phoneActionBuffer = new List<PhoneActionArgs>();
        /// <summary>
        /// Pending group actions, sent by SendCreatedList2Phone_Group ahead of the contact actions.
        /// </summary>
        public List<PhoneActionArgs> phoneActionBuffer2nd = new List<PhoneActionArgs>();
        /// <summary>
        /// Public and static, so one sentinel value is shared by all providers; it is exposed
        /// through getLastModifiedUnchange.
        /// </summary>
        public static DateTime LASTMODIFIEDTIME_UNCHANGE = new DateTime(1900, 1, 1, 6, 0, 0);
        /// <summary>
        /// Sentinel SUID for items whose device id is not yet known; TryInvalidateMetadata picks up
        /// metadata entries still carrying it.
        /// </summary>
        protected const string UnknownUri = "--Unknown--";
        protected string connectionString;
        /// <summary>
        /// Mirror table read by TryInvalidateMetadata and FindLocalChangeDFastSync; nothing in this
        /// class assigns it, so it must be set before those methods run.
        /// </summary>
        protected string _mirrorDBTableName;

        protected SQLBuilderBase _sqlBuilder;

        protected ActionResultHandler _actionHandler;
        /// <summary>
        /// Action type and session id of the session opened by SendActionToPhoneImmediately; None
        /// means no such session is open.
        /// </summary>
        protected PhoneActionType _lastActionType;
        protected ulong _lastSessionId;
        /// <summary>
        /// Counterpart pair for group sessions; when _lastActionType2 is not None, a type change in
        /// SendActionToPhoneImmediately ends _lastSessionId2.
        /// </summary>
        protected PhoneActionType _lastActionType2;
        protected ulong _lastSessionId2;
        /// <summary>
        /// Set by the response handlers when the device rejects a start-session; _bCallError is set
        /// by OnDeviceResponse when the error code is the calling reason.
        /// </summary>
        public bool _bDeviceError;
        public bool _bCallError;
        protected bool _bUseMemDB;
        protected bool _bUseMemDBEx;
        /// <summary>
        /// _sendGroupSendAction records that a group action went out immediately;
        /// _sendGroupEndSession records that the group session was already closed, so that close
        /// happens once.
        /// </summary>
        private bool _sendGroupSendAction;
        private bool _sendGroupEndSession;
        #endregion

        #region Abstract Methods
        /// <summary>
        /// Hash of the current OleDb row, computed by TryInvalidateMetadata for a master item; the
        /// exception overload is appended once per related recurrence-exception row.
        /// </summary>
        public abstract string GetHashString(OleDbDataReader myReader);
        public abstract string GetExceptionHashString(OleDbDataReader myReader);
        public abstract string GetHashString(MemDBRecord myReader);
        /// <summary>
        /// The default adds nothing, so unless a subclass overrides it, exception records do not
        /// change a hash built from in-memory tables.
        /// </summary>
        public virtual string GetExceptionHashString(MemDBRecord record) { return string.Empty; }
        #endregion
        #region Event Handler
        /// <summary>
        /// Result callback for normal sends. Each reply is read from
        /// _dataProvider.LastActionResponse; only one branch of the chain below runs, and
        /// afterwards the added/updated/deleted tallies are bumped from the same flag whichever
        /// branch ran.
        /// </summary>
        protected void OnDeviceResponse(bool isEnd)
        {
            DebugPrint(string.Format("[sync2] START : OnDeviceResponse(bool isEnd) : isEnd : {0}, _bReceivedEndSession:{1}, actionFlag:{2}, _requestCount:{3}",
                isEnd.ToString(),
                _bReceivedEndSession.ToString(),
                (_dataProvider != null) ? _dataProvider.LastActionResponse.actionFlag.ToString() : "DeviceDataProvider is null",
                _requestCount), SYNC_TYPE.common);

            SetLastProcessMethodInfo("Begin : OnDeviceResponse");

            // Returns before anything is counted; the log line above already avoids touching a
            // null provider.
            if (_dataProvider == null)
                return;

            // End of the stream, or the branch below when no requests remain: both do the same
            // work, resetting the counter, marking sync status ended and setting
            // _bReceivedEndSession on an end-session reply or a failed start-session.
            if (isEnd)
            {
                _requestCount = 0;
                _dataProvider.SetSyncStatusEnd();

                // Only an end-session reply arriving while one is awaited flips the flag; if it is
                // already true nothing changes.
                if (!_bReceivedEndSession && _dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_ENDSESSION)
                {
                    _bReceivedEndSession = true;
                }

                if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_STARTSESSION
                     && _dataProvider.IsLastActionSuccessed == false)
                {
                    _bReceivedEndSession = true;
                }
            }
            else if (_requestCount <= 0)
            {
                _requestCount = 0;
                _dataProvider.SetSyncStatusEnd();
                
                if (!_bReceivedEndSession && _dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_ENDSESSION)
                {
                    _bReceivedEndSession = true;
                }

                if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_STARTSESSION
                     && _dataProvider.IsLastActionSuccessed == false)
                {
                    _bReceivedEndSession = true;
                }
            }
            else if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_COUNT)
            {
                DebugPrint(string.Format("OnDeviceResponse : count to be loaed({0})", _dataProvider.LastActionResponse.response), SYNC_TYPE.common);
            }
            else if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_ADDED ||
                _dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_UPDATED ||
                _dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_REMOVED)
            {
                _requestCount--;
            }
            else if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_STARTSESSION && _dataProvider.IsLastActionSuccessed == false)
            {
                // GetServiceErrorCode is a static member of the calendar instantiation of
                // PimsDeviceDataStoreBase, used here for every datastore type.
                SerivceErrorReason ret = PimsDeviceDataStoreBase<Evvinor.Common.DeviceServiceLib.DeviceDataService.Data.CalendarItems>.GetServiceErrorCode(_dataProvider.GetLastErrorCode());

                if( ret == SerivceErrorReason.eSERIVCEERROR_DEVICE_LOCKED)
                {
                    _bDeviceError = true;
                }
                else if (ret == SerivceErrorReason.eSERIVCEERROR_CALLING)
                {
                    _bCallError = true;
                }

                _requestCount = 0;
                _dataProvider.SetSyncStatusEnd();
                _bReceivedEndSession = true;
                _bDeviceError = true;
                DebugPrint("Received Phone Action Fail response", SYNC_TYPE.common);
            }

            System.Diagnostics.Trace.WriteLine("[sync test] ActionFlag : " + _dataProvider.LastActionResponse.actionFlag.ToString());

            // Tallies are counted even from the end-of-stream branches, so they track every item
            // reply; SendCreatedList2Phone_Group compares their sum with the number of group
            // actions it sent.
            if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_ADDED)
            {
                AddedCount++;
            }
            else if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_UPDATED)
            {
                UpdatedCount++;
            }
            else if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_REMOVED)
            {
                DeletedCount++;
            }

            SetLastProcessMethodInfo("End : OnDeviceResponse");
        }

        /// <summary>
        /// Result callback for recurrence-exception sends. Unlike OnDeviceResponse it never
        /// decrements _requestCount on item replies and, at the end, neither zeroes the counter nor
        /// marks sync status ended; it only updates _bReceivedEndSession, the error flag and the
        /// tallies.
        /// </summary>
        protected void OnDeviceResponseForRecurException(bool isEnd)
        {
            DebugPrint(string.Format("[sync2] START : OnDeviceResponseForRecurException(bool isEnd) : isEnd : {0}, _bReceivedEndSession:{1}, actionFlag:{2}, _requestCount:{3}",
                isEnd.ToString(),
                _bReceivedEndSession.ToString(),
                (_dataProvider != null) ? _dataProvider.LastActionResponse.actionFlag.ToString() : "DeviceDataProvider is null",
                _requestCount), SYNC_TYPE.common);

            SetLastProcessMethodInfo("Begin : OnDeviceResponseForRecurException");


            if (_dataProvider == null)
                return;


            if (isEnd || _requestCount <= 0)
            {
                if (!_bReceivedEndSession && _dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_ENDSESSION)
                {
                    _bReceivedEndSession = true;
                }

                if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_STARTSESSION
                     && _dataProvider.IsLastActionSuccessed == false)
                {
                    _bReceivedEndSession = true;
                }
            }
            else if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_STARTSESSION
                && _dataProvider.IsLastActionSuccessed == false)
            {
                _requestCount = 0;
                _bDeviceError = true;
                DebugPrint("Received Phone Action Fail response", SYNC_TYPE.common);
            }

            System.Diagnostics.Trace.WriteLine("[sync test] ActionFlag : " + _dataProvider.LastActionResponse.actionFlag.ToString());

            if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_ADDED)
            {
                AddedCount++;
            }
            else if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_UPDATED)
            {
                UpdatedCount++;
            }
            else if (_dataProvider.LastActionResponse.actionFlag == tagACTIONFLAG.PDSTATUS_REMOVED)
            {
                DeletedCount++;
            }

            SetLastProcessMethodInfo("End : OnDeviceResponseForRecurException");
        }
        #endregion
        #region public Methods

        /// <summary>
        /// Counts records in an in-memory table by walking LoadFirstRecord and LoadNextRecord and
        /// skipping any record that fails a filter; each filter advances the cursor before
        /// continue, since otherwise the loop would revisit the same record forever. Returns 0 when
        /// the table is missing or empty.
        /// </summary>
        public int GetLocalItemCountAtMemDB(string sDBTableName)
        {
            SetLastProcessMethodInfo("Begin : GetLocalItemCountAtMemDB");

            MemDBTable memDBTable = _dataProvider.GetMemDBTable(sDBTableName);

            if (memDBTable == null)
                return 0;

            MemDBRecord retMemRecord = memDBTable.LoadFirstRecord();

            if (retMemRecord == null)
                return 0;

            int itemCount = 0;

            while (retMemRecord != null)
            {
                // Account filter: compares the record's SYNCACCOUNT text with the trimmed current
                // account; an empty account counts records of every account.
                if (!string.IsNullOrEmpty(_sCurrentAccount))
                {
                    if (retMemRecord.GetField("SYNCACCOUNT").ToString() != _sCurrentAccount.Trim())
                    {
                        retMemRecord = memDBTable.LoadNextRecord();
                        continue;
                    }
                }

                // The two-phone filter applies to every datastore except memos.
                if (_bIsTwoPhoneModeService && _eSyncDatastore != SYNC_DATASTORE.PIMS_SYNC_MEMO)
                {
                    if (retMemRecord.GetField("TWOPHONE_MODE").ToString() != _sCurrentTwoPhoneMode)
                    {
                        retMemRecord = memDBTable.LoadNextRecord();
                        continue;
                    }
                }

                // Sync-history filter: after the first history sync only records whose
                // SYNC_MODIFIED_TYPE is absent or "0" count; the PB_GROUP table is exempt.
                if (sDBTableName != "PB_GROUP")
                {
                    if (SupportSyncHistory && !IsFirstSyncHistory)
                    {
                        if (retMemRecord.GetField("SYNC_MODIFIED_TYPE") != null && retMemRecord.GetField("SYNC_MODIFIED_TYPE").ToString() != "0")
                        {
                            retMemRecord = memDBTable.LoadNextRecord();
                            continue;
                        }
                    }
                }

                // With text memos not integrated, only MEMOTYPE 0, 1 or 5 count; with integration
                // every memo type counts.
                if (this._eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_MEMO && !this.ManageTextMemoIntegrated)
                {
                    if (retMemRecord.GetField("MEMOTYPE").ToString() != "0" && retMemRecord.GetField("MEMOTYPE").ToString() != "1" && retMemRecord.GetField("MEMOTYPE").ToString() != "5")
                    {
                        retMemRecord = memDBTable.LoadNextRecord();
                        continue;
                    }
                }

                // Advances before counting so the loop ends once LoadNextRecord returns null.
                retMemRecord = memDBTable.LoadNextRecord();
                itemCount++;
            }

            SetLastProcessMethodInfo("End : GetLocalItemCountAtMemDB");

            return itemCount;
        }

        /// <summary>
        /// OleDb counterpart of GetLocalItemCountAtMemDB: it builds one SELECT COUNT with similar
        /// filters and returns the first ITEMCOUNT that parses as an int, or 0 when none does. Each
        /// added clause checks for an existing WHERE to choose between " WHERE " and " AND ".
        /// </summary>
        public int GetLocalItemCount(string sDBTableName)
        {
            SetLastProcessMethodInfo("Begin : GetLocalItemCount");
            int itemCount = 0;

            using (OleDbConnection myConnection = new OleDbConnection(connectionString))
            {
                string sql = string.Format("SELECT COUNT(0) AS ITEMCOUNT FROM {0}", sDBTableName);
               
                if (!string.IsNullOrEmpty(_sCurrentAccount))
                {
                    // OleDb placeholders are positional, so the parameters added further down must
                    // follow the order of the ? marks: account first, then two-phone mode.
                    sql += " WHERE SYNCACCOUNT=?";
                }


                DebugPrint(_bIsTwoPhoneModeService.ToString(), SYNC_TYPE.common);
                // twophone 에대한 조건 
                if (_bIsTwoPhoneModeService  && sDBTableName != "MEMOS")
                {
                    if (sql.Contains("WHERE"))
                    {
                        sql += string.Format(" AND ");
                    }
                    else
                    {
                        sql += string.Format(" WHERE ");
                    }

                    sql += "TWOPHONE_MODE = ?";
                }
                // sync history 에 대한 조건
                if (SupportSyncHistory && !IsFirstSyncHistory)
                {
                    if (sql.Contains("WHERE"))
                    {
                        sql += string.Format(" AND ");
                    }
                    else
                    {
                        sql += string.Format(" WHERE ");
                    }
                    sql += string.Format("SYNC_MODIFIED_TYPE = {0}", (int)ITEM_MODIFY_TYPE.UNCHANGE);
                }

                // A one-row query is run only to read the table's column names; the reader's
                // schema is available without calling Read, so an empty table still reveals
                // whether MEMOTYPE exists.
                string CheckMemoSQL = string.Format("SELECT TOP 1 * FROM {0}", sDBTableName);
                OleDbCommand myCheckCommand = new OleDbCommand(CheckMemoSQL, myConnection);


                myConnection.Open();
                OleDbDataReader MemoReader = myCheckCommand.ExecuteReader();

                // memoType 에대한 조건
                if (sDBTableName == "MEMOS" && !this.ManageTextMemoIntegrated)
                {
                    for (int i = 0; i < MemoReader.FieldCount; i++)
                    {
                        if (MemoReader.GetName(i) == "MEMOTYPE")
                        {
                            if (sql.Contains("WHERE"))
                            {
                                sql += string.Format(" AND ");
                            }
                            else
                            {
                                sql += string.Format(" WHERE ");
                            }

                            sql += string.Format("MEMOTYPE IN (0)");
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < MemoReader.FieldCount; i++)
                    {
                        if (MemoReader.GetName(i) == "MEMOTYPE")
                        {
                            if (sql.Contains("WHERE"))
                            {
                                sql += string.Format(" AND ");
                            }
                            else
                            {
                                sql += string.Format(" WHERE ");
                            }

                            sql += string.Format("MEMOTYPE IN (0,1,5)");
                        }
                    }
                }
                // Closed before the count command runs on the same connection.
                MemoReader.Close();
                
                DebugPrint("GetLocalItemCount_SQL : " + sql, SYNC_TYPE.common);
                OleDbCommand myCommand = new OleDbCommand(sql, myConnection);

                if (!string.IsNullOrEmpty(_sCurrentAccount))
                {
                    myCommand.Parameters.AddWithValue("@SYNCACCOUNT", _sCurrentAccount.Trim());
                }

                if (_bIsTwoPhoneModeService && sDBTableName != "MEMOS")
                {
                    // A null two-phone mode is bound as an empty string so the parameter always
                    // carries a value.
                    myCommand.Parameters.AddWithValue("@TWOPHONE_MODE", _sCurrentTwoPhoneMode ?? string.Empty);
                }

                OleDbDataReader myReader = myCommand.ExecuteReader();

                // COUNT yields a single row, so only that row matters; a value that fails to parse
                // leaves the result at 0.
                while (myReader.Read())
                {
                    int tempCount = 0;
                    if (Int32.TryParse(myReader["ITEMCOUNT"].ToString(), out tempCount))
                    {
                        itemCount = tempCount;
                        break;
                    }
                }

                myReader.Close();
            }

            SetLastProcessMethodInfo("End : GetLocalItemCount");

            return itemCount;
        }

        /// <summary>
        /// Appends the SUIDs of current mirror items to the caller's list without clearing it
        /// first. The in-memory path serves contacts with USEMemDB and calendars with USEMemDBEx;
        /// every other case queries through OleDb.
        /// </summary>
        protected void GetCurrentItems(DeviceDataProvider dataProvider, string sDBTableName, ref List<String> lstTemp)
        {
            SetLastProcessMethodInfo("Begin : GetCurrentItems");
            MemDBTable memDBTable = null;

            if (USEMemDB && _eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CONTACT)
            {
                memDBTable = dataProvider.GetMemDBTable(sDBTableName);
                
            }
            else if (USEMemDBEx && _eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CALENDAR)
            {
                memDBTable = dataProvider.GetMemDBTable(sDBTableName);
            }


            if (memDBTable != null)
            {
                MemDBRecord retMemRecord = memDBTable.LoadFirstRecord();

                if (retMemRecord != null)
                {
                    // Records with no SUID are skipped; this path applies no account or two-phone
                    // filter, unlike the OleDb query below.
                    while (retMemRecord != null)
                    {
                        if (retMemRecord.GetField("SUID") == null)
                        {
                            retMemRecord = memDBTable.LoadNextRecord();
                        }
                        else
                        {

                            // With recurrence exceptions supported, EXTYPE 1 or 2 marks an
                            // exception record, which is left out so only master items are listed.
                            if (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CALENDAR)
                            {
                                if (SupportRecurrenceException && retMemRecord.GetField("EXTYPE") != null
                                    && (retMemRecord.GetField("EXTYPE").ToString() == "1" || retMemRecord.GetField("EXTYPE").ToString() == "2"))
                                {
                                    retMemRecord = memDBTable.LoadNextRecord();
                                    continue;
                                }
                            }

                            lstTemp.Add(retMemRecord.GetField("SUID").ToString());

                            retMemRecord = memDBTable.LoadNextRecord();
                        }
                    }

                }
            }
            else
            {
                using (OleDbConnection myConnection = new OleDbConnection(connectionString))
                {
                    string sql = string.Format("SELECT * FROM {0}", sDBTableName);

                    if (!string.IsNullOrEmpty(_sCurrentAccount))
                    {
                        sql += " WHERE SYNCACCOUNT = ?";
                    }

                    if (_bIsTwoPhoneModeService)
                    {
                        if (sql.Contains("WHERE"))
                        {
                            sql += " AND TWOPHONE_MODE = ?";
                        }
                        else
                        {
                            sql += " WHERE TWOPHONE_MODE = ?";
                        }
                    }


                    OleDbCommand myCommand = new OleDbCommand(sql, myConnection);

                    // Parameters are added in the same order as the ? marks: account, then
                    // two-phone mode.
                    if (!string.IsNullOrEmpty(_sCurrentAccount))
                    {
                        myCommand.Parameters.AddWithValue("@SYNCACCOUNT", _sCurrentAccount.Trim());
                    }

                    if (_bIsTwoPhoneModeService)
                    {
                        myCommand.Parameters.AddWithValue("@TWOPHONE_MODE", _sCurrentTwoPhoneMode ?? string.Empty);
                    }

                    myConnection.Open();
                    OleDbDataReader myReader = myCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        // Same exception-row skip as the in-memory path, so the list holds master
                        // items only.
                        if (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CALENDAR)
                        {
                            if (SupportRecurrenceException && (myReader["EXTYPE"].ToString() == "1" || myReader["EXTYPE"].ToString() == "2"))
                                continue;
                        }

                        lstTemp.Add(myReader["SUID"].ToString());

                    }
                    myReader.Close();
                }
            }

            SetLastProcessMethodInfo("End : GetCurrentItems");
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Returns the MD5 digest of the UTF-8 bytes as lowercase hex: the 16 digest bytes give 32
        /// characters, two per byte, e.g. 0x0A becomes "0a".
        /// </summary>
        protected string HashString(string Value)
        {
            string PluginDataRootKey = RegistryManager.Root;

            // A nonzero ViewHashString registry value logs the raw input before hashing, so the
            // log shows what each hash was built from. Registry.GetValue returns the default 0
            // when the value is missing under an existing key.
            int enable = (int)Registry.GetValue( PluginDataRootKey, "ViewHashString", 0);

            if (enable != 0)
            {
                DebugPrint(Value, SYNC_TYPE.common);
            }

            MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
            byte[] Bytes = UTF8Encoding.UTF8.GetBytes(Value);
            Bytes = x.ComputeHash(Bytes);
            StringBuilder s = new StringBuilder();

            foreach (byte b in Bytes)
            {
                // The "x2" format already yields lowercase, so ToLower leaves the text as it is.
                s.Append(b.ToString("x2").ToLower());
            }

            return s.ToString();

        }

        /// <summary>
        /// Retries TryInvalidateMetadata until it reports success. Trace: one first try, then per
        /// loop a 50 ms sleep, a retry and a check; when Count reaches 101 it returns, so at most
        /// 102 tries over about five seconds, and giving up is not reported to the caller.
        /// </summary>
        protected void InvalidateMetadata()
        {
            int Count = 0;
            bool WorkDone = TryInvalidateMetadata();
            while (!WorkDone)
            {
                System.Threading.Thread.Sleep(50);
                Count++;
                WorkDone = TryInvalidateMetadata();
                if (Count > 100)
                    return;
            }
        }

        /// <summary>
        /// Brings metadata of freshly inserted items up to date from the mirror table. Entries are
        /// picked when they are not tombstones and still have the UnknownUri SUID or the "TempHash"
        /// hash; their InsertID locates the mirror row, whose SUID and then either last-modified
        /// time or hash are copied in. Returning false skips the save, and InvalidateMetadata then
        /// runs the whole pass again.
        /// </summary>
        protected bool TryInvalidateMetadata()
        {
            SetLastProcessMethodInfo("Begin : TryInvalidateMetadata");

            string tableName = _mirrorDBTableName;
            DeviceDataProvider dataProvider = _dataProvider;

            System.Diagnostics.Trace.WriteLine("[SYNC2] InvalidateMetadata start");
            MemDBTable mirrorMemTable = null;

            // The memory table is looked up only for the same datastore and flag pairs as
            // elsewhere; otherwise mirrorMemTable stays null and the OleDb path below is taken.
            if (USEMemDB && _eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CONTACT)
            {
                mirrorMemTable = dataProvider.GetMemDBTable(tableName);
            }

            if (USEMemDBEx && _eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CALENDAR)
            {
                mirrorMemTable = dataProvider.GetMemDBTable(tableName);
            }

            foreach (ItemMetadata item in metadataStore.Data)
            {
                // Skips entries whose SUID and hash are both already real, and all tombstones.
                if ((item.Suid != UnknownUri && item.Hash != "TempHash") || item.IsTombstone)
                    continue;

                if (mirrorMemTable != null)
                {
                    uint uiID;

                    // An InsertID that is not an unsigned number leaves the entry untouched on
                    // this path.
                    if (uint.TryParse(item.InsertID, out uiID))
                    {
                        // Up to two rounds of up to ten lookups 100 ms apart, so an entry whose
                        // record or SUID has not appeared yet can wait about two seconds before
                        // being left as it is; this path never returns false.
                        for (int i = 0; i < 2; i++)
                        {
                            MemDBRecord tempMemRecord = null;

                            for (int j = 0; j < 10; j++)
                            {
                                tempMemRecord = mirrorMemTable.GetRecord(uiID);

                                if (tempMemRecord != null && tempMemRecord.GetField("SUID") != null)
                                    break;

                                System.Threading.Thread.Sleep(100);
                            }

                            if (tempMemRecord != null && tempMemRecord.GetField("SUID") != null)
                            {
                                item.Suid = tempMemRecord.GetField("SUID").ToString();

                                // With last-modified times supported and present, the entry takes
                                // the time and is not hashed; break leaves the retry loop.
                                if (SupportLastModificationTime && tempMemRecord.GetField(LastModificationField) != null &&
                                        !string.IsNullOrEmpty(tempMemRecord.GetField(LastModificationField).ToString()))
                                {
                                    item.LastWriteTimeUtc = (DateTime)tempMemRecord.GetField(LastModificationField);
                                    break;
                                }

                                // Otherwise the hash is the master record's hash followed by the
                                // exception hash of every record with EXTYPE 1 or 2 and the same
                                // UID, scanned across all of Records.
                                item.Hash = GetHashString(tempMemRecord);
                                // as the scan does: the hashes of its exceptions (same UID) go with the master's
                                if (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CALENDAR && SupportRecurrenceException && !string.IsNullOrEmpty(Convert.ToString(tempMemRecord.GetField("UID"))))
                                {
                                    foreach (MemDBRecord exRecord in mirrorMemTable.Records)
                                    {
                                        string exType = Convert.ToString(exRecord.GetField("EXTYPE"));
                                        if ((exType == "1" || exType == "2") && Equals(exRecord.GetField("UID"), tempMemRecord.GetField("UID")))
                                        {
                                            item.Hash += GetExceptionHashString(exRecord);
                                        }
                                    }
                                }

                                break;
                            }
                            else
                            {
                                DebugPrint("Suid is null from InvalidateMetadata", SYNC_TYPE.common);
                                // continue moves on to the second round of lookups.
                                continue;
                            }
                        }
                    }
                }
                else
                {

                    using (OleDbConnection myConnection = new OleDbConnection(connectionString))
                    {
                        // An empty InsertID skips the entry; continue also leaves the using block,
                        // closing the connection.
                        if (string.IsNullOrEmpty(item.InsertID))
                            continue;

                        string sql = string.Format("SELECT * FROM {0} where ID=?", tableName);

                        OleDbCommand myCommand = null;
                        OleDbDataReader myReader = null;

                        // An exception while opening the connection or running the query ends the
                        // pass with false, so the entry is tried again on the next attempt.
                        try
                        {
                            myCommand = new OleDbCommand(sql, myConnection);
                            myCommand.Parameters.Add("@ID", OleDbType.Integer).Value = item.InsertID;
                            myConnection.Open();
                            myReader = myCommand.ExecuteReader();
                        }
                        catch
                        {
                            return false;
                        }

                        if (myReader.Read())
                        {
                            // A row found with an empty SUID also fails the pass; a missing row
                            // does not, and the entry keeps its values.
                            if (string.IsNullOrEmpty(myReader["SUID"].ToString()))
                            {
                                myReader.Close();
                                return false;
                            }

                            item.Suid = myReader["SUID"].ToString();

                            if (SupportLastModificationTime && !string.IsNullOrEmpty(myReader[LastModificationField].ToString()))
                            {
                                item.LastWriteTimeUtc = (DateTime)myReader[LastModificationField];
                            }
                            else
                            {
                                // Exception rows are matched by UID while excluding the master's
                                // own ID: every row in the same table and account with that UID
                                // adds its exception hash, until the sync is cancelled.
                                item.Hash = GetHashString(myReader);

                                // UID가 있는지 확인한 후 있으면 exception 처리해야함, recurrence exception 에 대한 id값이 다를 수 있음.
                                if (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CALENDAR && SupportRecurrenceException && !string.IsNullOrEmpty(myReader["UID"].ToString()))
                                {
                                    string sql2 = "SELECT * FROM " + tableName;

                                    if (!string.IsNullOrEmpty(_sCurrentAccount))
                                    {
                                        sql2 += " WHERE SYNCACCOUNT = ?";
                                    }

                                    if (sql2.Contains("WHERE"))
                                    {
                                        sql2 += " AND NOT ID = ? AND UID = ?";
                                    }
                                    else
                                    {
                                        sql2 += " WHERE NOT ID = ? AND UID = ?";
                                    }

                                    OleDbCommand myCommand2 = new OleDbCommand(sql2, myConnection);

                                    // Parameter order again mirrors the marks: account if any,
                                    // then ID, then UID.
                                    if (!string.IsNullOrEmpty(_sCurrentAccount))
                                    {
                                        myCommand2.Parameters.AddWithValue("@SYNCACCOUNT", _sCurrentAccount.Trim());
                                    }

                                    myCommand2.Parameters.AddWithValue("@ID", myReader["ID"]);
                                    myCommand2.Parameters.AddWithValue("@UID", myReader["UID"].ToString());

                                    OleDbDataReader myReader2 = myCommand2.ExecuteReader();
                                    while (myReader2.Read())
                                    {
                                        if (IsSyncCancel)
                                        {
                                            break;
                                        }

                                        item.Hash += GetExceptionHashString(myReader2);
                                    }
                                    myReader2.Close();
                                }
                            }
                        }

                        myReader.Close();
                    }
                }

            }

            System.Diagnostics.Trace.WriteLine("[SYNC2] InvalidateMetadata middle");

            // Saving happens only after the whole pass succeeds.
            metadataStore.Save();

            System.Diagnostics.Trace.WriteLine("[SYNC2] InvalidateMetadata end");

            this.SetLastProcessMethodInfo("End : TryInvalidateMetadata");

            return true;
        }

        /// <summary>
        /// Maps the platform to a template name; any platform not listed falls back to "WM".
        /// </summary>
        public string GetPhoneTemplateString(PlatformType type)
        {
            string sPhoneType = string.Empty;

            switch (type)
            {
                case PlatformType.DOMESTIC:
                    sPhoneType = "DOMESTIC";
                    break;
                case PlatformType.QUAVILOR_SYMBIAN:
                    sPhoneType = "SYMBIAN";
                    break;
                case PlatformType.WM:
                    sPhoneType = "WM";
                    break;
                default:
                    sPhoneType = "WM";
                    break;

            }

            return sPhoneType;
        }

        /// <summary>
        /// Sends all items in one session: StartSession with action code 0 and the item count, a
        /// save per item, then EndSession. An empty list opens no session. The update and delete
        /// senders below follow the same shape with codes 1 and 2, the same mapping
        /// SendActionToPhoneImmediately uses.
        /// </summary>
        public void SendCreatedList2Phone(List<PhoneActionArgs> list, DeviceDataProvider dataProvider, ActionResultHandler actionResultHandler)
        {
            if (list.Count == 0)
                return;

            ulong sessionId = dataProvider.StartSession(0, (uint)list.Count, actionResultHandler);

            foreach (PhoneActionArgs it in list)
            {
                dataProvider.SaveItemInDevice(it.iID, actionResultHandler);
            }

            // Cleared before EndSession so the handler can set it back to true when the
            // end-session reply arrives.
            _bReceivedEndSession = false;
            dataProvider.EndSession(sessionId, actionResultHandler);
        }

        public void SendUpdatedList2Phone(List<PhoneActionArgs> list, DeviceDataProvider dataProvider, ActionResultHandler actionResultHandler)
        {
            if (list.Count == 0)
                return;

            ulong sessionId = dataProvider.StartSession(1, (uint)list.Count, actionResultHandler);

            foreach (PhoneActionArgs it in list)
            {
                dataProvider.UpdateItem(it.iID, actionResultHandler);
            }

            _bReceivedEndSession = false;
            dataProvider.EndSession(sessionId, actionResultHandler);
        }

        public void SendDeletedList2Phone(List<PhoneActionArgs> list, DeviceDataProvider dataProvider, ActionResultHandler actionResultHandler)
        {
            if (list.Count == 0)
                return;

            ulong sessionId = dataProvider.StartSession(2, (uint)list.Count, actionResultHandler);

            foreach (PhoneActionArgs it in list)
            {
                dataProvider.DeleteItem(it.iID, actionResultHandler);
            }

            _bReceivedEndSession = false;
            
            dataProvider.EndSession(sessionId, actionResultHandler);
        }

        /// <summary>
        /// Sends recurrence-exception actions with OnDeviceResponseForRecurException as the
        /// handler, updates in one session and then inserts in another. Delete actions in the
        /// buffer are ignored, and an empty buffer returns before the end marker is recorded.
        /// </summary>
        public void SendAction2Phone_recurException(List<PhoneActionArgs> ExceptionphoneActionBuffer)
        {

            DebugPrint("[synctime] SendAction2Phone_recurException stard !!", SYNC_TYPE.common);

            SetLastProcessMethodInfo("Begin : SendAction2Phone_recurException");

            if (ExceptionphoneActionBuffer.Count == 0)
                return;

            List<PhoneActionArgs> lstUpdate = new List<PhoneActionArgs>();
            List<PhoneActionArgs> lstCreated = new List<PhoneActionArgs>();

            foreach (PhoneActionArgs item in ExceptionphoneActionBuffer)
            {
                switch (item.actionType)
                {
                    case PhoneActionType.Insert:
                        lstCreated.Add(item);
                        break;
                    case PhoneActionType.Update:
                        lstUpdate.Add(item);
                        break;
                }
            }

            // Updates go before inserts, each as its own session.
            SendUpdatedList2Phone(lstUpdate, _dataProvider, new ActionResultHandler(OnDeviceResponseForRecurException));
            SendCreatedList2Phone(lstCreated, _dataProvider, new ActionResultHandler(OnDeviceResponseForRecurException));

            lstUpdate.Clear();
            lstCreated.Clear();

            SetLastProcessMethodInfo("End : SendAction2Phone_recurException");
        }

        /// <summary>
        /// Main send path. A cancelled sync sends nothing. For contacts with groups, group actions
        /// go first even if the contact buffer is empty; then contact actions go as three sessions
        /// in the order updates, deletes, inserts, all answered by OnDeviceResponse.
        /// </summary>
        public void SendAction2Phone()
        {
            if (IsSyncCancel)
            {
                return;
            }
            DebugPrint("[synctime] SendAction2Phone stard !!", SYNC_TYPE.common);

            SetLastProcessMethodInfo("Begin : SendAction2Phone");

            // Send group first prior to contact.
            if (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CONTACT && SupportGroup == true )
            {
                SendCreatedList2Phone_Group();
            }

            // Needs a non-null buffer, so this must run before ClearPhoneActionBuffer.
            if (phoneActionBuffer.Count == 0)
                return;

            List<PhoneActionArgs> lstUpdate = new List<PhoneActionArgs>();
            List<PhoneActionArgs> lstCreated = new List<PhoneActionArgs>();
            List<PhoneActionArgs> lstDeleted = new List<PhoneActionArgs>();

            foreach (PhoneActionArgs item in phoneActionBuffer)
            {
                switch (item.actionType)
                {
                    case PhoneActionType.Delete:
                        lstDeleted.Add(item);

                        break;
                    case PhoneActionType.Insert:

                        lstCreated.Add(item);
                        break;
                    case PhoneActionType.Update:

                        lstUpdate.Add(item);
                        break;
                }
            }


            SendUpdatedList2Phone(lstUpdate, _dataProvider, new ActionResultHandler(OnDeviceResponse));
            SendDeletedList2Phone(lstDeleted, _dataProvider, new ActionResultHandler(OnDeviceResponse));
            SendCreatedList2Phone(lstCreated, _dataProvider, new ActionResultHandler(OnDeviceResponse));

            lstUpdate.Clear();
            lstCreated.Clear();
            lstDeleted.Clear();

            SetLastProcessMethodInfo("End : SendAction2Phone");
        }

        /// <summary>
        /// Sends every queued group action through the PD_GROUP Ex calls without opening a session,
        /// in the order deletes, inserts, updates, then blocks until the replies appear to have
        /// arrived.
        /// </summary>
        public void SendCreatedList2Phone_Group()
        {
            SetLastProcessMethodInfo("Begin : SendCreatedList2Phone_Group");
            if (phoneActionBuffer2nd.Count == 0)
                return;


            List<PhoneActionArgs> lstUpdate = new List<PhoneActionArgs>();
            List<PhoneActionArgs> lstCreated = new List<PhoneActionArgs>();
            List<PhoneActionArgs> lstDeleted = new List<PhoneActionArgs>();

            foreach (PhoneActionArgs item in phoneActionBuffer2nd)
            {
                switch (item.actionType)
                {
                    case PhoneActionType.Delete:

                        lstDeleted.Add(item);
                        break;
                    case PhoneActionType.Insert:

                        lstCreated.Add(item);
                        break;
                    case PhoneActionType.Update:

                        lstUpdate.Add(item);
                        break;
                }
            }

            // Returns without waiting when no group action has a recognised type.
            if ((lstCreated.Count + lstUpdate.Count + lstDeleted.Count) == 0)
                return;

            DeviceDataProvider dataProvider = _dataProvider;
            ActionResultHandler actionResultHandler = new ActionResultHandler(OnDeviceResponse);
            // The counter is sampled before sending so the wait below can tell how many replies
            // have arrived since.
            int requestcount = _requestCount;

            int expectedRequestCount = lstCreated.Count + lstUpdate.Count + lstDeleted.Count;
            DebugPrint("SendCreatedList2Phone_Group start!!!", SYNC_TYPE.common);

            for (int i = 0; i < 3; i++)
            {
                List<PhoneActionArgs> list = null;

                switch (i)
                {
                    case 0: list = lstDeleted; break;
                    case 1: list = lstCreated; break;
                    case 2: list = lstUpdate; break;
                }

                if (list.Count == 0)
                    continue;

                foreach (PhoneActionArgs it in list)
                {
                    switch (it.actionType)
                    {
                        case PhoneActionType.Delete:
                            dataProvider.DeleteItemEx(tagDATATYPE.PD_GROUP, it.iID, actionResultHandler);
                            break;
                        case PhoneActionType.Insert:
                            dataProvider.SaveItemInDeviceEx(tagDATATYPE.PD_GROUP, it.iID, actionResultHandler);
                            break;
                        case PhoneActionType.Update:
                            dataProvider.UpdateItemEx(tagDATATYPE.PD_GROUP, it.iID, actionResultHandler);
                            break;
                    }
                }

                // Set once for each non-empty list, although no EndSession is sent here.
                _bReceivedEndSession = false;
            }

            lstCreated.Clear();
            lstUpdate.Clear();
            lstDeleted.Clear();

            // Waits at most 500 × 100 ms, about 50 seconds. It stops early when the counter has
            // fallen by the number of actions sent, e.g. from 7 to 4 after three, or when the
            // tally of added, updated and deleted replies equals that number; on timeout it simply
            // carries on.
            for (int i = 0; i < 500; i++)
            {
                if (requestcount - expectedRequestCount == _requestCount || (AddedCount + UpdatedCount + DeletedCount) == expectedRequestCount)
                    break;
                else
                    System.Threading.Thread.Sleep(100);
            }

            DebugPrint("SendCreatedList2Phone_Group end!!!", SYNC_TYPE.common);

            SetLastProcessMethodInfo("End : SendCreatedList2Phone_Group");
        }

        /// <summary>
        /// Cancels on the device only when requests are outstanding, then zeroes the counter and
        /// ends sync status; with none outstanding it reports success without a device call.
        /// </summary>
        public bool CancelAllAction()
        {
            bool bRet = false;

            if (_requestCount > 0)
            {
                bRet = _dataProvider.CancelAllActions();
                _requestCount = 0;
                _dataProvider.SetSyncStatusEnd();
            }
            else
            {
                bRet = true;
            }

            return bRet;
        }


        /// <summary>
        /// Clears and nulls both buffers; after this the send methods that read them must not run.
        /// </summary>
        protected void ClearPhoneActionBuffer()
        {
            if (phoneActionBuffer != null)
            {
                phoneActionBuffer.Clear();
                phoneActionBuffer = null;
            }

            if (phoneActionBuffer2nd != null)
            {
                phoneActionBuffer2nd.Clear();
                phoneActionBuffer2nd = null;
            }
        }

        /// <summary>
        /// Closes the session left open by SendActionToPhoneImmediately, if any, with
        /// OnDeviceResponse handling the reply, and resets both last-action types so the next
        /// immediate send opens a new session. The group session id is not ended here.
        /// </summary>
        public void SendLastEndSessionAction()
        {
            SetLastProcessMethodInfo("Begin : SendLastEndSessionAction");
             
            DebugPrint("[sync2] Call SendLastEndSessionAction method ", SYNC_TYPE.common);

            // EndSession goes out only if an immediate session was opened; the flag is cleared
            // first so OnDeviceResponse can set it back on the reply.
            if (_lastActionType != PhoneActionType.None)
            {
                _bReceivedEndSession = false;
                ulong ret = _dataProvider.EndSession(_lastSessionId, new ActionResultHandler(OnDeviceResponse));
                DebugPrint("[sync2] After SendLastEndSessionAction method : Return : " + ret.ToString(), SYNC_TYPE.common);
            }

            _lastActionType = PhoneActionType.None;
            _lastActionType2 = PhoneActionType.None;

            SetLastProcessMethodInfo("End : SendLastEndSessionAction");
        }

        /// <summary>
        /// Batches immediate sends into sessions by type: consecutive actions of one type share a
        /// session, and a change of type ends the old session and starts a new one. Example:
        /// Insert, Insert, Delete gives one insert session with two saves, then an end and a delete
        /// session; the last one stays open until SendLastEndSessionAction.
        /// </summary>
        public void SendActionToPhoneImmediately(PhoneActionType actionType, uint id, ActionResultHandler resultOfSync)
        {
            SetLastProcessMethodInfo("Begin : SendActionToPhoneImmediately");
            DebugPrint("[sync2] Call SendActionToPhoneImmediately - " + actionType.ToString() + " Last Action - " + _lastActionType.ToString(), SYNC_TYPE.common);
            if (_lastActionType != actionType)
            {

                // After an immediate group send, the first type change also ends the group session
                // if one is recorded; _sendGroupEndSession is never reset here, so this happens at
                // most once per instance.
                if (_sendGroupSendAction && !_sendGroupEndSession)
                {
                    //If group data is occured to the last data before End session is occured.
                    if (_lastActionType2 != PhoneActionType.None)
                    {
                        _dataProvider.EndSession(_lastSessionId2, resultOfSync);
                    }

                    _sendGroupEndSession = true;
                }

                // End Session
                if (_lastActionType != PhoneActionType.None)
                {
                    _dataProvider.EndSession(_lastSessionId, resultOfSync);
                }

                // Start session.
                uint actionTypeId = 0;

                // Same codes as the batch senders: 0 insert, 1 update, 2 delete; any other type
                // keeps 0.
                switch (actionType)
                {
                    case PhoneActionType.Insert:
                        {
                            actionTypeId = 0;
                        }
                        break;
                    case PhoneActionType.Update:
                        {
                            actionTypeId = 1;
                        }
                        break;
                    case PhoneActionType.Delete:
                        {
                            actionTypeId = 2;
                        }
                        break;
                }

                // The item count is fixed at 65535 rather than a real total, since items arrive
                // one call at a time.
                _lastSessionId = _dataProvider.StartSession(actionTypeId, (uint)65535, resultOfSync);
            }

            if (actionType == PhoneActionType.Insert)
            {
                _dataProvider.SaveItemInDevice(id, resultOfSync);
            }
            else if (actionType == PhoneActionType.Update)
            {
                _dataProvider.UpdateItem(id, resultOfSync);
            }
            else if (actionType == PhoneActionType.Delete)
            {
                _dataProvider.DeleteItem(id, resultOfSync);
            }

            // Recorded after sending so the next call can tell whether the session type changes.
            _lastActionType = actionType;
            SetLastProcessMethodInfo("End : SendActionToPhoneImmediately");
        }

        /// <summary>
        /// Sends one group action through the PD_GROUP Ex calls without touching sessions; the flag
        /// it sets makes SendActionToPhoneImmediately close the group session at the next type
        /// change.
        /// </summary>
        public void SendActionToPhoneImmediately_forGroup(PhoneActionType actionType, uint id, ActionResultHandler resultOfSync)
        {
            DebugPrint("[sync2] Call SendActionToPhoneImmediately_forGroup - " + actionType.ToString() + " Last Action - " + _lastActionType2.ToString(), SYNC_TYPE.common);
            SetLastProcessMethodInfo("Begin : SendActionToPhoneImmediately_forGroup");

            if (actionType == PhoneActionType.Insert)
            {
                _dataProvider.SaveItemInDeviceEx(tagDATATYPE.PD_GROUP, id, resultOfSync);
            }
            else if (actionType == PhoneActionType.Update)
            {
                _dataProvider.UpdateItemEx(tagDATATYPE.PD_GROUP, id, resultOfSync);
            }
            else if (actionType == PhoneActionType.Delete)
            {
                _dataProvider.DeleteItemEx(tagDATATYPE.PD_GROUP, id, resultOfSync);
            }

            _sendGroupSendAction = true;
            SetLastProcessMethodInfo("End : SendActionToPhoneImmediately_forGroup");
        }

        /// <summary>
        /// Marks as deleted the metadata entries whose mirror rows are flagged REMOVED, giving each
        /// a tombstone with version (0, currentLocalTickCount). Entries already tombstoned are left
        /// alone, and cancelling stops the scan. The in-memory path collects changed entries in
        /// toUpdate for the caller; the OleDb path saves each through SetItemInfo and leaves
        /// toUpdate unchanged.
        /// </summary>
        protected void FindLocalChangeDFastSync(ulong currentLocalTickCount, List<ItemMetadata> toUpdate)
        {
            DebugPrint("FindLocalChangeDFastSync", SYNC_TYPE.common);
            SetLastProcessMethodInfo("Begin : FindLocalChangeDFastSync");

            // && binds tighter than ||, so this reads (calendar and USEMemDBEx) or (USEMemDB and
            // contact), the same pairing the other methods use.
            if (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CALENDAR && USEMemDBEx || (USEMemDB && _eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CONTACT))
            {
                MemDBTable memMirrorTable = _dataProvider.GetMemDBTable(_mirrorDBTableName);

                MemDBRecord memRecord = memMirrorTable.LoadFirstRecord();

                if (memRecord != null)
                {
                    while (memRecord != null)
                    {
                        if (IsSyncCancel)
                            break;

                        // A record is skipped only if it has a SYNC_MODIFIED_TYPE other than
                        // REMOVED; a record with no such field is handled like a removed one.
                        if (memRecord.GetField("SYNC_MODIFIED_TYPE") != null && memRecord.GetField("SYNC_MODIFIED_TYPE").ToString() != ((int)ITEM_MODIFY_TYPE.REMOVED).ToString())
                        {
                            memRecord = memMirrorTable.LoadNextRecord();
                            continue;
                        }

                        bool haveItem = false;
                        ItemMetadata item = null;
                        //To remove the sync history mirror table records such as deleted items in mirror table already. Data provider agents are responsible to delete items in their tables
                        if (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CONTACT)
                        {
                            // Contacts and calendars use different metadata lookups by SUID; for
                            // other datastores haveItem stays false and nothing is marked.
                            haveItem = metadataStore.TryGetItem(memRecord.GetField("SUID").ToString(), out item);
                        }
                        else if (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CALENDAR)
                        {
                            haveItem = metadataStore.TryGetItemCalendar(memRecord.GetField("SUID").ToString(), out item);
                        }

                        if (haveItem && !item.IsTombstone)
                        {
                            // Mark as deleted, still do want to remove from the KnowledgeFile and Metadata
                            item.IsTombstone = true;
                            item.ChangeVersion = new SyncVersion(0, currentLocalTickCount);

                            toUpdate.Add(item);
                        }
                        memRecord = memMirrorTable.LoadNextRecord();
                    }
                }
            }
            else
            {
                using (OleDbConnection myConnection = new OleDbConnection(connectionString))
                {
                    string sqlCheckChange = "SELECT * FROM " + _mirrorDBTableName;

                    // The REMOVED filter is applied in SQL here, so every row read is a removed
                    // one.
                    sqlCheckChange += string.Format(" WHERE SYNC_MODIFIED_TYPE = {0}", (int)ITEM_MODIFY_TYPE.REMOVED);

                    OleDbCommand myCommandCheckChange = new OleDbCommand(sqlCheckChange, myConnection);

                    myConnection.Open();
                    OleDbDataReader myReaderCheckChange = myCommandCheckChange.ExecuteReader();

                    while (myReaderCheckChange.Read())
                    {
                        if (IsSyncCancel)
                            break;

                        bool haveItem = false;
                        ItemMetadata item = null;

                        //To remove the sync history mirror table records such as deleted items in mirror table already. 
                        //Data provider agents are responsible to delete items in their tables
                        if (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CONTACT)
                        {
                            haveItem = metadataStore.TryGetItem(myReaderCheckChange["SUID"].ToString(), out item);
                        }
                        else if (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CALENDAR)
                        {
                            haveItem = metadataStore.TryGetItemCalendar(myReaderCheckChange["SUID"].ToString(), out item);
                        }

                        // Recurrence-exception rows are skipped after the lookup, so only master
                        // items become tombstones.
                        if (_eSyncDatastore == SYNC_DATASTORE.PIMS_SYNC_CALENDAR && SupportRecurrenceException
                                        && myReaderCheckChange["EXTYPE"] != null && (myReaderCheckChange["EXTYPE"].ToString() == "1" || myReaderCheckChange["EXTYPE"].ToString() == "2"))
                        {
                            continue;
                        }

                        if (haveItem && !item.IsTombstone)
                        {
                            // Mark as deleted, still do want to remove from the KnowledgeFile and Metadata
                            item.IsTombstone = true;
                            item.ChangeVersion = new SyncVersion(0, currentLocalTickCount);

                            metadataStore.SetItemInfo(item);
                        }
                    }
                }
            }

            SetLastProcessMethodInfo("End : FindLocalChangeDFastSync");
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Does nothing here; being virtual, subclasses can override it.
        /// </summary>
        public virtual void Dispose()
        {
        }

        #endregion
    }
}
