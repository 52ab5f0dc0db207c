/*
 * Syncs a Windows store with the phone's contacts. RunWindows points Windows Contacts and the
 * Windows Address Book into the work folder, builds a phone connection and per-job replica
 * folders, and picks the PC-side provider by job. It then hands both providers to SyncBothWays
 * and, once that returns, lists the chosen PC store and the phone's PHONEBOOK table.
 */
using System;
using System.IO;
using System.Linq;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Plugin.SyncProviderLib;
using Microsoft.Communications.Contacts;
using NKTWABLib;

namespace SyncExample
{
    internal static partial class Program
    {
        /// <summary>
        /// Jobs wincontacts and wab: Windows Contacts (workdir/Contacts/*.contact) or the Windows Address Book
        /// (workdir/wab-store.xml) with the phone's contacts.
        /// </summary>
        private static int RunWindows(string job, string workdir, string[] args)
        {
            // Both stores are pointed into workdir whichever job runs, and the listings below read
            // these same paths back.
            ContactManager.RootFolder = Path.Combine(workdir, "Contacts");
            NKTWAB.StorePath = Path.Combine(workdir, "wab-store.xml");
            PhoneConnection connection = ConnectPhone(args);
            // The job name keeps the sync state apart per job, for example workdir/sync/pc-wab, so
            // the two jobs never share knowledge or metadata files.
            ReplicaFiles pcFiles = new ReplicaFiles(workdir, "pc-" + job);
            ReplicaFiles phoneFiles = new ReplicaFiles(workdir, "phone-" + job);
            ActionResultHandler onPhoneAnswer = delegate (bool isEnd) { };

            GeneralProvider pc;
            if (job == "wincontacts")
            {
                pc = new WindowsContactProvider(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, pcFiles.ReplicaId, pcFiles.Folder,
                    pcFiles.Knowledge, pcFiles.Metadata, pcFiles.TickCount, connection, true, false, false, "");
                // the host lets photos go along with the contacts
                pc.SupportLastModificationTime = true;
            }
            else
            {
                // --folder <name>: the user chose to sync that folder only
                int folder = Array.IndexOf(args, "--folder");
                // Without --folder the fourth-from-last flag is true, the last flag false and the
                // name ""; with "--folder Work" the flags flip and the argument after the switch,
                // "Work", is passed.
                pc = new WindowsAddressProvider(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, pcFiles.ReplicaId, pcFiles.Folder,
                    pcFiles.Knowledge, pcFiles.Metadata, pcFiles.TickCount, connection, folder < 0, false, folder >= 0, folder < 0 ? "" : args[folder + 1]);
            }
            PhoneProvider phone = new PhoneContactProvider(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, phoneFiles.ReplicaId,
                phoneFiles.Folder, phoneFiles.Knowledge, phoneFiles.Metadata, phoneFiles.TickCount, connection, onPhoneAnswer, "");
            // the host's settings: first-sync duplicates agree in name, number and e-mail
            pc.PbSettingInfo = phone.PbSettingInfo = new SettingInfo();
            // Both sides get the same sync type, chosen by the job.
            pc._enSyncType = phone._enSyncType = job == "wincontacts" ? SYNC_TYPE.WindowContacts : SYNC_TYPE.WindowAddress;

            // SyncBothWays disposes both providers, so the listings that follow show the stores as
            // the sync left them.
            SyncBothWays(pc, phone);

            if (job == "wincontacts")
            {
                Console.WriteLine("Windows Contacts ({0}):", ContactManager.RootFolder);
                foreach (Microsoft.Communications.Contacts.Contact contact in new ContactManager().GetContactCollection())
                {
                    // Only the "UserTile" photo is read; its byte length is printed when it has a
                    // value.
                    Photo photo = contact.Photos["UserTile"];
                    Console.WriteLine("  {0} | {1} | {2}{3}", contact.Names.Default,
                        string.Join(", ", Enumerable.Range(0, contact.PhoneNumbers.Count).Select(i => contact.PhoneNumbers[i].Number)),
                        contact.EmailAddresses.Default.Address,
                        photo.Value == null ? "" : " | photo " + photo.Value.Length + " bytes");
                }
            }
            else
            {
                Console.WriteLine("Windows Address Book ({0}):", NKTWAB.StorePath);
                Folders folders = new NKTWAB().RootFolder.Folders;
                // These collections are indexed from 1, so both loops run from 1 through Count.
                for (int f = 1; f <= folders.Count; f++)
                {
                    for (int c = 1; c <= folders[f].Contacts.Count; c++)
                    {
                        NKTWABLib.Contact contact = folders[f].Contacts[c];
                        // Empty phone numbers are dropped before joining: mobile "555", home ""
                        // and business "777" print as "555, 777".
                        Console.WriteLine("  [{0}] {1} {2} | {3} | {4}", folders[f].Name, contact.FirstName, contact.LastName,
                            string.Join(", ", new[] { contact.MobileTelephoneNumber, contact.HomeTelephoneNumber, contact.BusinessTelephoneNumber }
                                .Where(n => n.Length > 0)), contact.DefaultEmailAddress);
                    }
                }
            }

            Console.WriteLine("Phone (PHONEBOOK):");
            // The phone side is read from its PHONEBOOK table through the same connection the sync
            // used.
            PrintPhoneTable(connection, "PHONEBOOK", "FIRST_NAME, LAST_NAME, TEL_NUM_0, TEL_NUM_1, EMAIL_ADDR_0, THUMBNAIL_PATH");
            return 0;
        }
    }
}
