// Stand-in for the phone's data agent (the suite's DeviceDataProvider), written for this project.
// There is no phone: the phone's records ARE the rows of the mirror tables in the Jet file
// PimsEnvironment._appDataPath\{DeviceConnectionID:D8}.dat (through the System.Data.OleDb stand-in over
// SQLite), or, for a model that uses them, the records of the MemDB tables kept in
// {DeviceConnectionID:D8}.{TABLE}.xml beside it. Every session and action is carried out at once, on the
// caller's thread, and answered through the ActionResultHandler before the call returns. See README.
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    /// <summary>
    /// The phone's agent for one data store (phonebook with its groups, calendar, tasks or memos).
    ///
    /// Init creates the mirror tables when missing (ID autoincrement, SUID, then the model's createTable
    /// columns; INTEGER columns default to 0), adds missing columns, loads the MemDB tables when the model
    /// uses them, and gives every record of its store that has no SUID the next one (a record made on
    /// the phone by hand).
    ///
    /// Answers (LastActionResponse, IsLastActionSuccessed, then handler(isEnd)):
    ///   StartSession        -> PDSTATUS_STARTSESSION (response = count), isEnd false; a refused session
    ///                          (PhoneModel.SessionRefusal) answers unsuccessful and drops its actions unanswered;
    ///   SaveItemInDevice(Ex)-> PDSTATUS_ADDED   (response = id), isEnd false: the record gets the next SUID
    ///                          when it has none, SYNC_MODIFIED_TYPE 0;
    ///   UpdateItem(Ex)      -> PDSTATUS_UPDATED (response = id), isEnd false: SYNC_MODIFIED_TYPE 0;
    ///   DeleteItem(Ex)      -> PDSTATUS_REMOVED (response = id), isEnd false: the record (and its
    ///                          GROUP_MEMBERS rows) is removed;
    ///   EndSession          -> PDSTATUS_ENDSESSION (response = actions done), isEnd true; MemDB tables are saved.
    /// An action on a record that does not exist answers with its flag and IsLastActionSuccessed false
    /// (GetLastErrorCode: PhoneErrorCode.ItemNotFound).
    /// </summary>
    public class DeviceDataProvider : IDisposable
    {
        private const string SequenceTable = "SUID_SEQUENCE";

        private enum ActionKind
        {
            Save,
            Update,
            Delete,
        }

        private readonly object _sync = new object();
        private readonly string _mainTable;
        private readonly string[] _ownTables;
        private readonly Dictionary<string, MemDBTable> _memTables = new Dictionary<string, MemDBTable>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<string>> _tableColumns = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _memDBInUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private IDeviceConnection _connection;
        private ulong _lastSessionId;
        private bool _sessionOpen;
        private bool _sessionRefused;
        private uint _sessionDone;
        private uint _lastError;
        private bool _disposed;

        protected DeviceDataProvider(IDeviceConnection connection, string mainTable, params string[] ownTables)
        {
            _connection = connection;
            _mainTable = mainTable;
            _ownTables = ownTables;
            IsLastActionSuccessed = true;
            LastActionResponse = new tagACTIONRESPONSE(tagACTIONFLAG.PDSTATUS_NONE, 0);
            DevicePlatformType = PlatformOf(connection);
        }

        #region Factories

        /// <summary>The agent of the phonebook (PHONEBOOK; groups PB_GROUP through the *Ex actions; GROUP_MEMBERS).</summary>
        public static DeviceDataProvider CreatePhonebookInstance(IDeviceConnection connection)
        {
            return connection == null ? null : new DeviceDataProvider(connection, PhoneSchema.PHONEBOOK, PhoneSchema.PHONEBOOK, PhoneSchema.PB_GROUP);
        }

        public static DeviceDataProvider CreateCalendarInstance(IDeviceConnection connection)
        {
            return connection == null ? null : new DeviceDataProvider(connection, PhoneSchema.CALENDAR_EVENT, PhoneSchema.CALENDAR_EVENT);
        }

        public static DeviceDataProvider CreateTaskInstance(IDeviceConnection connection)
        {
            return connection == null ? null : new DeviceDataProvider(connection, PhoneSchema.TASK, PhoneSchema.TASK);
        }

        public static DeviceDataProvider CreateMemoInstance(IDeviceConnection connection)
        {
            return connection == null ? null : new DeviceDataProvider(connection, PhoneSchema.MEMOS, PhoneSchema.MEMOS);
        }

        #endregion

        #region State

        public IDeviceConnection DeviceConnection
        {
            get { return _connection; }
        }

        public PlatformType DevicePlatformType { get; protected set; }

        /// <summary>The last answer (what it reports, and the count / record id / actions done that go with it).</summary>
        public tagACTIONRESPONSE LastActionResponse { get; private set; }

        public bool IsLastActionSuccessed { get; private set; }

        /// <summary>True once the host said the sync's phone work is over (SetSyncStatusEnd), until the next session.</summary>
        public bool IsSyncStatusEnd { get; private set; }

        /// <summary>The store's main table: PHONEBOOK, CALENDAR_EVENT, TASK or MEMOS.</summary>
        public string TableName
        {
            get { return _mainTable; }
        }

        /// <summary>The phone's mirror database as the providers name it (Jet connection string).</summary>
        public string ConnectionString
        {
            get { return GetConnectionString(_connection); }
        }

        /// <summary>"Provider=Microsoft.Jet.OLEDB.4.0; Data Source=" + PimsEnvironment._appDataPath + "\\" + ID:D8 + ".dat", as PhoneProvider builds it.</summary>
        public static string GetConnectionString(IDeviceConnection connection)
        {
            return "Provider=Microsoft.Jet.OLEDB.4.0; Data Source=" + PimsEnvironment._appDataPath + "\\"
                + connection.DeviceConnectionID.ToString("D8", CultureInfo.InvariantCulture) + ".dat";
        }

        /// <summary>The mirror database file.</summary>
        public static string GetDatabasePath(IDeviceConnection connection)
        {
            return Path.Combine(PimsEnvironment._appDataPath, connection.DeviceConnectionID.ToString("D8", CultureInfo.InvariantCulture) + ".dat");
        }

        /// <summary>The XML file of a MemDB table: "{ID:D8}.{TABLE}.xml" beside the mirror database.</summary>
        public static string GetMemDBFilePath(IDeviceConnection connection, string tableName)
        {
            return Path.Combine(PimsEnvironment._appDataPath,
                connection.DeviceConnectionID.ToString("D8", CultureInfo.InvariantCulture) + "." + tableName + ".xml");
        }

        #endregion

        #region Init

        /// <summary>
        /// Connects to the phone: creates the mirror tables (and missing columns), loads the MemDB tables when
        /// the model uses them, and gives records of this store without SUID their SUID. Throws on failure.
        /// </summary>
        public void Init(IDeviceConnection connection)
        {
            lock (_sync)
            {
                if (connection != null)
                {
                    _connection = connection;
                }

                if (_connection == null)
                {
                    throw new ArgumentNullException("connection", "The phone is not connected.");
                }

                DevicePlatformType = PlatformOf(_connection);
                Directory.CreateDirectory(PimsEnvironment._appDataPath);

                using (OleDbConnection db = OpenDatabase())
                {
                    foreach (string table in PhoneSchema.Tables)
                    {
                        EnsureTable(db, table);
                    }

                    EnsureSequenceTable(db);
                }

                _memDBInUse.Clear();
                if (_mainTable == PhoneSchema.PHONEBOOK && GetModelDBProperty("UseMemDB") == "true")
                {
                    _memDBInUse.Add(PhoneSchema.PHONEBOOK);
                    _memDBInUse.Add(PhoneSchema.PB_GROUP);
                    _memDBInUse.Add(PhoneSchema.GROUP_MEMBERS);
                }
                else if (_mainTable == PhoneSchema.CALENDAR_EVENT && GetModelDBProperty("UseMemDBEx") == "true")
                {
                    _memDBInUse.Add(PhoneSchema.CALENDAR_EVENT);
                }

                _memTables.Clear();
                foreach (string table in _memDBInUse)
                {
                    GetMemDBTable(table);
                }

                GiveMissingSuids();
            }
        }

        private void EnsureTable(OleDbConnection db, string table)
        {
            List<KeyValuePair<string, string>> columns = MemDBTable.ParseColumns(ColumnListOf(table));
            List<string> existing = ReadColumnNames(db, table);

            if (existing == null)
            {
                List<string> definitions = new List<string>();
                definitions.Add("[ID] COUNTER PRIMARY KEY");
                definitions.Add("[SUID] INTEGER");
                foreach (KeyValuePair<string, string> column in columns)
                {
                    if (!IsIdOrSuid(column.Key))
                    {
                        definitions.Add(ColumnDefinition(column.Key, column.Value));
                    }
                }

                Execute(db, "CREATE TABLE [" + table + "] (" + string.Join(", ", definitions.ToArray()) + ")");
                existing = ReadColumnNames(db, table) ?? new List<string>();
            }
            else
            {
                HashSet<string> have = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> column in columns)
                {
                    if (!have.Contains(column.Key))
                    {
                        Execute(db, "ALTER TABLE [" + table + "] ADD COLUMN " + ColumnDefinition(column.Key, column.Value));
                        existing.Add(column.Key);
                    }
                }
            }

            _tableColumns[table] = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A column's DDL. MEMO is written LONGTEXT (Jet's other name for it) so that SQLite gives the column
        /// text affinity and keeps "007" as text; INTEGER columns default to 0.
        /// </summary>
        private static string ColumnDefinition(string name, string type)
        {
            string upper = type.ToUpperInvariant();
            string sqlType;
            if (upper == "MEMO")
            {
                sqlType = "LONGTEXT";
            }
            else if (upper == "VCHAR")
            {
                sqlType = "VARCHAR";
            }
            else
            {
                sqlType = upper;
            }

            string definition = "[" + name + "] " + sqlType;
            if (upper.Contains("INT"))
            {
                definition += " DEFAULT 0";
            }

            return definition;
        }

        private static List<string> ReadColumnNames(OleDbConnection db, string table)
        {
            try
            {
                using (OleDbCommand command = new OleDbCommand("SELECT TOP 1 * FROM [" + table + "]", db))
                using (OleDbDataReader reader = command.ExecuteReader())
                {
                    List<string> names = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        names.Add(reader.GetName(i));
                    }

                    return names;
                }
            }
            catch (Exception)
            {
                return null; // no such table
            }
        }

        private void EnsureSequenceTable(OleDbConnection db)
        {
            if (ReadColumnNames(db, SequenceTable) == null)
            {
                Execute(db, "CREATE TABLE [" + SequenceTable + "] ([LAST_SUID] INTEGER)");
            }

            object count = Scalar(db, "SELECT COUNT(0) FROM [" + SequenceTable + "]");
            if (Convert.ToInt64(count ?? 0, CultureInfo.InvariantCulture) == 0)
            {
                Execute(db, "INSERT INTO [" + SequenceTable + "] ([LAST_SUID]) VALUES (0)");
            }
        }

        /// <summary>Records of this store that have no SUID (made on the phone by hand) get the next SUID; SYNC_MODIFIED_TYPE NULL becomes 0.</summary>
        private void GiveMissingSuids()
        {
            bool memChanged = false;
            using (OleDbConnection db = OpenDatabase())
            {
                foreach (string table in _ownTables)
                {
                    List<int> ids = new List<int>();
                    using (OleDbCommand command = new OleDbCommand("SELECT [ID] FROM [" + table + "] WHERE [SUID] IS NULL OR [SUID] = '' ORDER BY [ID]", db))
                    using (OleDbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ids.Add(Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture));
                        }
                    }

                    foreach (int id in ids)
                    {
                        Execute(db, "UPDATE [" + table + "] SET [SUID] = ? WHERE [ID] = ?", (int)NextSuid(db), id);
                    }

                    if (HasColumn(table, "SYNC_MODIFIED_TYPE"))
                    {
                        Execute(db, "UPDATE [" + table + "] SET [SYNC_MODIFIED_TYPE] = 0 WHERE [SYNC_MODIFIED_TYPE] IS NULL");
                    }

                    MemDBTable memTable;
                    if (_memDBInUse.Contains(table) && _memTables.TryGetValue(table, out memTable))
                    {
                        foreach (MemDBRecord record in memTable.Records)
                        {
                            object suid = record.GetField("SUID");
                            if (suid == null || suid.ToString().Trim().Length == 0)
                            {
                                record.SetField("SUID", (int)NextSuid(db));
                                memChanged = true;
                            }

                            if (record.GetField("SYNC_MODIFIED_TYPE") == null || record.GetField("SYNC_MODIFIED_TYPE").ToString().Length == 0)
                            {
                                record.SetField("SYNC_MODIFIED_TYPE", 0);
                                memChanged = true;
                            }
                        }
                    }
                }
            }

            if (memChanged)
            {
                SaveMemDBTables();
            }
        }

        #endregion

        #region Sessions and actions

        /// <summary>Opens a session (actionType 0 insert, 1 update, 2 delete; count of actions to come) and answers PDSTATUS_STARTSESSION.</summary>
        public ulong StartSession(uint actionType, uint count, ActionResultHandler handler)
        {
            lock (_sync)
            {
                ulong sessionId = ++_lastSessionId;
                _sessionOpen = true;
                _sessionDone = 0;
                IsSyncStatusEnd = false;

                SerivceErrorReason refusal = Refusal();
                _sessionRefused = refusal != SerivceErrorReason.eSERIVCEERROR_NONE;
                if (_sessionRefused)
                {
                    Trace.WriteLine(string.Format("[phone] session {0} refused: {1}", sessionId, refusal));
                    Answer(tagACTIONFLAG.PDSTATUS_STARTSESSION, count, false, ErrorCodeOf(refusal), false, handler);
                }
                else
                {
                    Answer(tagACTIONFLAG.PDSTATUS_STARTSESSION, count, true, PhoneErrorCode.None, false, handler);
                }

                return sessionId;
            }
        }

        /// <summary>Closes the session, saves the MemDB tables in use and answers PDSTATUS_ENDSESSION with isEnd true.</summary>
        public ulong EndSession(ulong sessionId, ActionResultHandler handler)
        {
            lock (_sync)
            {
                bool refused = _sessionRefused;
                uint done = _sessionDone;
                _sessionOpen = false;
                _sessionRefused = false;
                _sessionDone = 0;

                if (!refused)
                {
                    SaveMemDBTables();
                }

                Answer(tagACTIONFLAG.PDSTATUS_ENDSESSION, done, !refused, refused ? _lastError : PhoneErrorCode.None, true, handler);
                return sessionId;
            }
        }

        /// <summary>Puts the record (mirror row or MemDB record with this ID/LUID) on the phone: it gets the next SUID.</summary>
        public bool SaveItemInDevice(uint id, ActionResultHandler handler)
        {
            return DoAction(ActionKind.Save, _mainTable, id, handler);
        }

        public bool UpdateItem(uint id, ActionResultHandler handler)
        {
            return DoAction(ActionKind.Update, _mainTable, id, handler);
        }

        public bool DeleteItem(uint id, ActionResultHandler handler)
        {
            return DoAction(ActionKind.Delete, _mainTable, id, handler);
        }

        /// <summary>As SaveItemInDevice, for a record of another kind (PD_GROUP: table PB_GROUP).</summary>
        public bool SaveItemInDeviceEx(tagDATATYPE dataType, uint id, ActionResultHandler handler)
        {
            return DoAction(ActionKind.Save, TableOf(dataType), id, handler);
        }

        public bool UpdateItemEx(tagDATATYPE dataType, uint id, ActionResultHandler handler)
        {
            return DoAction(ActionKind.Update, TableOf(dataType), id, handler);
        }

        public bool DeleteItemEx(tagDATATYPE dataType, uint id, ActionResultHandler handler)
        {
            return DoAction(ActionKind.Delete, TableOf(dataType), id, handler);
        }

        /// <summary>Every action is carried out when it is asked for, so nothing is pending: closes the session.</summary>
        public bool CancelAllActions()
        {
            lock (_sync)
            {
                _sessionOpen = false;
                _sessionRefused = false;
                _sessionDone = 0;
                return true;
            }
        }

        public void SetSyncStatusEnd()
        {
            IsSyncStatusEnd = true;
        }

        /// <summary>The error code of the last unsuccessful answer (PhoneErrorCode), PhoneErrorCode.None after a successful one.</summary>
        public uint GetLastErrorCode()
        {
            return _lastError;
        }

        private bool DoAction(ActionKind kind, string table, uint id, ActionResultHandler handler)
        {
            lock (_sync)
            {
                tagACTIONFLAG flag = kind == ActionKind.Save ? tagACTIONFLAG.PDSTATUS_ADDED
                    : kind == ActionKind.Update ? tagACTIONFLAG.PDSTATUS_UPDATED : tagACTIONFLAG.PDSTATUS_REMOVED;

                if (_sessionOpen && _sessionRefused)
                {
                    Trace.WriteLine(string.Format("[phone] {0} {1} {2} dropped: the session was refused", kind, table, id));
                    return false;
                }

                uint error = PhoneErrorCode.None;
                bool ok;
                SerivceErrorReason refusal = _sessionOpen ? SerivceErrorReason.eSERIVCEERROR_NONE : Refusal();
                if (refusal != SerivceErrorReason.eSERIVCEERROR_NONE)
                {
                    ok = false;
                    error = ErrorCodeOf(refusal);
                }
                else
                {
                    try
                    {
                        ok = _memDBInUse.Contains(table) ? ApplyToMemDB(kind, table, id, out error) : ApplyToMirror(kind, table, id, out error);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(string.Format("[phone] {0} {1} {2} failed: {3}", kind, table, id, e));
                        ok = false;
                        error = PhoneErrorCode.Failed;
                    }
                }

                if (ok)
                {
                    _sessionDone++;
                }
                else
                {
                    Trace.WriteLine(string.Format("[phone] {0} {1} {2} unsuccessful (0x{3:X8})", kind, table, id, error));
                }

                Answer(flag, id, ok, error, false, handler);
                return ok;
            }
        }

        private bool ApplyToMirror(ActionKind kind, string table, uint id, out uint error)
        {
            error = PhoneErrorCode.None;
            using (OleDbConnection db = OpenDatabase())
            {
                if (kind == ActionKind.Delete)
                {
                    int removed = Execute(db, "DELETE FROM [" + table + "] WHERE [ID] = ?", (long)id);
                    if (removed == 0)
                    {
                        error = PhoneErrorCode.ItemNotFound;
                        return false;
                    }

                    if (table == PhoneSchema.PHONEBOOK)
                    {
                        Execute(db, "DELETE FROM [" + PhoneSchema.GROUP_MEMBERS + "] WHERE [PB_ID] = ?", (long)id);
                    }
                    else if (table == PhoneSchema.PB_GROUP)
                    {
                        Execute(db, "DELETE FROM [" + PhoneSchema.GROUP_MEMBERS + "] WHERE [GROUP_ID] = ?", (long)id);
                    }

                    return true;
                }

                bool found = false;
                object suid = null;
                using (OleDbCommand command = new OleDbCommand("SELECT [SUID] FROM [" + table + "] WHERE [ID] = ?", db))
                {
                    command.Parameters.AddWithValue("@ID", (long)id);
                    using (OleDbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            found = true;
                            suid = reader.GetValue(0);
                        }
                    }
                }

                if (!found)
                {
                    error = PhoneErrorCode.ItemNotFound;
                    return false;
                }

                ulong current;
                long newSuid = MemDBTable.TryGetUInt64(suid, out current) && current > 0 ? (long)current : NextSuid(db);

                if (HasColumn(table, "SYNC_MODIFIED_TYPE"))
                {
                    Execute(db, "UPDATE [" + table + "] SET [SUID] = ?, [SYNC_MODIFIED_TYPE] = 0 WHERE [ID] = ?", newSuid, (long)id);
                }
                else
                {
                    Execute(db, "UPDATE [" + table + "] SET [SUID] = ? WHERE [ID] = ?", newSuid, (long)id);
                }

                return true;
            }
        }

        private bool ApplyToMemDB(ActionKind kind, string table, uint id, out uint error)
        {
            error = PhoneErrorCode.None;
            MemDBTable memTable = GetMemDBTable(table);
            MemDBRecord record = memTable == null ? null : memTable.GetRecord(id);
            if (record == null)
            {
                error = PhoneErrorCode.ItemNotFound;
                return false;
            }

            if (kind == ActionKind.Delete)
            {
                memTable.DeleteRecord(id);
                string memberField = table == PhoneSchema.PHONEBOOK ? "PB_ID" : table == PhoneSchema.PB_GROUP ? "GROUP_ID" : null;
                MemDBTable members = memberField == null ? null : GetMemDBTable(PhoneSchema.GROUP_MEMBERS);
                if (members != null)
                {
                    foreach (MemDBRecord member in members.Records)
                    {
                        ulong value;
                        if (MemDBTable.TryGetUInt64(member.GetField(memberField), out value) && value == id)
                        {
                            members.DeleteRecord(member.LUID);
                        }
                    }
                }

                return true;
            }

            ulong current;
            if (!MemDBTable.TryGetUInt64(record.GetField("SUID"), out current) || current == 0)
            {
                using (OleDbConnection db = OpenDatabase())
                {
                    record.SetField("SUID", (int)NextSuid(db));
                }
            }

            record.SetField("SYNC_MODIFIED_TYPE", 0);
            return true;
        }

        private void Answer(tagACTIONFLAG flag, uint response, bool ok, uint error, bool isEnd, ActionResultHandler handler)
        {
            LastActionResponse = new tagACTIONRESPONSE(flag, response);
            IsLastActionSuccessed = ok;
            _lastError = ok ? PhoneErrorCode.None : error;

            if (handler != null)
            {
                handler(isEnd);
            }
        }

        private SerivceErrorReason Refusal()
        {
            PhoneModel model = _connection == null ? null : _connection.Parent as PhoneModel;
            return model == null ? SerivceErrorReason.eSERIVCEERROR_NONE : model.SessionRefusal;
        }

        private static uint ErrorCodeOf(SerivceErrorReason reason)
        {
            switch (reason)
            {
                case SerivceErrorReason.eSERIVCEERROR_DEVICE_LOCKED: return PhoneErrorCode.DeviceLocked;
                case SerivceErrorReason.eSERIVCEERROR_CALLING: return PhoneErrorCode.Calling;
                case SerivceErrorReason.eSERIVCEERROR_NONE: return PhoneErrorCode.None;
                default: return PhoneErrorCode.Refused;
            }
        }

        private string TableOf(tagDATATYPE dataType)
        {
            return dataType == tagDATATYPE.PD_GROUP ? PhoneSchema.PB_GROUP : _mainTable;
        }

        #endregion

        #region MemDB and model

        /// <summary>
        /// The in-memory table of this name (PHONEBOOK, PB_GROUP, GROUP_MEMBERS, CALENDAR_EVENT, TASK, MEMOS),
        /// loaded from its XML file on first use; null for another name.
        /// </summary>
        public MemDBTable GetMemDBTable(string tableName)
        {
            string table = PhoneSchema.Normalize(tableName);
            if (table == null || _connection == null)
            {
                return null;
            }

            lock (_sync)
            {
                MemDBTable memTable;
                if (!_memTables.TryGetValue(table, out memTable))
                {
                    memTable = MemDBTable.LoadFromXmlFile(table, GetMemDBFilePath(_connection, table), ColumnListOf(table));
                    _memTables[table] = memTable;
                }

                return memTable;
            }
        }

        public string GetModelDBProperty(string key)
        {
            return _connection == null || _connection.Parent == null ? null : _connection.Parent.GetModelDBProperty(key);
        }

        private void SaveMemDBTables()
        {
            foreach (MemDBTable memTable in _memTables.Values)
            {
                memTable.SaveToXmlFile();
            }
        }

        /// <summary>Saves the MemDB tables this agent loaded.</summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                try
                {
                    SaveMemDBTables();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("[phone] saving the MemDB tables failed: " + e);
                }
            }

            GC.SuppressFinalize(this);
        }

        #endregion

        #region Database helpers

        private string ColumnListOf(string table)
        {
            string key = PhoneSchema.CreateTableKey(table);
            string columns = key == null ? null : GetModelDBProperty(key);
            return string.IsNullOrEmpty(columns) ? PhoneSchema.ColumnsOf(table) : columns;
        }

        private bool HasColumn(string table, string column)
        {
            HashSet<string> columns;
            return _tableColumns.TryGetValue(table, out columns) && columns.Contains(column);
        }

        private static bool IsIdOrSuid(string name)
        {
            return string.Equals(name, "ID", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "SUID", StringComparison.OrdinalIgnoreCase);
        }

        private OleDbConnection OpenDatabase()
        {
            OleDbConnection db = new OleDbConnection(ConnectionString);
            db.Open();
            return db;
        }

        /// <summary>The next SUID: one more than every SUID given so far and every SUID in this store's tables.</summary>
        private long NextSuid(OleDbConnection db)
        {
            long max = ToLong(Scalar(db, "SELECT MAX([LAST_SUID]) FROM [" + SequenceTable + "]"));

            foreach (string table in _ownTables)
            {
                max = Math.Max(max, ToLong(Scalar(db, "SELECT MAX([SUID]) FROM [" + table + "]")));

                MemDBTable memTable;
                if (_memTables.TryGetValue(table, out memTable))
                {
                    foreach (MemDBRecord record in memTable.Records)
                    {
                        ulong suid;
                        if (MemDBTable.TryGetUInt64(record.GetField("SUID"), out suid) && (long)suid > max)
                        {
                            max = (long)suid;
                        }
                    }
                }
            }

            long next = max + 1;
            Execute(db, "UPDATE [" + SequenceTable + "] SET [LAST_SUID] = ?", next);
            return next;
        }

        private static long ToLong(object value)
        {
            ulong result;
            return MemDBTable.TryGetUInt64(value, out result) ? (long)result : 0;
        }

        private static int Execute(OleDbConnection db, string sql, params object[] parameters)
        {
            using (OleDbCommand command = new OleDbCommand(sql, db))
            {
                foreach (object parameter in parameters)
                {
                    command.Parameters.AddWithValue("@p" + command.Parameters.Count, parameter);
                }

                return command.ExecuteNonQuery();
            }
        }

        private static object Scalar(OleDbConnection db, string sql)
        {
            using (OleDbCommand command = new OleDbCommand(sql, db))
            {
                object value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private static PlatformType PlatformOf(IDeviceConnection connection)
        {
            PhoneModel model = connection == null ? null : connection.Parent as PhoneModel;
            return model == null ? PlatformType.DOMESTIC : model.PlatformType;
        }

        #endregion
    }
}
