/*
 * Tests the Google contact job against an account kept as an XML file under GDataStore.Folder, and
 * the string protection of WebSync_CryptSettings. The constructor writes an account with a
 * password, one group and three contacts, then prepares the phone; a test may overwrite the file
 * before syncing. Sync builds new providers on every call, logs in with the file's password and
 * runs the base class's Sync. Results are read back from the phone with Rows and from the account
 * file with GoogleContacts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Plugin.SyncProviderLib;
using Google.GData.Client;
using Xunit;

namespace SyncProviderLib.Tests
{
    /// <summary>
    /// Job google (Google contacts and groups with the phone's, after the login) and job crypt (saved credentials).
    /// </summary>
    public class GoogleTests : PhoneSyncTest
    {
        /// <summary>
        /// The account name keys the file path that GDataStore.PathOf gives.
        /// </summary>
        private const string Account = "mina@example.com";

        public GoogleTests()
            : base("googletest")
        {
            // The store folder lies under the test's own directory, so accounts of different tests
            // never meet.
            GDataStore.Folder = Path.Combine(_dir, "google-store");
            Directory.CreateDirectory(GDataStore.Folder);
            // The password attribute is the one the tests' logins use, and the group's id is what
            // groupMembership href points at. The third contact carries an organization, a postal
            // address and a photo whose content is the base class's Png in Base64.
            new XElement("account", new XAttribute("password", "secret"),
                new XElement("group", new XAttribute("id", "hiking"), new XAttribute("title", "Hiking")),
                Contact("Mina", "Kim", "010-1111-1111", "hiking"),
                Contact("Joon", "Park", "010-2222-2222", "hiking"),
                Contact("Sara", "Lee", "010-3333-3333", null,
                    new XElement("organization", new XAttribute("name", "Hanil")),
                    new XElement("postalAddress", new XAttribute("street", "12 Main St"), new XAttribute("city", "Seoul")),
                    new XElement("photo", new XAttribute("etag", "p1"), Convert.ToBase64String(Png)))).Save(GDataStore.PathOf(Account));
            // The phone's phonebook is prepared before any test syncs.
            InitPhone(DeviceDataProvider.CreatePhonebookInstance(_phone));
        }

        private static XElement Contact(string given, string family, string phone, string group, params XElement[] more)
        {
            // A null group gives a null child, which XElement skips, so that contact has no
            // membership; more appends any extra elements.
            return new XElement("contact",
                new XElement("name", new XAttribute("givenName", given), new XAttribute("familyName", family)),
                new XElement("phoneNumber", new XAttribute("rel", "http://schemas.google.com/g/2005#mobile"), new XAttribute("value", phone)),
                group == null ? null : new XElement("groupMembership", new XAttribute("href", group)), more);
        }

        /// <summary>The login as the settings screen does it: the result code through ActionResult.</summary>
        private static int Login(GoogleProvider provider, string password)
        {
            // Stays -1 unless actionResult is called before Login returns.
            int code = -1;
            provider.actionResult = delegate (int result, string id) { code = result; };
            provider.Login(Account, password);
            return code;
        }

        /// <summary>One google job: Google to the phone, the queued actions sent, the phone to Google.</summary>
        private void Sync()
        {
            string[] google = Files("pc-google"), phone = Files("phone-google");
            // Both sides use fixed IDs and the same file sets on every call.
            GoogleProvider_Contact pc = new GoogleProvider_Contact(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, new Guid(1, 1, 1, new byte[8]),
                google[0], google[1], google[2], google[3], _phone);
            PhoneProvider_Contact device = new PhoneProvider_Contact(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, new Guid(2, 2, 2, new byte[8]),
                phone[0], phone[1], phone[2], phone[3], _phone, null, "");
            // One SettingInfo object is shared by both providers.
            pc.PbSettingInfo = device.PbSettingInfo = new SettingInfo();
            pc._enSyncType = device._enSyncType = SYNC_TYPE.Google;
            device.SupportGroup = true;
            // the host lets photos go along with the contacts
            pc.SupportLastModificationTime = true;
            // A failed login ends the test here, before any sync.
            Assert.Equal(0, Login(pc, "secret"));
            Sync(pc, device);
        }

        /// <summary>Google's contacts as "given family phone [group titles] company|note|photo", from the account file.</summary>
        private static List<string> GoogleContacts()
        {
            XElement account = XElement.Load(GDataStore.PathOf(Account));
            // Group IDs map to titles so memberships can be shown by title.
            Dictionary<string, string> groups = account.Elements("group").ToDictionary(g => (string)g.Attribute("id"), g => (string)g.Attribute("title"));
            // Titles beginning with "System" are left out, so only the account's own groups are
            // compared. Note comes from the content element and company from the first
            // organization. A contact without a phoneNumber element, or with a membership to an
            // unknown group, makes this throw.
            return account.Elements("contact").Select(c => string.Format("{0} {1} {2} [{3}] {4}|{5}|{6}",
                (string)c.Element("name").Attribute("givenName"), (string)c.Element("name").Attribute("familyName"),
                (string)c.Element("phoneNumber").Attribute("value"),
                string.Join(",", c.Elements("groupMembership").Select(m => groups[(string)m.Attribute("href")]).Where(t => !t.StartsWith("System"))),
                (string)c.Elements("organization").Attributes("name").FirstOrDefault(), (string)c.Element("content"),
                c.Element("photo") == null ? "" : "photo")).OrderBy(s => s).ToList();
        }

        [Fact]
        public void GoogleJob_BringsContactsAndGroupToThePhone_AndPhoneEditAndDeleteBack()
        {
            Sync();

            // All three contacts reach the phone, compared sorted by first name.
            Assert.Equal(new[] { "Joon|Park|010-2222-2222", "Mina|Kim|010-1111-1111", "Sara|Lee|010-3333-3333" },
                Rows("SELECT FIRST_NAME, LAST_NAME, TEL_NUM_0 FROM PHONEBOOK"));
            Assert.Equal(new[] { "Hiking" }, Rows("SELECT NAME FROM PB_GROUP"));
            // Membership rows are joined to both names; the contact without a group has no row.
            Assert.Equal(new[] { "Joon|Hiking", "Mina|Hiking" }, Rows("SELECT p.FIRST_NAME, g.NAME FROM GROUP_MEMBERS m " +
                "JOIN PHONEBOOK p ON p.ID = m.PB_ID JOIN PB_GROUP g ON g.ID = m.GROUP_ID"));
            // Sara's company, hand-written postal address and photo reach the phone
            Assert.Equal(new[] { "Hanil|12 Main St|Seoul|IMAGE_PHOTO" }, Rows("SELECT COMPANY_NAME_0, ADDR_STREET_0, ADDR_LOCALITY_0, PHOTO_TYPE FROM PHONEBOOK WHERE FIRST_NAME = 'Sara'"));
            // THUMBNAIL_PATH names a file whose bytes must equal the decoded photo.
            Assert.Equal(Png, File.ReadAllBytes(Rows("SELECT THUMBNAIL_PATH FROM PHONEBOOK WHERE FIRST_NAME = 'Sara'").Single()));

            // on the phone: Sara's number edited, Mina given a company, a note and a picture
            File.WriteAllBytes(Path.Combine(_dir, "mina.png"), Png);
            Execute(string.Format("UPDATE PHONEBOOK SET COMPANY_NAME_0 = 'Acme', NOTES_0 = 'met at fair', PHOTO_TYPE = 'IMAGE_PHOTO', THUMBNAIL_PATH = '{0}' " +
                "WHERE FIRST_NAME = 'Mina'", Path.Combine(_dir, "mina.png")));
            Execute("UPDATE PHONEBOOK SET TEL_NUM_0 = '010-9999-9999' WHERE FIRST_NAME = 'Sara'");
            // The membership row is removed before its contact.
            Execute("DELETE FROM GROUP_MEMBERS WHERE PB_ID = (SELECT ID FROM PHONEBOOK WHERE FIRST_NAME = 'Joon')");
            Execute("DELETE FROM PHONEBOOK WHERE FIRST_NAME = 'Joon'");
            Sync();

            // The phone deletion removes the contact from Google and the phone edits reach it,
            // while the other contact keeps its earlier company and photo; a contact without
            // groups shows "[]".
            Assert.Equal(new[] { "Mina Kim 010-1111-1111 [Hiking] Acme|met at fair|photo", "Sara Lee 010-9999-9999 [] Hanil||photo" }, GoogleContacts());
            Assert.Equal(2, Rows("SELECT ID FROM PHONEBOOK").Count);
        }

        [Fact]
        public void GoogleJob_EventThatIsNoAnniversary_PhotoFileThatCannotBeWritten()
        {
            // The account is rewritten without a group. One contact has an event of relation
            // "other"; the other has an id, no phone number and a photo.
            new XElement("account", new XAttribute("password", "secret"),
                Contact("Mina", "Kim", "010-1111-1111", null,
                    new XElement("event", new XAttribute("relation", "other"), new XAttribute("startTime", "2011-03-03"), new XAttribute("allDay", "true"))),
                new XElement("contact", new XAttribute("id", "sara"),
                    new XElement("name", new XAttribute("givenName", "Sara"), new XAttribute("familyName", "Lee")),
                    new XElement("photo", new XAttribute("etag", "p1"), Convert.ToBase64String(Png)))).Save(GDataStore.PathOf(Account));
            // where Sara's photo file would go there is a folder: writing the file fails
            Directory.CreateDirectory(Path.Combine(Files("pc-google")[0], "Photo", "sara.jpg"));

            // Run on a task and waited on for 60 seconds, so a hang fails the test instead of
            // blocking the run.
            Assert.True(System.Threading.Tasks.Task.Run(() => Sync()).Wait(60000), "the sync did not end");

            // Mina's other event is no anniversary; Sara comes without a photo
            Assert.Equal(new[] { "Mina|010-1111-1111|", "Sara||" },
                Rows("SELECT FIRST_NAME, TEL_NUM_0, PHOTO_TYPE FROM PHONEBOOK"));
            // The event did not become an anniversary date.
            Assert.Equal(new[] { "" }, Rows("SELECT ANNIVERSARY_DATE_0 FROM PHONEBOOK WHERE FIRST_NAME = 'Mina'"));
        }

        [Fact]
        public void Login_WrongPasswordOrUnknownAccount_AnswersWrongIdPassword_AndThrows()
        {
            GoogleProvider provider = new GoogleProvider();
            int code = -1;
            provider.actionResult = delegate (int result, string id) { code = result; };
            // Assert.Throws checks the exact type, so Login must throw Exception itself; the
            // callback still receives the code before that.
            Assert.Throws<Exception>(() => provider.Login(Account, "wrong"));
            Assert.Equal((int)WebSyncProvider.eLoginResult.WRONG_IDPWD, code);
            // A failed login leaves the provider logged out.
            Assert.False(provider.GetIsLogin);

            code = -1;
            // An account without a file answers with the same code.
            Assert.Throws<Exception>(() => new GoogleProvider { actionResult = (result, id) => code = result }.Login("nobody@example.com", "secret"));
            Assert.Equal((int)WebSyncProvider.eLoginResult.WRONG_IDPWD, code);

            // an error that is no web answer (the account's file is damaged) is reported too
            File.WriteAllText(GDataStore.PathOf("damaged@example.com"), "<account password=");
            code = -1;
            Assert.Throws<Exception>(() => new GoogleProvider { actionResult = (result, id) => code = result }.Login("damaged@example.com", "secret"));
            Assert.Equal((int)WebSyncProvider.eLoginResult.UNKNOWN_ERROR, code);

            // A new provider with the right password still logs in after the failed attempts.
            Assert.Equal((int)WebSyncProvider.eLoginResult.SUCCESS, Login(new GoogleProvider(), "secret"));
        }

        [Fact]
        public void Crypt_ProtectUnprotectRoundTrip_AndDamagedInputGivesEmpty()
        {
            string saved = WebSync_CryptSettings.Protect("s3cret token");
            // The protected form is one or more digit groups, each ending in "|", and the plain
            // text does not show in it.
            Assert.Matches(@"^(\d+\|)+$", saved);
            Assert.DoesNotContain("s3cret", saved);
            Assert.Equal("s3cret token", WebSync_CryptSettings.Unprotect(saved));
            // The round trip also holds for non-ASCII text.
            Assert.Equal("비밀번호 Größe ✓", WebSync_CryptSettings.Unprotect(WebSync_CryptSettings.Protect("비밀번호 Größe ✓")));

            // Input cut in half, or never protected, gives an empty string rather than an
            // exception.
            Assert.Equal("", WebSync_CryptSettings.Unprotect(saved.Substring(0, saved.Length / 2)));
            Assert.Equal("", WebSync_CryptSettings.Unprotect("not protected"));
        }
    }
}
