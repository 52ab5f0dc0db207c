/*
 * Exercises contact syncing between Outlook's contacts folder and the phone's phonebook tables.
 * Groups are Outlook categories on one side and PB_GROUP/GROUP_MEMBERS rows on the other. Each
 * test seeds both sides through AddContact and PhoneAdd, runs Sync, edits one side and syncs
 * again, then compares both sides as sorted pipe-joined strings from Contacts, CategoryNames and
 * PhoneRows. Every phone helper goes through OnPhone: it hands over the MemDB tables when the
 * model's UseMemDB is true, and otherwise the helper uses the SQLite database from Open. Outlook
 * edits that must count as changes are saved through SaveLater.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Plugin.SyncProviderLib;
using Microsoft.Office.Interop.Outlook;
using Mono.Data.Sqlite;
using Xunit;

namespace SyncProviderLib.Tests
{
    /// <summary>
    /// Jobs contact and contact-groups: Outlook contacts (categories as groups) and the stand-in phone's
    /// phonebook (mirror database or MemDB), synced through SyncController as the host does.
    /// </summary>
    public class ContactTests : PhoneSyncTest
    {
        public ContactTests()
            : base("contacttest", true)
        {
        }

        /// <summary>One sync of job contact (or contact-groups) as the host runs it; setup gets the PC side before it starts.</summary>
        private void Sync(bool groups, Action<GeneralProvider> setup = null)
        {
            // The job name selects each side's file set from the base class and seeds the provider
            // IDs, so the plain job and the group job keep separate state.
            string job = groups ? "contact-groups" : "contact";
            // Each side's array is passed to its provider by position, so Files must yield at
            // least four paths per job.
            string[] pcFiles = Files("pc-" + job), phoneFiles = Files("phone-" + job);
            // string.GetHashCode gives the same value for the same string within one process, so
            // repeated Sync calls in a test give each side the same ID. The second and third
            // fields (1,1 against 2,2) keep the PC and phone IDs apart.
            Guid pcId = new Guid(job.GetHashCode(), 1, 1, new byte[8]), phoneId = new Guid(job.GetHashCode(), 2, 2, new byte[8]);
            SYNC_DATASTORE store = SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK;
            // Group support on the PC side means a different provider class taking the same
            // arguments; the phone side below switches the same way.
            GeneralProvider pc = groups
                ? new OutlookContactProviderWithGroup(store, pcId, pcFiles[0], pcFiles[1], pcFiles[2], pcFiles[3], _phone, true, false, false, "", new ArrayList())
                : new OutlookContactProvider(store, pcId, pcFiles[0], pcFiles[1], pcFiles[2], pcFiles[3], _phone, true, false, false, "", new ArrayList());
            PhoneProvider phone = groups
                ? new PhoneProvider_Contact(store, phoneId, phoneFiles[0], phoneFiles[1], phoneFiles[2], phoneFiles[3], _phone, null, "")
                : new PhoneContactProvider(store, phoneId, phoneFiles[0], phoneFiles[1], phoneFiles[2], phoneFiles[3], _phone, null, "");
            // One SettingInfo object is shared, so both providers read the same phonebook
            // settings.
            pc.PbSettingInfo = phone.PbSettingInfo = new SettingInfo();
            pc._enSyncType = phone._enSyncType = SYNC_TYPE.Outlook_Contact;
            // Tells the phone provider whether to take part in syncing PB_GROUP and GROUP_MEMBERS.
            phone.SupportGroup = groups;
            // setup runs after both providers are configured and before the sync starts, so
            // handlers it attaches, such as CustomConflicting, see the first sync's conflicts.
            if (setup != null)
            {
                setup(pc);
            }
            Sync(pc, phone);
        }

        private static NameSpace Outlook()
        {
            // A new Application is made on each call; the helpers rely on every namespace showing
            // the same contacts folder and category list.
            return new Application().GetNamespace("MAPI");
        }

        private static ContactItem AddContact(string first, string last, string mobile, string categories = null, Action<ContactItem> more = null)
        {
            // Items.Add returns an untyped item; asking for olContactItem is what lets the cast to
            // ContactItem hold.
            ContactItem c = (ContactItem)Outlook().GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items.Add(OlItemType.olContactItem);
            c.FirstName = first;
            c.LastName = last;
            c.MobileTelephoneNumber = mobile;
            if (categories != null)
            {
                // The category is added to the namespace's list before it is assigned, so
                // CategoryNames reports it even before any sync.
                Outlook().Categories.Add(categories, OlCategoryColor.olCategoryColorDarkBlue, OlCategoryShortcutKey.olCategoryShortcutKeyNone);
                c.Categories = categories;
            }
            // more runs before the single Save, so extra fields such as fax or e-mail are part of
            // the contact's first saved state.
            if (more != null)
            {
                more(c);
            }
            c.Save();
            return c;
        }

        /// <summary>Saves an Outlook edit a minute later, so that the next sync sees it as changed.</summary>
        private static void SaveLater(ContactItem c)
        {
            // The clock moves a minute ahead only for this Save, so the item's modification time
            // falls after the previous sync and the next Sync takes it as an Outlook change. Later
            // saves go back to the current time.
            OutlookStore.Clock = () => DateTime.Now.AddMinutes(1);
            c.Save();
            OutlookStore.Clock = () => DateTime.Now;
        }

        private static ContactItem Find(string first)
        {
            // Single throws unless exactly one contact has this first name, so tests look up only
            // names that stay unique; the duplicates test never looks up the doubled one.
            return Outlook().GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items.Cast<ContactItem>().Single(c => c.FirstName == first);
        }

        /// <summary>"First Last|mobile|categories" of every Outlook contact, sorted.</summary>
        private static List<string> Contacts()
        {
            // string.Format writes a null field as empty, so a contact without categories ends in
            // a bare "|", as in "First Last|010-1111-0001|".
            return Outlook().GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items.Cast<ContactItem>()
                .Select(c => string.Format("{0} {1}|{2}|{3}", c.FirstName, c.LastName, c.MobileTelephoneNumber, c.Categories)).OrderBy(s => s).ToList();
        }

        private static List<string> CategoryNames()
        {
            // Sorting keeps assertions independent of the order in which Outlook keeps its
            // categories.
            return Outlook().Categories.Cast<Category>().Select(c => c.Name).OrderBy(n => n).ToList();
        }

        /// <summary>Runs fn on the phone's tables: the agent's MemDB (saved after) or null for the mirror database.</summary>
        private T OnPhone<T>(Func<DeviceDataProvider, T> fn)
        {
            // On every call a phonebook agent is created, initialised for the phone and disposed,
            // so each helper call works on its own agent.
            using (DeviceDataProvider agent = DeviceDataProvider.CreatePhonebookInstance(_phone))
            {
                agent.Init(_phone);
                // Comparing with true means only an explicit true selects the MemDB agent; in any
                // other case fn gets null and uses the SQLite database itself.
                return fn(_phone.Model.UseMemDB == true ? agent : null);
            }
        }

        /// <summary>Adds a record made on the phone; returns its ID.</summary>
        private long PhoneAdd(string table, params object[] namesAndValues)
        {
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            // Arguments come as name, value pairs: ("NAME", "Family") gives names [NAME] and
            // values ["Family"]. An odd count makes the i + 1 read throw.
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                names.Add((string)namesAndValues[i]);
                values.Add(namesAndValues[i + 1]);
            }
            return OnPhone(agent =>
            {
                if (agent != null)
                {
                    // With MemDB the record is built from the same name and value lists, and
                    // callers use the ID that InsertRecord returns to link membership rows.
                    MemDBTable memTable = agent.GetMemDBTable(table);
                    return (long)memTable.InsertRecord(memTable.NewRecord(0, names, values));
                }
                using (SqliteConnection db = Open())
                {
                    // Table and column names go into the SQL text and values go in as parameters
                    // named after their columns, e.g. INSERT INTO PB_GROUP (NAME) VALUES (@NAME).
                    SqliteCommand command = new SqliteCommand(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table,
                        string.Join(", ", names), string.Join(", ", names.Select(n => "@" + n))), db);
                    for (int i = 0; i < names.Count; i++)
                    {
                        command.Parameters.AddWithValue("@" + names[i], values[i]);
                    }
                    command.ExecuteNonQuery();
                    // On the same connection, last_insert_rowid returns the rowid of the insert
                    // just made; SQLite gives it as a 64-bit integer, hence the cast to long.
                    return (long)new SqliteCommand("SELECT last_insert_rowid()", db).ExecuteScalar();
                }
            });
        }

        /// <summary>Removes the phone's records of the table whose column has the value.</summary>
        private void PhoneDelete(string table, string column, object value)
        {
            OnPhone(agent =>
            {
                if (agent != null)
                {
                    MemDBTable memTable = agent.GetMemDBTable(table);
                    // Both sides go through Convert.ToString, so a long ID still matches a field
                    // stored as another numeric type. ToList takes a copy, so deleting does not
                    // change the collection being enumerated.
                    foreach (MemDBRecord record in memTable.Records.Where(r => Convert.ToString(r.GetField(column)) == Convert.ToString(value)).ToList())
                    {
                        memTable.DeleteRecord(record.LUID);
                    }
                    // The value only satisfies OnPhone's result type; this branch reports no
                    // count.
                    return 0;
                }
                using (SqliteConnection db = Open())
                {
                    SqliteCommand command = new SqliteCommand(string.Format("DELETE FROM {0} WHERE {1} = @v", table, column), db);
                    command.Parameters.AddWithValue("@v", value);
                    return command.ExecuteNonQuery();
                }
            });
        }

        /// <summary>The phone's records as "col|col", sorted; a column "GROUP:X" gives the name of the group with ID X.</summary>
        private List<string> PhoneRows(string table, params string[] columns)
        {
            return OnPhone(agent =>
            {
                List<Dictionary<string, object>> records = new List<Dictionary<string, object>>();
                // read returns every record of a table as a map from column name to value, from
                // MemDB or SQLite alike, so the lookups below work on one shape.
                Func<string, List<Dictionary<string, object>>> read = name =>
                {
                    List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                    if (agent != null)
                    {
                        // Each record's fields are copied into a new dictionary rather than handed
                        // out.
                        list.AddRange(agent.GetMemDBTable(name).Records.Select(r => new Dictionary<string, object>(r.Fields)));
                        return list;
                    }
                    using (SqliteConnection db = Open())
                    using (SqliteDataReader reader = new SqliteCommand("SELECT * FROM " + name, db).ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each column is keyed by its name, so a SQLite row has the same shape
                            // as a MemDB record.
                            list.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(i => reader.GetName(i), i => reader.GetValue(i)));
                        }
                    }
                    return list;
                };
                // Groups and contacts are read first so that IDs in GROUP_MEMBERS can be turned
                // into names.
                List<Dictionary<string, object>> groups = read("PB_GROUP"), contacts = read("PHONEBOOK");
                // nameOf finds the first record whose ID matches as text. It takes NAME where the
                // record has one (groups) and FIRST_NAME otherwise (contacts). An unknown ID gives
                // null, which string.Join writes as empty.
                Func<List<Dictionary<string, object>>, object, string> nameOf = (list, id) => list
                    .Where(r => Convert.ToString(r["ID"]) == Convert.ToString(id)).Select(r => Convert.ToString(r.ContainsKey("NAME") ? r["NAME"] : r["FIRST_NAME"])).FirstOrDefault();
                // PB_ID becomes the contact's first name, GROUP_ID the group's name, and other
                // columns their text, with a database null giving "". A membership row thus reads
                // "first name|group name". A column absent from the record throws.
                return read(table).Select(r => string.Join("|", columns.Select(c =>
                    c == "PB_ID" ? nameOf(contacts, r[c]) : c == "GROUP_ID" ? nameOf(groups, r[c]) : Convert.ToString(r[c])))).OrderBy(s => s).ToList();
            });
        }

        [Fact]
        public void Contact_BothWays_ThenEditAndPhoneDelete()
        {
            // The fax and telex numbers set here are checked at the end, after the phone drops
            // them.
            ContactItem mina = AddContact("Mina", "Kim", "010-1111-0001", null, c => { c.OtherFaxNumber = "02-555-0001"; c.TelexNumber = "02-555-0002"; });
            // A contact made only on the phone, with one CELL number in slot 0.
            PhoneAdd("PHONEBOOK", "FIRST_NAME", "Tom", "LAST_NAME", "Choi", "TEL_COUNT", 1, "TEL_TYPE_0", "CELL", "TEL_NUM_0", "010-2222-0001");

            // First sync: each side gains the other's contact.
            Sync(false);
            Assert.Equal(new[] { "Mina Kim|010-1111-0001|", "Tom Choi|010-2222-0001|" }, Contacts());
            Assert.Equal(new[] { "Mina|010-1111-0001", "Tom|010-2222-0001" }, PhoneRows("PHONEBOOK", "FIRST_NAME", "TEL_NUM_0"));

            // The Outlook edit needs SaveLater's later save time to be taken as a change.
            mina.MobileTelephoneNumber = "010-1111-9999";
            SaveLater(mina);
            // Deleted on the phone while the Outlook contact is edited, so one sync carries a
            // change in each direction.
            PhoneDelete("PHONEBOOK", "FIRST_NAME", "Tom");
            Sync(false);
            Assert.Equal(new[] { "Mina Kim|010-1111-9999|" }, Contacts());
            Assert.Equal(new[] { "Mina|010-1111-9999" }, PhoneRows("PHONEBOOK", "FIRST_NAME", "TEL_NUM_0"));

            // the phone drops Mina's fax and telex numbers: Outlook's go too
            using (SqliteConnection db = Open())
            {
                // Only one phonebook row remains at this point, so the UPDATE without WHERE
                // touches just that row: its count drops to one and slots 1 and 2 are emptied.
                new SqliteCommand("UPDATE PHONEBOOK SET TEL_COUNT = 1, TEL_TYPE_1 = NULL, TEL_NUM_1 = NULL, TEL_TYPE_2 = NULL, TEL_NUM_2 = NULL", db).ExecuteNonQuery();
            }
            Sync(false);
            // Both fields are read from fresh lookups after the sync.
            Assert.Equal(new string[] { null, null }, new[] { Find("Mina").OtherFaxNumber, Find("Mina").TelexNumber });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ContactGroups_BothWays_ThenPhoneMembershipChangeAndDelete(bool memDB)
        {
            // Set before any phone access, so PhoneAdd, the sync and PhoneRows all use the chosen
            // storage.
            _phone.Model.UseMemDB = memDB;
            // The Outlook contact with a category tests the PC-to-phone direction; the phone's
            // group and member rows below test the other.
            AddContact("Mina", "Kim", "010-1111-0001", "Friends");
            AddContact("Sara", "Park", "010-1111-0003");
            // The phone IDs are kept so membership rows can be linked below.
            long tom = PhoneAdd("PHONEBOOK", "FIRST_NAME", "Tom", "LAST_NAME", "Choi", "TEL_COUNT", 1, "TEL_TYPE_0", "CELL", "TEL_NUM_0", "010-2222-0001");
            long bob = PhoneAdd("PHONEBOOK", "FIRST_NAME", "Bob", "LAST_NAME", "Han", "TEL_COUNT", 1, "TEL_TYPE_0", "CELL", "TEL_NUM_0", "010-2222-0003");
            long family = PhoneAdd("PB_GROUP", "NAME", "Family");
            PhoneAdd("GROUP_MEMBERS", "PB_ID", tom, "GROUP_ID", family);

            Sync(true);
            // After the first sync, the phone group is a category on its member, the Outlook
            // category is a group on the phone, and contacts without groups have neither.
            Assert.Equal(new[] { "Bob Han|010-2222-0003|", "Mina Kim|010-1111-0001|Friends", "Sara Park|010-1111-0003|", "Tom Choi|010-2222-0001|Family" }, Contacts());
            Assert.Equal(new[] { "Family", "Friends" }, CategoryNames());
            Assert.Equal(new[] { "Family", "Friends" }, PhoneRows("PB_GROUP", "NAME"));
            Assert.Equal(new[] { "Mina|Friends", "Tom|Family" }, PhoneRows("GROUP_MEMBERS", "PB_ID", "GROUP_ID"));

            // Membership moves to another phone contact; the old member's row is removed before
            // the contact itself.
            PhoneAdd("GROUP_MEMBERS", "PB_ID", bob, "GROUP_ID", family);
            PhoneDelete("GROUP_MEMBERS", "PB_ID", tom);
            PhoneDelete("PHONEBOOK", "FIRST_NAME", "Tom");
            Sync(true);
            // The deleted contact is gone from Outlook and the new member carries the category.
            Assert.Equal(new[] { "Bob Han|010-2222-0003|Family", "Mina Kim|010-1111-0001|Friends", "Sara Park|010-1111-0003|" }, Contacts());
            Assert.Equal(new[] { "Bob|Family", "Mina|Friends" }, PhoneRows("GROUP_MEMBERS", "PB_ID", "GROUP_ID"));
        }

        [Fact]
        public void Groups_PhoneRenameAndOutlookMembershipChange_ReachTheOtherSide()
        {
            // a model whose contacts carry a last-modified column, left empty by the phone's own contacts
            _phone.Model.SetModelDBProperty("PhoneBook.schema.PHONEBOOK.createTable", PhoneSchema.PhonebookColumns + ", LAST_REVISION DATETIME");
            AddContact("Mina", "Kim", "010-1111-0001", "Friends");
            ContactItem sara = AddContact("Sara", "Park", "010-1111-0003");
            long tom = PhoneAdd("PHONEBOOK", "FIRST_NAME", "Tom", "LAST_NAME", "Choi", "TEL_COUNT", 1, "TEL_TYPE_0", "CELL", "TEL_NUM_0", "010-2222-0001");
            // The inner call inserts the group first; its ID becomes the membership's GROUP_ID.
            PhoneAdd("GROUP_MEMBERS", "PB_ID", tom, "GROUP_ID", PhoneAdd("PB_GROUP", "NAME", "Family"));
            Sync(true);

            using (SqliteConnection db = Open())
            {
                // Both edits go straight to the SQLite tables, past the helpers: a group rename
                // and a number change.
                new SqliteCommand("UPDATE PB_GROUP SET NAME = 'Relatives' WHERE NAME = 'Family'", db).ExecuteNonQuery();
                new SqliteCommand("UPDATE PHONEBOOK SET TEL_NUM_0 = '010-2222-9999' WHERE FIRST_NAME = 'Tom'", db).ExecuteNonQuery();
            }
            // The category was registered by the first AddContact, so assigning it only adds a
            // membership; the later save makes it an Outlook change.
            sara.Categories = "Friends";
            SaveLater(sara);
            Sync(true);
            // The rename arrives as a new category name on the group's member, and the old name
            // leaves the category list.
            Assert.Equal(new[] { "Mina Kim|010-1111-0001|Friends", "Sara Park|010-1111-0003|Friends", "Tom Choi|010-2222-9999|Relatives" }, Contacts());
            Assert.Equal(new[] { "Friends", "Relatives" }, CategoryNames());
            Assert.Equal(new[] { "Mina|Friends", "Sara|Friends", "Tom|Relatives" }, PhoneRows("GROUP_MEMBERS", "PB_ID", "GROUP_ID"));

            // the phone does not report Sara, updated by the sync, as changed: a second Outlook edit reaches it
            sara.MobileTelephoneNumber = "010-1111-3333";
            // Two minutes ahead, past the one-minute save before it, so this edit is again newer
            // than the last sync; the clock stays there for the rest of the test.
            OutlookStore.Clock = () => DateTime.Now.AddMinutes(2);
            sara.Save();
            Sync(true);
            Assert.Contains("Sara|010-1111-3333", PhoneRows("PHONEBOOK", "FIRST_NAME", "TEL_NUM_0"));
        }

        [Fact]
        public void FirstSync_DuplicatesByNameNumberAndEmail_AreSameMergedOrInConflict()
        {
            // Four pairs of first-sync duplicates: equal in name, number and e-mail; equal but
            // with a home number only on the phone; equal but with different home numbers; equal
            // in name with different mobile numbers.
            AddContact("Dana", "Same", "010-3000-0001", null, c => c.Email1Address = "same@example.com");
            AddContact("Eli", "Merge", "010-3000-0002");
            AddContact("Fay", "Clash", "010-3000-0003", null, c => c.HomeTelephoneNumber = "02-555-0003");
            AddContact("Gus", "Name", "010-3000-0004");
            PhoneAdd("PHONEBOOK", "FIRST_NAME", "Dana", "LAST_NAME", "Same", "TEL_COUNT", 1, "TEL_TYPE_0", "CELL", "TEL_NUM_0", "010-3000-0001",
                "EMAIL_COUNT", 1, "EMAIL_TYPE_0", "HOME", "EMAIL_ADDR_0", "same@example.com");
            PhoneAdd("PHONEBOOK", "FIRST_NAME", "Eli", "LAST_NAME", "Merge", "TEL_COUNT", 2, "TEL_TYPE_0", "CELL", "TEL_NUM_0", "010-3000-0002",
                "TEL_TYPE_1", "HOME", "TEL_NUM_1", "02-555-0002");
            PhoneAdd("PHONEBOOK", "FIRST_NAME", "Fay", "LAST_NAME", "Clash", "TEL_COUNT", 2, "TEL_TYPE_0", "CELL", "TEL_NUM_0", "010-3000-0003",
                "TEL_TYPE_1", "HOME", "TEL_NUM_1", "02-555-9993");
            PhoneAdd("PHONEBOOK", "FIRST_NAME", "Gus", "LAST_NAME", "Name", "TEL_COUNT", 1, "TEL_TYPE_0", "CELL", "TEL_NUM_0", "010-3000-0099");

            List<string> conflicts = new List<string>();
            // The handler goes on the PC provider through setup, before the sync, and records the
            // first name of each conflicting source item.
            Sync(false, pc => pc.CustomConflicting += (source, target) => conflicts.Add(((PhonebookItem)source).FirstName));

            // same name, number and e-mail: one contact each side (Gus differs in his number: two)
            Assert.Equal(new[] { "Dana Same|010-3000-0001|", "Eli Merge|010-3000-0002|", "Fay Clash|010-3000-0003|",
                "Gus Name|010-3000-0004|", "Gus Name|010-3000-0099|" }, Contacts());
            // Five phone rows: the three matched pairs once each and the two contacts that differ
            // in their number.
            Assert.Equal(5, PhoneRows("PHONEBOOK", "FIRST_NAME").Count);
            // the phone's home number fills Outlook's empty one; two different home numbers are a conflict, skipped
            Assert.Equal("02-555-0002", Find("Eli").HomeTelephoneNumber);
            Assert.Equal(new[] { "Fay" }, conflicts);
            // After the conflict each side keeps its own home number.
            Assert.Equal("02-555-0003", Find("Fay").HomeTelephoneNumber);
            Assert.Equal(new[] { "Fay|02-555-9993" }, PhoneRows("PHONEBOOK", "FIRST_NAME", "TEL_NUM_1").Where(r => r.StartsWith("Fay")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FirstSync_MergeOntoThePhone_KeepsWhatThePhoneHas(bool memDB)
        {
            // As in the groups test, set before any phone access.
            _phone.Model.UseMemDB = memDB;
            // The Outlook contact holds a second e-mail, a business address and a business page
            // beyond what the phone record below has.
            AddContact("Ivy", "Merge", "010-3000-0010", null, c =>
            {
                c.Email1Address = "ivy@example.com";
                c.Email2Address = "ivy@work.example.com";
                c.HomeAddressStreet = "1 Home St";
                c.BusinessAddressStreet = "2 Work Rd";
                c.PersonalHomePage = "http://ivy.example.com";
                c.BusinessHomePage = "http://work.example.com";
            });
            // Each phone list starts with one HOME entry in slot 0, so whatever the merge adds
            // must land in slot 1.
            PhoneAdd("PHONEBOOK", "FIRST_NAME", "Ivy", "LAST_NAME", "Merge", "TEL_COUNT", 1, "TEL_TYPE_0", "CELL", "TEL_NUM_0", "010-3000-0010",
                "EMAIL_COUNT", 1, "EMAIL_TYPE_0", "HOME", "EMAIL_ADDR_0", "ivy@example.com",
                "ADDR_COUNT", 1, "ADDR_TYPE_0", "HOME", "ADDR_STREET_0", "1 Home St",
                "URL_COUNT", 1, "URL_TYPE_0", "HOME", "URL_ADDR_0", "http://ivy.example.com");
            Sync(false);

            // the PC's second e-mail, business address and business page join what the phone holds
            Assert.Equal(new[] { "ivy@example.com|ivy@work.example.com" }, PhoneRows("PHONEBOOK", "EMAIL_ADDR_0", "EMAIL_ADDR_1"));
            Assert.Equal(new[] { "HOME|1 Home St|WORK|2 Work Rd" }, PhoneRows("PHONEBOOK", "ADDR_TYPE_0", "ADDR_STREET_0", "ADDR_TYPE_1", "ADDR_STREET_1"));
            Assert.Equal(new[] { "HOME|http://ivy.example.com|WORK|http://work.example.com" }, PhoneRows("PHONEBOOK", "URL_TYPE_0", "URL_ADDR_0", "URL_TYPE_1", "URL_ADDR_1"));
        }
    }
}
