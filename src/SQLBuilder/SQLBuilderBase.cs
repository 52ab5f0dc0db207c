/*
 * Converts phonebook, group, group-member, calendar and memo items between a device's mirror
 * database and in-memory item objects. Initialize must run first. It stores the device connection
 * and reads the CALENDAR_EVENT create-table text, which the calendar memory-database path later
 * turns into a column-to-type map. InsertData and UpdateData pick a path from the runtime type of
 * the item. Phonebook data goes through PhonebookDBHandler instances that are created on first use
 * and kept in fields. Calendar items go either to a memory-database table or to abstract methods
 * that subclasses supply, and memos are written as SQL text over OleDb. The Get methods work the
 * other way, reading an OleDbDataReader row or a MemDBRecord column by column into a new item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.OleDb;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Interface.Device;
using System.Text.RegularExpressions;


namespace Evvinor.Plugin.SyncProviderLib.SQLBuilder
{
    /// <summary>
    /// Subclasses supply the OleDb appointment insert and update. This base holds the type
    /// dispatch, the calendar memory-database writer, the readers and the SQL string helpers that
    /// those subclasses can share.
    /// </summary>
    public abstract class SQLBuilderBase
    {
        /// <summary>
        /// Set by Initialize. The memo branches of InsertData and UpdateData read its Parent to get
        /// the "Memo" device profile, so Initialize has to run before a memo is inserted or
        /// updated.
        /// </summary>
        protected IDeviceConnection _deviceConnection = null;
        /// <summary>
        /// Created on the first phonebook insert or update and reused after that. Each call rebinds
        /// it with SetDbConnection, so the connection it was built with is replaced by the
        /// connection of the current call.
        /// </summary>
        private PhonebookDBHandler _phonebookDbHandler = null;
        /// <summary>
        /// Group handler for the "PB_GROUP" table. It is created lazily and rebound to the current
        /// connection on every call, in the same way as the phonebook handler.
        /// </summary>
        private PhonebookDBHandler _groupDbHandler = null;
        /// <summary>
        /// Handler for the "GROUP_MEMBERS" table. It is used only by InsertData, and UpdateData has
        /// no group-member branch.
        /// </summary>
        private PhonebookDBHandler _matchDbHandler = null;
        /// <summary>
        /// Raw create-table text for CALENDAR_EVENT, stored by Initialize. GetModelDB_SchemaTable
        /// splits it into column/type pairs each time a calendar item takes the memory-database
        /// path.
        /// </summary>
        private string CalendarTable;


        /// <summary>
        /// Hook for the OleDb calendar insert without a SUID. No call in this class uses this
        /// two-argument form.
        /// </summary>
        protected abstract int InsertAppointment(OleDbConnection conn, CalendarItem c);
        /// <summary>
        /// OleDb calendar insert that InsertData uses when the memory-database path is not taken.
        /// sSuid is passed through unchanged.
        /// </summary>
        protected abstract int InsertAppointment(OleDbConnection conn, CalendarItem c, string sSuid);
        /// <summary>
        /// OleDb calendar update that UpdateData uses when the memory-database path is not taken.
        /// Uri is passed through as received.
        /// </summary>
        protected abstract int UpdateAppointment(OleDbConnection conn, CalendarItem c, string Uri);

        /// <summary>
        /// Builds two parallel lists where Fields[i] names the column for Values[i]. Items whose
        /// CalendarType is not CALENDAR add nothing. Optional text fields are added only when
        /// non-empty, and dates only when they are not DateTime.MinValue. The numeric counters and
        /// ISALLDAY are always added. The method also changes the caller's item: an "OnTime" alarm
        /// resets AlarmMinutes.
        /// </summary>
        private void makeFieldValueForMemDB(CalendarItem Item, ref List<string> Fields, ref List<string> Values)
        {
            if (Item.CalendarType == CalendarEnumType.CALENDAR)
            {
                Fields.Add("TYPE");
                Values.Add(Item.Type);

                Fields.Add("SUBJECT");
                Values.Add(Item.Subject);

                Fields.Add("START_DATE");
                // Dates are written as "yyyy-MM-dd HH:mm:ss" so that makeFieldValueFromDictionary
                // can DateTime.Parse them back for DATETIME columns. Fractional seconds are
                // dropped.
                Values.Add(Item.StartTime.ToString("yyyy-MM-dd HH:mm:ss"));

                Fields.Add("END_DATE");
                Values.Add(Item.EndTime.ToString("yyyy-MM-dd HH:mm:ss"));

                // One DateType value fills both the start and end type columns, upper-cased, so a
                // value of "day" is stored as "DAY" in both.
                if (Item.DateType != null && Item.DateType.Length > 0)
                {
                    Fields.Add("START_DATE_TYPE");
                    Values.Add(Item.DateType.ToUpper());

                    Fields.Add("END_DATE_TYPE");
                    Values.Add(Item.DateType.ToUpper());
                }

                if (Item.Detail != null && Item.Detail.Length > 0)
                {
                    Fields.Add("DETAIL");
                    Values.Add(Item.Detail);
                }
                if (Item.Location != null && Item.Location.Length > 0)
                {
                    Fields.Add("LOCATION");
                    Values.Add(Item.Location);
                }
                if (Item.AlarmType != null && Item.AlarmType.Length > 0)
                {
                    Fields.Add("ALARM_TYPE");
                    // An "OnTime" alarm is stored with type "Minute" and AlarmMinutes forced to 0,
                    // so ALARM_VALUE below becomes "0". The assignment changes the item passed in,
                    // not a copy.
                    if (Item.AlarmType == "OnTime")
                    {
                        Values.Add("Minute");
                        Item.AlarmMinutes = 0;
                    }
                    else
                        Values.Add(Item.AlarmType);
                }
                // ALARM_VALUE is added even when no ALARM_TYPE was added, so a record with no
                // alarm type still carries the current AlarmMinutes.
                Fields.Add("ALARM_VALUE");
                Values.Add(Item.AlarmMinutes.ToString());

                if (Item.RecurrenceType != null && Item.RecurrenceType.Length > 0)
                {
                    Fields.Add("RECURRENCE_TYPE");
                    Values.Add(Item.RecurrenceType);
                }
                Fields.Add("RECURRENCE_EVERY");
                Values.Add(Item.RecurrenceEvery.ToString());

                Fields.Add("RECURRENCE_FLAG");//RECURRENCE_WORK_DAY
                Values.Add(Item.RecurrenceFlag.ToString());

                if (Item.RecurrenceExpireType != null && Item.RecurrenceExpireType.Length > 0)
                {
                    Fields.Add("RECURRENCE_EXPIRE_TYPE");
                    Values.Add(Item.RecurrenceExpireType);
                }
                Fields.Add("RECURRENCE_EXPIRE_VALUE");
                Values.Add(Item.RecurrenceExpireValue.ToString());

                // An expire date of DateTime.MinValue means "not set", so the column is left out
                // and the table keeps whatever it already holds or its default.
                if (Item.RecurrenceExpireDate != DateTime.MinValue)
                {
                    Fields.Add("RECURRENCE_EXPIRE_DATE");
                    Values.Add(Item.RecurrenceExpireDate.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                if (Item.DoneState != null && Item.DoneState.Length > 0)
                {
                    Fields.Add("DONE_STATE");
                    Values.Add(Item.DoneState);
                }

                Fields.Add("ISALLDAY");
                // bool.ToString gives "True" or "False". The readers use bool.TryParse, which
                // accepts both regardless of case, so the flag round-trips.
                Values.Add(Item.IsAllDay.ToString());

                if (Item.AlarmTargetDate != DateTime.MinValue)
                {
                    Fields.Add("ALARM_TARGET_DATE");
                    Values.Add(Item.AlarmTargetDate.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                Fields.Add("ALARM_BEFORETARGET_VALUE");
                Values.Add(Item.AlarmBeforeTargetValue.ToString());

                if (Item.AlarmBeforeTargetTime != DateTime.MinValue)
                {
                    Fields.Add("ALARM_BEFORETARGET_TIME");
                    Values.Add(Item.AlarmBeforeTargetTime.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                if (Item.SyncAccountName != null && Item.SyncAccountName.Length > 0)
                {
                    Fields.Add("ACCOUNT");
                    Values.Add(Item.SyncAccountName);
                }
                // UID, EXTYPE and EXDATE are written only when
                // QueryHelper.IsSupportExceptionRecurrence is set. Without it, exception data is
                // never sent to the table.
                if (QueryHelper.IsSupportExceptionRecurrence)
                {
                    if (Item.UID != null && Item.UID.Length > 0)
                    {
                        Fields.Add("UID");
                        Values.Add(Item.UID);
                    }

                    if (Item.ExType != RecurrenceExcptionType.NONE)
                    {
                        Fields.Add("EXTYPE");
                        // EXTYPE is stored as the text of the enum's integer value. The readers
                        // map back only "1" and "2", and anything else becomes NONE.
                        Values.Add(((int)(Item.ExType)).ToString());
                    }

                    if (Item.ExDate != DateTime.MinValue)
                    {
                        Fields.Add("EXDATE");
                        Values.Add(Item.ExDate.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
            }

        }

        /// <summary>
        /// Converts each string in Values to the CLR type that the schema declares for its column,
        /// and appends the results to CalendarTable_Fields_Type_Value in the same order as Fields.
        /// Types are matched by substring of the upper-cased schema type. INTEGER goes through
        /// int.Parse, VCHAR, MEMO and VARCHAR stay strings, and DATETIME goes through
        /// DateTime.Parse. A parse failure throws. InsertData catches it and returns -1, but
        /// UpdateData lets it reach its own caller.
        /// </summary>
        private void makeFieldValueFromDictionary(List<string> Fields, List<string> Values, Dictionary<string, string> CalendarTable_Dic, ref List<object> CalendarTable_Fields_Type_Value)
        {
            for (int i = 0; i < Fields.Count; i++)
            {
                // Snapshot of the list length. The check after the inner loop compares against it
                // to tell whether this field received a typed value.
                int count = CalendarTable_Fields_Type_Value.Count;
                foreach (KeyValuePair<string, string> CalendarTable_pair in CalendarTable_Dic)
                {
                    if (CalendarTable_pair.Key == Fields[i])
                    {
                        string Table_value = CalendarTable_pair.Value.ToUpper();

                        // Contains rather than equality lets a sized type such as "VARCHAR(255)",
                        // which stays one token after splitting, still match its base type. A
                        // field named ALARM_VALUE declared INTEGER with value "15" is added as the
                        // int 15.
                        if (Table_value.Contains("INTEGER"))
                        {
                            CalendarTable_Fields_Type_Value.Add(int.Parse(Values[i]));
                            break;
                        }
                        else if (Table_value.Contains("VCHAR") || Table_value.Contains("MEMO") || Table_value.Contains("VARCHAR"))
                        {
                            CalendarTable_Fields_Type_Value.Add(Values[i].ToString());
                            break;
                        }
                        else if (Table_value.Contains("DATETIME"))
                        {
                            CalendarTable_Fields_Type_Value.Add(DateTime.Parse(Values[i]));
                            break;
                        }
                        // A column that matched but has none of the listed types adds nothing
                        // here. It falls through to the text fallback below.
                        break;
                    }

                }
                // a field the schema does not type keeps its text, so the values stay paired with their fields
                if (CalendarTable_Fields_Type_Value.Count == count)
                {
                    CalendarTable_Fields_Type_Value.Add(Values[i]);
                }
            }



        }

        /// <summary>
        /// Writes one calendar item to the "CALENDAR_EVENT" memory-database table and returns the
        /// record's LUID. Status 1 inserts and status 2 updates the record with id item.RecordID.
        /// Any other status builds a record but stores nothing. The method returns -1 only when the
        /// table is absent, and exceptions from parsing or from the table propagate.
        /// </summary>
        private int CreateMemDBSingleData(CalendarItem item, Dictionary<string, string> CalendarTable_Dic, int status, DeviceDataProvider dataProvider, string sSuid)
        {
            List<string> Fields = new List<string>();
            List<string> Values = new List<string>();
            List<object> TableType_Value = new List<object>();
            Fields.Clear();
            Values.Clear();
            int u_luid;
            TableType_Value.Clear();
            // Field lists must be built before typing, because makeFieldValueFromDictionary pairs
            // Values with Fields by index.
            makeFieldValueForMemDB(item, ref Fields, ref Values);
            makeFieldValueFromDictionary(Fields, Values, CalendarTable_Dic, ref TableType_Value);
            MemDBTable table = dataProvider.GetMemDBTable("CALENDAR_EVENT");
            // A missing table is reported as -1, the same value InsertData uses for failure.
            if (table == null) return -1;
            ulong u_id = 0;
            // For an update, RecordID identifies the existing record. An insert passes 0.
            if (status == 2)
                u_id = (ulong)item.RecordID;
            MemDBRecord Record = table.NewRecord(u_id, Fields, TableType_Value);
            // On insert, a numeric sSuid is written to the SUID field. TryParse sets isuid to 0 on
            // failure, so "abc" writes SUID 0, while an empty sSuid or the literal "-1" writes
            // nothing.
            if (status == 1)
            {
                int isuid = -1;
                if (!string.IsNullOrEmpty(sSuid))
                {
                    Int32.TryParse(sSuid, out isuid);

                    if (isuid != -1)
                    {
                        Record.SetField("SUID", isuid);
                    }
                }
            }
            switch (status)
            {
                case 1:
                    table.InsertRecord(Record);
                    break;
                case 2:
                    table.UpdateRecord(Record);
                    break;
            }
            // The LUID is read after the insert or update and narrowed to int for the caller's
            // return value.
            u_luid = (int)Record.LUID;
            return u_luid;
        }

        /// <summary>
        /// Turns CalendarTable into column-name to type pairs. CR, LF, tab and comma become spaces,
        /// the text is split on spaces with empty entries dropped, and tokens are taken two at a
        /// time. For example "ID INTEGER,\r\nSUBJECT VARCHAR" gives tokens ID, INTEGER, SUBJECT,
        /// VARCHAR and so {ID: INTEGER, SUBJECT: VARCHAR}. The text must consist only of name/type
        /// word pairs. A repeated name makes Dictionary.Add throw, and an odd token count indexes
        /// past the array. The method always returns true.
        /// </summary>
        private bool GetModelDB_SchemaTable(Dictionary<string, string> CalendarTable_Dic)
        {
            string temp = Regex.Replace(CalendarTable, "[\\r\\n\\t,]", " ");
            string[] strArrTmp;
            string[] arrSeperator = new string[] { " " };//分割字符串  
            strArrTmp = temp.Split(arrSeperator, StringSplitOptions.RemoveEmptyEntries);

            // The step of 2 keeps the loop on column names. Each name's type is the following
            // token.
            for (int i = 0; i < strArrTmp.Length; i = i + 2)
            {
                //add
                CalendarTable_Dic.Add(strArrTmp[i], strArrTmp[i + 1]);
            }
            return true;
        }

        /// <summary>
        /// Stores the device connection and reads the calendar create-table text from the model
        /// properties of the connection's Parent. It always returns true. Calendar memory-database
        /// writes depend on CalendarTable being set here.
        /// </summary>
        public bool Initialize(Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement.IDeviceConnection deviceConnection)
        {
            _deviceConnection = deviceConnection;
            string CardTable =_deviceConnection.Parent.GetModelDBProperty("PhoneBook.schema.PHONEBOOK.createTable");
            CalendarTable =
                _deviceConnection.Parent.GetModelDBProperty("Schedule.schema.CALENDAR_EVENT.createTable");
            return true;
        }

        //sSuid sms need set suid insert to DB
        public int InsertData(OleDbConnection conn, object data, DeviceDataProvider dataProvider, string sSuid)
        {
            // Chooses a writer from the runtime type of data. Phonebook, group and group-member
            // items return the handler's result. A calendar item returns a LUID from the
            // memory-database path or the subclass's InsertAppointment result. A memo returns 1
            // after its SQL runs. Unknown types return -1. Any exception is logged through
            // DebugPrint and also returns -1.
            try
            {
                // Read on every call. Only the exact lowercase string "true" selects the
                // memory-database path for calendar items.
                string NewSyncVersion = dataProvider.GetModelDBProperty("UseMemDBEx");

                if (data is PhonebookItem)
                {
                    if (_phonebookDbHandler == null)
                    {
                        // The handler is built with the connection of the first call.
                        // SetDbConnection on the next line rebinds it to the current conn, so a
                        // reused handler never keeps a previous call's connection.
                        _phonebookDbHandler = new PhonebookDBHandler("PHONEBOOK", dataProvider, conn);
                    }
                    _phonebookDbHandler.SetDbConnection(conn);
                    return _phonebookDbHandler.CreateItemToMirrorDB((PhonebookItem)data, sSuid);
                }
                else if (data is PhoneBookGroupItem)
                {
                    if (_groupDbHandler == null)
                    {
                        _groupDbHandler = new PhonebookDBHandler("PB_GROUP", dataProvider, conn);
                    }
                    _groupDbHandler.SetDbConnection(conn);
                    return _groupDbHandler.CreateGroupToMirrorDB((PhoneBookGroupItem)data);
                }
                else if (data is GroupMacthItem)
                {
                    if (_matchDbHandler == null)
                    {
                        _matchDbHandler = new PhonebookDBHandler("GROUP_MEMBERS", dataProvider, conn);
                    }
                    _matchDbHandler.SetDbConnection(conn);
                    return _matchDbHandler.CreateGroupMembersToMirrorDB((GroupMacthItem)data);
                }
                else if (data is CalendarItem)
                {
                    // Both conditions must hold: the model property is "true" and the item is a
                    // plain CALENDAR entry. Other calendar types, such as TASK, always go through
                    // InsertAppointment.
                    if ((NewSyncVersion == "true") &&
                        ((data as CalendarItem).CalendarType == Evvinor.Common.DeviceServiceLib.DeviceDataService.Data.CalendarEnumType.CALENDAR))
                    {
                        // The schema map is rebuilt from CalendarTable on every calendar insert,
                        // so it always matches the text that Initialize read.
                        Dictionary<string, string> CalendarTable_Dic = new Dictionary<string, string>();
                        GetModelDB_SchemaTable(CalendarTable_Dic);
                        return CreateMemDBSingleData((CalendarItem)data, CalendarTable_Dic,
                                                 1, dataProvider,sSuid);
                    }
                    else
                        return InsertAppointment(conn, (CalendarItem)data, sSuid);
                }
                else if (data is MemoItem)
                {
                    // supportAndroidId is true only when the "Memo" profile returns field info for
                    // id 1048580. That flag, together with the connection from dataProvider,
                    // decides the SQL that CreateMemoQuery builds.
                    IDeviceProfile memoProfile = _deviceConnection.Parent.GetDeviceProfile("Memo");
                    DataFieldInfo dummyField = memoProfile.GetFieldInfo(1048580);
                    bool supportAndroidId = false;
                    if (dummyField != null)
                        supportAndroidId = true;
                    string memo_query = MemoItem.CreateMemoQuery((MemoItem)data, supportAndroidId, dataProvider.DeviceConnection, default(TwoPhoneMode));
                    OleDbCommand command = new OleDbCommand(memo_query, conn);
                    // The affected-row count from ExecuteNonQuery is not checked, so a memo insert
                    // that runs without throwing returns 1.
                    command.ExecuteNonQuery();
                    return 1;
                }

                return -1;
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Same dispatch as InsertData, with Uri identifying the stored record. There is no
        /// try/catch, so exceptions reach the caller. Phonebook returns 1 or 0 from the handler's
        /// bool, and a group update always returns 1. GroupMacthItem has no branch here and falls
        /// through to -1, as do unknown types.
        /// </summary>
        public int UpdateData(OleDbConnection conn, object data, string Uri, DeviceDataProvider dataProvider)
        {
            string NewSyncVersion = dataProvider.GetModelDBProperty("UseMemDBEx");

            if (data is PhonebookItem)
            {
                if (_phonebookDbHandler == null)
                {
                    _phonebookDbHandler = new PhonebookDBHandler("PHONEBOOK", dataProvider, conn);
                }
                _phonebookDbHandler.SetDbConnection(conn);
                // The handler's bool result is turned into the int convention used here: 1 for
                // success, 0 for failure.
                if (_phonebookDbHandler.UpdateItemToMirrorDB((PhonebookItem)data, Uri))
                    return 1;
                else
                    return 0;
            }
            else if (data is PhoneBookGroupItem)
            {
                if (_groupDbHandler == null)
                {
                    _groupDbHandler = new PhonebookDBHandler("PB_GROUP", dataProvider, conn);
                }
                _groupDbHandler.SetDbConnection(conn);
                _groupDbHandler.UpdateGroupToMirrorDB((PhoneBookGroupItem)data);
                return 1;
            }

            else if (data is CalendarItem)
            {
                // The calendar update uses the same memory-database condition as the insert.
                // Status 2 makes CreateMemDBSingleData call UpdateRecord with item.RecordID, and
                // the empty sSuid leaves SUID untouched.
                if ((NewSyncVersion == "true") &&
                        ((data as CalendarItem).CalendarType == Evvinor.Common.DeviceServiceLib.DeviceDataService.Data.CalendarEnumType.CALENDAR))
                {
                    Dictionary<string, string> CalendarTable_Dic = new Dictionary<string, string>();
                    GetModelDB_SchemaTable(CalendarTable_Dic);
                    return CreateMemDBSingleData((CalendarItem)data, CalendarTable_Dic,
                                                 2, dataProvider,"");
                }
                else
                    return UpdateAppointment(conn, (CalendarItem)data, Uri);
            }
            else if (data is MemoItem)
            {
                IDeviceProfile memoProfile = _deviceConnection.Parent.GetDeviceProfile("Memo");
                // The same field-id check as the insert decides supportAndroidId. UpdateMemo
                // receives it as SupportCreateTime, which controls whether CREATE_DATE is written.
                DataFieldInfo dummyField = memoProfile.GetFieldInfo(1048580);
                bool supportAndroidId = false;
                if (dummyField != null)
                    supportAndroidId = true;
                // Uri is passed on as the SUID text. UpdateMemo parses it as a long for its WHERE
                // clause.
                return UpdateMemo(conn, (MemoItem)data, Uri, supportAndroidId);
            }
            return -1;
        }

        /// <summary>
        /// Reads a memo from a reader row using only the DETAIL and CREATE_DATE columns.
        /// SupportCreateDate becomes true whenever a CREATE_DATE column is present, even if it is
        /// empty. A NULL column arrives as DBNull, whose ToString is empty, so value is "" rather
        /// than null.
        /// </summary>
        public MemoItem GetMemoItem(OleDbDataReader reader)
        {
            MemoItem item = new MemoItem();
            item.SupportCreateDate = false;
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string value = reader.GetValue(i) != null ? reader.GetValue(i).ToString() : null;
                switch (reader.GetName(i))
                {
                    case "DETAIL": item.Content = value; break;
                    case "CREATE_DATE": item.CreateDate = value; item.SupportCreateDate = true; break;
                }
            }
            item.MemoType = MemoEnumType.MEMO;
            return item;
        }

        /// <summary>
        /// Applies one named column value to the matching CalendarItem property, and ignores column
        /// names it does not know. Integers that fail to parse become 0 and dates that fail become
        /// DateTime.MinValue. Its caller skips empty values, so value is non-empty here. calType
        /// matters only for PRIORITY, where tasks and other types use different encodings.
        /// </summary>
        private static void GetCalendarFromMirrorDB(CalendarItem item, string value, string sFieldName, CalendarEnumType calType)
        {
            var fieldName = sFieldName;
            if (fieldName != null)
            {
                switch (fieldName)
                {
                    case "ID":
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.RecordID = intValue;
                            else
                                item.RecordID = 0;
                        }
                        break;
                    case "SUID":
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.SUID = intValue;
                            else
                                item.SUID = 0;
                        }
                        break;
                    case "TYPE":
                        item.Type = value;
                        break;
                    case "SUBJECT":
                        item.Subject = value;
                        break;
                    case "DETAIL":
                        item.Detail = value;
                        break;
                    case "LOCATION":
                        item.Location = value;
                        break;
                    case "START_DATE":
                        {
                            DateTime dateTime;
                            if (DateTime.TryParse(value, out dateTime))
                                item.StartTime = dateTime;
                            else
                                item.StartTime = DateTime.MinValue;
                        }
                        break;
                    case "END_DATE":
                        {
                            DateTime dateTime;
                            if (DateTime.TryParse(value, out dateTime))
                                item.EndTime = dateTime;
                            else
                                item.EndTime = DateTime.MinValue;
                        }
                        break;
                    case "ALARM_TYPE":
                        item.AlarmType = value;
                        break;
                    case "ALARM_VALUE":
                        if (value.Length > 0)
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.AlarmMinutes = intValue;
                            else
                                item.AlarmMinutes = 0;
                        }
                        break;
                    // Both ALARM_TIME and ALARM_TARGET_DATE set AlarmTargetDate. If a record
                    // carries both, whichever appears later in the field order wins.
                    case "ALARM_TIME":
                        {
                            if (value != null && value.Length > 0)
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.AlarmTargetDate = dateTime;
                                else
                                    item.AlarmTargetDate = DateTime.MinValue;
                            }
                            else
                                item.AlarmTargetDate = DateTime.MinValue;
                            break;
                        }
                    case "RECURRENCE_TYPE":
                        item.RecurrenceType = value;
                        break;
                    case "RECURRENCE_EVERY":
                        if (value.Length > 0)
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.RecurrenceEvery = intValue;
                            else
                                item.RecurrenceEvery = 0;
                        }
                        break;
                    case "RECURRENCE_FLAG":
                        if (value.Length > 0)
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.RecurrenceFlag = intValue;
                            else
                                item.RecurrenceFlag = 0;
                        }
                        break;
                    // Expire type "2" fixes RecurrenceExpireDate to a far-future constant.
                    // Together with the RECURRENCE_EXPIRE_DATE case, the result does not depend on
                    // column order. If the type comes first, the date column is skipped. If the
                    // date comes first, the type case overwrites it.
                    case "RECURRENCE_EXPIRE_TYPE":
                        item.RecurrenceExpireType = value;
                        if (item.RecurrenceExpireType == "2")
                            item.RecurrenceExpireDate = new DateTime(2099, 12, 31);
                        break;
                    case "RECURRENCE_EXPIRE_VALUE":
                        if (value.Length > 0)
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.RecurrenceExpireValue = intValue;
                            else
                                item.RecurrenceExpireValue = 0;
                        }
                        break;
                    case "RECURRENCE_EXPIRE_DATE":
                        {
                            if (item.RecurrenceExpireType != "2")// for infinity only
                            {
                                if (value != null && value.Length > 0)
                                {
                                    DateTime dateTime;
                                    if (DateTime.TryParse(value, out dateTime))
                                        item.RecurrenceExpireDate = dateTime;
                                    else
                                        item.RecurrenceExpireDate = DateTime.MinValue;
                                }
                                else
                                    item.RecurrenceExpireDate = DateTime.MinValue;
                            }
                            break;
                        }
                    // Tasks store priority as text and match HIGH, LOW or NORMAL regardless of
                    // case, the form GetPriority writes. Other types store "1" for normal and "2"
                    // for high, matching GetPrioritySchedule. Any other value becomes
                    // PRIORITY_UNDEFINED.
                    case "PRIORITY":
                        if (calType == CalendarEnumType.TASK)
                        {
                            if (value == null)
                                item.PriorityType = PriorityEnumType.PRIORITY_NORMAL;
                            else
                            {
                                switch (value.ToUpper())
                                {
                                    case "HIGH":
                                        item.PriorityType = PriorityEnumType.PRIORITY_HIGH;
                                        break;
                                    case "LOW":
                                        item.PriorityType = PriorityEnumType.PRIORITY_LOW;
                                        break;
                                    case "NORMAL":
                                        item.PriorityType = PriorityEnumType.PRIORITY_NORMAL;
                                        break;
                                    default:
                                        item.PriorityType = PriorityEnumType.PRIORITY_UNDEFINED;
                                        break;
                                }
                            }
                        }
                        else
                        {
                            if (value == "1")
                                item.PriorityType = PriorityEnumType.PRIORITY_NORMAL;
                            else if (value == "2")
                                item.PriorityType = PriorityEnumType.PRIORITY_HIGH;
                            else
                                item.PriorityType = PriorityEnumType.PRIORITY_UNDEFINED;
                        }

                        break;
                    case "DONE_STATE":
                        item.DoneState = value;
                        break;
                    // bool.TryParse accepts "True" or "False" regardless of case, so the flag
                    // written by makeFieldValueForMemDB round-trips. A value such as "1" fails and
                    // sets IsAllDay to false.
                    case "ISALLDAY":
                        if (value.Length > 0)
                        {
                            bool boolValue;
                            if (bool.TryParse(value, out boolValue))
                                item.IsAllDay = boolValue;
                            else
                                item.IsAllDay = false;
                        }
                        break;
                    case "ALARM_TARGET_DATE":
                        {
                            if (value != null && value.Length > 0)
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.AlarmTargetDate = dateTime;
                                else
                                    item.AlarmTargetDate = DateTime.MinValue;
                            }
                            else
                                item.AlarmTargetDate = DateTime.MinValue;
                            break;
                        }
                    case "ALARM_BEFORETARGET_VALUE":
                        if (value != null && value.Length > 0)
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.AlarmBeforeTargetValue = intValue;
                            else
                                item.AlarmBeforeTargetValue = 0;
                        }
                        break;
                    case "ALARM_BEFORETARGET_TIME":
                        {
                            if (value != null && value.Length > 0)
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.AlarmBeforeTargetTime = dateTime;
                                else
                                    item.AlarmBeforeTargetTime = DateTime.MinValue;
                            }
                            else
                                item.AlarmBeforeTargetTime = DateTime.MinValue;
                            break;
                        }
                    case "RECURRENCE_EVERY_DATE":
                        {
                            if (value != null && value.Length > 0)
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.RecurrenceEveryDate = dateTime;
                                else
                                    item.RecurrenceEveryDate = DateTime.MinValue;
                            }
                            else
                                item.RecurrenceEveryDate = DateTime.MinValue;
                            break;
                        }
                    case "CATEGORIES":
                        item.CategoryNames = value.ToString();
                        break;
                    case "SENSITIVITY":
                        item.Sensitivity = value.ToString();
                        break;
                    case "STATUS":
                        item.Status = value.ToString();
                        break;
                    // A single LAST_MODIFIED column fills both SavedTime and LastModificationTime,
                    // so the two always agree after a read.
                    case "LAST_MODIFIED":
                        {
                            DateTime dateTime;
                            if (DateTime.TryParse(value, out dateTime))
                                item.SavedTime = dateTime;
                            else
                                item.SavedTime = DateTime.MinValue;
                            item.LastModificationTime = item.SavedTime;
                        }
                        break;
                    case "ICON_TYPE":
                        item.IconType = value != null ? value.ToString() : "";
                        break;
                    case "UID":
                        item.UID = value != null ? value.ToString() : "";
                        break;
                    // The values "1" and "2" are the EXTYPE text forms recognised here, and every
                    // other value resets ExType to NONE.
                    case "EXTYPE":
                        if (value == "1")
                            item.ExType = RecurrenceExcptionType.EXTYPE_CANCELED;
                        else if (value == "2")
                            item.ExType = RecurrenceExcptionType.EXTYPE_RESCHEDULED;
                        else
                            item.ExType = RecurrenceExcptionType.NONE;
                        break;
                    case "EXDATE":
                        {
                            if (value != null && value.Length > 0)
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.ExDate = dateTime;
                                else
                                    item.ExDate = DateTime.MinValue;
                            }
                            else
                                item.ExDate = DateTime.MinValue;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Builds a calendar item from a memory-database record. DateTime fields are formatted to
        /// "yyyy-MM-dd HH:mm:ss" and other fields go through ToString. Each non-empty value is then
        /// handed to GetCalendarFromMirrorDB. Empty values are skipped, so those properties keep
        /// their defaults. A null record yields an item with only CalendarType set.
        /// </summary>
        public CalendarItem GetCalendarItem(MemDBRecord record, CalendarEnumType calType)
        {
            CalendarItem item = new CalendarItem();

            if(record != null)
            {                
                foreach (KeyValuePair<string, object> pair in record.Fields)
                {
                    string value = "";
                    if (pair.Value is DateTime)
                    {
                        // Formatting dates to text lets the string-based GetCalendarFromMirrorDB
                        // handle every field the same way. DateTime.TryParse reads the value back,
                        // without its fractional seconds.
                        value = ((DateTime)pair.Value).ToString("yyyy-MM-dd HH:mm:ss");

                    }
                    else if (pair.Value == null)
                    {
                        value = string.Empty;
                    }
                    else
                    {
                        value = pair.Value.ToString();
                    }

                    if (!string.IsNullOrEmpty(value))
                    {
                        string sFieldName = pair.Key;
                        GetCalendarFromMirrorDB(item, value, sFieldName, calType);
                    }
                }
            }

            // CalendarType is set from the argument rather than from any record field, so the
            // caller decides whether the item is read as a calendar entry or a task.
            item.CalendarType = calType;
            return item;
        }

        /// <summary>
        /// Reader-based counterpart of the record reader, with the column mapping written inline.
        /// Unlike the record path, it also processes empty values. An empty START_DATE or END_DATE
        /// gets a far-future sentinel instead of MinValue, and an unnamed column feeds IconType.
        /// Numeric cases guarded by value.Length leave the property at its default when the column
        /// is empty.
        /// </summary>
        public CalendarItem GetCalendarItem(OleDbDataReader reader, CalendarEnumType calType)
        {
            CalendarItem item = new CalendarItem();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string value = "";
                // A NULL column arrives as DBNull, not null. DBNull.ToString returns "", so value
                // ends up empty through the last branch.
                if (reader.GetValue(i) is DateTime)
                {
                    value = ((DateTime)reader.GetValue(i)).ToString("yyyy-MM-dd HH:mm:ss");

                }
                else if (reader.GetValue(i) == null)
                {
                    value = string.Empty;
                }
                else
                {
                    value = reader.GetValue(i).ToString();
                }

                switch (reader.GetName(i))
                {
                    case "ID":
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.RecordID = intValue;
                            else
                                item.RecordID = 0;
                        }
                        break;
                    case "SUID":
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.SUID = intValue;
                            else
                                item.SUID = 0;
                        }
                        break;
                    case "TYPE":
                        item.Type = value;
                        break;
                    case "SUBJECT":
                        item.Subject = value;
                        break;
                    case "DETAIL":
                        item.Detail = value;
                        break;
                    case "LOCATION":
                        item.Location = value;
                        break;
                    case "START_DATE":
                        {
                            //task "START_DATE" may be empty in case user only set due date
                            if (value == null || value.Length <= 0)
                                item.StartTime = new DateTime(4501, 1, 1);
                            else
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.StartTime = dateTime;
                                else
                                    item.StartTime = DateTime.MinValue;
                            }
                        }
                        break;
                    case "END_DATE":
                        {
                            // An empty END_DATE gets the same far-future sentinel as START_DATE.
                            // An unparsable non-empty value still becomes DateTime.MinValue, so
                            // the two cases stay distinguishable.
                            if (value == null || value.Length <= 0)
                                item.EndTime = new DateTime(4501, 1, 1);
                            else
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.EndTime = dateTime;
                                else
                                    item.EndTime = DateTime.MinValue;
                            }
                        }
                        break;
                    case "ALARM_TYPE":
                        item.AlarmType = value;
                        break;
                    case "ALARM_VALUE":
                        if (value.Length > 0)
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.AlarmMinutes = intValue;
                            else
                                item.AlarmMinutes = 0;
                        }
                        break;
                    case "ALARM_TIME":
                        {
                            if (value != null && value.Length > 0)
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.AlarmTargetDate = dateTime;
                                else
                                    item.AlarmTargetDate = DateTime.MinValue;
                            }
                            else
                                item.AlarmTargetDate = DateTime.MinValue;
                            break;
                        }
                    case "RECURRENCE_TYPE":
                        item.RecurrenceType = value;
                        break;
                    case "RECURRENCE_EVERY":
                        if (value.Length > 0)
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.RecurrenceEvery = intValue;
                            else
                                item.RecurrenceEvery = 0;
                        }
                        break;
                    case "RECURRENCE_FLAG":
                        if (value.Length > 0)
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.RecurrenceFlag = intValue;
                            else
                                item.RecurrenceFlag = 0;
                        }
                        break;
                    case "RECURRENCE_EXPIRE_TYPE":
                        item.RecurrenceExpireType = value;
                        if (item.RecurrenceExpireType == "2")
                            item.RecurrenceExpireDate = new DateTime(2099, 12, 31);
                        break;
                    case "RECURRENCE_EXPIRE_VALUE":
                        if (value.Length > 0)
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.RecurrenceExpireValue = intValue;
                            else
                                item.RecurrenceExpireValue = 0;
                        }
                        break;
                    case "RECURRENCE_EXPIRE_DATE":
                        {
                            // The check reads the RecurrenceExpireType set earlier in this row. If
                            // RECURRENCE_EXPIRE_DATE comes first, the type case still overwrites
                            // it with the fixed date when the type is "2".
                            if (item.RecurrenceExpireType != "2")// for infinity only
                            {
                                if (value != null && value.Length > 0)
                                {
                                    DateTime dateTime;
                                    if (DateTime.TryParse(value, out dateTime))
                                        item.RecurrenceExpireDate = dateTime;
                                    else
                                        item.RecurrenceExpireDate = DateTime.MinValue;
                                }
                                else
                                    item.RecurrenceExpireDate = DateTime.MinValue;
                            }
                            break;
                        }
                    case "PRIORITY":
                        if (calType == CalendarEnumType.TASK)
                        {
                            if (value == null)
                                item.PriorityType = PriorityEnumType.PRIORITY_NORMAL;
                            else
                            {
                                switch (value.ToUpper())
                                {
                                    case "HIGH":
                                        item.PriorityType = PriorityEnumType.PRIORITY_HIGH;
                                        break;
                                    case "LOW":
                                        item.PriorityType = PriorityEnumType.PRIORITY_LOW;
                                        break;
                                    case "NORMAL":
                                        item.PriorityType = PriorityEnumType.PRIORITY_NORMAL;
                                        break;
                                    default:
                                        item.PriorityType = PriorityEnumType.PRIORITY_UNDEFINED;
                                        break;
                                }
                            }
                        }
                        else
                        {
                            if (value == "1")
                                item.PriorityType = PriorityEnumType.PRIORITY_NORMAL;
                            else if (value == "2")
                                item.PriorityType = PriorityEnumType.PRIORITY_HIGH;
                            else
                                item.PriorityType = PriorityEnumType.PRIORITY_UNDEFINED;
                        }

                        break;
                    case "DONE_STATE":
                        item.DoneState = value;
                        break;
                    case "ISALLDAY":
                        if (value.Length > 0)
                        {
                            bool boolValue;
                            if (bool.TryParse(value, out boolValue))
                                item.IsAllDay = boolValue;
                            else
                                item.IsAllDay = false;
                        }
                        break;
                    case "ALARM_TARGET_DATE":
                        {
                            if (value != null && value.Length > 0)
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.AlarmTargetDate = dateTime;
                                else
                                    item.AlarmTargetDate = DateTime.MinValue;
                            }
                            else
                                item.AlarmTargetDate = DateTime.MinValue;
                            break;
                        }
                    case "ALARM_BEFORETARGET_VALUE":
                        if (value != null && value.Length > 0)
                        {
                            int intValue;
                            if (Int32.TryParse(value, out intValue))
                                item.AlarmBeforeTargetValue = intValue;
                            else
                                item.AlarmBeforeTargetValue = 0;
                        }
                        break;
                    case "ALARM_BEFORETARGET_TIME":
                        {
                            if (value != null && value.Length > 0)
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.AlarmBeforeTargetTime = dateTime;
                                else
                                    item.AlarmBeforeTargetTime = DateTime.MinValue;
                            }
                            else
                                item.AlarmBeforeTargetTime = DateTime.MinValue;
                            break;
                        }
                    case "RECURRENCE_EVERY_DATE":
                        {
                            if (value != null && value.Length > 0)
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.RecurrenceEveryDate = dateTime;
                                else
                                    item.RecurrenceEveryDate = DateTime.MinValue;
                            }
                            else
                                item.RecurrenceEveryDate = DateTime.MinValue;
                            break;
                        }
                    case "CATEGORIES":
                        item.CategoryNames = value.ToString();
                        break;
                    case "SENSITIVITY":
                        item.Sensitivity = value.ToString();
                        break;
                    case "STATUS":
                        item.Status = value.ToString();
                        break;
                    case "LAST_MODIFIED":
                        {
                            DateTime dateTime;
                            if (DateTime.TryParse(value, out dateTime))
                                item.SavedTime = dateTime;
                            else
                                item.SavedTime = DateTime.MinValue;
                            item.LastModificationTime = item.SavedTime;
                        }
                        break;
                    case "ICON_TYPE":
                        item.IconType = value != null ? value.ToString() : "";
                        break;
                    case "UID":
                        item.UID = value != null ? value.ToString() : "";
                        break;
                    case "EXTYPE":
                        if (value == "1")
                            item.ExType = RecurrenceExcptionType.EXTYPE_CANCELED;
                        else if (value == "2")
                            item.ExType = RecurrenceExcptionType.EXTYPE_RESCHEDULED;
                        else
                            item.ExType = RecurrenceExcptionType.NONE;
                        break;
                    case "EXDATE":
                        {
                            if (value != null && value.Length > 0)
                            {
                                DateTime dateTime;
                                if (DateTime.TryParse(value, out dateTime))
                                    item.ExDate = dateTime;
                                else
                                    item.ExDate = DateTime.MinValue;
                            }
                            else
                                item.ExDate = DateTime.MinValue;
                            break;
                        }
                    // A column reported with an empty name is also stored as IconType. If a row
                    // has both this column and ICON_TYPE, the later column wins.
                    case "":
                        item.IconType = value != null ? value.ToString() : "";
                        break;
                }
            }
            item.CalendarType = calType;
            return item;
        }

        /// <summary>
        /// Reads a contact from a reader row. Each column is turned into text, with dates formatted
        /// as "yyyy-MM-dd HH:mm:ss", and each non-empty column is passed by name to
        /// PhonebookParseHelper.SetFields. NULL columns become "" through DBNull and are skipped.
        /// </summary>
        public PhonebookItem GetContact(OleDbDataReader reader)
        {
            PhonebookItem item = new PhonebookItem();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string value = "";
                if (reader.GetValue(i) is DateTime)
                {
                    value = ((DateTime)reader.GetValue(i)).ToString("yyyy-MM-dd HH:mm:ss");

                }
                else if (reader.GetValue(i) == null)
                {
                    value = string.Empty;
                }
                else
                {
                    value = reader.GetValue(i).ToString();
                }

                if (value.Length > 0)
                {
                    string name = reader.GetName(i);
                    PhonebookParseHelper.SetFields(item, name, value);
                }
            }
            return item;
        }
        /// <summary>
        /// Reads a group from a reader row. Each column becomes text and each non-empty one goes to
        /// PhoneBookGroupItem.SetItemField. GroupName starts as "" so it is non-null even when no
        /// column sets it. NULL columns arrive as DBNull, which gives "" and is skipped.
        /// </summary>
        public PhoneBookGroupItem GetGroup(OleDbDataReader reader)
        {
            PhoneBookGroupItem item = new PhoneBookGroupItem();
            item.GroupName = "";
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string value = reader.GetValue(i) != null ? reader.GetValue(i).ToString() : null;
                if (value.Length > 0)
                {
                    string name = reader.GetName(i);
                    PhoneBookGroupItem.SetItemField(item, name, value);
                }
            }
            return item;
        }

        /// <summary>
        /// Reads a contact from a memory-database record, formatting the values the same way as the
        /// reader overload. FirstName, LastName and DisplayName start as "" so they are non-null
        /// when the record lacks them or is null.
        /// </summary>
        public PhonebookItem GetContact(MemDBRecord record)
        {
            PhonebookItem item = new PhonebookItem();
            item.FirstName = "";
            item.LastName = "";
            item.DisplayName = "";
            
            if(record != null)
            {                
                foreach (KeyValuePair<string, object> pair in record.Fields)
                {
                    string value = "";
                    
                    if (pair.Value is DateTime)
                    {
                        value = ((DateTime)pair.Value).ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else if (pair.Value == null)
                    {
                        value = string.Empty;
                    }
                    else
                    {
                        value = pair.Value.ToString();
                    }
                    
                    if (!string.IsNullOrEmpty(value))
                    {
                        string name = pair.Key;
                        PhonebookParseHelper.SetFields(item, name, value);
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Reads a group from a memory-database record. Values go straight through ToString without
        /// date formatting, and null or empty values are skipped, leaving GroupName at "" when
        /// absent.
        /// </summary>
        public PhoneBookGroupItem GetGroup(MemDBRecord record)
        {
            PhoneBookGroupItem item = new PhoneBookGroupItem();
            item.GroupName = "";
            
            if(record != null)
            {
                foreach (KeyValuePair<string, object> pair in record.Fields)
                {
                    string value = pair.Value == null ? string.Empty : pair.Value.ToString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        string name = pair.Key;
                        PhoneBookGroupItem.SetItemField(item, name, value);
                    }
                }
            }
            return item;
        }

        // Makes a valid field string for an insert query
        public bool AddInsertField(string targetFieldName, string compareFieldName, string value, ref bool isFirstItem, ref string strQueryInsert, ref string strQueryValues)
        {
            // Exact-match form: the column is added only when targetFieldName equals
            // compareFieldName.
            return AddInsertFieldEx(targetFieldName, compareFieldName, value, false, ref isFirstItem, ref strQueryInsert, ref strQueryValues);
        }

        /// <summary>
        /// Appends compareFieldName to the column list and the quoted, escaped value to the values
        /// list when the names match. isFirstItem decides whether a comma goes first. For example,
        /// target and compare "NOTE" with value "it's" on a first call give strQueryInsert " NOTE"
        /// and strQueryValues " 'it''s'", and set isFirstItem to false. A null value returns false
        /// with nothing changed. With isContains, target "DATE" matches compare "START_DATE", and
        /// the compare name is what gets written.
        /// </summary>
        public bool AddInsertFieldEx(string targetFieldName, string compareFieldName, string value, bool isContains, ref bool isFirstItem, ref string strQueryInsert, ref string strQueryValues)
        {
            if (value == null)
                return false;

            if ((isContains && compareFieldName.Contains(targetFieldName)) || (!isContains && (targetFieldName == compareFieldName)))
            {
                if (isFirstItem == false)
                {
                    strQueryInsert += ", ";
                    strQueryValues += ", ";
                }
                else
                    isFirstItem = false;

                strQueryInsert += " " + compareFieldName;
                // Escaping goes through MakeInsertableString so that a quote inside the value
                // cannot end the SQL literal early.
                strQueryValues += " '" + MakeInsertableString(value) + "'";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gives the text form of a task priority: "High", "Low" or "Normal", with undefined
        /// treated as "Normal". The readers match these case-insensitively for tasks.
        /// </summary>
        protected string GetPriority(PriorityEnumType priorityType)
        {
            string strPriority = "Normal";
            if (priorityType == PriorityEnumType.PRIORITY_HIGH)
            {
                strPriority = "High";
            }
            else if (priorityType == PriorityEnumType.PRIORITY_LOW)
            {
                strPriority = "Low";
            }
            else
            {
                strPriority = "Normal";
            }
            return strPriority;
        }

        /// <summary>
        /// Gives the numeric text form used for non-task priorities: "2" for high, "0" for low and
        /// "1" for anything else.
        /// </summary>
        protected static string GetPrioritySchedule(PriorityEnumType priorityType)
        {
           
            string strPriority = "1";
            if (priorityType == PriorityEnumType.PRIORITY_HIGH)
            {
                strPriority = "2";
            }
            else if (priorityType == PriorityEnumType.PRIORITY_LOW)
            {
                strPriority = "0";
            }
            else
            {
                strPriority = "1";
            }
            return strPriority;
        }

        /// <summary>
        /// Doubles each single quote so the string can sit inside a '...' SQL literal, so "a'b"
        /// becomes "a''b". A null input returns null, and a string without quotes is returned
        /// unchanged.
        /// </summary>
        protected string MakeInsertableString(string strString)
        {
            if (strString == null)
                return null;

            int index = strString.IndexOf("'");
            if (index == -1)
                return strString;

            return strString.Replace("'", "''");
        }


        /// <summary>
        /// Appends "-" and the runtime type name to the message, so the sync log shows which
        /// concrete subclass reported it.
        /// </summary>
        public void DebugPrint(string msg)
        {
            SyncHelper.DebugPrint(msg + "-" + this.GetType().ToString(), SYNC_TYPE.common);
        }

        /// <summary>
        /// Builds "Update MEMOS set ..." for a MEMO item and runs it against the row whose SUID
        /// equals Uri. DETAIL is set when Content is non-null. CREATE_DATE is set only when
        /// SupportCreateTime is true and CreateDate is non-null, and it gets a leading comma only
        /// when DETAIL came first. The method returns 0 when nothing was set and 1 after the
        /// command runs.
        /// </summary>
        protected int UpdateMemo(OleDbConnection conn, MemoItem item, string Uri, bool SupportCreateTime)
        {
            string strQueryInsert = "";

            if (item.MemoType == MemoEnumType.MEMO)
            {
                strQueryInsert = string.Format("Update MEMOS set ");
                if (item.Content != null)
                    strQueryInsert += "DETAIL='" + MakeInsertableString(item.Content) + "'";

                if (item.CreateDate != null)
                {
                    if (SupportCreateTime)
                    {
                        strQueryInsert += item.Content != null ? ",CREATE_DATE=" : "CREATE_DATE=";
                        strQueryInsert += "'" + MakeInsertableString(item.CreateDate) + "'";
                    }
                }
            }
            // Every SET clause ends with a closing quote, so a statement without one has nothing
            // to set. This covers non-MEMO items and items where both fields are null or only
            // CreateDate is present without SupportCreateTime.
            if (!strQueryInsert.EndsWith("'"))
            {
                return 0; // nothing to set
            }
            long suid;
            // A Uri that does not parse leaves suid at 0, so the statement targets SUID = 0. A Uri
            // of "12" gives "where SUID = 12".
            long.TryParse(Uri, out suid);
            strQueryInsert += " where SUID = " + suid;
            OleDbCommand command = new OleDbCommand(strQueryInsert, conn);
            // The affected-row count is not checked, so the method returns 1 even when no row has
            // the given SUID.
            command.ExecuteNonQuery();
            return 1;
        }

    }
}
