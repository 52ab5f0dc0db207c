/*
 * Runs the contact and contact-groups jobs. It builds an Outlook-side provider and a phone-side
 * provider from per-job replica files, gives both the same settings object and sync type, and
 * passes them to SyncBothWays. It then prints Outlook's default contacts folder, with categories
 * for the group job, followed by the phone's phonebook tables. PrintPhonebook reads those tables
 * either from the phone's MemDB or from its mirror table, depending on the connected model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Plugin.SyncProviderLib;
using Microsoft.Office.Interop.Outlook;

namespace SyncExample
{
    internal static partial class Program
    {
        /// <summary>
        /// Jobs contact and contact-groups: Outlook contacts with the phone's; with groups, Outlook's
        /// categories are the phone's groups. --memdb makes the phone model keep its phonebook in its MemDB.
        /// </summary>
        private static int RunContact(string job, string workdir, string[] args)
        {
            PhoneConnection connection = ConnectPhone(args);
            bool groups = job == "contact-groups";
            // Each side and each job gets its own replica files, so contact and contact-groups
            // never share sync state; for example, job "contact-groups" uses "pc-contact-groups"
            // and "phone-contact-groups".
            ReplicaFiles pcFiles = new ReplicaFiles(workdir, "pc-" + job);
            ReplicaFiles phoneFiles = new ReplicaFiles(workdir, "phone-" + job);
            // The phone providers require an answer handler; this one ignores every answer,
            // including the isEnd flag.
            ActionResultHandler onPhoneAnswer = delegate (bool isEnd) { };

            // every contact folder of Outlook; new contacts go to the default one
            OutlookContactProvider pc;
            PhoneProvider phone;
            // Both branches pass the same store and the same arguments; only the provider classes
            // differ. The group job gets the group-aware Outlook class and PhoneProvider_Contact.
            if (groups)
            {
                pc = new OutlookContactProviderWithGroup(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, pcFiles.ReplicaId, pcFiles.Folder,
                    pcFiles.Knowledge, pcFiles.Metadata, pcFiles.TickCount, connection, true, false, false, "", new ArrayList());
                phone = new PhoneProvider_Contact(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, phoneFiles.ReplicaId, phoneFiles.Folder,
                    phoneFiles.Knowledge, phoneFiles.Metadata, phoneFiles.TickCount, connection, onPhoneAnswer, "");
            }
            else
            {
                pc = new OutlookContactProvider(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, pcFiles.ReplicaId, pcFiles.Folder,
                    pcFiles.Knowledge, pcFiles.Metadata, pcFiles.TickCount, connection, true, false, false, "", new ArrayList());
                phone = new PhoneContactProvider(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, phoneFiles.ReplicaId, phoneFiles.Folder,
                    phoneFiles.Knowledge, phoneFiles.Metadata, phoneFiles.TickCount, connection, onPhoneAnswer, "");
            }

            // the host's settings: first-sync duplicates agree in name, number and e-mail; the phone syncs groups
            pc.PbSettingInfo = phone.PbSettingInfo = new SettingInfo();
            // Like the chained assignment above, this gives both providers one shared value; the
            // sync type is Outlook_Contact with or without groups.
            pc._enSyncType = phone._enSyncType = SYNC_TYPE.Outlook_Contact;
            // the host lets photos go along with the contacts
            pc.SupportLastModificationTime = true;
            // Group support is set on the phone side only, and only for contact-groups.
            phone.SupportGroup = groups;

            SyncBothWays(pc, phone);

            NameSpace ns = new Application().GetNamespace("MAPI");
            Console.WriteLine("Outlook:");
            // Only the default contacts folder is listed here, even though the Outlook provider
            // works across every contact folder.
            foreach (object item in ns.GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items)
            {
                ContactItem c = (ContactItem)item;
                Console.WriteLine("  {0} {1} | {2} | {3}{4}", c.FirstName, c.LastName, c.MobileTelephoneNumber, c.Email1Address,
                    groups ? " | " + c.Categories : "");
            }
            if (groups)
            {
                List<string> names = new List<string>();
                foreach (Category category in ns.Categories)
                {
                    names.Add(category.Name);
                }
                Console.WriteLine("  categories: " + string.Join(", ", names));
            }

            PrintPhonebook(connection, groups);
            return 0;
        }

        /// <summary>The phone's contacts (and groups): its mirror tables, or its in-memory database with --memdb.</summary>
        private static void PrintPhonebook(PhoneConnection connection, bool groups)
        {
            // Each entry is a table name and a comma-separated column list; both printers add SUID
            // in front. PHONEBOOK is always printed, and the two group tables are printed only for
            // the group job.
            List<string[]> tables = new List<string[]> { new[] { "PHONEBOOK", "FIRST_NAME, LAST_NAME, TEL_NUM_0, EMAIL_ADDR_0" } };
            if (groups)
            {
                tables.Add(new[] { "PB_GROUP", "ID, NAME" });
                tables.Add(new[] { "GROUP_MEMBERS", "PB_ID, GROUP_ID" });
            }
            foreach (string[] table in tables)
            {
                Console.WriteLine("Phone ({0}):", table[0]);
                // Any value other than true falls through to the mirror-table printer.
                if (connection.Model.UseMemDB == true)
                {
                    // A fresh phonebook provider is created for each table because PrintMemDB
                    // disposes the one it is given.
                    PrintMemDB(DeviceDataProvider.CreatePhonebookInstance(connection), connection, table[0], table[1]);
                }
                else
                {
                    PrintPhoneTable(connection, table[0], table[1]);
                }
            }
        }
    }
}
