/*
 * Integration tests sync the Windows contact store or the Windows Address Book with the phonebook
 * database through SyncController. The constructor redirects both stores into the test's own
 * folder. Each test seeds one or both sides with the helpers below, runs Sync once or twice, then
 * reads both sides back as sorted, bar-joined strings and compares them. A second Sync in the same
 * test reuses the same provider ids and metadata files, so it checks the edits and deletes made
 * since the first sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Plugin.SyncProviderLib;
using Microsoft.Communications.Contacts;
using NKTWABLib;
using Xunit;
using WinContact = Microsoft.Communications.Contacts.Contact;

namespace SyncProviderLib.Tests
{
    /// <summary>
    /// Jobs wincontacts and wab: Windows Contacts or the Windows Address Book with the stand-in phone's
    /// phonebook, synced through SyncController as the host does.
    /// </summary>
    public class WindowsTests : PhoneSyncTest
    {
        public WindowsTests()
            : base("windowstest")
        {
            // Both stores point into the per-test folder, so each test reads and writes its own
            // contact store and address-book file.
            ContactManager.RootFolder = Path.Combine(_dir, "Contacts");
            NKTWAB.StorePath = Path.Combine(_dir, "wab-store.xml");
            // Registers this phone's phonebook provider with the base class before any test seeds
            // data.
            InitPhone(DeviceDataProvider.CreatePhonebookInstance(_phone));
        }

        /// <summary>One sync of job wab (or wincontacts) as the host runs it; with a folder, the user chose to sync that folder only.</summary>
        private void Sync(bool wab, string folder = null)
        {
            // The job name selects both the pc- and phone- metadata file sets and the replica ids,
            // so the two jobs never share state.
            string job = wab ? "wab" : "wincontacts";
            string[] pcFiles = Files("pc-" + job), phoneFiles = Files("phone-" + job);
            // The ids come from the job name's hash, so repeated calls in one test reuse the same
            // ids along with the same files; this lets a second Sync pick up where the first left
            // off.
            Guid pcId = new Guid(job.GetHashCode(), 1, 1, new byte[8]), phoneId = new Guid(job.GetHashCode(), 2, 2, new byte[8]);
            SYNC_DATASTORE store = SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK;
            // For the address book, passing a folder name switches the provider from all folders
            // to that folder alone; Windows Contacts always gets fixed arguments.
            GeneralProvider pc = wab
                ? (GeneralProvider)new WindowsAddressProvider(store, pcId, pcFiles[0], pcFiles[1], pcFiles[2], pcFiles[3], _phone, folder == null, false, folder != null, folder ?? "")
                : new WindowsContactProvider(store, pcId, pcFiles[0], pcFiles[1], pcFiles[2], pcFiles[3], _phone, true, false, false, "");
            PhoneProvider phone = new PhoneContactProvider(store, phoneId, phoneFiles[0], phoneFiles[1], phoneFiles[2], phoneFiles[3], _phone, null, "");
            // Both providers get one shared SettingInfo instance.
            pc.PbSettingInfo = phone.PbSettingInfo = new SettingInfo();
            pc.SupportLastModificationTime = true;
            Sync(pc, phone);
        }

        private static WinContact AddWinContact(string given, string family, string mobile, byte[] photo = null)
        {
            // Nothing reaches the store until CommitChanges. A given photo goes into a new
            // PhotoCollection node labelled UserTile, which is the label WinContacts reads back.
            WinContact contact = new ContactManager().CreateContact();
            contact.Names.Default = new NameBuilder { GivenName = given, FamilyName = family };
            contact.PhoneNumbers.Add(new PhoneNumberBuilder { Number = mobile }, "Cellular");
            if (photo != null)
            {
                string node = contact.AddNode("PhotoCollection", true);
                contact.SetBinaryProperty(node + "/Value", new MemoryStream(photo), "image/png");
                contact.GetLabelCollection(node).Add("UserTile");
            }
            contact.CommitChanges();
            return contact;
        }

        /// <summary>"Given Family|mobile|photo type" of every Windows contact, sorted.</summary>
        private static List<string> WinContacts()
        {
            // The photo's ValueType is its MIME type, so each string ends in image/png or
            // image/jpeg, or in nothing for a contact without a tile.
            return new ContactManager().GetContactCollection().Select(c => string.Format("{0} {1}|{2}|{3}",
                c.Names.Default.GivenName, c.Names.Default.FamilyName, c.PhoneNumbers["Cellular"].Number, c.Photos["UserTile"].ValueType)).OrderBy(s => s).ToList();
        }

        /// <summary>Writes the address book file: folders of "First Last mobile [e-mail]" contacts, the first folder the default.</summary>
        private static void WriteWab(params string[][] folders)
        {
            // Each contact string is split on spaces into first name, last name, mobile and an
            // optional e-mail, so a single name must contain no space; the first folder is marked
            // default="true".
            File.WriteAllText(NKTWAB.StorePath, "<wab>" + string.Concat(folders.Select((f, i) => string.Format("<folder name=\"{0}\"{1}>{2}</folder>",
                f[0], i == 0 ? " default=\"true\"" : "", string.Concat(f.Skip(1).Select(c => c.Split(' ')).Select(c => string.Format(
                "<contact><FirstName>{0}</FirstName><LastName>{1}</LastName><MobileTelephoneNumber>{2}</MobileTelephoneNumber><Email1Address>{3}</Email1Address></contact>",
                c[0], c[1], c[2], c.Length > 3 ? c[3] : "")))))) + "</wab>");
        }

        /// <summary>"folder|First Last|mobile|e-mail" of every address book contact, sorted.</summary>
        private static List<string> WabContacts()
        {
            // The address-book collections are indexed from 1, hence the ranges from 1 to Count
            // for both folders and contacts.
            Folders folders = new NKTWAB().RootFolder.Folders;
            return Enumerable.Range(1, folders.Count).SelectMany(f => Enumerable.Range(1, folders[f].Contacts.Count).Select(c => folders[f].Contacts[c])
                .Select(c => string.Format("{0}|{1} {2}|{3}|{4}", folders[f].Name, c.FirstName, c.LastName, c.MobileTelephoneNumber, c.Email1Address)))
                .OrderBy(s => s).ToList();
        }

        private static NKTWABLib.Contact FindWab(string first)
        {
            Folders folders = new NKTWAB().RootFolder.Folders;
            // Single throws unless exactly one contact across all folders has this first name.
            return Enumerable.Range(1, folders.Count).SelectMany(f => Enumerable.Range(1, folders[f].Contacts.Count).Select(c => folders[f].Contacts[c]))
                .Single(c => c.FirstName == first);
        }

        private void PhoneAdd(string first, string last, string mobile, string email = "", string photoPath = "")
        {
            // EMAIL_COUNT is 1 only when an address is given, and PHOTO_TYPE is IMAGE_PHOTO only
            // with a photo path; otherwise those columns hold empty strings.
            Execute(string.Format("INSERT INTO PHONEBOOK (FIRST_NAME, LAST_NAME, TEL_COUNT, TEL_TYPE_0, TEL_NUM_0, EMAIL_COUNT, EMAIL_TYPE_0, EMAIL_ADDR_0, PHOTO_TYPE, THUMBNAIL_PATH) " +
                "VALUES ('{0}', '{1}', 1, 'CELL', '{2}', {3}, 'HOME', '{4}', '{5}', '{6}')", first, last, mobile, email.Length > 0 ? 1 : 0, email,
                photoPath.Length > 0 ? "IMAGE_PHOTO" : "", photoPath));
        }

        [Fact]
        public void WinContacts_BothWaysWithPhotos_ThenEditAndPhoneDelete()
        {
            WinContact mina = AddWinContact("Mina", "Park", "010-1111-0001", Png);
            File.WriteAllBytes(Path.Combine(_dir, "tom.png"), Png);
            PhoneAdd("Tom", "Hale", "010-2222-0001", "", Path.Combine(_dir, "tom.png"));
            // With no WHERE clause this sets the work fields on every row, which at this point is
            // only the contact just added.
            Execute("UPDATE PHONEBOOK SET COMPANY_NAME_0 = 'Acme', DEPARTMENT_0 = 'Sales', COMPANY_POS_0 = 'Clerk', NOTES_0 = 'met at fair'");

            Sync(false);
            // the phone's photo becomes the contact's user tile (as JPEG); the contact's photo is handed to the phone as a file
            Assert.Equal(new[] { "Mina Park|010-1111-0001|image/png", "Tom Hale|010-2222-0001|image/jpeg" }, WinContacts());
            // The phone's company, department, position and notes columns land in the contact's
            // Business position and its Notes.
            WinContact tom = new ContactManager().GetContactCollection().Single(c => c.Names.Default.GivenName == "Tom");
            Position work = tom.Positions["Business"];
            Assert.Equal(new[] { "Acme", "Sales", "Clerk", "met at fair" }, new[] { work.Company, work.Department, work.JobTitle, tom.Notes });
            // The Windows photo reaches the phone as a file path in THUMBNAIL_PATH, and the file's
            // bytes match the original PNG exactly.
            string minaPhoto = Rows("SELECT THUMBNAIL_PATH FROM PHONEBOOK WHERE FIRST_NAME = 'Mina'").Single();
            Assert.Equal(Png, File.ReadAllBytes(minaPhoto));
            Assert.Equal(new[] { "Mina|010-1111-0001|IMAGE_PHOTO", "Tom|010-2222-0001|IMAGE_PHOTO" }, Rows("SELECT FIRST_NAME, TEL_NUM_0, PHOTO_TYPE FROM PHONEBOOK"));

            // Between syncs the number changes on Windows and the other contact is deleted on the
            // phone, so the next sync must carry one edit each way and one delete.
            mina.PhoneNumbers.Clear();
            mina.PhoneNumbers.Add(new PhoneNumberBuilder { Number = "010-1111-9999" }, "Cellular");
            mina.CommitChanges();
            Execute("DELETE FROM PHONEBOOK WHERE FIRST_NAME = 'Tom'");
            // a phone contact whose picture file is gone is still saved, without a picture
            PhoneAdd("Ann", "Lee", "010-2222-0002", "", Path.Combine(_dir, "gone.png"));
            Sync(false);
            // The phone-side delete removed the contact from Windows, the edited number reached
            // the phone, and the contact with the missing picture file has an empty photo type.
            Assert.Equal(new[] { "Ann Lee|010-2222-0002|", "Mina Park|010-1111-9999|image/png" }, WinContacts());
            Assert.Equal(new[] { "Ann|010-2222-0002", "Mina|010-1111-9999" }, Rows("SELECT FIRST_NAME, TEL_NUM_0 FROM PHONEBOOK"));
        }

        [Fact]
        public void Wab_BothWays_ThenPhoneEditAndWabDelete()
        {
            WriteWab(new[] { "Main Identity's Contacts", "Ola Berg 010-3333-0001 ola@example.com" });
            PhoneAdd("Tom", "Hale", "010-2222-0001");
            // an address that is neither home nor work takes a free slot of the address book
            Execute("UPDATE PHONEBOOK SET ADDR_COUNT = 1, ADDR_TYPE_0 = 'OTHER', ADDR_STREET_0 = 'Main St 1', ADDR_LOCALITY_0 = 'Oslo'");

            Sync(true);
            // The OTHER address lands in the address book's home-address fields.
            Assert.Equal("Main St 1|Oslo", FindWab("Tom").HomeAddressStreet + "|" + FindWab("Tom").HomeAddressCity);
            // The phone contact goes into the default folder, and its empty e-mail stays empty.
            Assert.Equal(new[] { "Main Identity's Contacts|Ola Berg|010-3333-0001|ola@example.com", "Main Identity's Contacts|Tom Hale|010-2222-0001|" }, WabContacts());
            Assert.Equal(new[] { "Ola|010-3333-0001|ola@example.com", "Tom|010-2222-0001|" }, Rows("SELECT FIRST_NAME, TEL_NUM_0, EMAIL_ADDR_0 FROM PHONEBOOK"));

            // A number edited on the phone and a contact deleted in the address book must each
            // cross to the other side.
            Execute("UPDATE PHONEBOOK SET TEL_NUM_0 = '010-2222-9999' WHERE FIRST_NAME = 'Tom'");
            FindWab("Ola").Delete();
            Sync(true);
            Assert.Equal(new[] { "Main Identity's Contacts|Tom Hale|010-2222-9999|" }, WabContacts());
            Assert.Equal(new[] { "Tom|010-2222-9999" }, Rows("SELECT FIRST_NAME, TEL_NUM_0 FROM PHONEBOOK"));
        }

        [Fact]
        public void FirstSync_WabAndPhoneContactsAreOneOnlyWhenNameNumberAndEmailAgree()
        {
            // The first pair agrees on name, number and e-mail, the second differs only in number,
            // and the third only in e-mail.
            WriteWab(new[] { "Main Identity's Contacts", "Dana Same 010-3000-0001 same@example.com", "Gus Number 010-3000-0002", "Hal Mail 010-3000-0003 hal@home.example" });
            PhoneAdd("Dana", "Same", "010-3000-0001", "same@example.com");
            PhoneAdd("Gus", "Number", "010-3000-0099");
            PhoneAdd("Hal", "Mail", "010-3000-0003", "hal@work.example");

            Sync(true);
            // Only the fully agreeing pair merges; each of the other pairs stays as two contacts,
            // so both sides end with five entries, including two with the same name and number.
            Assert.Equal(new[] { "Dana|010-3000-0001", "Gus|010-3000-0002", "Gus|010-3000-0099", "Hal|010-3000-0003", "Hal|010-3000-0003" },
                Rows("SELECT FIRST_NAME, TEL_NUM_0 FROM PHONEBOOK"));
            // Folder and e-mail are dropped before comparing, and the result is sorted again.
            Assert.Equal(new[] { "Dana Same|010-3000-0001", "Gus Number|010-3000-0002", "Gus Number|010-3000-0099", "Hal Mail|010-3000-0003", "Hal Mail|010-3000-0003" },
                WabContacts().Select(c => string.Join("|", c.Split('|').Skip(1).Take(2))).OrderBy(s => s));
        }

        [Fact]
        public void Wab_SyncsEveryFolderButTheDirectoryServices()
        {
            // There are four folders: the empty default, two directory-service folders and one
            // ordinary folder holding a contact.
            WriteWab(new[] { "Main Identity's Contacts" }, new[] { "Active Directory", "Dir Entry 010-4000-0002" },
                new[] { "Friends", "Kari Nord 010-4000-0001" }, new[] { "VeriSign", "Cert Holder 010-4000-0003" });

            Sync(true);
            // Only the ordinary folder's contact reaches the phone.
            Assert.Equal(new[] { "Kari|010-4000-0001" }, Rows("SELECT FIRST_NAME, TEL_NUM_0 FROM PHONEBOOK"));
            // Nothing is added to or removed from the address book.
            Assert.Equal(3, WabContacts().Count);
        }

        [Fact]
        public void Wab_SyncsOnlyTheSelectedFolder()
        {
            // a directory service between the folders does not hide the chosen folder
            WriteWab(new[] { "Main Identity's Contacts", "Ola Berg 010-4100-0001" }, new[] { "Active Directory" }, new[] { "Friends", "Kari Nord 010-4100-0002" });
            PhoneAdd("Tom", "Hale", "010-4100-0003");

            Sync(true, "Friends");
            // The default folder's contact stays off the phone, and the phone contact is created
            // in the selected folder.
            Assert.Equal(new[] { "Kari|010-4100-0002", "Tom|010-4100-0003" }, Rows("SELECT FIRST_NAME, TEL_NUM_0 FROM PHONEBOOK"));
            Assert.Equal(new[] { "Friends|Kari Nord|010-4100-0002|", "Friends|Tom Hale|010-4100-0003|", "Main Identity's Contacts|Ola Berg|010-4100-0001|" }, WabContacts());

            // A repeat sync of the same folder must change nothing: no duplicates on either side,
            // and the unselected contact is left alone.
            Sync(true, "Friends");
            Assert.Equal(new[] { "Kari|010-4100-0002", "Tom|010-4100-0003" }, Rows("SELECT FIRST_NAME, TEL_NUM_0 FROM PHONEBOOK"));
            Assert.Equal(3, WabContacts().Count);
        }
    }
}
