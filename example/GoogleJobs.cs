using System;
using System.Collections.Generic;
using System.IO;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Plugin.SyncProviderLib;
using Google.Contacts;
using Google.GData.Client;
using Google.GData.Contacts;

namespace SyncExample
{
    internal static partial class Program
    {
        /// <summary>
        /// Job google: the settings screen's login (GoogleProvider.Login answering through ActionResult; the host
        /// keeps the password protected), then Google contacts and groups with the phone's contacts and groups.
        /// The account's file is &lt;workdir&gt;/google-store/&lt;account&gt;.xml (see the README).
        /// </summary>
        private static int RunGoogle(string workdir, string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: SyncExample google <workdir> <account> <password> [--memdb]");
                return 2;
            }
            GDataStore.Folder = Path.Combine(workdir, "google-store");

            // the settings screen: log in, keep the account's id and the password as the host stores it
            string accountId = LogIn(new GoogleProvider(), args[2], args[3]);
            if (accountId == null)
            {
                return 1;
            }
            string savedPassword = WebSync_CryptSettings.Protect(args[3]);

            // the sync job: the provider logs in again with what the host stored
            PhoneConnection connection = ConnectPhone(args);
            ReplicaFiles pcFiles = new ReplicaFiles(workdir, "pc-google");
            ReplicaFiles phoneFiles = new ReplicaFiles(workdir, "phone-google");
            ActionResultHandler onPhoneAnswer = delegate (bool isEnd) { };
            GoogleProvider_Contact google = new GoogleProvider_Contact(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, pcFiles.ReplicaId,
                pcFiles.Folder, pcFiles.Knowledge, pcFiles.Metadata, pcFiles.TickCount, connection);
            PhoneProvider_Contact phone = new PhoneProvider_Contact(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, phoneFiles.ReplicaId,
                phoneFiles.Folder, phoneFiles.Knowledge, phoneFiles.Metadata, phoneFiles.TickCount, connection, onPhoneAnswer, "");
            google.PbSettingInfo = phone.PbSettingInfo = new SettingInfo();
            google._enSyncType = phone._enSyncType = SYNC_TYPE.Google;
            // the host lets photos go along with the contacts
            google.SupportLastModificationTime = true;
            phone.SupportGroup = true;
            if (LogIn(google, accountId, WebSync_CryptSettings.Unprotect(savedPassword)) == null)
            {
                return 1;
            }

            SyncBothWays(google, phone);

            ContactsRequest request = new ContactsRequest(new RequestSettings("SyncExample", accountId, args[3]));
            Dictionary<string, string> groups = new Dictionary<string, string>();
            Console.WriteLine("Google:");
            foreach (Group group in request.GetGroups().Entries)
            {
                groups[group.Id] = group.SystemGroup ?? group.Title;
                if (group.SystemGroup == null)
                {
                    Console.WriteLine("  group " + group.Title);
                }
            }
            foreach (Contact contact in request.GetContacts().Entries)
            {
                ContactEntry entry = contact.ContactEntry;
                List<string> memberOf = new List<string>();
                foreach (GroupMembership membership in entry.GroupMembership)
                {
                    memberOf.Add(groups.ContainsKey(membership.HRef) ? groups[membership.HRef] : membership.HRef);
                }
                Console.WriteLine("  {0} {1} | {2} | {3} | {4}", contact.Name.GivenName, contact.Name.FamilyName,
                    entry.Phonenumbers.Count > 0 ? entry.Phonenumbers[0].Value : "",
                    entry.Emails.Count > 0 ? entry.Emails[0].Address : "", string.Join(", ", memberOf));
            }

            PrintPhonebook(connection, true);
            return 0;
        }

        /// <summary>A login as the settings screen and the sync do it; prints the result and gives the account's id, or null.</summary>
        private static string LogIn(GoogleProvider provider, string account, string password)
        {
            int loginResult = -1;
            string accountId = null;
            provider.actionResult = delegate (int result, string id)
            {
                loginResult = result;
                accountId = id;
            };
            try
            {
                provider.Login(account, password);
            }
            catch (Exception e)
            {
                Console.WriteLine("login: " + e.Message);
            }
            Console.WriteLine("login result: {0} {1} {2}", loginResult, (WebSyncProvider.eLoginResult)loginResult, accountId);
            return loginResult == (int)WebSyncProvider.eLoginResult.SUCCESS ? accountId : null;
        }

        /// <summary>Job crypt: a saved token or password as the host stores it, and read back.</summary>
        private static int RunCrypt(string[] args)
        {
            string saved = WebSync_CryptSettings.Protect(args[1]);
            Console.WriteLine("protected:   " + saved);
            Console.WriteLine("unprotected: " + WebSync_CryptSettings.Unprotect(saved));
            return 0;
        }
    }
}
