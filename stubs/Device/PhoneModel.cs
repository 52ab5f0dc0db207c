// Stand-in for the phone, written for this project: the phone model as the host describes it (its model
// database properties, its device profile with the limits, its two-phone state). There is no real phone.
using System;
using System.Collections.Generic;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Interface.Device;
using Microsoft.Win32;

namespace Evvinor.Common.DeviceServiceLib.DeviceManagement
{
    /// <summary>
    /// The stand-in phone model (IDeviceInfo, the Parent of a PhoneConnection).
    /// Model DB properties: "UseMemDB" and "UseMemDBEx" ("true"/"false": the registry values of those names
    /// under RegistryManager.Root, "false" when absent, unless the properties UseMemDB/UseMemDBEx below are
    /// set), "DCAProgID", and the column lists "PhoneBook.schema.PHONEBOOK.createTable",
    /// "PhoneBook.schema.PB_GROUP.createTable", "PhoneBook.schema.GROUP_MEMBERS.createTable",
    /// "Schedule.schema.CALENDAR_EVENT.createTable", "Schedule.schema.TASK.createTable",
    /// "Memo.schema.MEMOS.createTable" (see PhoneSchema). SetModelDBProperty overrides any of them.
    /// Device profiles: "Phonebook", "Calendar", "Memo", "Device" (see the constructor for the limits).
    /// </summary>
    public partial class PhoneModel : IDeviceInfo
    {
        public const string DefaultDCAProgID = "Evvinor.DCA.Android.1";

        private readonly Dictionary<string, PhoneProfile> _profiles = new Dictionary<string, PhoneProfile>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _modelDBOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public PhoneModel()
        {
            ModelName = "Evvinor stand-in phone";
            PlatformType = PlatformType.DOMESTIC;
            CurrentTwoPhoneMode = TwoPhoneMode.CLEAN;
            SessionRefusal = SerivceErrorReason.eSERIVCEERROR_NONE;

            _profiles["Phonebook"] = CreatePhonebookProfile();
            _profiles["Calendar"] = CreateCalendarProfile();
            _profiles["Memo"] = CreateMemoProfile();
            _profiles["Device"] = CreateDeviceProfile(ModelName);
        }

        public string ModelName { get; set; }

        /// <summary>What DeviceDataProvider.DevicePlatformType reports (DOMESTIC: the calendar does not use LAST_MODIFIED).</summary>
        public PlatformType PlatformType { get; set; }

        public bool TwoPhoneSupport { get; set; }

        public bool TwoPhoneService { get; set; }

        public TwoPhoneMode CurrentTwoPhoneMode { get; set; }

        /// <summary>"UseMemDB": null (default) reads the registry value; true/false overrides it.</summary>
        public bool? UseMemDB { get; set; }

        /// <summary>"UseMemDBEx": null (default) reads the registry value; true/false overrides it.</summary>
        public bool? UseMemDBEx { get; set; }

        /// <summary>
        /// Not eSERIVCEERROR_NONE: the phone refuses every session with this reason (the screen is locked, a
        /// call is going on), as DeviceDataProvider.StartSession then reports.
        /// </summary>
        public SerivceErrorReason SessionRefusal { get; set; }

        public IDeviceProfile GetDeviceProfile(string category)
        {
            PhoneProfile profile;
            return category != null && _profiles.TryGetValue(category, out profile) ? profile : null;
        }

        /// <summary>The profile of this category as the stand-in's type, to change its limits.</summary>
        public PhoneProfile GetProfile(string category)
        {
            return (PhoneProfile)GetDeviceProfile(category);
        }

        public string GetModelDBProperty(string key)
        {
            if (key == null)
            {
                return null;
            }

            string value;
            if (_modelDBOverrides.TryGetValue(key, out value))
            {
                return value;
            }

            switch (key)
            {
                case "UseMemDB":
                    return UseMemDB.HasValue ? (UseMemDB.Value ? "true" : "false") : ReadRegistryFlag("UseMemDB");
                case "UseMemDBEx":
                    return UseMemDBEx.HasValue ? (UseMemDBEx.Value ? "true" : "false") : ReadRegistryFlag("UseMemDBEx");
                case "DCAProgID":
                    return DefaultDCAProgID;
            }

            foreach (string table in PhoneSchema.Tables)
            {
                if (string.Equals(key, PhoneSchema.CreateTableKey(table), StringComparison.OrdinalIgnoreCase))
                {
                    return PhoneSchema.ColumnsOf(table);
                }
            }

            return null;
        }

        /// <summary>Overrides a model DB property (null removes the override).</summary>
        public void SetModelDBProperty(string key, string value)
        {
            if (value == null)
            {
                _modelDBOverrides.Remove(key);
            }
            else
            {
                _modelDBOverrides[key] = value;
            }
        }

        /// <summary>"true" when the registry value under RegistryManager.Root is "true"/"1"/"yes" or a non-zero number, else "false".</summary>
        private static string ReadRegistryFlag(string name)
        {
            object value = null;
            try
            {
                value = Registry.GetValue(RegistryManager.Root, name, null);
            }
            catch (Exception)
            {
                value = null;
            }

            if (value == null)
            {
                return "false";
            }

            if (value is int || value is long)
            {
                return Convert.ToInt64(value) != 0 ? "true" : "false";
            }

            string text = value.ToString().Trim();
            return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1" || text.Equals("yes", StringComparison.OrdinalIgnoreCase)
                ? "true" : "false";
        }

        private const string Charset = "UTF-8";

        private static PhoneProfile CreatePhonebookProfile()
        {
            PhoneProfile p = new PhoneProfile("Phonebook");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_MAXLIMIT, null, "1000", 0, 0, Charset, "PHONEBOOK");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_EXTENDED_MAXLIMIT, null, string.Empty, 100, 0, Charset, "ADDRESS_EXTENDED");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_COUNTRY_MAXLIMIT, null, string.Empty, 40, 0, Charset, "ADDRESS_COUNTRY");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_REGION_MAXLIMIT, null, string.Empty, 40, 0, Charset, "ADDRESS_REGION");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_ZIP_MAXLIMIT, null, string.Empty, 20, 0, Charset, "ADDRESS_ZIP");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_POSTALCODE_MAXLIMIT, null, string.Empty, 20, 0, Charset, "ADDRESS_POSTALCODE");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_STREET_MAXLIMIT, null, string.Empty, 100, 0, Charset, "ADDRESS_STREET");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_LOCALITY_MAXLIMIT, null, string.Empty, 40, 0, Charset, "ADDRESS_LOCALITY");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_COMPANY_MAXLIMIT, null, string.Empty, 60, 0, Charset, "COMPANY");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_DEPARTMENT_MAXLIMIT, null, string.Empty, 60, 0, Charset, "DEPARTMENT");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_TITLE_MAXLIMIT, null, string.Empty, 60, 0, Charset, "JOBTITLE");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_MEMO_MAXLIMIT, null, string.Empty, 256, 0, Charset, "NOTES");
            p.SetField((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_MEMBER_MEMU_MAXLIMIT, null, string.Empty, 0, 10, Charset, "GROUP_MEMBER");
            p.SetPropertyValue("Phonebook/SupportPhoto", "true");
            return p;
        }

        private static PhoneProfile CreateCalendarProfile()
        {
            PhoneProfile p = new PhoneProfile("Calendar");
            p.SetField((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_MAXLIMIT, null, "1000", 0, 0, Charset, "SCHEDULE");
            p.SetField((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_MAXLIMIT, null, "500", 0, 0, Charset, "TASK");

            // 589861: the phone's events are of the sub-category "Schedule" (589865 would be "Appointment").
            p.SetField(589861, null, "Schedule", 0, 0, Charset, "Schedule");

            p.SetField((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_SUBJECT_MAXLIMIT, "Schedule", string.Empty, 100, 0, Charset, "SUBJECT");
            p.SetField((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_LOCATION_MAXLIMIT, "Schedule", string.Empty, 100, 0, Charset, "LOCATION");
            p.SetField((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_NOTE_MAXLIMIT, "Schedule", string.Empty, 512, 0, Charset, "DETAIL");
            p.SetField((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_SUBJECT_MAXLIMIT, null, string.Empty, 100, 0, Charset, "SUBJECT");
            p.SetField((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_NOTE_MAXLIMIT, null, string.Empty, 512, 0, Charset, "DETAIL");

            // Alarm time type per sub-category: 589853 (read first), else 589852; dataType is an EnumProfileAlarmTimeType name.
            foreach (string sub in new string[] { "Schedule", "Appointment", "Meeting" })
            {
                p.SetField(589853, sub, string.Empty, 0, 0, Charset, "REMINDER");
            }

            foreach (string sub in new string[] { "Anniversary", "Birthday" })
            {
                p.SetField(589852, sub, string.Empty, 0, 0, Charset, "OnEventDay");
            }

            p.SetPropertyValue("Calendar/SupportRecurrenceException", "true");
            return p;
        }

        private static PhoneProfile CreateMemoProfile()
        {
            PhoneProfile p = new PhoneProfile("Memo");
            p.SetField((int)PROFILECATEGORY_MEMO.MEMO_MAXLIMIT, null, "500", 0, 0, Charset, "MEMO");
            p.SetField((int)PROFILECATEGORY_MEMO.MEMO_PIMMAXROWCOUNT, null, "500", 0, 0, Charset, "PIMMAXROWCOUNT");
            p.SetField((int)PROFILECATEGORY_MEMO.MEMO_TEXT_MAXLIMIT, null, "0", 0, 0, Charset, "TEXT");
            p.SetField((int)PROFILECATEGORY_MEMO.MEMO_MEMOPHONEINFO_VERSION, null, "1", 0, 0, Charset, "MEMOPHONEINFO_VERSION");
            p.SetField((int)PROFILECATEGORY_MEMO.MEMO_DETAIL_MAXLIMT, "Memo", string.Empty, 1024, 0, Charset, "DETAIL");
            // 1048580 (the phone gives memos an Android id) is absent: SQLBuilderBase then builds memo SQL without it.
            return p;
        }

        private static PhoneProfile CreateDeviceProfile(string modelName)
        {
            PhoneProfile p = new PhoneProfile("Device");
            p.SetPropertyValue("Device/ModelName", modelName);
            return p;
        }
    }
}
