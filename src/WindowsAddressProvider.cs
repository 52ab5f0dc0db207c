/*
 * Synchronizes contacts in the Windows Address Book, reached through the NKTWABLib library, with a
 * phonebook, using Microsoft Sync Framework metadata held by the base provider. At construction
 * the provider opens the address book and lists its folders, leaving out those whose names contain
 * one of four fixed strings. It then snapshots the contacts to sync, either from one named folder
 * or from all listed folders. FindLocalChanges compares that snapshot with the stored metadata by
 * entry ID and modification time: it bumps versions for new or changed contacts and tombstones
 * those no longer seen. LoadChangeData and ApplyChangeData convert between address book Contact
 * objects and PhonebookItem records, while CheckDuplicate maps first-sync items onto existing
 * contacts by name, phone and email keys. Dispose saves the metadata store unless the sync was
 * canceled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Synchronization;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Phonebook;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Interface.Util;
using Evvinor.Interface.Device;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Common.CsvParser;
using Evvinor.Locale;
using System.IO;

using Microsoft.Office.Interop;
using NKTWABLib;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class WindowsAddressProvider : GeneralProvider, IDisposable
    {
        /// <summary>
        /// Phonebook profile built in the constructor from the inherited device profiles;
        /// GetKeyName passes it when building the name key, and ConvertWin2Evvinor runs every
        /// converted item through it when it is not null.
        /// </summary>
        private PhonebookProfile _pbProfile;
        public Dictionary<string, PhonebookItem> phonbookList = null;
        /// <summary>
        /// Counter handed out as RecordID by ConvertWin2Evvinor and incremented after each use, so
        /// converted items in one provider instance get 0, 1, 2 and so on.
        /// </summary>
        public int pb_recordid = 0;
        /// <summary>
        /// Level tags used by PrintLog: ALEART becomes "[DEBUG]", and the other two mark method
        /// entry and exit.
        /// </summary>
        enum LOGLEVEL { ALEART, METHODSTART, METHODEND, };

        /// <summary>
        /// Contacts held for batch handling; DoContact_BatchProcess empties it when flushing.
        /// </summary>
        private List<NKTWABLib.Contact> contactBatchList = new List<NKTWABLib.Contact>();

        /// <summary>
        /// Snapshot of the contacts to sync, taken once by PrepareProvider from folder index,
        /// folder entry ID, contact index, contact entry ID and last modification time.
        /// FindLocalChangesNormal walks this list, so contacts added to the address book after
        /// construction are seen only by a newly built provider.
        /// </summary>
        private List<WindowsAddressContactVO> contactList = null;
        //Windows address book 의 folder 목록 을 구하기 위한 리스트
        private SortedList<int, string> folderList = null;

        // Windows NKT AddressBook 라이브러리를 사용하기 위한 객체.
        private NKTWAB nktWab = null;

        //Folder 선택시 관련 변수(폴더 정보, 전체선택체크, 개별폴더선택체크, 선택한폴더경로)
        private bool allFoldersChk;
        /// <summary>
        /// Together with allFoldersChk this selects the mode: only when allFoldersChk is false and
        /// this is true are contacts read from, and new contacts inserted into, the folder named by
        /// selectedFolderPath. Any other combination reads every listed folder and inserts into the
        /// default folder.
        /// </summary>
        private bool selectedFolderChk;
        /// <summary>
        /// Compared with folder names by exact, case-sensitive string equality, not as a path; when
        /// reading, every listed folder with that name takes part, and when inserting, the last
        /// match in index order is used.
        /// </summary>
        private string selectedFolderPath;

        List<ItemMetadata> toUpdate = new List<ItemMetadata>();

        /**************  변수 선언 START ***************************/
        private ArrayList telTypeList = null;
        /// <summary>
        /// Rebuilt on each ConvertEvvinor2Win call, like telTypeList above it. telTypeList holds
        /// the spare phone slots and this list the spare address slots, HOME and WORK. These slots
        /// receive values whose own field is taken or whose type has no field.
        /// </summary>
        private ArrayList addressTypeList = null;

        /// <summary>
        /// Index 0: spare slots are always taken from the front of the spare lists, so the order of
        /// the Add calls decides which field receives an overflow value.
        /// </summary>
        readonly int FIRSTITEM = 0;

        public enum WINADDPROCESS_TYPE
        {
            REALTIME, //연락처의 바인드를 실시간으로 수행.
            BATCH //연락처의 바인드를 BATCH 수행.
        };
        /// <summary>
        /// Only BATCH is acted on here: EndSession calls DoContact_BatchProcess for it, and
        /// DoContact_BatchProcess returns at once for any other value.
        /// </summary>
        protected WINADDPROCESS_TYPE processType = WINADDPROCESS_TYPE.BATCH;

        /**************  변수 선언 END ***************************/
        private delegate void FindLocalChange(int seq);

        /// <summary>
        /// Stores the folder options and builds the phonebook profile. Through PrepareProvider it
        /// then opens the address book and takes the contact snapshot, so the object is ready for
        /// FindLocalChanges as soon as it exists. The base constructor runs first and supplies the
        /// inherited _deviceProfile and _deviceProfileForDevice; a null connection gives the
        /// profile a null device info.
        /// </summary>
        public WindowsAddressProvider(SYNC_DATASTORE datastore,
            Guid replicaId,
            string folderPath,
            string knowledgeFilePath,
            string metadataFilePath,
            string tickCountFilePath,
            IDeviceConnection connection,
            bool allFoldersChk, bool defaultFolder, bool selectedFolderChk, string selectedFolderPath)

              : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
        {
            PrintLog(LOGLEVEL.METHODSTART, "WindowsAddressProvider()");
            this.allFoldersChk = allFoldersChk;
            this.selectedFolderChk = selectedFolderChk;
            this.selectedFolderPath = selectedFolderPath;
            IDeviceInfo inf = connection != null ? connection.Parent : null;
            _pbProfile = new PhonebookProfile(_deviceProfile, null, SIMType.AUTO, 
                _deviceProfileForDevice, inf);
            // Must come after the three folder fields are set, because the snapshot choice in
            // PrepareProvider reads them.
            PrepareProvider();
            PrintLog(LOGLEVEL.METHODEND, "WindowsAddressProvider()");
        }

        /// <summary>
        /// In BATCH mode, flushes at session end by passing true, which empties the batch list
        /// whenever it holds anything.
        /// </summary>
        public override void EndSession(SyncSessionContext syncSessionContext)
        {
            SetLastProcessMethodInfo("Begin : EndSession");
            PrintLog(LOGLEVEL.METHODSTART, "EndSession()");
            if (processType == WINADDPROCESS_TYPE.BATCH)
                DoContact_BatchProcess(true);

            PrintLog(LOGLEVEL.METHODEND, "EndSession()");
        }

        #region Dispose method with IDisposable
        /// <summary>
        /// from IDisposable. Saves metadataStore unless the sync was canceled, then closes it.
        /// </summary>
        public void Dispose()
        {
            PrintLog(LOGLEVEL.METHODSTART, "Dispose()");
            if (metadataStore != null)
            {
                // A canceled sync closes the store without calling Save first.
                if (!IsSyncCancel)
                {
                    metadataStore.Save();
                }
                metadataStore.CloseStore();
                // Clearing the reference makes any later Dispose call skip the whole block.
                metadataStore = null;
            }
            PrintLog(LOGLEVEL.METHODEND, "Dispose()");
        }
        #endregion


        /// <summary>
        /// Packs the counts into ProgressEventArgs and raises it through the base class's
        /// CallFindLocalChangeEvent; seq tells listeners which pass is reporting.
        /// </summary>
        private void CallProgressEvent(int current, int total, int seq)
        {

            ProgressEventArgs e = new ProgressEventArgs(current, total, seq);

            CallFindLocalChangeEvent(e);
        }

        /// <summary>
        /// Dispatches by pass number. Sequence 1 runs the full scan of the snapshot, and any other
        /// value only re-stamps the suids queued in lstFirstCustomSyncSuid. Both handlers share the
        /// delegate's signature, so one variable can hold either.
        /// </summary>
        protected override void FindLocalChanges(int iSequence)
        {
            PrintLog(LOGLEVEL.METHODSTART, "FindLocalChanges()");
            SetLastProcessMethodInfo("Begin : FindLocalChanges");
            FindLocalChange find = null;
            if (iSequence == 1)
                find = new FindLocalChange(FindLocalChangesNormal);
            else find = new FindLocalChange(FindLocalChangeManualMerge);
            find.Invoke(iSequence);
            PrintLog(LOGLEVEL.METHODEND, "FindLocalChanges()");
            SetLastProcessMethodInfo("End : FindLocalChanges");
        }

        /// <summary>
        /// Order matters here. The NKTWAB object must exist before GetFolderList reads its root
        /// folder, and the folder list must exist before either contact collector walks it.
        /// </summary>
        protected void PrepareProvider()
        {
            PrintLog(LOGLEVEL.METHODSTART, "PrepareProvider()");
            SetLastProcessMethodInfo("Begin : PrepareProvider");
            nktWab = new NKTWAB(); // 연락처 라이브러리 접속.
            folderList = GetFolderList();
            // Example: allFoldersChk false and selectedFolderChk true reads only the selected
            // folder; allFoldersChk true reads all listed folders whatever selectedFolderChk is.
            contactList = (!allFoldersChk && selectedFolderChk) ? GetFolderContactList(folderList) : GetAllContactList(folderList);
            PrintLog(LOGLEVEL.METHODEND, "PrepareProvider()");
            SetLastProcessMethodInfo("End : PrepareProvider");
        }

        /// <summary>
        /// Returns false when the folder name contains any of the four fixed strings, true
        /// otherwise; the result decides both whether a folder is listed and whether FindContact
        /// searches it. The patterns hold no regex metacharacters, so IsMatch acts as a
        /// case-sensitive substring test: "My VeriSign certs" is excluded, "verisign" is not.
        /// </summary>
        private bool IsFolderRegex(Folder folder)
        {
            PrintLog(LOGLEVEL.METHODSTART, "IsFolderRegex()");
            List<string> regexString = new List<string>();
            regexString.Add("Active Directory");
            regexString.Add("Bigfoot");
            regexString.Add("VeriSign");
            regexString.Add("WhoWhere");

            Regex regex;
            string thisFolderName = folder.Name;
            foreach (string str in regexString)
            {
                // A new Regex is built per pattern on every call, and FindContact calls this once
                // per folder on every lookup.
                regex = new Regex(str);
                if (regex.IsMatch(thisFolderName))
                {
                    return false;
                }
            }

            PrintLog(LOGLEVEL.METHODEND, "IsFolderRegex()");
            return true;
        }

        // 수집된 폴더 정보로 Key = index, value = foldername 의 SortedList 생성(폴더 이름 정렬을 위해)
        private SortedList<int, string> GetFolderList()
        {
            PrintLog(LOGLEVEL.METHODSTART, "GetFolderList()");
            // Keys are the indexes into RootFolder.Folders, so the SortedList orders entries by
            // folder index. Later code turns a key back into a folder with folders[key], which
            // holds only while the address book's folder order stays the same.
            SortedList<int, string> folderList = new SortedList<int, string>();

            Folders folders = nktWab.RootFolder.Folders;

            // Folder indexes run from 1 to Count inclusive.
            for (int ifolder = 1; ifolder <= folders.Count; ifolder++)
            {
                Folder folder = folders[ifolder];

                if (IsFolderRegex(folder) == true)
                {
                    folderList.Add(ifolder, folder.Name);
                    // Each listed name is also written to the console, outside PrintLog.
                    Console.WriteLine("folder name : " + folder.Name);
                }
            }

            PrintLog(LOGLEVEL.METHODEND, "GetFolderList()");
            return folderList;
        }

        //Windows NKT library 를 이용하여 sync를 진행할 연락처를 조회
        private List<WindowsAddressContactVO> GetFolderContactList(SortedList<int, string> folderList)
        {
            PrintLog(LOGLEVEL.METHODSTART, "GetFolderContactList()");
            List<WindowsAddressContactVO> contactList = new List<WindowsAddressContactVO>();

            Folders folders = nktWab.RootFolder.Folders;

            foreach (int ifolder in folderList.Keys)
            {
                Folder folder = folders[ifolder];

                // Only listed folders whose name equals selectedFolderPath contribute. If none
                // matches, the list comes back empty, and the normal scan then tombstones every
                // previously synced contact.
                if (selectedFolderPath.Equals(folder.Name))
                {
                    // Contact indexes also start at 1; icontact records the position at scan time
                    // next to the entry ID used for matching.
                    for (int icontact = 1; icontact <= folder.Contacts.Count; icontact++)
                    {
                        Contact contact = folder.Contacts[icontact];
                        WindowsAddressContactVO windowsAddressContactVO =
                            new WindowsAddressContactVO(ifolder, folder.EntryID, icontact, contact.EntryID,
                                contact.LastModificationTime);
                        contactList.Add(windowsAddressContactVO);
                    }
                }
            }

            PrintLog(LOGLEVEL.METHODEND, "GetFolderContactList()");
            return contactList;
        }

        /// <summary>
        /// Same walk as GetFolderContactList without the name filter, so every contact in every
        /// listed folder enters the snapshot.
        /// </summary>
        private List<WindowsAddressContactVO> GetAllContactList(SortedList<int, string> folderList)
        {
            PrintLog(LOGLEVEL.METHODSTART, "GetAllContactList()");
            List<WindowsAddressContactVO> contactList = new List<WindowsAddressContactVO>();

            Folders folders = nktWab.RootFolder.Folders;

            foreach (int ifolder in folderList.Keys)
            {
                Folder folder = folders[ifolder];

                for (int icontact = 1; icontact <= folder.Contacts.Count; icontact++)
                {
                    Contact contact = folder.Contacts[icontact];
                    WindowsAddressContactVO windowsAddressContactVO =
                        new WindowsAddressContactVO(ifolder, folder.EntryID, icontact, contact.EntryID,
                            contact.LastModificationTime);
                    contactList.Add(windowsAddressContactVO);
                }
            }

            PrintLog(LOGLEVEL.METHODEND, "GetAllContactList()");
            return contactList;
        }

        /// <summary>
        /// First pass of change detection. It walks the snapshot, creating metadata for contacts
        /// whose entry ID is not yet known and bumping the change version of those whose
        /// modification time differs. It then marks as tombstones all stored items whose suid was
        /// not met during the walk. Every version written in one call uses the tick count read once
        /// from _tickCount at entry.
        /// </summary>
        private void FindLocalChangesNormal(int iSequence)
        {
            PrintLog(LOGLEVEL.METHODSTART, "FindLocalChangesNormal()");
            SetLastProcessMethodInfo("Begin : FindLocalChangesNormal");
            ulong currentTickCount = _tickCount;
            List<string> registedSuidList = new List<string>();

            try
            {
                // Windows address book 연락처들에 대한 고유영역인 .UID 를 통하여 sync 할 연락처에 대한 변경점을 파악함.(생성/수정/삭제 등).
                int idx = 0;
                // Lookup table keyed by suid, fetched once before the loop; each contact is then
                // classified as new or known by a single ContainsKey.
                Dictionary<string, object> tempHashData = metadataStore.GetTemporaryHashData();
                if (contactList != null && contactList.Count > 0)
                {
                    foreach (WindowsAddressContactVO windowsAddressContactVO in contactList)
                    {
                        // Cancellation stops the walk, and registedSuidList then holds only the
                        // contacts visited so far.
                        if (IsSyncCancel)
                            break;
                        string suid = windowsAddressContactVO.ContactEntryId;
                        registedSuidList.Add(suid);

                        //windows address book에서는 IsTombstone을 이용하여 삭제예정 상태임.
                        bool bContain = tempHashData.ContainsKey(suid);
                        if (bContain == false)
                        {
                            // New contact: FindContact re-reads it by entry ID to compute the
                            // three matching keys stored on the metadata for CheckDuplicate: name
                            // key, first phone and first email.
                            Contact contact = FindContact(windowsAddressContactVO.ContactEntryId);
                            ItemContactMetadata item = new ItemContactMetadata();
                            item.Uri = GetKeyName(contact);
                            item.MobileNumberUri = GetPhoneNumber(contact);
                            item.EmailAddressUri = GetEmailAddress(contact);
                            item.IsTombstone = false;
                            // A fresh GUID under replica key 0 names the item, and its creation
                            // and change versions are equal, which is the shape LoadChangeData
                            // tests to recognise an item not changed since creation.
                            item.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
                            item.CreationVersion = new SyncVersion(0, currentTickCount);
                            item.ChangeVersion = item.CreationVersion;
                            item.LastWriteTimeUtc = windowsAddressContactVO.LastModifyTime_UTC;
                            item.Suid = suid;
                            metadataStore.SetItemInfo(item);
                        }
                        else
                        {
                            // Known contact: if its modification time is unchanged it is skipped,
                            // unless its suid is queued in lstFirstCustomSyncSuid, which forces a
                            // new version. Example: stored time equals snapshot time and the suid
                            // is not queued, so the loop continues with nothing written and no
                            // progress event. If the suid is queued, the version is bumped anyway.
                            ItemMetadata metadata = tempHashData[suid] as ItemMetadata;
                            if (windowsAddressContactVO.LastModifyTime_UTC == metadata.LastWriteTimeUtc)
                            {
                                if (!(lstFirstCustomSyncSuid.Count > 0 && lstFirstCustomSyncSuid.Exists(item => item == suid) == true))
                                {
                                    continue;
                                }
                            }
                            // A changed or forced contact gets the current tick as change version
                            // and the snapshot's time, so the next scan finds it unchanged until
                            // it is edited again.
                            metadata.ChangeVersion = new SyncVersion(0, currentTickCount);
                            metadata.LastWriteTimeUtc = windowsAddressContactVO.LastModifyTime_UTC;
                            metadataStore.SetItemInfo(metadata);
                        }

                        //진행율 표시를 위한 부분.
                        idx += 1;
                        // The progress total is the snapshot size, and only contacts that reach
                        // this point advance idx.
                        CallProgressEvent(idx, contactList.Count, iSequence);
                    }
                }

            }
            catch (Exception e)
            {
                // Failures are logged and flagged as OTHERERROR on the base state, then rethrown
                // with their stack intact, so the tombstone pass is not reached.
                PrintLog(LOGLEVEL.ALEART, "FindLocalChangesNormal() Exception\n" + e.ToString());
                ErrorReason = Error_Reason.OTHERERROR;
                throw;
            }

            // A 0 of 0 report with the same sequence follows the walk.
            CallProgressEvent(0, 0, iSequence);


            bool bNoTombStone;

            // 삭제 예정된 연락처들에 대하여 완전 삭제 처리함.
            {
                // Tombstone pass: every stored item is checked against the suids seen in the walk,
                // and one not seen and not yet tombstoned is marked deleted with the current tick.
                // In selected-folder mode this includes items whose contacts sit in other folders.
                int idx = 0;
                {
                    // Marked items are collected and written back only after the foreach ends, so
                    // the store is not changed while it is being enumerated.
                    List<ItemMetadata> tombstonedItems = new List<ItemMetadata>();
                    foreach (ItemContactMetadata item in metadataStore)
                    {
                        // If IsSyncCancel is still set, this stops at the first item, so a
                        // canceled walk turns no unseen contacts into tombstones.
                        if (IsSyncCancel)
                            break;
                        bNoTombStone = false;
                        // Linear search per stored item, so the pass costs stored items times seen
                        // suids comparisons; 2,000 of each means up to 4 million string compares.
                        foreach (string suid in registedSuidList)
                        {
                            if (suid == item.Suid)
                            {
                                bNoTombStone = true;
                                break;
                            }
                        }
                        // Items already tombstoned keep their old change version, so a contact
                        // removed earlier is not announced again on every scan.
                        if (!bNoTombStone)
                            if (item.IsTombstone == false)
                            {
                                // 삭제 전에서 삭제 예정자로 되는 연락처에 대한 동기화 처리.
                                item.IsTombstone = true;
                                item.ChangeVersion = new SyncVersion(0, currentTickCount);
                                tombstonedItems.Add(item);
                            }

                        //진행율 표시를 위한 부분.
                        idx++;
                        // Sequence 10 + iSequence separates this pass from the walk for progress
                        // listeners; for sequence 1 it reports as 11, with NumEntries as the
                        // total.
                        CallProgressEvent(idx, metadataStore.NumEntries, 10 + iSequence);
                    }

                    CallProgressEvent(0, 0, 10 + iSequence);

                    foreach (ItemMetadata item in tombstonedItems)
                    {
                        metadataStore.SetItemInfo(item);
                    }
                    PrintLog(LOGLEVEL.METHODSTART, "FindLocalChangesNormal()");
                    SetLastProcessMethodInfo("End : FindLocalChangesNormal");
                }
            }
        }

        /// <summary>
        /// Second-pass re-stamping. Every suid queued in lstFirstCustomSyncSuid that has stored
        /// metadata and still has a contact in the address book gets the current tick as change
        /// version and the contact's own modification time. Suids without metadata or without a
        /// contact are passed over. The queue is cleared afterwards, so a repeat call does nothing
        /// until it is filled again.
        /// </summary>
        private void FindLocalChangeManualMerge(int iSequence)
        {
            PrintLog(LOGLEVEL.METHODSTART, "FindLocalChangeManualMerge()");
            SetLastProcessMethodInfo("Begin : FindLocalChangeManualMerge");
            ulong currentTickCount = _tickCount;

            bool bContain = false;
            ItemMetadata metadata = null;

            foreach (string uid in lstFirstCustomSyncSuid)
            {
                bContain = metadataStore.TryGetItem(uid, out metadata);
                if (bContain)
                {
                    // FindContact scans the whole address book for each suid, so cost grows with
                    // queue length times contact count.
                    Contact contact = FindContact(uid);
                    if (contact != null)
                    {
                        metadata.ChangeVersion = new SyncVersion(0, currentTickCount);
                        metadata.LastWriteTimeUtc = contact.LastModificationTime;
                        metadataStore.SetItemInfo(metadata);
                    }
                }
            }
            lstFirstCustomSyncSuid.Clear();

            PrintLog(LOGLEVEL.METHODEND, "FindLocalChangeManualMerge()");
            SetLastProcessMethodInfo("End : FindLocalChangeManualMerge");
        }

        /// <summary>
        /// Supplies the data for one outgoing change. That data is the current address book contact
        /// converted to a PhonebookItem, wrapped with the item's three matching keys and the
        /// previously synced version in OldContact. Returns null when the contact can no longer be
        /// found.
        /// </summary>
        public override object LoadChangeData(LoadChangeContext context)
        {
            PrintLog(LOGLEVEL.METHODSTART, "LoadChangeData()");
            SetLastProcessMethodInfo("Begin : LoadChangeData");

            // An Update whose change version equals its creation version (same replica key and
            // tick) is an item unchanged since creation, and it counts against PhoneMaxItemCount.
            // When that limit is reached, the item's metadata is deleted and null returned.
            // Example: PhonePrevItemCount 990 plus PhoneRealAddedCount 10 against
            // PhoneMaxItemCount 1000 gives 1000 >= 1000, so the item is dropped; with 9 added it
            // is accepted and the count becomes 10.
            if (context.ItemChange.ChangeKind == ChangeKind.Update &&
                context.ItemChange.ChangeVersion.ReplicaKey == context.ItemChange.CreationVersion.ReplicaKey &&
                context.ItemChange.ChangeVersion.TickCount == context.ItemChange.CreationVersion.TickCount)
            {
                if (PhonePrevItemCount + PhoneRealAddedCount >= PhoneMaxItemCount)
                {
                    metadataStore.DeleteItem(context.ItemChange.ItemId);
                    return null;
                }
                // Counted only when accepted, so dropped items use up no capacity.
                PhoneRealAddedCount++;
            }

            ItemMetadata item = null;
            metadataStore.TryGetItem(context.ItemChange.ItemId, out item);
            ItemContactMetadata thisItem = item as ItemContactMetadata;
            // A tombstoned item has no contact to load, so asking for its data is treated as an
            // error.
            if (item.IsTombstone)
            {
                throw new InvalidOperationException("Can't Load Metadata");
            }
            TransferContactMechanism data = null;

            Contact contact = FindContact(item.Suid);

            if (contact != null)
            {
                PhonebookItem pb = ConvertWin2Evvinor(contact);
                // The keys come from the stored metadata, not from the freshly converted contact,
                // so they reflect the last scan.
                data = new TransferContactMechanism(pb, thisItem.Uri, thisItem.MobileNumberUri, thisItem.EmailAddressUri);
                data.OldContact = thisItem.ItemOldData;
            }

            PrintLog(LOGLEVEL.METHODSTART, "LoadChangeData()");
            SetLastProcessMethodInfo("End : LoadChangeData");
            return data;
        }


        /// <summary>
        /// Writes one incoming change into the address book and updates the item's metadata to
        /// match. It takes one of three paths: a merge onto an existing contact, a create-or-update
        /// while the item is live, or a delete when it is a tombstone. A failed address book write
        /// throws with a fixed message, and each path that writes bumps AddedCount, UpdatedCount or
        /// DeletedCount.
        /// </summary>
        public override void ApplyChangeData(SaveChangeAction saveAction, ItemChange change, ItemMetadata item,
            SaveChangeContext saveChangeContext)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeData");
            // Without metadata there is nothing to record against, so the change is ignored.
            if (item == null)
                return;
            PrintLog(LOGLEVEL.METHODSTART, "ApplyChangeData()");
            TransferContactMechanism transferContactMechanism = saveChangeContext.ChangeData as TransferContactMechanism;
            // Set on every call that has an item, before any path is chosen, including paths that
            // then return early.
            item.MappedItem = true;

            // Looked up once by the stored suid; null here decides between insert and modify
            // below.
            Contact contact = FindContact(item.Suid);

            // Merge path: it writes only when both the contact and the incoming PhonebookItem
            // exist, and otherwise ends without writing. A successful merge is counted in
            // AddedCount, not UpdatedCount.
            if (saveAction == SaveChangeAction.UpdateVersionAndMergeData)
            {
                if (transferContactMechanism == null)
                    return;

                PhonebookItem pbItem = transferContactMechanism.Contact;

                if (contact != null && pbItem != null)
                {
                    Contact convert = ModifyContact(item.Suid, pbItem);
                    if (convert == null)
                    {
                        throw new Exception("Res.SYN_ERR_CannotUse");
                    }
                    item.LastWriteTimeUtc = convert.LastModificationTime;
                    (item as ItemContactMetadata).ItemOldData = ConvertWin2Evvinor(contact);
                    AddedCount++;
                    return;
                }
            }
            // updates
            else if ((change.ChangeKind != ChangeKind.Deleted && saveAction != SaveChangeAction.UpdateVersionOnly && item.IsTombstone == false)
                ||
                    (change.ChangeKind == ChangeKind.Update &&
                     saveAction == SaveChangeAction.Create && item.IsTombstone))
            {
                // Create-or-update path. It is taken when the change is not a delete, not
                // version-only and the item is live, or when an Update arrives as Create for a
                // tombstoned item, which brings that item back. Missing change data ends the call
                // without touching the item.
                if (transferContactMechanism == null)
                    return;
                // Cleared before the write, so a resurrected item is live again in the metadata.
                item.IsTombstone = false;

                PhonebookItem pbItem = transferContactMechanism.Contact;

                // new
                if (contact == null)
                {
                    // No contact for the suid, either because the item is new or because its
                    // contact was removed locally: a new contact is inserted and the suid is
                    // re-pointed to its entry ID below.
                    contact = InsertContact(pbItem);
                    AddedCount++;
                }
                    // updates
                else
                {
                    contact = ModifyContact(item.Suid, pbItem);
                    UpdatedCount++;
                }

                if (contact == null)
                {
                    throw new Exception("Res.SYN_ERR_CannotUse");
                }
                // Metadata takes the contact's own time and entry ID, so the next
                // FindLocalChangesNormal finds it unchanged and under the right suid.
                item.LastWriteTimeUtc = contact.LastModificationTime;
                item.Suid = contact.EntryID;
                if (item is ItemContactMetadata)
                    (item as ItemContactMetadata).ItemOldData = ConvertWin2Evvinor(contact);
            }
                // Deletes
            else if (item.IsTombstone)
            {
                // Delete path: DeleteContact also returns true when no contact has that suid, so
                // only an empty suid or an address book exception makes this throw.
                if (!DeleteContact(item.Suid))
                {
                    throw new Exception("Res.SYN_ERR_CannotUse");
                }

                DeletedCount++;
            }

            PrintLog(LOGLEVEL.METHODEND, "ApplyChangeData()");
            SetLastProcessMethodInfo("End : ApplyChangeData");
        }

        #region CheckDuplicate method comment
        /// <summary>
        /// from GeneralProvider. Finds a duplicate item in metadataStore using item.Uri, not item.Suid,
        /// maps this item onto it and tells whether the two items can be merged.
        /// </summary>
        /// <returns></returns>
        #endregion
        public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            PrintLog(LOGLEVEL.METHODSTART, "CheckDuplicate()");
            SetLastProcessMethodInfo("Begin : CheckDuplicate");
            ItemContactMetadata thisItem = item as ItemContactMetadata;
            PhonebookItem source = sourceItem as PhonebookItem;
            targetItem = null;
            // Only contact metadata can be matched; anything else is reported as having no
            // duplicate.
            if (thisItem == null)
                return FirstSyncDuplicateState.NoDuplicate;

            // An item whose id is already in the store is itself known, so it is not matched
            // against others.
            if (metadataStore.Has(thisItem.ItemId))
                return FirstSyncDuplicateState.NoDuplicate;


            //metadataStore에서 중복되는 연락처들을 검색함.
            ItemMetadata targetMetadata;
            // An empty name key never matches, so items created with an empty Uri in
            // GetMetadataItem, and contacts without a name, stay out of duplicate matching. The
            // store compares name key, phone and email under the settings in _pbSettingInfo.
            if (thisItem.Uri.Length > 0 &&
                metadataStore.TryGetDuplicateItem(thisItem.Uri, thisItem.MobileNumberUri,
                thisItem.EmailAddressUri, out targetMetadata, _pbSettingInfo))
            {
                if (targetMetadata == null)
                    return FirstSyncDuplicateState.NoDuplicate;

                // The matched item's contact is converted afresh and kept as its ItemOldData, so
                // the comparisons below use the address book's current content.
                Contact oldWinContact = FindContact(targetMetadata.Suid);

                if (oldWinContact != null)
                    (targetMetadata as ItemContactMetadata).ItemOldData = ConvertWin2Evvinor(oldWinContact);

                Dictionary<string, string> diffPbValues = null;
                // diffPbValues stays null when either side is missing, and then the TotallySame
                // shortcut below is skipped.
                if (source != null && (targetMetadata as ItemContactMetadata).ItemOldData != null)
                {
                    diffPbValues =
                        PhonebookSyncHelper.GetDataDiff(
                            PhonebookSyncHelper.GetDataDictionary((targetMetadata as ItemContactMetadata).ItemOldData),
                            PhonebookSyncHelper.GetDataDictionary(source));
                }

                // Maps the incoming item onto the existing contact: it takes the matched suid,
                // time and hash, is flagged as mapped and is passed with the matched entry to
                // ChangeItemInfo. The match is counted in AddedCount whatever state is returned
                // next.
                thisItem.Suid = targetMetadata.Suid;
                thisItem.LastWriteTimeUtc = targetMetadata.LastWriteTimeUtc;
                thisItem.Hash = targetMetadata.Hash;
                thisItem.MappedItem = true;
                thisItem.ItemOldData = (targetMetadata as ItemContactMetadata).ItemOldData;
                metadataStore.ChangeItemInfo(targetMetadata, thisItem);
                AddedCount++;
                // An empty difference means both sides hold the same data; for example, identical
                // name, phone and email give a 0-entry dictionary and TotallySame, with targetItem
                // left null.
                if (diffPbValues != null && diffPbValues.Count == 0)
                {
                    return FirstSyncDuplicateState.TotallySame;
                }
                // item and thisItem are the same object, so this reads the contact whose suid was
                // copied in just above.
                Contact newContact = FindContact(item.Suid);
                if (newContact == null)
                    return FirstSyncDuplicateState.NoDuplicate;

                PhonebookItem pb = ConvertWin2Evvinor(newContact);
                targetItem = pb;
                Dictionary<string, string> mergedPbValues = null;
                // Merging source into the contact's data decides the state: null is a conflict, a
                // non-empty dictionary means fields can be merged, and empty means nothing to
                // merge. targetItem already holds the converted contact for the caller.
                mergedPbValues = PhonebookSyncHelper.GetMergeItemSource2Target(
                    PhonebookSyncHelper.GetDataDictionary(source),
                    PhonebookSyncHelper.GetDataDictionary(pb));

                if (mergedPbValues == null)
                    return FirstSyncDuplicateState.SameButConflict;

                if (mergedPbValues.Count > 0)
                    return FirstSyncDuplicateState.SameCanMerge;

                return FirstSyncDuplicateState.NoItemMerge;
            }

            PrintLog(LOGLEVEL.METHODEND, "CheckDuplicate()");
            return FirstSyncDuplicateState.NoDuplicate;
        }


        /// <summary>
        /// Finds or creates the metadata for an incoming change. An UnknownItem change always gets
        /// new contact metadata; otherwise the store is tried by item id, and new metadata is made
        /// only on a miss. New metadata copies the name, phone and email keys from the transfer
        /// data when present.
        /// </summary>
        public override void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
            PrintLog(LOGLEVEL.METHODSTART, "GetMetadataItem()");
            SetLastProcessMethodInfo("Begin : GetMetadataItem");

            TransferContactMechanism transferContactMechanism = data as TransferContactMechanism;
            // ChangeKind is tested as a flag, so this holds whenever the UnknownItem bit is set,
            // whatever other bits are set.
            if ((change.ChangeKind & ChangeKind.UnknownItem) == ChangeKind.UnknownItem)
            {
                item = new ItemContactMetadata();
                ItemContactMetadata newItem = item as ItemContactMetadata;
                if (newItem != null && transferContactMechanism != null)
                {
                    newItem.ItemId = change.ItemId;
                    newItem.Uri = transferContactMechanism.Uri;
                    newItem.MobileNumberUri = transferContactMechanism.MobileNumberUri;
                    newItem.EmailAddressUri = transferContactMechanism.EmailAddressUri;
                }
            }
            else if (!(metadataStore.TryGetItem(change.ItemId, out item)))
            {
                // Store miss for a known change: new contact metadata under the change's item id.
                item = new ItemContactMetadata();
                ItemContactMetadata thisItem = item as ItemContactMetadata;
                if (thisItem != null)
                {
                    item.ItemId = change.ItemId;
                    if (data == null)
                    {
                        // No data at all leaves an empty name key, which keeps the item out of
                        // CheckDuplicate matching.
                        thisItem.Uri = string.Empty;
                    }
                    else if (transferContactMechanism != null)
                    {
                        thisItem.Uri = transferContactMechanism.Uri;
                        thisItem.MobileNumberUri = transferContactMechanism.MobileNumberUri;
                        thisItem.EmailAddressUri = transferContactMechanism.EmailAddressUri;
                    }
                }
            }
            PrintLog(LOGLEVEL.METHODEND, "GetMetadataItem()");
            SetLastProcessMethodInfo("End : GetMetadataItem");
        }

        /// <summary>
        /// Returns 0 on every path. In BATCH mode it empties contactBatchList when asked to flush
        /// with noCount and the list is non-empty, or when it holds exactly 100 entries. In
        /// REALTIME mode it returns before logging the end.
        /// </summary>
        private int DoContact_BatchProcess(bool noCount)
        {
            PrintLog(LOGLEVEL.METHODSTART, "DoContact_BatchProcess()");
            if (processType != WINADDPROCESS_TYPE.BATCH)
                return 0;
            if ((noCount && (contactBatchList.Count > 0)) || contactBatchList.Count == 100)
            {
                {
                    contactBatchList.Clear();
                }
            }

            PrintLog(LOGLEVEL.METHODEND, "DoContact_BatchProcess()");
            return 0;
        }

        /// <summary>
        /// Overwrites an existing contact with the PhonebookItem's content and saves it. Returns
        /// the saved contact, or null when the item is null, the id is empty, no contact has that
        /// id, conversion yields null or the address book throws. Exceptions are logged, not
        /// rethrown, and ApplyChangeData turns a null result into an error.
        /// </summary>
        private Contact ModifyContact(string contactId, PhonebookItem item)
        {
            PrintLog(LOGLEVEL.METHODSTART, "ModifyContact()");
            if (item == null) return null;

            if (string.IsNullOrEmpty(contactId))
                return null;
            
            try
            {
                // The contact is fetched again here from the id alone, not taken from the caller.
                Contact winContact = FindContact(contactId);

                if (winContact == null)
                    return null;

                //Windows에 convert된 contact
                Contact convertContact = ConvertEvvinor2Win(item, winContact);

                if (convertContact != null)
                {
                    // Saved here, so the returned contact's LastModificationTime is the value
                    // ApplyChangeData records.
                    convertContact.Save();
                    PrintLog(LOGLEVEL.ALEART, "Name : " + convertContact.FirstName + convertContact.LastName);
                    PrintLog(LOGLEVEL.ALEART, "Modify Contact Complete");
                    PrintLog(LOGLEVEL.METHODEND, "ModifyContact()");

                    return convertContact;
                }
            }
            catch (Exception e)
            {
                PrintLog(LOGLEVEL.ALEART, "ModifyContact Exception : \n " + item.ToString() + "\n" + e.ToString());
            }
            PrintLog(LOGLEVEL.METHODEND, "ModifyContact()");
            return null;
        }

        /// <summary>
        /// Creates a contact from a PhonebookItem in the target folder and returns it after saving.
        /// Returns null when the item is null or the address book throws. Illegal characters are
        /// stripped from the item's first and last names before conversion, which also changes the
        /// caller's item.
        /// </summary>
        private Contact InsertContact(PhonebookItem item)
        {
            PrintLog(LOGLEVEL.METHODSTART, "InsertContact()");
            IFolderContacts contacts = null;
            Contact convertContact = null;
            if (item == null) return null;

            // default folder에 삽입하는 방법임. 선택한 폴더만 sync 할 때는 그 폴더에 삽입함.
            contacts = (IFolderContacts)nktWab.DefaultFolder.Contacts;
            foreach (int ifolder in folderList.Keys)
            {
                if (!allFoldersChk && selectedFolderChk && selectedFolderPath.Equals(folderList[ifolder]))
                    contacts = (IFolderContacts)nktWab.RootFolder.Folders[ifolder].Contacts;
            }
            try
            {
                if (contacts != null)
                {
                    convertContact = contacts.Add();
                    item.LastName = SyncHelper.CheckillegalCharacter(item.LastName);
                    item.FirstName = SyncHelper.CheckillegalCharacter(item.FirstName);
                    convertContact = ConvertEvvinor2Win(item, convertContact);

                    // convert된 item을 DisplayName으로 중복없는 값을 지정하여 저장
                    string key = Guid.NewGuid().ToString();
                    string backupFirstName = convertContact.FirstName;
                    string backupLastName = convertContact.LastName;
                    string backupDisplayName = convertContact.DisplayName;

                    convertContact.FirstName = key;
                    convertContact.LastName = key;
                    convertContact.DisplayName = key;
                    convertContact.Save();

                    PrintLog(LOGLEVEL.ALEART, "Insert TempContact Complete");

                    convertContact.FirstName = backupFirstName;
                    convertContact.LastName = backupLastName;
                    convertContact.DisplayName = backupDisplayName;
                    convertContact.Save();

                    PrintLog(LOGLEVEL.ALEART, "Name : " + convertContact.FirstName + convertContact.LastName);
                    PrintLog(LOGLEVEL.ALEART, "Insert Convert OrgName Bind Complete");
                }
            }
            catch (Exception e)
            {
                PrintLog(LOGLEVEL.ALEART, "Insert Exception : \n" + item.ToString() + "\n" + e.ToString());
                return null;
            }

            PrintLog(LOGLEVEL.METHODEND, "InsertContact()");
            return convertContact;
        }

        /// <summary>
        /// Deletes the contact with the given entry ID. Returns false for an empty id or an address
        /// book exception, and true otherwise, including when no contact has that id, so a contact
        /// already removed locally counts as deleted.
        /// </summary>
        private bool DeleteContact(string contactId)
        {
            PrintLog(LOGLEVEL.METHODSTART, "DeleteContact()");
            if (String.IsNullOrEmpty(contactId))
                return false;

            try
            {
                Contact contact = FindContact(contactId);

                if (contact != null)
                {
                    PrintLog(LOGLEVEL.ALEART, "Name : " + contact.FirstName + contact.LastName);
                    contact.Delete();
                }
                PrintLog(LOGLEVEL.METHODEND, "DeleteContact() True");
                return true;
            }
            catch (Exception e)
            {
                PrintLog(LOGLEVEL.ALEART, "Delete Exception : \n" + e.ToString());
            }
            PrintLog(LOGLEVEL.METHODSTART, "DeleteContact() False");
            return false;
        }

        /// <summary>
        /// Blanks the listed phone and address fields in place and returns the same object.
        /// ConvertEvvinor2Win depends on this, because it puts each number in its own field only
        /// when that field is empty. Without the reset, an old number would push new ones into the
        /// spare slots.
        /// </summary>
        private Contact RestoreContact(Contact contact)
        {
            PrintLog(LOGLEVEL.ALEART, "RestoreContact()");
            contact.HomeTelephoneNumber = "";
            contact.HomeFaxNumber = "";
            contact.MobileTelephoneNumber = "";
            contact.BusinessTelephoneNumber = "";
            contact.BusinessFaxNumber = "";
            contact.PagerTelephoneNumber = "";

            contact.BusinessAddressCity = "";
            contact.BusinessAddressCountry = "";
            contact.BusinessAddressState = "";
            contact.BusinessAddressStreet = "";

            contact.HomeAddressCity = "";
            contact.HomeAddressCountry = "";
            contact.HomeAddressPostalCode = "";
            contact.HomeAddressState = "";
            contact.HomeAddressStreet = "";
            return contact;
        }

        /// <summary>
        /// Writes a PhonebookItem onto a Windows contact and returns it unsaved, leaving the save
        /// to the callers. Display name is first and last name joined with no separator, so 'Jane'
        /// and 'Doe' give 'JaneDoe'. Phones and addresses go to their own field first; a value
        /// whose field is taken or whose type has no field falls into a spare slot. Emails fill up
        /// to three slots, and company, URL and memo entries follow.
        /// </summary>
        private Contact ConvertEvvinor2Win(PhonebookItem item, Contact contact)
        {
            PrintLog(LOGLEVEL.METHODSTART, "ConvertEvvinor2Win()");
            string logPrefix = "[PBItem => WAB] ";

            // Delete Item Value
            contact = RestoreContact(contact);

            contact.FirstName = CheckNullString(item.FirstName);
            contact.LastName = CheckNullString(item.LastName);
            contact.MiddleName = CheckNullString(item.MiddleName);
            contact.DisplayName = CheckNullString(item.FirstName) + CheckNullString(item.LastName);
            contact.Title = CheckNullString(item.TitleName);
            PrintLog(LOGLEVEL.ALEART, string.Format("Name : {0}", item.ToString()));
            PrintLog(LOGLEVEL.ALEART, logPrefix + "Name Bind Complete");

            //빈 항목에 값채우기를 위한 타입리스트.
            telTypeList = new ArrayList();
            telTypeList.Add(TelNumbers.TEL_TYPE.HOME_PHONE);
            telTypeList.Add(TelNumbers.TEL_TYPE.WORK_FAX);
            telTypeList.Add(TelNumbers.TEL_TYPE.WORK_PAGER);
            telTypeList.Add(TelNumbers.TEL_TYPE.CAR_PHONE);
            telTypeList.Add(TelNumbers.TEL_TYPE.WORK_PHONE);
            telTypeList.Add(TelNumbers.TEL_TYPE.HOME_FAX);
            telTypeList.Add(TelNumbers.TEL_TYPE.PAGER);

            //변환될 타입에 대한 사용중 타입 리스트.
            foreach (TelNumbers itemdata in item.TelNum)
            {
                if (string.IsNullOrEmpty(itemdata.Value)) break;

                if (itemdata.Type == TelNumbers.TEL_TYPE.WORK_FAX || itemdata.Type == TelNumbers.TEL_TYPE.WORK_PAGER)
                {
                    telTypeList.Remove(TelNumbers.TEL_TYPE.WORK_PAGER);
                    telTypeList.Remove(TelNumbers.TEL_TYPE.WORK_FAX);
                }
                else
                {
                    telTypeList.Remove(itemdata.Type);
                }

            }

            // PhoneNumber 구조체 형식으로 -> item.phoneNumber.Add(TYPE, DATA)
            foreach (TelNumbers itemdata in item.TelNum)
            {
                if (string.IsNullOrEmpty(itemdata.Value)) break;
                PrintLog(LOGLEVEL.ALEART, string.Format("PhoneNumber : {0}, \t{1}", itemdata.Type.ToString(), itemdata.Value));
                // Example: numbers HOME_PHONE '111', HOME_PHONE '222' and MOBILE_PHONE '333' leave
                // spares WORK_FAX, WORK_PAGER, CAR_PHONE, WORK_PHONE, HOME_FAX, PAGER. '111' fills
                // the empty home field. '222' finds it taken and goes to the first spare,
                // WORK_FAX, that is BusinessFaxNumber, which is then removed from the front. '333'
                // fills the mobile field. With no spare left, an overflow number is not written.
                switch (itemdata.Type)
                {
                    // PERS_PHONE shares the home field, and CAR_PHONE shares the mobile field
                    // below.
                    case TelNumbers.TEL_TYPE.HOME_PHONE:
                    case TelNumbers.TEL_TYPE.PERS_PHONE:
                        if (string.IsNullOrEmpty(contact.HomeTelephoneNumber))
                        {
                            contact.HomeTelephoneNumber = itemdata.Value;
                        }
                        else if (telTypeList.Count > 0)
                        {
                            contact = BindEmptyTelNumber(telTypeList, itemdata, contact);
                            telTypeList.RemoveAt(FIRSTITEM);
                        }
                        break;

                    case TelNumbers.TEL_TYPE.HOME_FAX:
                        if (string.IsNullOrEmpty(contact.HomeFaxNumber))
                        {
                            contact.HomeFaxNumber = itemdata.Value;
                        }
                        else if (telTypeList.Count > 0)
                        {
                            contact = BindEmptyTelNumber(telTypeList, itemdata, contact);
                            telTypeList.RemoveAt(FIRSTITEM);
                        }
                        break;

                    case TelNumbers.TEL_TYPE.MOBILE_PHONE:
                    case TelNumbers.TEL_TYPE.CAR_PHONE:
                        if (string.IsNullOrEmpty(contact.MobileTelephoneNumber))
                        {
                            contact.MobileTelephoneNumber = itemdata.Value;

                        }
                        else if (telTypeList.Count > 0)
                        {
                            contact = BindEmptyTelNumber(telTypeList, itemdata, contact);
                            telTypeList.RemoveAt(FIRSTITEM);
                        }
                        break;

                    case TelNumbers.TEL_TYPE.WORK_PHONE:
                        if (string.IsNullOrEmpty(contact.BusinessTelephoneNumber))
                        {
                            contact.BusinessTelephoneNumber = itemdata.Value;
                        }
                        else if (telTypeList.Count > 0)
                        {
                            contact = BindEmptyTelNumber(telTypeList, itemdata, contact);
                            telTypeList.RemoveAt(FIRSTITEM);
                        }
                        break;

                    case TelNumbers.TEL_TYPE.WORK_PAGER:
                    case TelNumbers.TEL_TYPE.WORK_FAX:
                        if (string.IsNullOrEmpty(contact.BusinessFaxNumber))
                        {
                            contact.BusinessFaxNumber = itemdata.Value;
                        }
                        else if (telTypeList.Count > 0)
                        {
                            contact = BindEmptyTelNumber(telTypeList, itemdata, contact);
                            telTypeList.RemoveAt(FIRSTITEM);
                        }
                        break;

                    case TelNumbers.TEL_TYPE.PAGER:
                        if (string.IsNullOrEmpty(contact.PagerTelephoneNumber))
                        {
                            contact.PagerTelephoneNumber = itemdata.Value;
                        }
                        else if (telTypeList.Count > 0)
                        {
                            contact = BindEmptyTelNumber(telTypeList, itemdata, contact);
                            telTypeList.RemoveAt(FIRSTITEM);
                        }
                        break;

                    default:
                        // Any other type is written only through a spare slot and is not written
                        // once the spares run out.
                        if (telTypeList.Count > 0)
                        {
                            contact = BindEmptyTelNumber(telTypeList, itemdata, contact);
                            telTypeList.RemoveAt(FIRSTITEM);
                        }
                        break;
                }
            }
            PrintLog(LOGLEVEL.ALEART, logPrefix + "PhoneNumber Bind Complete");

            //Address 타입 2개 고정
            addressTypeList = new ArrayList();
            addressTypeList.Add(CommonTypeElement.TYPE.HOME);
            addressTypeList.Add(CommonTypeElement.TYPE.WORK);

            // 사용중인 타입에 대해서 따로 표기
            foreach (Addresses itemdata in item.Address)
            {
                // Addresses.ToString serves as the emptiness test for a whole address, and an
                // empty one ends both address loops.
                if (string.IsNullOrEmpty(itemdata.ToString())) break;
                addressTypeList.Remove(itemdata.Type);
            }

            // addressTypeList에 남은 잔여 타입을 채움
            foreach (Addresses itemdata in item.Address)
            {
                if (string.IsNullOrEmpty(itemdata.ToString())) break;
                contact = SetAddress2Win(addressTypeList, itemdata, contact);
            }
            PrintLog(LOGLEVEL.ALEART, logPrefix + "Address Bind Complete");

            // Email
            {
                // Emails go to Email1 to Email3 by position; a fourth or later one is passed to
                // SetEmail2Win but only logged there, and an empty value stops the loop.
                int currentIdx = 0;
                foreach (NormalData itemdata in item.Email)
                {
                    if (string.IsNullOrEmpty(itemdata.Value))
                        break;
                    contact = SetEmail2Win(currentIdx, itemdata, contact);
                    currentIdx++;
                }

                PrintLog(LOGLEVEL.ALEART, logPrefix + "Email Bind Complete");

                // 회사정보
                foreach (Organization itemdata in item.CompanyList)
                {
                    string temp = itemdata.Name + itemdata.Department + itemdata.Position;
                    if (string.IsNullOrEmpty(temp))
                        break;
                    contact.CompanyName = CheckNullString(itemdata.Name);
                    contact.BusinessDepartment = CheckNullString(itemdata.Department);
                    contact.JobTitle = CheckNullString(itemdata.Position);

                    PrintLog(LOGLEVEL.ALEART, string.Format("Company Name : {0}, Department : {1}, Position : {2}",
                        itemdata.Name, itemdata.Department, itemdata.Position));
                }

                PrintLog(LOGLEVEL.ALEART, logPrefix + "Company Bind Complete");

                //웹 페이지
                foreach (NormalData itemdata in item.Url)
                {
                    if (string.IsNullOrEmpty(itemdata.Value)) break;
                    contact = SetUrl2Win(itemdata, contact);
                }

                PrintLog(LOGLEVEL.ALEART, logPrefix + "Urls Bind Complete");

                // 메모
                foreach (NormalData itemdata in item.MemoList)
                {
                    contact = SetMemo2Win(itemdata, contact);
                }
                PrintLog(LOGLEVEL.ALEART, logPrefix + "Memo Bind Complete");

            }

            PrintLog(LOGLEVEL.METHODEND, "ConvertEvvinor2Win()");
            return contact;
        }


        private Contact SetMemo2Win(NormalData itemData, Contact contact)
        {
            if (!string.IsNullOrEmpty(itemData.Value)) contact.Comment = itemData.Value;
            PrintLog(LOGLEVEL.ALEART, "Memo : " + itemData.Value);
            return contact;
        }

        /// <summary>
        /// Index 0 to 2 selects Email1 to Email3; any higher index is only logged.
        /// </summary>
        private Contact SetEmail2Win(int currentIdx, NormalData data, Contact contact)
        {
            switch (currentIdx)
            {
                case 0: contact.Email1Address = data.Value; break;
                case 1: contact.Email2Address = data.Value; break;
                case 2: contact.Email3Address = data.Value; break;
                default: break;
            }
            PrintLog(LOGLEVEL.ALEART, string.Format("Email {0} : {1}", currentIdx, data.Value));
            return contact;
        }


        /// <summary>
        /// Writes the number into the field of the first spare type and leaves removing that type
        /// to the caller. Fields are shared as in the direct binding: PERS_PHONE with home,
        /// CAR_PHONE with mobile, WORK_PAGER with business fax. The boxed enum is unboxed straight
        /// to int for the switch, which requires the enum's underlying type to be int.
        /// </summary>
        private Contact BindEmptyTelNumber(ArrayList telTypeList, TelNumbers itemdata, Contact contact)
        {
            if (telTypeList.Count > 0)
            {
                switch ((int)telTypeList[0])
                {
                    case (int)TelNumbers.TEL_TYPE.HOME_PHONE:
                    case (int)TelNumbers.TEL_TYPE.PERS_PHONE:
                        contact.HomeTelephoneNumber = itemdata.Value;
                        break;
                    case (int)TelNumbers.TEL_TYPE.HOME_FAX:
                        contact.HomeFaxNumber = itemdata.Value;
                        break;
                    case (int)TelNumbers.TEL_TYPE.MOBILE_PHONE:
                    case (int)TelNumbers.TEL_TYPE.CAR_PHONE:
                        contact.MobileTelephoneNumber = itemdata.Value;
                        break;
                    case (int)TelNumbers.TEL_TYPE.WORK_PHONE:
                        contact.BusinessTelephoneNumber = itemdata.Value;
                        break;
                    case (int)TelNumbers.TEL_TYPE.WORK_PAGER:
                    case (int)TelNumbers.TEL_TYPE.WORK_FAX:
                        contact.BusinessFaxNumber = itemdata.Value;
                        break;
                    case (int)TelNumbers.TEL_TYPE.PAGER:
                        contact.PagerTelephoneNumber = itemdata.Value;
                        break;
                    default: break;
                }
                PrintLog(LOGLEVEL.ALEART, "Duplication PhoneNumber Type Bind : " + telTypeList[0].ToString());
            }
            return contact;
        }


        /// <summary>
        /// Every URL type takes the default branch: a URL goes to PersonalHomePage when that is
        /// empty, and any later one overwrites BusinessHomePage.
        /// </summary>
        private Contact SetUrl2Win(NormalData itemData, Contact contact)
        {
            Uri retUri;
            Uri.TryCreate(itemData.Value, UriKind.RelativeOrAbsolute, out retUri);
            switch (itemData.Type)
            {
                default:
                    if (string.IsNullOrEmpty(contact.PersonalHomePage)) contact.PersonalHomePage = itemData.Value;
                    else contact.BusinessHomePage = itemData.Value;
                    break;
            }
            PrintLog(LOGLEVEL.ALEART, "URL : " + itemData.Value);
            return contact;
        }

        /// <summary>
        /// HOME and WORK addresses with text go to their own fields through SetAddressValue. Any
        /// other type takes the first spare slot, which is then removed, and with no spare slot
        /// left the address is not written.
        /// </summary>
        private Contact SetAddress2Win(ArrayList addressTypeList, Addresses addressItem, Contact contact)
        {
            switch (addressItem.Type)
            {
                case CommonTypeElement.TYPE.HOME:
                    if (string.IsNullOrEmpty(addressItem.ToString()) == false)
                    {
                        contact = SetAddressValue(addressItem, addressItem.Type, contact);
                    }
                    else
                    {
                        contact = BindEmptyAddress(addressTypeList, addressItem, contact);
                        addressTypeList.RemoveAt(FIRSTITEM);
                    }
                    break;
                case CommonTypeElement.TYPE.WORK:
                    if (string.IsNullOrEmpty(addressItem.ToString()) == false)
                    {
                        contact = SetAddressValue(addressItem, addressItem.Type, contact);
                    }
                    else
                    {
                        contact = BindEmptyAddress(addressTypeList, addressItem, contact);
                        addressTypeList.RemoveAt(FIRSTITEM);
                    }
                    break;

                default:
                    if (addressTypeList.Count > 0)
                    {
                        contact = BindEmptyAddress(addressTypeList, addressItem, contact);
                        addressTypeList.RemoveAt(FIRSTITEM);
                        break;
                    }
                    break;
            }
            return contact;
        }

        /// <summary>
        /// Writes the address into the home or business fields chosen by addressType, which may
        /// differ from the address's own type when it arrives through a spare slot. With
        /// _bSupportOnlyAddrExt set, only the extended line is written, into the street field;
        /// otherwise all five parts are copied. Any other addressType writes nothing but still
        /// logs.
        /// </summary>
        private Contact SetAddressValue(Addresses addressItem, CommonTypeElement.TYPE addressType, Contact contact)
        {
            switch (addressType)
            {
                case CommonTypeElement.TYPE.HOME:
                    if (string.IsNullOrEmpty(addressItem.ToString()) == false)
                    {
                        if (_bSupportOnlyAddrExt)
                        {
                            contact.HomeAddressStreet = addressItem.AddrExt;
                        }
                        else
                        {
                            contact.HomeAddressCountry = addressItem.AddrCountry;
                            contact.HomeAddressCity = addressItem.AddrLocality;
                            contact.HomeAddressStreet = addressItem.AddrStreet;
                            contact.HomeAddressState = addressItem.AddrRegion;
                            contact.HomeAddressPostalCode = addressItem.AddrPostalCode;

                            // Example: AddrStreet empty and AddrExt '12 Main' give a street of '12
                            // Main', while a non-empty AddrStreet keeps AddrExt out.
                            if (string.IsNullOrEmpty(contact.HomeAddressStreet))
                            {
                                contact.HomeAddressStreet = addressItem.AddrExt;
                            }
                        }
                        
                    }
                    break;
                case CommonTypeElement.TYPE.WORK:
                    if (string.IsNullOrEmpty(addressItem.ToString()) == false)
                    {

                        if (_bSupportOnlyAddrExt)
                        {
                            contact.BusinessAddressStreet = addressItem.AddrExt;
                        }
                        else
                        {
                            contact.BusinessAddressCountry = addressItem.AddrCountry;
                            contact.BusinessAddressCity = addressItem.AddrLocality;
                            contact.BusinessAddressStreet = addressItem.AddrStreet;
                            contact.BusinessAddressState = addressItem.AddrRegion;
                            contact.BusinessAddressPostalCode = addressItem.AddrPostalCode;

                            if (string.IsNullOrEmpty(contact.BusinessAddressStreet))
                            {
                                contact.BusinessAddressStreet = addressItem.AddrExt;
                            }
                        }
                        
                    }
                    break;
            }
            if (_bSupportOnlyAddrExt)
            {
                PrintLog(LOGLEVEL.ALEART, "address : " + addressItem.AddrExt);
            }
            else
            {
                string logData = string.Format("Address Type : {0}, Country : {1}, City : {2}, Street : {3}, State : {4}, ZipCode : {5}",
                    addressItem.Type.ToString(), addressItem.AddrCountry, addressItem.AddrLocality,
                    addressItem.AddrStreet, addressItem.AddrRegion, addressItem.AddrPostalCode);
                PrintLog(LOGLEVEL.ALEART, logData);
            }
            return contact;
        }

        private Contact BindEmptyAddress(ArrayList addressTypeList, Addresses addressItem, Contact contact)
        {
            if (addressTypeList.Count > 0)
            {
                switch ((int)addressTypeList[0])
                {
                    case (int)CommonTypeElement.TYPE.HOME:
                        contact = SetAddressValue(addressItem, CommonTypeElement.TYPE.HOME, contact);
                        break;
                    case (int)CommonTypeElement.TYPE.WORK:
                        contact = SetAddressValue(addressItem, CommonTypeElement.TYPE.WORK, contact);
                        break;
                }
            }
            return contact;
        }

        // Validation 체크
        private bool CheckValidationAddr(Addresses addressItem)
        {
            // True when all five structured address parts are null or empty; AddrExt is not
            // checked.
            if (string.IsNullOrEmpty(addressItem.AddrCountry) &&
                string.IsNullOrEmpty(addressItem.AddrLocality) &&
                string.IsNullOrEmpty(addressItem.AddrStreet) &&
                string.IsNullOrEmpty(addressItem.AddrRegion) &&
                string.IsNullOrEmpty(addressItem.AddrPostalCode))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the value, or an empty string for null or empty input, so copied fields get an
        /// empty string instead of null.
        /// </summary>
        protected string CheckNullString(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value;
        }

        /// <summary>
        /// Finds a contact by entry ID by walking every folder that passes IsFolderRegex and every
        /// contact in it, returning the first match or null. It searches all listed folders even in
        /// selected-folder mode. Its cost is linear in the address book size for each call, and the
        /// scans, LoadChangeData, ApplyChangeData and CheckDuplicate call it per item.
        /// </summary>
        private Contact FindContact(string suid)
        {
            PrintLog(LOGLEVEL.METHODSTART, "FindContact()");
            if (string.IsNullOrEmpty(suid))
                return null;


            Folders folders = nktWab.RootFolder.Folders;

            for (int ifolder = 1; ifolder <= folders.Count; ifolder++)
            {
                Folder folder = folders[ifolder];
                if (IsFolderRegex(folder) == true)
                    for (int icontact = 1; icontact <= folder.Contacts.Count; icontact++)
                    {
                        Contact contact = folder.Contacts[icontact];
                        if (suid.Equals(contact.EntryID))
                        {
                            PrintLog(LOGLEVEL.ALEART, "Contact Find");
                            PrintLog(LOGLEVEL.METHODEND, "FindContact()");
                            return contact;
                        }
                    }
            }

            PrintLog(LOGLEVEL.ALEART, "Contact Not Find");
            PrintLog(LOGLEVEL.METHODEND, "FindContact()");
            return null;
        }


        /// <summary>
        /// Builds the name key used for duplicate matching from last name, first name and the
        /// phonebook profile; a null contact or an empty result gives an empty string, which
        /// CheckDuplicate never matches.
        /// </summary>
        private string GetKeyName(Contact contact)
        {
            if (contact == null)
                return string.Empty;

            string value = SyncHelper.MakeMataDataName(contact.LastName, contact.FirstName, _pbProfile);
            if (value.Length > 0)
                return value;

            return string.Empty;
        }

        /// <summary>
        /// Picks the first non-empty of the default address and then Email1 to Email3, or an empty
        /// string. A null contact gives null here, unlike the name and phone keys, which give an
        /// empty string.
        /// </summary>
        private string GetEmailAddress(Contact contact)
        {
            if (contact == null)
                return null;

            if (!string.IsNullOrEmpty(contact.DefaultEmailAddress))
                return contact.DefaultEmailAddress;
            if (!string.IsNullOrEmpty(contact.Email1Address))
                return contact.Email1Address;
            if (!string.IsNullOrEmpty(contact.Email2Address))
                return contact.Email2Address;
            if (!string.IsNullOrEmpty(contact.Email3Address))
                return contact.Email3Address;

            return string.Empty;
        }

        /// <summary>
        /// Phone key for duplicate matching: the first non-empty of mobile, home, home fax,
        /// business, business fax and pager, or an empty string. Example: no mobile and a home
        /// number '555' give '555' even when a business number is also set.
        /// </summary>
        private string GetPhoneNumber(Contact contact)
        {
            if (contact == null)
                return string.Empty;

            if (!string.IsNullOrEmpty(contact.MobileTelephoneNumber))
                return contact.MobileTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.HomeTelephoneNumber))
                return contact.HomeTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.HomeFaxNumber))
                return contact.HomeFaxNumber;

            if (!string.IsNullOrEmpty(contact.BusinessTelephoneNumber))
                return contact.BusinessTelephoneNumber;

            if (!string.IsNullOrEmpty(contact.BusinessFaxNumber))
                return contact.BusinessFaxNumber;

            if (!string.IsNullOrEmpty(contact.PagerTelephoneNumber))
                return contact.PagerTelephoneNumber;

            return string.Empty;
        }

        /// <summary>
        /// Prefixes each message with the provider tag and a level tag, appends three tabs and
        /// sends it to the base DebugPrint under the common sync type.
        /// </summary>
        private void PrintLog(LOGLEVEL loglevel, string value)
        {
            string logHead = string.Empty;
            logHead += "[WINDOWSADDRESS] ";
            switch (loglevel)
            {
                case LOGLEVEL.ALEART:
                    logHead += "[DEBUG] " + value;
                    break;
                case LOGLEVEL.METHODSTART:
                    logHead += "[Method START==>] " + value;
                    break;
                case LOGLEVEL.METHODEND:
                    logHead += "[Method END  <==] " + value;
                    break;
                default:
                    break;
            }
            DebugPrint(logHead + "\t\t\t", SYNC_TYPE.common);
        }

        /// <summary>
        /// Reads a Windows contact into a new PhonebookItem: names, phones, addresses, emails,
        /// company, URLs, memo and then modification time. The item is trimmed by the RemoveExcess
        /// calls and, when a profile exists, replaced by the result of ConvertValidTargetItem. Each
        /// call takes one RecordID from pb_recordid.
        /// </summary>
        private PhonebookItem ConvertWin2Evvinor(Contact contact)
        {
            PrintLog(LOGLEVEL.METHODSTART, "ConvertWin2Evvinor()");

            string logPrefix = "[WAB => PBItem] ";

            PhonebookItem item = new PhonebookItem();

            item.RecordID = pb_recordid++;
            //name
            item.FirstName = CheckNullString(contact.FirstName);
            item.LastName = CheckNullString(contact.LastName);
            item.MiddleName = CheckNullString(contact.MiddleName);
            item.TitleName = CheckNullString(contact.Title);
            // *name
            PrintLog(LOGLEVEL.ALEART, string.Format("Name : {0}", item.ToString()));
            PrintLog(LOGLEVEL.ALEART, logPrefix + "Name Bind Complete");

            // 전화번호
            item = SetPhoneNumber2Evvinor(item, contact);
            PrintLog(LOGLEVEL.ALEART, logPrefix + "PhoneNumber Bind Complete");

            //주소
            item = SetAddress2Evvinor(item, contact);
            PrintLog(LOGLEVEL.ALEART, logPrefix + "Address Bind Complete");

            //이메일
            item = SetEmail2Evvinor(item, contact);
            PrintLog(LOGLEVEL.ALEART, logPrefix + "Email Bind Complete");

            //회사정보
            item = SetOrganizations(item, contact);
            PrintLog(LOGLEVEL.ALEART, logPrefix + "Company Bind Complete");

            //웹페이지
            item = SetUrl2Evvinor(item, contact);
            PrintLog(LOGLEVEL.ALEART, logPrefix + "Url Bind Complete");

            //메모
            item = SetMemo2Evvinor(item, contact);
            PrintLog(LOGLEVEL.ALEART, logPrefix + "Memo Bind Complete");

            item.LastModificationTime = contact.LastModificationTime;
            PrintLog(LOGLEVEL.ALEART, logPrefix + "LastModificationTime Bind Complete");

            item.RemoveExcessTelNumbers();
            item.RemoveExcessUrls();
            item.RemoveExcessAddresses();
            item.RemoveExcessMessengers();
            item.RemoveExcessCompanies();
            item.RemoveExcessEmails();

            if (_pbProfile != null)
            {
                item = _pbProfile.ConvertValidTargetItem(item);
            }
            PrintLog(LOGLEVEL.ALEART, logPrefix + "ConvertValidTargetItem Bind Complete");

            PrintLog(LOGLEVEL.METHODEND, "ConvertWin2Evvinor()");
            return item;
        }

        /// <summary>
        /// Adds one WORK company entry when any of company, department or job title is non-empty;
        /// string concatenation treats null as empty, so a contact with all three null adds
        /// nothing.
        /// </summary>
        private PhonebookItem SetOrganizations(PhonebookItem item, Contact contact)
        {
            string temp = contact.CompanyName + contact.BusinessDepartment + contact.JobTitle;
            if (temp.Length > 0)
            {
                Organization org = new Organization();
                org.Type = CommonTypeElement.TYPE.WORK;
                org.Name = CheckNullString(contact.CompanyName);
                org.Department = CheckNullString(contact.BusinessDepartment);
                org.Position = CheckNullString(contact.JobTitle);
                item.CompanyList.Add(org);
                PrintLog(LOGLEVEL.ALEART, string.Format("Company Name : {0}, Department : {1}, Position : {2}", contact.CompanyName, contact.BusinessDepartment, contact.JobTitle));
            }
            return item;
        }

        /// <summary>
        /// A non-empty comment becomes a single memo typed HOME.
        /// </summary>
        private PhonebookItem SetMemo2Evvinor(PhonebookItem item, Contact contact)
        {
            if (!string.IsNullOrEmpty(contact.Comment))
            {
                NormalData data = new NormalData();
                data.Type = CommonTypeElement.TYPE.HOME;
                data.Value = contact.Comment;
                item.MemoList.Add(data);
                PrintLog(LOGLEVEL.ALEART, "Memo : " + contact.Comment);
            }
            return item;
        }

        /// <summary>
        /// Each non-empty Email1 to Email3 becomes a HOME-typed email, in slot order;
        /// DefaultEmailAddress is not read here.
        /// </summary>
        private PhonebookItem SetEmail2Evvinor(PhonebookItem item, Contact contact)
        {
            if (!string.IsNullOrEmpty(contact.Email1Address))
            {
                NormalData mail = new NormalData();
                mail.Type = CommonTypeElement.TYPE.HOME;
                mail.Value = contact.Email1Address;
                item.Email.Add(mail);
                PrintLog(LOGLEVEL.ALEART, "Email1Address : " + contact.Email1Address);
            }
            if (!string.IsNullOrEmpty(contact.Email2Address))
            {
                NormalData mail = new NormalData();
                mail.Type = CommonTypeElement.TYPE.HOME;
                mail.Value = contact.Email2Address;
                item.Email.Add(mail);
                PrintLog(LOGLEVEL.ALEART, "Email2Address : " + contact.Email2Address);
            }
            if (!string.IsNullOrEmpty(contact.Email3Address))
            {
                NormalData mail = new NormalData();
                mail.Type = CommonTypeElement.TYPE.HOME;
                mail.Value = contact.Email3Address;
                item.Email.Add(mail);
                PrintLog(LOGLEVEL.ALEART, "Email3Address : " + contact.Email3Address);
            }
            return item;
        }

        /// <summary>
        /// Adds one number per non-empty field, in fixed order: mobile, home, home fax, business,
        /// business fax, pager. Business fax comes back as WORK_FAX even when it was written from a
        /// WORK_PAGER number, and CAR_PHONE comes back as MOBILE_PHONE, so those types do not
        /// survive a round trip.
        /// </summary>
        private PhonebookItem SetPhoneNumber2Evvinor(PhonebookItem item, Contact contact)
        {
            if (!string.IsNullOrEmpty(contact.MobileTelephoneNumber))
            {
                TelNumbers telnum = new TelNumbers();
                telnum.Type = TelNumbers.TEL_TYPE.MOBILE_PHONE;
                telnum.Value = contact.MobileTelephoneNumber;
                item.TelNum.Add(telnum);
                PrintLog(LOGLEVEL.ALEART, "PhoneNumber MobileTelephoneNumber : " + contact.MobileTelephoneNumber);
            }

            if (!string.IsNullOrEmpty(contact.HomeTelephoneNumber))
            {
                TelNumbers telnum = new TelNumbers();
                telnum.Type = TelNumbers.TEL_TYPE.HOME_PHONE;
                telnum.Value = contact.HomeTelephoneNumber;
                item.TelNum.Add(telnum);
                PrintLog(LOGLEVEL.ALEART, "PhoneNumber HomeTelephoneNumber : " + contact.HomeTelephoneNumber);
            }

            if (!string.IsNullOrEmpty(contact.HomeFaxNumber))
            {
                TelNumbers telnum = new TelNumbers();
                telnum.Type = TelNumbers.TEL_TYPE.HOME_FAX;
                telnum.Value = contact.HomeFaxNumber;
                item.TelNum.Add(telnum);
                PrintLog(LOGLEVEL.ALEART, "PhoneNumber HomeFaxNumber : " + contact.HomeFaxNumber);
            }

            if (!string.IsNullOrEmpty(contact.BusinessTelephoneNumber))
            {
                TelNumbers telnum = new TelNumbers();
                telnum.Type = TelNumbers.TEL_TYPE.WORK_PHONE;
                telnum.Value = contact.BusinessTelephoneNumber;
                item.TelNum.Add(telnum);
                PrintLog(LOGLEVEL.ALEART, "PhoneNumber BusinessTelephoneNumber : " + contact.BusinessTelephoneNumber);
            }

            if (!string.IsNullOrEmpty(contact.BusinessFaxNumber))
            {
                TelNumbers telnum = new TelNumbers();
                telnum.Type = TelNumbers.TEL_TYPE.WORK_FAX;
                telnum.Value = contact.BusinessFaxNumber;
                item.TelNum.Add(telnum);
                PrintLog(LOGLEVEL.ALEART, "PhoneNumber BusinessFaxNumber : " + contact.BusinessFaxNumber);
            }

            if (!string.IsNullOrEmpty(contact.PagerTelephoneNumber))
            {
                TelNumbers telnum = new TelNumbers();
                telnum.Type = TelNumbers.TEL_TYPE.PAGER;
                telnum.Value = contact.PagerTelephoneNumber;
                item.TelNum.Add(telnum);
                PrintLog(LOGLEVEL.ALEART, "PhoneNumber PagerTelephoneNumber : " + contact.PagerTelephoneNumber);
            }
            return item;
        }


        /// <summary>
        /// Both home pages come back typed OTHER, personal page first, whatever types they were
        /// written from.
        /// </summary>
        private PhonebookItem SetUrl2Evvinor(PhonebookItem item, Contact contact)
        {
            if (!string.IsNullOrEmpty(contact.PersonalHomePage))
            {
                NormalData urlItem = new NormalData();
                urlItem.Type = CommonTypeElement.TYPE.OTHER;
                urlItem.Value = contact.PersonalHomePage;
                item.Url.Add(urlItem);
                PrintLog(LOGLEVEL.ALEART, "Url : " + contact.PersonalHomePage);
            }
            if (!string.IsNullOrEmpty(contact.BusinessHomePage))
            {
                NormalData urlItem = new NormalData();
                urlItem.Type = CommonTypeElement.TYPE.OTHER;
                urlItem.Value = contact.BusinessHomePage;
                item.Url.Add(urlItem);
                PrintLog(LOGLEVEL.ALEART, "Url : " + contact.BusinessHomePage);
            }
            return item;
        }

        /// <summary>
        /// Adds a HOME address when any of the five home parts is non-empty, and a WORK address
        /// likewise. string.Format renders null as empty, so the joined text is empty only when all
        /// parts are. Example: only HomeAddressCity 'Paris' gives comp 'Paris' and a HOME address
        /// whose other parts are empty strings.
        /// </summary>
        private PhonebookItem SetAddress2Evvinor(PhonebookItem item, Contact contact)
        {
            string format = "{0}{1}{2}{3}{4}";
            string comp = string.Format(format,
                contact.HomeAddressCountry, contact.HomeAddressCity, contact.HomeAddressPostalCode,
                contact.HomeAddressState, contact.HomeAddressStreet);

            if (!string.IsNullOrEmpty(comp))
            {
                Addresses addr = new Addresses();
                addr.Type = CommonTypeElement.TYPE.HOME;
                addr.DomesticType = Addresses.DOMESTIC_TYPE.DEFAULT;
                addr.AddrCountry = CheckNullString(contact.HomeAddressCountry);
                addr.AddrLocality = CheckNullString(contact.HomeAddressCity);
                addr.AddrStreet = CheckNullString(contact.HomeAddressStreet);
                addr.AddrRegion = CheckNullString(contact.HomeAddressState);
                addr.AddrPostalCode = CheckNullString(contact.HomeAddressPostalCode);
                item.Address.Add(addr);

                string logData = string.Format("Address Country : {0}, City : {1}, Street : {2}, State : {3}, ZipCode : {4}",
                    contact.HomeAddressCountry, contact.HomeAddressCity, contact.HomeAddressStreet, contact.HomeAddressState, contact.HomeAddressPostalCode);
                PrintLog(LOGLEVEL.ALEART, logData);
            }

            comp = string.Format(format,
                contact.BusinessAddressCountry, contact.BusinessAddressCity, contact.BusinessAddressPostalCode,
                contact.BusinessAddressState, contact.BusinessAddressStreet);
            if (!string.IsNullOrEmpty(comp))
            {
                Addresses addr = new Addresses();
                addr.Type = CommonTypeElement.TYPE.WORK;
                addr.DomesticType = Addresses.DOMESTIC_TYPE.DEFAULT;
                addr.AddrCountry = CheckNullString(contact.BusinessAddressCountry);
                addr.AddrLocality = CheckNullString(contact.BusinessAddressCity);
                addr.AddrStreet = CheckNullString(contact.BusinessAddressStreet);
                addr.AddrRegion = CheckNullString(contact.BusinessAddressState);
                addr.AddrPostalCode = CheckNullString(contact.BusinessAddressPostalCode);
                item.Address.Add(addr);

                string logData = string.Format("Address Country : {0}, City : {1}, Street : {2}, State : {3}, ZipCode : {4}",
                    contact.BusinessAddressCountry, contact.BusinessAddressCity, contact.BusinessAddressStreet, contact.BusinessAddressState, contact.BusinessAddressPostalCode);
                PrintLog(LOGLEVEL.ALEART, logData);
            }
            return item;
        }
    }
}
