using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    /// <summary>
    /// Writes contacts (PHONEBOOK), groups (PB_GROUP) and group members (GROUP_MEMBERS) made on the PC into
    /// the phone's mirror database, or into the MemDB table of that name when there is no connection
    /// (MemDB mode). A row is written the way PhonebookParseHelper.SetFields and
    /// PhoneBookGroupItem.SetItemField read it back; only the columns of the model's createTable list are
    /// written. Rows made or changed here get SYNC_MODIFIED_TYPE 1 (changed, not yet on the phone) and no
    /// SUID (unless one is given): the provider then sends SaveItemInDevice / UpdateItem, and the phone
    /// gives the SUID and marks the row 0.
    /// </summary>
    public class PhonebookDBHandler
    {
        /// <summary>SYNC_MODIFIED_TYPE of a row made or changed on the PC (0 is "in step", 2 "removed").</summary>
        private const int ModifiedOnPC = 1;

        private readonly string _tableName;
        private readonly DeviceDataProvider _dataProvider;
        private OleDbConnection _connection;

        public PhonebookDBHandler(string tableName, DeviceDataProvider dataProvider, OleDbConnection conn)
        {
            _tableName = tableName;
            _dataProvider = dataProvider;
            _connection = conn;
        }

        /// <summary>The open mirror database connection to use; null for the MemDB table.</summary>
        public void SetDbConnection(OleDbConnection conn)
        {
            _connection = conn;
        }

        /// <summary>Adds a contact; sSuid (when a number) is its SUID. Returns the new row's ID (MemDB: LUID), -1 on failure.</summary>
        public int CreateItemToMirrorDB(PhonebookItem item, string sSuid)
        {
            if (item == null)
            {
                return -1;
            }

            MirrorDBRow row = NewRow();
            uint suid;
            if (!string.IsNullOrEmpty(sSuid) && uint.TryParse(sSuid, out suid))
            {
                row.Set("SUID", (int)suid);
            }

            SetContactColumns(row, item, true);
            return Insert(row);
        }

        /// <summary>Writes the contact into the row with this SUID. False when there is none.</summary>
        public bool UpdateItemToMirrorDB(PhonebookItem item, string suid)
        {
            uint key;
            if (item == null || !uint.TryParse(suid, out key))
            {
                return false;
            }

            MirrorDBRow row = NewRow();
            SetContactColumns(row, item, false);
            return Update(row, "SUID", key);
        }

        /// <summary>Adds a group. Returns the new row's ID (MemDB: LUID), -1 on failure.</summary>
        public int CreateGroupToMirrorDB(PhoneBookGroupItem group)
        {
            if (group == null)
            {
                return -1;
            }

            MirrorDBRow row = NewRow();
            row.Set("NAME", group.GroupName);
            row.Set("DISPLAY_NAME", group.DisplayGroupName);
            row.Set("ATTRIBUTE", group.Attribute);
            row.Set("SYNCACCOUNT", string.Empty);
            row.Set("TWOPHONE_MODE", MirrorDBRow.GetTwoPhoneMode(DeviceConnection) ?? string.Empty);
            row.Set("SYNC_MODIFIED_TYPE", ModifiedOnPC);
            return Insert(row);
        }

        /// <summary>Writes the group into the row with its RecordID. False when there is none.</summary>
        public bool UpdateGroupToMirrorDB(PhoneBookGroupItem group)
        {
            if (group == null || group.RecordID <= 0)
            {
                return false;
            }

            MirrorDBRow row = NewRow();
            row.Set("NAME", group.GroupName);
            // the PC does not know a phone group's display name and attribute ("READ_ONLY"): keep the phone's
            row.SetIfAny("DISPLAY_NAME", group.DisplayGroupName);
            row.SetIfAny("ATTRIBUTE", group.Attribute);
            row.SetIfAny("TWOPHONE_MODE", MirrorDBRow.GetTwoPhoneMode(DeviceConnection));
            row.Set("SYNC_MODIFIED_TYPE", ModifiedOnPC);
            return Update(row, "ID", (uint)group.RecordID);
        }

        /// <summary>Adds a contact-to-group row (PB_ID, GROUP_ID). Returns its ID (MemDB: LUID), -1 on failure.</summary>
        public int CreateGroupMembersToMirrorDB(GroupMacthItem match)
        {
            if (match == null)
            {
                return -1;
            }

            MirrorDBRow row = NewRow();
            row.Set("PB_ID", match.PB_ID);
            row.Set("GROUP_ID", match.GROUP_ID);
            return Insert(row);
        }

        private IDeviceConnection DeviceConnection
        {
            get { return _dataProvider == null ? null : _dataProvider.DeviceConnection; }
        }

        private MirrorDBRow NewRow()
        {
            return new MirrorDBRow(MirrorDBRow.GetCreateTable(DeviceConnection, "PhoneBook", _tableName));
        }

        /// <summary>
        /// The contact's columns. A new row gets every column; a changed row keeps its account and two-phone
        /// mode when the item has none.
        /// </summary>
        private static void SetContactColumns(MirrorDBRow row, PhonebookItem item, bool isNew)
        {
            row.Set("FIRST_NAME", item.FirstName);
            row.Set("LAST_NAME", item.LastName);
            row.Set("MIDDLE_NAME", item.MiddleName);
            row.Set("TITLE", item.TitleName);
            row.Set("SUFFIX", item.SuffixName);
            row.Set("NICKNAME", item.NickName);
            row.Set("DISPLAY_NAME", item.DisplayName);

            List<TelNumbers> tels = item.TelNum.FindAll(t => t != null && !string.IsNullOrEmpty(t.Value));
            int slots = row.CountSlots("TEL_NUM_", tels.Count);
            row.Set("TEL_COUNT", Math.Min(tels.Count, slots));
            for (int i = 0; i < slots; i++)
            {
                row.Set("TEL_TYPE_" + i, i < tels.Count ? MirrorDBRow.EnumText(tels[i].Type) : null);
                row.Set("TEL_NUM_" + i, i < tels.Count ? tels[i].Value : null);
            }

            SetNormalData(row, item.Email, "EMAIL_COUNT", "EMAIL_TYPE_", "EMAIL_ADDR_");
            SetNormalData(row, item.Url, "URL_COUNT", "URL_TYPE_", "URL_ADDR_");

            List<Addresses> addresses = item.Address.FindAll(a => a != null && a.ToString().Length > 0);
            slots = row.CountSlots("ADDR_TYPE_", addresses.Count);
            row.Set("ADDR_COUNT", Math.Min(addresses.Count, slots));
            for (int i = 0; i < slots; i++)
            {
                Addresses a = i < addresses.Count ? addresses[i] : null;
                row.Set("ADDR_TYPE_" + i, a == null ? null : MirrorDBRow.EnumText(a.Type));
                row.Set("ADDR_DOMESTIC_" + i, a == null ? null : MirrorDBRow.EnumText(a.DomesticType));
                row.Set("ADDR_POBOX_" + i, a == null ? null : a.AddrPobox);
                row.Set("ADDR_STREET_" + i, a == null ? null : a.AddrStreet);
                row.Set("ADDR_LOCALITY_" + i, a == null ? null : a.AddrLocality);
                row.Set("ADDR_REGION_" + i, a == null ? null : a.AddrRegion);
                row.Set("ADDR_POSTALCODE_" + i, a == null ? null : a.AddrPostalCode);
                row.Set("ADDR_COUNTRY_" + i, a == null ? null : a.AddrCountry);
            }

            // one company: the item's own fields, else its first CompanyList entry
            Organization org = item.CompanyList.Count > 0 ? item.CompanyList[0] : null;
            string company = FirstText(item.CompanyName, org == null ? null : org.Name);
            string department = FirstText(item.Department, org == null ? null : org.Department);
            string position = FirstText(item.JobTitle, org == null ? null : org.Position);
            bool hasCompany = company.Length > 0 || department.Length > 0 || position.Length > 0;
            row.Set("COMPANY_COUNT", hasCompany ? 1 : 0);
            row.Set("COMPANY_TYPE_0", hasCompany ? MirrorDBRow.EnumText(org == null ? CommonTypeElement.TYPE.WORK : org.Type) : null);
            row.Set("COMPANY_NAME_0", company);
            row.Set("COMPANY_POS_0", position);
            row.Set("DEPARTMENT_0", department);
            row.Set("JOBTITLE", position);

            row.Set("NOTES_0", FirstText(item.Memo, item.MemoList.Count > 0 && item.MemoList[0] != null ? item.MemoList[0].Value : null));

            bool hasBirthday = item.Birthday != DateTime.MinValue;
            row.Set("BIRTHDAY_TYPE", hasBirthday ? item.BirthdayType.ToString(CultureInfo.InvariantCulture) : null);
            row.SetDate("BIRTHDAY", item.Birthday);
            bool hasAnniversary = item.Anniversary != DateTime.MinValue;
            row.Set("ANNIVERSARY_TYPE", hasAnniversary ? item.AnniversaryType.ToString(CultureInfo.InvariantCulture) : null);
            row.Set("ANNIVERSARY_COUNT", hasAnniversary ? 1 : 0);
            row.SetDate("ANNIVERSARY_DATE_0", item.Anniversary);

            row.SetDate("LAST_REVISION", item.LastModificationTime);
            row.Set("PHOTO_TYPE", item.Photo_Type);
            row.Set("THUMBNAIL_PATH", item.ThumbNailPath);

            string account = item.SyncAccountName == null ? string.Empty : item.SyncAccountName.Trim();
            string twoPhoneMode = item.TwophoneMode ?? string.Empty;
            if (isNew)
            {
                row.Set("SYNCACCOUNT", account);
                row.Set("TWOPHONE_MODE", twoPhoneMode);
            }
            else
            {
                row.SetIfAny("SYNCACCOUNT", account);
                row.SetIfAny("TWOPHONE_MODE", twoPhoneMode);
            }

            row.Set("SYNC_MODIFIED_TYPE", ModifiedOnPC);
        }

        private static void SetNormalData(MirrorDBRow row, List<NormalData> list, string countColumn, string typePrefix, string valuePrefix)
        {
            List<NormalData> entries = list.FindAll(d => d != null && !string.IsNullOrEmpty(d.Value));
            int slots = row.CountSlots(valuePrefix, entries.Count);
            row.Set(countColumn, Math.Min(entries.Count, slots));
            for (int i = 0; i < slots; i++)
            {
                row.Set(typePrefix + i, i < entries.Count ? MirrorDBRow.EnumText(entries[i].Type) : null);
                row.Set(valuePrefix + i, i < entries.Count ? entries[i].Value : null);
            }
        }

        private static string FirstText(string first, string second)
        {
            if (!string.IsNullOrEmpty(first))
            {
                return first;
            }

            return second ?? string.Empty;
        }

        /// <summary>Inserts the row; returns its ID (the mirror row's, or the MemDB record's LUID), -1 on failure.</summary>
        private int Insert(MirrorDBRow row)
        {
            try
            {
                if (_connection != null)
                {
                    using (OleDbCommand command = new OleDbCommand(row.GetInsertQuery(_tableName), _connection))
                    {
                        command.ExecuteNonQuery();
                    }

                    using (OleDbCommand command = new OleDbCommand("SELECT @@IDENTITY", _connection))
                    {
                        object id = command.ExecuteScalar();
                        return id == null || id is DBNull ? -1 : Convert.ToInt32(id, CultureInfo.InvariantCulture);
                    }
                }

                MemDBTable table = _dataProvider == null ? null : _dataProvider.GetMemDBTable(_tableName);
                if (table == null)
                {
                    return -1;
                }

                MemDBRecord record = table.NewRecord(0, row.Names, row.TypedValues);
                return (int)table.InsertRecord(record);
            }
            catch (Exception e)
            {
                Trace.WriteLine("PhonebookDBHandler: insert into " + _tableName + " failed: " + e);
                return -1;
            }
        }

        /// <summary>Writes the row into the row whose keyColumn (ID or SUID) is key; false when there is none.</summary>
        private bool Update(MirrorDBRow row, string keyColumn, uint key)
        {
            try
            {
                if (_connection != null)
                {
                    using (OleDbCommand command = new OleDbCommand(row.GetUpdateQuery(_tableName, keyColumn, key), _connection))
                    {
                        return command.ExecuteNonQuery() > 0;
                    }
                }

                MemDBTable table = _dataProvider == null ? null : _dataProvider.GetMemDBTable(_tableName);
                if (table == null)
                {
                    return false;
                }

                MemDBRecord found = keyColumn == "SUID" ? table.GetRecordBySuid(key) : table.GetRecord(key);
                if (found == null)
                {
                    return false;
                }

                return table.UpdateRecord(table.NewRecord(found.LUID, row.Names, row.TypedValues));
            }
            catch (Exception e)
            {
                Trace.WriteLine("PhonebookDBHandler: update of " + _tableName + " failed: " + e);
                return false;
            }
        }
    }
}
