/*
 * Synchronizes a device phonebook with a Google Contacts account through the GData client library.
 * During enumeration it reads the contact and group feeds into the sync metadata store as inserts,
 * updates and deletions, keyed by each contact's Self URI and each group's Id. When changes are
 * loaded, targetContact2kies and targetGroup2kies turn Google entries into phonebook items; when
 * changes are applied, evvinorContact2target and evvinorGroup2target write phonebook items back
 * into entries, which are then inserted, updated or deleted, optionally in batches of 100.
 * Enumeration must run first, because it records the feed and batch URIs, the _groupList cache and
 * groupdefaultId that insertion, membership mapping and group deletion depend on. Photos are
 * downloaded synchronously through a callback chain gated by the static allDone event, and are
 * uploaded on background threads that EndSession waits for through _photoWaitEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Google.GData.Contacts;
using Google.Contacts;
using Google.GData.Extensions;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Phonebook;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Interface.Device;
using Evvinor.Plugin.SyncProviderLib.Utility;
using Google.GData.Client;
using System.Net;
using System.Threading;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

using Evvinor.Plugin.SyncProviderLib.UI.SyncDuplicateUI;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Microsoft.Synchronization;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Contact-and-group provider built on GoogleProvider. The members it uses but does not declare
    /// (request, requestSetting, metadataStore, _deviceProfile, processType, the
    /// Added/Updated/Deleted counters, DebugLog and the progress callbacks) are inherited. The
    /// constructor turns SupportGroup on, so memberships are read and written unless a caller turns
    /// it off later.
    /// </summary>
    public class GoogleProvider_Contact : GoogleProvider
    {
        /// <summary>
        /// Shared signature for the two enumeration passes, which lets FindLocalChanges pick one of
        /// them at run time and call it the same way.
        /// </summary>
        private delegate void findLocalChange(int seq);

        /// <summary>
        /// Size of each asynchronous read from the photo response stream and of
        /// RequestState.BufferRead. A photo larger than this arrives through several ReadCallBack
        /// rounds.
        /// </summary>
        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// 120000 ms. The registered wait in getGooglePhoto aborts the photo request when this time
        /// passes without a response.
        /// </summary>
        private const int DefaultTimeout = 2 * 60 * 1000; // timeout parameter for WebRequest.

        // ManualResetEvent instances signal completion.
        public static ManualResetEvent allDone = new ManualResetEvent(false);

        /// <summary>
        /// 15000 ms. This is the pause before the single re-check and retry in
        /// addContactPhotoThread, and also the delay that the three-argument addContactPhoto passes
        /// to the thread.
        /// </summary>
        private const int PHOTO_UPLOAD_SLEEP = 15000;
        private const int MODIFY_WAIT_SLEEP = 5000;

        /// <summary>
        /// Field ids that are passed to _deviceProfile.GetFieldInfo to learn whether the device has
        /// extended, street and locality address fields and how long they may be. They only matter
        /// when _bSupportOnlyAddrExt is true.
        /// </summary>
        private const int FIELD_ADDRESS_EXTENDED = 327682;
        private const int FIELD_ADDRESS_STREET = 327727;
        private const int FIELD_ADDRESS_LOCALITY = 327730;
        /// <summary>
        /// Compared with the upper-cased value of the extended-address field, so "domestic" and
        /// "Domestic" select the same layout in targetContact2kies.
        /// </summary>
        private const string ADDRESS_EXTENDED_DOMESTIC = "DOMESTIC";

        /// <summary>
        /// Group feed and batch URIs, set each time a group feed is fetched (enumeration,
        /// makeGroupList, setDefaultGroup). insertGroup posts to groupfeedUri, so one of those
        /// calls must come before any group is created.
        /// </summary>
        private Uri groupfeedUri;
        /// <summary>
        /// Contact feed and batch URIs, taken from the contact feed. insertContact posts to
        /// contactfeedUri and docontact_BatchProcess sends to contactbatchUri, so both stay null
        /// until a contact feed has been read.
        /// </summary>
        private Uri contactfeedUri;
        private Uri groupbatchUri;
        private Uri contactbatchUri;
        
        /// <summary>
        /// Id of the group whose key name equals groupDefaultName. Contacts that would be left with
        /// no membership get this group, and it is skipped when memberships are read back. Once it
        /// is set, it is never cleared.
        /// </summary>
        private string groupdefaultId = null;

        /// <summary>
        /// Batch ids are sequential strings starting at "0". Both the counter and the list are
        /// reset after each flush in docontact_BatchProcess.
        /// </summary>
        private int contactBatchId = 0;
        private List<Contact> contactBatchList = new List<Contact>();
        private readonly string groupDefaultName = "Contacts";
        

        /// <summary>
        /// Cache keyed by group Id. Each entry holds the converted group and the name it had when
        /// cached (OriginalName). FindGroupItem looks up by Id, while FindGroupEntryID and
        /// validGroupName scan it by name.
        /// </summary>
        private Dictionary<string, PhoneBookGroupItem_Custom> _groupList;
        /// <summary>
        /// Cache keyed by contact Self, filled only by makePhonbookList. FindContactEntrySelf scans
        /// it by RecordID to recover a Self.
        /// </summary>
        private Dictionary<string, PhonebookItem> _phonbookList;

        /// <summary>
        /// Record-id counters that grow by one with each conversion. makeGroupList and
        /// makePhonbookList reset them to 0, so ids are unique only between resets.
        /// </summary>
        private int group_recordid = 0;
        private int pb_recordid = 0;
        /// <summary>
        /// Device phonebook profile. It decides whether names collapse into FirstName, whether
        /// photos are handled, whether line breaks survive in extended addresses, and the final
        /// ConvertValidTargetItem pass.
        /// </summary>
        private PhonebookProfile _pbProfile;

        // Make thread synchrnization event for calling thread
        protected ManualResetEvent _photoWaitEvent;

        // check add photo fail, extra add delay 
        private List<Contact> _addContactPhotoList = new List<Contact>();

        /// <summary>
        /// Running count of characters accepted by checkStringLength for the contact currently
        /// being written. evvinorContact2target resets it to 0 at the start of each contact.
        /// </summary>
        private int _fulllength = 0;

        /// <summary>
        /// checkStringLength sets this to false when the budget is used up. The field loops in
        /// evvinorContact2target test it and stop adding values.
        /// </summary>
        private bool _addfield = true;

        /// <summary>
        /// Passes every argument to the base class, then builds the phonebook profile from the base
        /// device profiles with a NORMAL SIM type. The photo wait event starts unsignaled.
        /// </summary>
        public GoogleProvider_Contact(SYNC_DATASTORE datastore, System.Guid replicaId, string folderPath, string knowledgeFilePath,
             string metadataFilePath, string tickCountFilePath, IDeviceConnection connection)
            : base(datastore, replicaId, folderPath,knowledgeFilePath,metadataFilePath, tickCountFilePath, connection)
        {
            // With no connection there is no parent device, and the profile is built with a null
            // device.
            Evvinor.Interface.Device.IDeviceInfo device = connection != null ? connection.Parent : null;
            _pbProfile = new PhonebookProfile(_deviceProfile, null, SIMType.NORMAL, _deviceProfileForDevice, device);
            this.SupportGroup = true;
            _photoWaitEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Finishes the session in two steps. In batch mode it first sends any queued contact
        /// operations. Then, if photo upload threads are still listed, it blocks for at most 30
        /// seconds waiting for the last of them to set _photoWaitEvent.
        /// </summary>
        public override void EndSession(SyncSessionContext syncSessionContext)
        {
            // noCount true makes docontact_BatchProcess send a partial batch; normally a batch
            // goes out only once 100 operations are queued.
            if (processType == PROCESS_TYPE.BATCH)
            {
                this.docontact_BatchProcess(true);
            }

            //Wait until all Add photo thread is completed!!
            if (_addContactPhotoList.Count > 0)
            {
                DebugLog("Wait for Upload Contact Photo.");
                // The wait is bounded: after 30000 ms EndSession returns even if threads are still
                // uploading. Background threads keep running after that point.
                _photoWaitEvent.Reset();
                _photoWaitEvent.WaitOne(30000);
            }
        }

        /// <summary>
        /// Saves and closes the metadata store, then clears and drops the group, contact and batch
        /// caches. Each step checks for null first, so calling it twice does no harm.
        /// </summary>
        public override void Dispose()
        {
            if (metadataStore != null)
            {
                // When sync was cancelled the store is closed without saving, so metadata changed
                // during the cancelled run is not written.
                if (IsSyncCancel == false)
                {
                    metadataStore.Save();
                }
                metadataStore.CloseStore();
                metadataStore = null;
            }

            // The caches are rebuilt by the next enumeration or by loadContacts, which is why
            // dropping them here loses only in-memory state.
            if (_groupList != null)
            {
                _groupList.Clear();
                _groupList = null;
            }

            if (_phonbookList != null)
            {
                _phonbookList.Clear();
                _phonbookList = null;
            }

            if (contactBatchList != null)
            {
                contactBatchList.Clear();
                contactBatchList = null;
            }
        }

        // #1. client make FeedQuery : query with spec. (ex: in this time, query a contact's item!!)
        // #2. client get Feed<Contact>
        // #3. client sync!!
        protected override void FindLocalChanges(int iSequence)
        {
            // Entry point for change enumeration. It refuses to run without a login, picks a pass
            // by sequence number, and makes sure the default group id is known before any change
            // is applied.
            SetLastProcessMethodInfo("Begin : FindLocalChanges");
            // Without a login it throws the localized connect-and-retry message, and no metadata
            // is touched.
            if (IsLogin == false)
            {
                throw new Exception(Evvinor.Locale.Resources.Res.MSG_WebSyncLoginConnectFailRetry);
            }

            findLocalChange findLocalChanges = null;
            // Sequence 1 runs the full contact (and group) enumeration. Any other value runs only
            // the manual-merge timestamp refresh for the SUIDs queued in lstFirstCustomSyncSuid.
            if (iSequence == 1)
            {
                findLocalChanges = FindLocalChange_forContact;
            }
            else
            {
                findLocalChanges = FindLocalChangesManualMerge;
            }
            findLocalChanges(iSequence);

            // The full pass usually sets groupdefaultId while walking groups. The manual-merge
            // pass and runs with SupportGroup off do not, so setDefaultGroup fetches the group
            // feed to find it.
            if (String.IsNullOrEmpty(groupdefaultId))
            {
                setDefaultGroup();
            }
            SetLastProcessMethodInfo("End : FindLocalChanges");
        }



        /// <summary>
        /// Full enumeration. It fetches the contact feed and records its URIs, walks the group feed
        /// first when groups are supported, and then records each contact's Self in the metadata
        /// store as a new or updated item. Every Self seen is passed to setDeleteMeta, so stored
        /// items missing from the feed can be handled as deletions. Failures are classified into
        /// ErrorReason and rethrown.
        /// </summary>
        public override void FindLocalChange_forContact(int iSequence)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChange_forContact");

            int iTotal = 0;
            int iCurrent = 0;
            List<string> suidList = null;

            DebugLog("<===========start phonebook list. (FindLocalChanges)");
            try
            {
                // The contact feed is fetched before the groups, but it is not walked until they
                // are done. Its AtomFeed supplies the URIs that insertContact and batching need.
                Feed<Contact> feed = request.GetContacts();
                if (feed.AtomFeed != null)
                {
                    contactfeedUri = new Uri(feed.AtomFeed.Feed);
                    contactbatchUri = new Uri(feed.AtomFeed.Batch);
                }

                // Progress total is contacts plus groups. For example, 40 contacts and 5 groups
                // give iTotal 45, and both walks report against 45 through the shared iCurrent.
                iTotal = feed.TotalResults;
                if (SupportGroup == true)
                {
                    Feed<Google.Contacts.Group> groupFeed = request.GetGroups();
                    iTotal += groupFeed.TotalResults;

                    // Groups are walked before contacts. This fills _groupList and groupdefaultId,
                    // which later conversions of contacts need to map memberships. iCurrent is
                    // passed by ref so group progress carries on into contact progress.
                    FindLocalChange_forGroup(iSequence, iTotal, ref iCurrent,null);
                }

                if (feed == null || feed.TotalResults <= 0)
                {
                    DebugLog("get Feed<Contact> Entries=0");
                }
                else
                {
                    DebugLog(string.Format("get Feed<Contact>.Entries={0}", feed.TotalResults));
                    // Existing contact metadata keyed by SUID. A key lookup decides between insert
                    // and update for each feed entry.
                    Dictionary<string, Object> contactdic = getHashTable(SYNC_TABLES.CONTACT);
                    if (suidList == null)
                    {
                        suidList = new List<string>();
                    }

                    foreach (Contact googleContact in feed.Entries)
                    {
                        // A cancel stops the walk at the current entry. Entries not reached are
                        // not added to suidList.
                        if (IsSyncCancel == true) break;

                        ContactEntry contactEntry = googleContact.ContactEntry;
                        if (contactEntry == null) continue;

                        // Get SUID
                        string SUID = googleContact.Self; //self는 하나의 계정(gmail 별로로 할당된 것 같다. 나누어서 해보자.)
                        // The contact's Self URI is its SUID. FindContact later retrieves the
                        // contact from the service with this same value.
                        suidList.Add(SUID);

                        // A new SUID is stored together with the key name, first phone number and
                        // preferred email. CheckDuplicate_forContact later matches first-sync
                        // duplicates on these three values. A known SUID is passed to
                        // setUpdateMeta along with the server's Updated time.
                        if (!contactdic.ContainsKey(SUID))
                        {
                            this.setInsertMeta(SUID, this.GetKeyName(googleContact),
                                this.GetKeyPhoneNumber(contactEntry),
                                this.GetKeyEmailAddress(contactEntry), contactEntry.Updated);
                        }
                        else
                        {
                            // UpdatedTime 비교.
                            setUpdateMeta(SYNC_TABLES.CONTACT, SUID, contactEntry.Updated,
                                   false);
                        }
                        iCurrent++;
                       this.callProgressEvent(iCurrent, iTotal, iSequence);
                    }
                }

            }
            catch (Exception ex)
            {
                // The full exception text is logged before classification, because the rethrow
                // below keeps only the text.
                DebugLog(ex.ToString());
                
                // Classification looks for substrings of the exception text, and the order of the
                // checks matters. A text containing "502" is a network error. Otherwise any text
                // containing "50" (for example "503"), "202" or "Server internal error" is a
                // server error. Anything else is OTHERERROR.
                if (ex.ToString().Contains("502"))
                {
                    ErrorReason = Error_Reason.NETWORKERROR;                    
                }
                else if (ex.ToString().Contains("50") || ex.ToString().Contains("202") || ex.ToString().Contains("Server internal error"))
                {
                    ErrorReason = Error_Reason.SERVERERROR;
                }
                else
                {
                    ErrorReason = Error_Reason.OTHERERROR;
                }

                // The new exception carries the original text as its message. The original
                // exception object is not attached as InnerException.
                throw new Exception(ex.ToString());
            }

            //삭제된 항목이 있는지 체크하자..
            setDeleteMeta(SYNC_TABLES.CONTACT, suidList);
            DebugLog("<===========end phonebook list.");

            // for empty scenario ( 99% progressing bar display and sync done~!
            if (iTotal == 0)
            {
                // For an account with no contacts and no groups, progress is reported with zero
                // counts and sequence 10 + iSequence (11 for the first pass), so the caller can
                // finish its progress display.
                callProgressEvent(0, 0, 10 + iSequence);
            }
            SetLastProcessMethodInfo("End : FindLocalChange_forContact");
        }

        /// <summary>
        /// Rebuilds _groupList from the group feed and updates group metadata. System groups with
        /// no member contacts are skipped. The group named groupDefaultName is cached and sets
        /// groupdefaultId, but it is not tracked in metadata. Every other group is inserted, or
        /// marked updated when its title differs from the stored one. Any failure becomes the
        /// localized retry exception.
        /// </summary>
        public override void FindLocalChange_forGroup(int iSequence, int iTotal, ref int iCurrent, Object obj)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChange_forGroup");

            List<string> suidList = null;

            DebugLog("<===========start group list. (FindLocalChange_forGroup)");
            try
            {
                // The group feed is fetched again here, even when FindLocalChange_forContact
                // already fetched it for the total. This call is also the one that sets
                // groupfeedUri and groupbatchUri.
                Feed<Google.Contacts.Group> groupFeed = request.GetGroups();
                if (groupFeed.AtomFeed != null)
                {
                    groupfeedUri = new Uri(groupFeed.AtomFeed.Feed);
                    groupbatchUri = new Uri(groupFeed.AtomFeed.Batch);
                }

                // Clear list
                if (_groupList == null)
                {
                    _groupList = new Dictionary<string, PhoneBookGroupItem_Custom>();
                }
                else
                {
                    // The cache is cleared, not reused, so groups deleted on the server since the
                    // last pass do not linger in membership mapping.
                    _groupList.Clear();
                }

                if (groupFeed == null || groupFeed.TotalResults <= 0)
                {
                    DebugLog("get Feed<Group> Entries=0");
                }
                else
                {
                    DebugLog(string.Format("get Feed<Group>.Entries={0}", groupFeed.TotalResults));
                    Dictionary<string, Object> groupdic = getHashTable(SYNC_TABLES.GROUP);

                    if(suidList == null)
                    {
                        suidList = new List<string>();
                    }
                    
                    foreach (Google.Contacts.Group googleGroup in groupFeed.Entries)
                    {
                        // A group whose content holds "System Group:" is skipped only when
                        // FindGroupContacts finds no members. Each such group costs one extra
                        // query. System groups that have members stay in the cache and in
                        // metadata.
                        if (googleGroup.Content.Contains("System Group:") && FindGroupContacts(googleGroup) == null)
                        {
                            continue;
                        }

                        if (IsSyncCancel == true) break;
                        
                        
                        // Add PhoneBook Group List..
                        PhoneBookGroupItem_Custom groupInfo = new PhoneBookGroupItem_Custom();
                        // OriginalName keeps the group name as read, so FindGroupEntryID can map a
                        // device group name back to this Id.
                        groupInfo.GroupItem = this.targetGroup2kies(googleGroup);
                        groupInfo.OriginalName = groupInfo.GroupItem.GroupName;                        

                        // Dictionary.Add throws on a repeated Id. The outer catch would turn that
                        // into the login-retry exception.
                        _groupList.Add(googleGroup.Id, groupInfo);

                        // GetKeyName returns the system group name for system groups and the title
                        // otherwise. The default group is therefore found by comparing either one
                        // with "Contacts".
                        string groupTitle = GetKeyName(googleGroup);
                        if (groupTitle == groupDefaultName)
                        {
                            groupdefaultId = googleGroup.Id;
                        }
                        else
                        {
                            string SUID = googleGroup.Id;
                            suidList.Add(SUID);

                            if (!groupdic.ContainsKey(SUID))
                            {
                                this.setInsertMeta_Group(SUID, groupTitle, googleGroup.Updated);
                            }
                            else
                            {
                               // Group metadata stores the title in Uri, so a rename on the server
                               // shows up as a mismatch. The update is stamped with the local
                               // DateTime.Now, not with the entry's Updated time.
                               if (((ItemGroupMetadata)groupdic[SUID]).Uri != groupTitle)
                                {
                                    setUpdateMeta(SYNC_TABLES.GROUP, SUID, DateTime.Now, true);
                                }
                            }
                            iCurrent++;
                            this.callProgressEvent(iCurrent, iTotal, iSequence);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                // Detail goes only to the debug log. Callers see the same localized message
                // whatever the cause.
                throw new Exception(Evvinor.Locale.Resources.Res.MSG_WebSyncLoginConnectFailRetry);
            }

            //삭제된 항목이 있는지 체크하자..
            setDeleteMeta(SYNC_TABLES.GROUP, suidList);
            DebugLog("<===========end group list.");
            SetLastProcessMethodInfo("End : FindLocalChange_forGroup");
        }

        /// <summary>
        /// Second-pass refresh for first-sync items listed in lstFirstCustomSyncSuid. For each one
        /// that exists in metadata and still exists on the server, it stamps a current change
        /// version and the server's Updated time. The list is emptied afterwards whether or not
        /// each SUID was found.
        /// </summary>
        private void FindLocalChangesManualMerge(int iSequence)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChangesManualMerge");
            ulong final_tickCount = _tickCount;
            bool found = false;
            ItemMetadata item = null;

            // Each SUID costs one metadata lookup and up to two service retrievals through
            // FindContact.
            foreach (string firstCustomSyncSuid in lstFirstCustomSyncSuid)
            {
                found = metadataStore.TryGetItem(firstCustomSyncSuid, out item);
                if (found)
                {
                    Contact googleContact = FindContact(firstCustomSyncSuid);

                    if (googleContact != null && googleContact.ContactEntry != null)
                    {
                        // In Sync Framework the replica key 0 means the local replica. With the
                        // current tick count, the item becomes a local change at this tick.
                        item.ChangeVersion = new SyncVersion(0, final_tickCount);
                        item.LastWriteTimeUtc = googleContact.ContactEntry.Updated;

                        metadataStore.SetItemInfo(item);
                    }
                }
            }

            // Cleared after the loop so a later call does not refresh the same items again.
            lstFirstCustomSyncSuid.Clear();
            SetLastProcessMethodInfo("End : FindLocalChangesManualMerge");
        }

        /// <summary>
        /// Builds change data for an outgoing contact. It returns null for a null item, a
        /// non-contact item, or a contact that can no longer be retrieved. Otherwise it wraps the
        /// converted item with the metadata's key name, phone and email, plus the previously stored
        /// item data.
        /// </summary>
        public override Object LoadChangeData_forContact(ItemMetadata item)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeData_forContact");
            if (item == null) return null;
            if ((item is ItemContactMetadata) == false)
            {
                return null;
            }
            ItemContactMetadata metaData = item as ItemContactMetadata ;
            Contact googleContact = FindContact(item.Suid);
            if (googleContact == null) return null;

            PhonebookItem contactItem = this.targetContact2kies(googleContact);
            // The metadata keys travel with the item so the receiving side has the same name,
            // phone and email used for duplicate matching.
            TransferContactMechanism loadChangeData = new TransferContactMechanism(contactItem, metaData.Uri, metaData.MobileNumberUri, metaData.EmailAddressUri);
            loadChangeData.OldItemData = metaData.ItemOldData;
            SetLastProcessMethodInfo("End : LoadChangeData_forContact");
            
            return loadChangeData;
        }

        /// <summary>
        /// Builds change data for an outgoing group. Unlike the contact variant, it also writes the
        /// freshly read group back into the metadata store as ItemOldData and Uri, so later rename
        /// checks compare against the current title.
        /// </summary>
        public override Object LoadChangeData_forGroup(ItemMetadata item)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeData_forGroup");
            if (item == null) return null;
            if ((item is ItemGroupMetadata) == false)
            {
                return null;
            }
            ItemGroupMetadata metaData = item as ItemGroupMetadata;
            Google.Contacts.Group googleGroup = FindGroup(item.Suid);
            if (googleGroup == null) return null;

            PhoneBookGroupItem groupItem = this.targetGroup2kies(googleGroup);

            TransferGroupMechanism loadChangeData = new TransferGroupMechanism(groupItem, groupItem.GroupName);

            // Uri is overwritten with the current group name. The next comparison in
            // FindLocalChange_forGroup therefore sees no rename unless the server title changes
            // again.
            metaData.ItemOldData = groupItem;
            metaData.Uri = groupItem.GroupName;
            metadataStore.SetItemInfo(item);

            loadChangeData.OldItemData = groupItem;
            SetLastProcessMethodInfo("End : LoadChangeData_forGroup");

            return loadChangeData;
        }

        /// <summary>
        /// Applies an incoming contact change to the service, choosing one of three paths. A merge
        /// updates an existing contact in place. A create or update inserts the contact or modifies
        /// it, depending on whether its Self can still be retrieved. A tombstone deletes it.
        /// Whenever the service call yields no contact, the method throws, so the sync engine
        /// records the item as failed.
        /// </summary>
        public override void ApplyChangeData_forContact(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
            if (item == null)
            {
                return;
            }

            if ((item is ItemContactMetadata) == false)
            {
                return;
            }
            SetLastProcessMethodInfo("Begin : ApplyChangeData_forContact");
            TransferContactMechanism loadChangeData = saveChangeContext.ChangeData as TransferContactMechanism;
            // Marked as mapped before any branch runs, including the merge path when it finds
            // nothing to do.
            item.MappedItem = true;

            // Merge path. When the contact is gone or the change carries no item, control falls
            // through to the end without changes and without an exception.
            if (saveAction == SaveChangeAction.UpdateVersionAndMergeData)
            {
                Contact googleContact = FindContact(item.Suid);
                PhonebookItem contactItem = loadChangeData.Contact;
                
                if (googleContact != null && contactItem != null)
                {
                    // The SUID-based overload retrieves the contact again, converts the item into
                    // it, updates it, and then uploads or deletes its photo.
                    Contact modify = this.modifyContact(item.Suid, contactItem);

                    if (modify == null)
                    {
                        SetLastProcessMethodInfo("End : ApplyChangeData_forContact");
                        throw new Exception("Res.SYN_ERR_CannotUse");
                    }

                    (item as ItemContactMetadata).LastWriteTimeUtc = modify.Updated;
                    (item as ItemContactMetadata).ItemOldData = targetContact2kies(googleContact);
                    // A merge counts toward AddedCount. ItemOldData holds the conversion of the
                    // contact as retrieved just before the modification.
                    AddedCount++;
                    

                    SetLastProcessMethodInfo("End : ApplyChangeData_forContact");
                    return;
                }
            }            
            else if ((change.ChangeKind != ChangeKind.Deleted && saveAction != SaveChangeAction.UpdateVersionOnly && item.IsTombstone != true) ||
                   (change.ChangeKind == ChangeKind.Update && saveAction == SaveChangeAction.Create && item.IsTombstone == true))
            {                

                // Reached for a non-delete change that is not version-only on a live item, or for
                // an Update arriving as Create on a tombstoned item, which revives it.
                DebugLog("Applying changes..");
                item.IsTombstone = false;

                PhonebookItem contactItem = loadChangeData.Contact;

                //Google Phonebook 에는 이전에 사용한 UID가 전혀 필요없다. 무조건 NEW이다. UPDATE의 경우도 SELF를 고유한 UID값으로 사용하고 있다. Assign하지 말자..

                Contact modify = FindContact(item.Suid);

                // Whether the contact exists is decided by retrieving its Self, with up to two
                // tries. A null result means it is created anew.
                if(modify == null)
                {

                    modify = insertContact(contactItem);
                    AddedCount++;
                }
                else
                {
                    modify = this.modifyContact(item.Suid, contactItem);
                    UpdatedCount++;
                }
                if (modify == null)
                {
                    SetLastProcessMethodInfo("End : ApplyChangeData_forContact");
                    throw new Exception("Res.SYN_ERR_CannotUse");
                }

                // The SUID is replaced by the Self the service returns. A newly inserted contact
                // gets a server-assigned Self, and every later lookup uses that value.
                item.LastWriteTimeUtc = modify.Updated;
                // This write keeps the metadata key in step with the service. Without it,
                // FindContact would miss a freshly created contact on the next pass.
                item.Suid = modify.Self; //모든 앨롱스에서 self 고유 값이긴 하지만.. 계정별로 틀려지니 지금으로써는 좋은 UID를 만들지는 못했다..
                (item as ItemContactMetadata).ItemOldData = targetContact2kies(modify);
                DebugLog("END");
            }
            else if (item.IsTombstone == true)
            {
                // deleteContact also returns true when the contact is already gone. In batch mode
                // it only queues the delete, which is sent at 100 queued operations or in
                // EndSession.
                if (this.deleteContact(item.Suid) == false)
                {
                    throw new Exception("Res.SYN_ERR_CannotUse");
                }
                DeletedCount++;
            }
            SetLastProcessMethodInfo("End : ApplyChangeData_forContact");
        }

        /// <summary>
        /// Applies an incoming group change. Merges are ignored. Creates and updates insert or
        /// rename the group, skipping blank names. A delete first moves contacts out of the group,
        /// giving the default group to any contact left without one, and then deletes the group
        /// itself. Failures throw.
        /// </summary>
        public override void ApplyChangeData_forGroup(SaveChangeAction saveAction, ItemChange change, ItemMetadata item,
                                                                           SaveChangeContext saveChangeContext)
        {
            if (item == null)
            {
                return;
            }

            if ((item is ItemGroupMetadata) == false)
            {
                return;
            }
            SetLastProcessMethodInfo("Begin : ApplyChangeData_forGroup");
            TransferGroupMechanism loadChangeData = saveChangeContext.ChangeData as TransferGroupMechanism;
            item.MappedItem = true;

            // Group merges need no service call, because duplicate groups are matched by name
            // only.
            if (saveAction == SaveChangeAction.UpdateVersionAndMergeData)
            {
                return;
            }
            else if ((change.ChangeKind != ChangeKind.Deleted && saveAction != SaveChangeAction.UpdateVersionOnly && item.IsTombstone != true) ||
                   (change.ChangeKind == ChangeKind.Update && saveAction == SaveChangeAction.Create && item.IsTombstone == true))
            {
                // Same branch condition as the contact variant: live non-delete changes, or an
                // Update arriving as Create on a tombstone.
                DebugLog("Applying changes..");
                item.IsTombstone = false;

                PhoneBookGroupItem groupItem = loadChangeData.ItemData as PhoneBookGroupItem;

                Google.Contacts.Group modify = FindGroup(item.Suid);
                if (modify == null)
                {
                    // A blank or whitespace-only name is not sent to the service. It is still
                    // counted as added, so the sync engine treats the item as done.
                    if (string.IsNullOrEmpty(groupItem.GroupName.Trim()))
                    {
                        AddedCount++;
                        DebugLog("Group Name is Empty(or Space)->Skipped.:");
                        SetLastProcessMethodInfo("End : ApplyChangeData_forGroup");
                        return;
                    }

                    // insertGroup makes the name unique against the cached groups before posting
                    // it.
                    modify = insertGroup(groupItem);
                    AddedCount++;
                }
                else
                {
                    modify = this.modifyGroup(item.Suid, groupItem);
                    UpdatedCount++;
                }
                if (modify == null)
                {
                    SetLastProcessMethodInfo("Begin : ApplyChangeData_forGroup");
                    throw new Exception("Res.SYN_ERR_CannotUse");
                }

                // The Id becomes the SUID and the title is stored in Uri, which is the value
                // FindLocalChange_forGroup compares against to detect renames.
                item.LastWriteTimeUtc = modify.Updated;
                item.Suid = modify.Id;
                (item as ItemGroupMetadata).Uri = modify.Title;
                (item as ItemGroupMetadata).ItemOldData = targetGroup2kies(modify);
                DebugLog("END");
            }
            else if (item.IsTombstone == true)
            {
                // If the group can no longer be retrieved, FindGroupContacts gets null and returns
                // null, so the membership cleanup below is skipped.
                Google.Contacts.Group checkGroup = FindGroup(item.Suid);
                Feed<Contact> contactFeed = FindGroupContacts(checkGroup);

                if (contactFeed != null)
                {
                    try
                    {
                        DebugLog(string.Format("Group[{0}] has Contact Count = {1:d}", checkGroup.Title, contactFeed.TotalResults));
                        bool needModify;
                        foreach (Contact contact in contactFeed.Entries)
                        {
                            if (contact != null &&
                                contact.ContactEntry != null &&
                                contact.ContactEntry.GroupMembership != null)
                            {
                                DebugLog(string.Format("Group[{0}] Contact Name = {1}", checkGroup.Title, contact.Name));
                                needModify = false;
                                // Matches are collected first and removed afterwards, so the
                                // membership collection is not changed while it is being
                                // enumerated.
                                List<Google.GData.Contacts.GroupMembership> removeMS = new List<Google.GData.Contacts.GroupMembership>();
                                foreach (Google.GData.Contacts.GroupMembership gm in contact.ContactEntry.GroupMembership)
                                {
                                    // Memberships store the group Id in HRef, which is also the
                                    // group's SUID. The search stops at the first match.
                                    if (gm.HRef == item.Suid)
                                    {
                                        //remove
                                        removeMS.Add(gm);
                                        break;
                                    }
                                }

                                foreach (Google.GData.Contacts.GroupMembership gm in removeMS)
                                {
                                    //remove
                                    contact.ContactEntry.GroupMembership.Remove(gm);
                                    needModify = true;
                                }

                                // A contact that loses its only membership gets the default group
                                // and is updated on the service, so it is not left without any
                                // group.
                                if (needModify == true && contact.ContactEntry.GroupMembership.Count == 0)
                                {
                                    Google.GData.Contacts.GroupMembership defaultGm = new Google.GData.Contacts.GroupMembership();
                                    defaultGm.HRef = groupdefaultId;

                                    contact.ContactEntry.GroupMembership.Add(defaultGm);
                                    modifyContact(contact);
                                    DebugLog(string.Format("update contact='{0}' unassigned group for deleted group..", GetKeyName(checkGroup)));
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while moving contacts is logged only, and the group delete
                        // below is still attempted.
                        DebugLog(ex.ToString());
                    }
                }

                // deleteGroup(string) reports success for system groups and for groups already
                // gone, so only a real service failure throws here.
                if (deleteGroup(item.Suid) == false)
                {
                    SetLastProcessMethodInfo("End : ApplyChangeData_forGroup");
                    throw new Exception("Res.SYN_ERR_CannotUse");
                }
                DeletedCount++;
            }
            SetLastProcessMethodInfo("End : ApplyChangeData_forGroup");
        }

        /// <summary>
        /// First-sync duplicate check for an incoming contact. An item already in the store is
        /// never a duplicate. Otherwise the store is searched by key name, phone and email. A match
        /// rebinds the incoming metadata to the existing SUID and returns one of four merge states
        /// chosen from data differences. Returns NoDuplicate when nothing matches.
        /// </summary>
        public override FirstSyncDuplicateState CheckDuplicate_forContact(ref ItemMetadata item, Object sourceItem, out Object targetItem)
        {
            SetLastProcessMethodInfo("Begin : CheckDuplicate_forContact");              
            ItemContactMetadata metaData = item as ItemContactMetadata;
            PhonebookItem phonebookItem = sourceItem as PhonebookItem;
            targetItem = null;

            // An ItemId already present means the item was mapped in an earlier sync, so it needs
            // no duplicate handling.
            if (metadataStore.Has(metaData.ItemId) == true)
            {
                return FirstSyncDuplicateState.NoDuplicate;
            }

            ItemMetadata metadata;
            // An empty key name skips the search entirely. Nameless contacts are never matched as
            // duplicates.
            if (metaData.Uri.Length > 0 &&
                metadataStore.TryGetDuplicateItem(metaData.Uri, metaData.MobileNumberUri, metaData.EmailAddressUri, out metadata, _pbSettingInfo) == true)
            {
                #region Update metaDataStore

                if (metadata == null)
                {
                    return FirstSyncDuplicateState.NoDuplicate;
                }

                Contact googleContactForOldItem = FindContact(metadata.Suid);

                if (googleContactForOldItem != null)
                {
                    (metadata as ItemContactMetadata).ItemOldData = targetContact2kies(googleContactForOldItem);
                }

                Dictionary<string, string> sourceDataForMerge = null;
                // The diff is computed only when both the incoming item and the stored old data
                // exist. If it stays null, TotallySame cannot be returned and the merge evaluation
                // below decides the state.
                if (phonebookItem != null && (metadata as ItemContactMetadata).ItemOldData != null)
                {
                    sourceDataForMerge = PhonebookSyncHelper.GetDataDiff(
                        PhonebookSyncHelper.GetDataDictionary((metadata as ItemContactMetadata).ItemOldData),
                        PhonebookSyncHelper.GetDataDictionary(phonebookItem));
                }

                // item and metaData are the same object, so these writes also give item the
                // matched SUID. FindContact(item.Suid) below therefore retrieves the existing
                // contact.
                metaData.Suid = metadata.Suid;
                metaData.LastWriteTimeUtc = metadata.LastWriteTimeUtc;
                metaData.Hash = metadata.Hash;
                metaData.MappedItem = true;
                metaData.ItemOldData = (metadata as ItemContactMetadata).ItemOldData;

                // ChangeItemInfo swaps the matched record for the incoming one in the store. This
                // merge counts as added.
                metadataStore.ChangeItemInfo(metadata, metaData);
                AddedCount++;

                DebugLog(string.Format("Merged {0} {1} {2} {3}", metaData.ItemId.ToString(), metaData.Suid, metaData.ChangeVersion.ToString(), metaData.Uri));

                #endregion

                // An empty diff, meaning GetDataDiff found nothing differing, ends the check as
                // TotallySame with targetItem left null.
                if (sourceDataForMerge != null && sourceDataForMerge.Count == 0)
                {
                    return FirstSyncDuplicateState.TotallySame;
                }

                Contact googleContactForTarget = FindContact(item.Suid);
                PhonebookItem googleItem = targetContact2kies(googleContactForTarget);

                targetItem = googleItem;

                Dictionary<string, string> sourceDataForUI = null;
                                

                // The merge dictionary decides the state. Null means SameButConflict, non-empty
                // means SameCanMerge, and empty means NoItemMerge. The converted service contact
                // is returned through targetItem for the duplicate UI.
                sourceDataForUI = PhonebookSyncHelper.GetMergeItemSource2Target(
                    PhonebookSyncHelper.GetDataDictionary(phonebookItem),
                    PhonebookSyncHelper.GetDataDictionary(googleItem));

                if (sourceDataForUI == null)
                    return FirstSyncDuplicateState.SameButConflict;
                else if (sourceDataForUI.Count > 0)
                    return FirstSyncDuplicateState.SameCanMerge;
                else
                    return FirstSyncDuplicateState.NoItemMerge;
            }

            SetLastProcessMethodInfo("End : CheckDuplicate_forContact");
            return FirstSyncDuplicateState.NoDuplicate;
        }

        /// <summary>
        /// First-sync duplicate check for a group. It matches by name only. A match rebinds the
        /// incoming metadata to the stored group's SUID and always returns TotallySame, so groups
        /// are never merged field by field.
        /// </summary>
        public override FirstSyncDuplicateState CheckDuplicate_forGroup(ref ItemMetadata item, Object sourceItem, out Object targetItem)
        {
            SetLastProcessMethodInfo("Begin : CheckDuplicate_forGroup");      
            ItemGroupMetadata groupMetaData = item as ItemGroupMetadata;
            targetItem = null;

            if (metadataStore.Has(groupMetaData.ItemId))
            {
                return FirstSyncDuplicateState.NoDuplicate;
            }

            ItemMetadata metaData;
            // An empty group name skips matching, the same as for contacts.
            if (groupMetaData.Uri.Length > 0 &&
                metadataStore.TryGetDuplicateItem(groupMetaData.Uri, out metaData))
            {
                #region Update metaDataStore

                if (metaData == null)
                {
                    return FirstSyncDuplicateState.NoDuplicate;
                }

                Google.Contacts.Group googleGroup = FindGroup(metaData.Suid);

                if (googleGroup != null)
                {
                    (metaData as ItemGroupMetadata).ItemOldData = targetGroup2kies(googleGroup);
                }

                groupMetaData.Suid = metaData.Suid;
                groupMetaData.LastWriteTimeUtc = metaData.LastWriteTimeUtc;
                groupMetaData.Hash = metaData.Hash;
                groupMetaData.MappedItem = true;
                groupMetaData.ItemOldData = (metaData as ItemGroupMetadata).ItemOldData;
                
                metadataStore.ChangeItemInfo(metaData, groupMetaData);
                AddedCount++;

                DebugLog(string.Format("Merged {0} {1} {2} {3}", groupMetaData.ItemId.ToString(), groupMetaData.Suid, groupMetaData.ChangeVersion.ToString(), groupMetaData.Uri));

                #endregion

                // Any name match counts as identical, even if other group attributes differ.
                return FirstSyncDuplicateState.TotallySame;
            }

            SetLastProcessMethodInfo("End : CheckDuplicate_forGroup");
            return FirstSyncDuplicateState.NoDuplicate;
        }

        /// <summary>
        /// Turns null into "" so that callers can read .Length or compare without a null check.
        /// </summary>
        protected string checkNullString(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";

            return value;
        }

        // contact key is first order by suidKey. so guarantee update contactinfo at client and server for the same key.
        private string GetKeyName(Contact contact)
        {
            // Builds the contact's key name, taking the first non-empty of: family and given name
            // combined by SyncHelper.MakeMataDataName using the profile, FullName, Nickname,
            // MaidenName. A missing entry or Name gives "", so such contacts are not matched as
            // duplicates by name.
            if (contact == null) return string.Empty;
            if (contact.ContactEntry == null) return string.Empty;
            if (contact.ContactEntry.Name == null) return string.Empty;

            ContactEntry entry = contact.ContactEntry;
            string contactName;

            // The combined name comes first, so two entries with the same given and family names
            // get the same key even if their FullName differs.
            contactName = SyncHelper.MakeMataDataName(entry.Name.FamilyName, entry.Name.GivenName, _pbProfile);
            if (contactName.Length > 0) return contactName;

            contactName = checkNullString(entry.Name.FullName);
            if (contactName.Length > 0) return contactName;

            contactName = checkNullString(entry.Nickname);
            if (contactName.Length > 0) return contactName;

            contactName = checkNullString(entry.MaidenName);
            if (contactName.Length > 0) return contactName;

            return string.Empty;
        }

        /// <summary>
        /// Key phone is the first number with a non-empty value, in feed order. Its type is
        /// ignored.
        /// </summary>
        private string GetKeyPhoneNumber(ContactEntry entry)
        {
            if (entry == null) return string.Empty;
            if (entry.Phonenumbers == null) return string.Empty;
            if (entry.Phonenumbers.Count == 0) return string.Empty;

            ExtensionCollection<PhoneNumber> phoneList = entry.Phonenumbers;
            foreach (PhoneNumber number in phoneList)
            {
                if (!string.IsNullOrEmpty(number.Value))
                {
                    return number.Value;
                }
            }

            return string.Empty;
        }

        private string GetKeyEmailAddress(ContactEntry entry)
        {
            // Key email prefers home, then work, then other, taking the first address of each
            // type. Addresses with an empty Rel map to CUSTOM and are never chosen. For example,
            // [work a@x, home b@x] gives b@x, and a list of only custom-typed addresses gives "".
            if (entry == null) return string.Empty;
            if (entry.Emails == null) return string.Empty;
            if (entry.Emails.Count == 0) return string.Empty;

            //find priority home, work, other
            string[] emails = new string[3];
            ExtensionCollection<EMail> email_list = entry.Emails;
            foreach (EMail mail in email_list)
            {
                if (!string.IsNullOrEmpty(mail.Address))
                {
                    string email = mail.Address;
                    CommonTypeElement.TYPE type = normalType_GoogleToPhonebook(mail.Rel);
                    if (type == CommonTypeElement.TYPE.HOME && string.IsNullOrEmpty(emails[0]))
                        emails[0] = email;
                    if (type == CommonTypeElement.TYPE.WORK && string.IsNullOrEmpty(emails[1]))
                        emails[1] = email;
                    if (type == CommonTypeElement.TYPE.OTHER && string.IsNullOrEmpty(emails[2]))
                        emails[2] = email;
                }
            }

            // The slots are scanned in priority order: home, work, other.
            for (int i = 0; i < emails.Length; i++)
            {
                if (!string.IsNullOrEmpty(emails[i]))
                {
                    return emails[i];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Display key for a group: its system group name for system groups, otherwise its title. A
        /// non-system group without a GroupEntry gives "".
        /// </summary>
        private string GetKeyName(Google.Contacts.Group group)
        {
            if (group == null) return string.Empty;

            string groupName = "";
            if (!IsSystemGroup(group))
            {
                if (group.GroupEntry != null)
                {
                    groupName = checkNullString(group.Title);
                }
            }
            else
            {
                groupName = getSystemGroupName(group);
            }
            return groupName;
        }

        /// <summary>
        /// A group counts as a system group exactly when its SystemGroup attribute is non-empty.
        /// The comment below notes that such groups cannot be added, changed or deleted.
        /// </summary>
        private bool IsSystemGroup(Google.Contacts.Group group)
        {
            if (group == null) return false;
            if (group.GroupEntry == null) return false;

            // system group can't modify and delete and add.
            if (string.IsNullOrEmpty(group.SystemGroup) == false)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the SystemGroup attribute itself, or "" for null input or a missing GroupEntry.
        /// </summary>
        private string getSystemGroupName(Google.Contacts.Group group)
        {
            if (group == null) return string.Empty;
            if (group.GroupEntry == null) return string.Empty;
            if (string.IsNullOrEmpty(group.SystemGroup) == false)
            {
                return group.SystemGroup;
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts a Google group to a phonebook group with a fresh RecordID. System groups use
        /// their system group name as both the name and the display name.
        /// </summary>
        public override PhoneBookGroupItem targetGroup2kies(Object obj)
        {
            Google.Contacts.Group googleGroup = obj as Google.Contacts.Group;
            PhoneBookGroupItem item = new PhoneBookGroupItem();

            // Non-group input returns null before a record id is used up.
            if (googleGroup == null) return null;

            item.RecordID = group_recordid++;

            if (!IsSystemGroup(googleGroup))
            {
                if (googleGroup.GroupEntry != null)
                {
                    item.GroupName = checkNullString(googleGroup.Title);
                    item.DisplayGroupName = checkNullString(googleGroup.Title);
                }
            }
            else
            {
                string groupName = getSystemGroupName(googleGroup);
                item.GroupName = checkNullString(groupName);
                item.DisplayGroupName = checkNullString(groupName);
            }

            return item;
        }

        /// <summary>
        /// Returns the value of the first relation with a non-empty value whose Rel equals type
        /// exactly, or "".
        /// </summary>
        protected string relation_GoogleToPhonebook(ExtensionCollection<Google.GData.Contacts.Relation> members, string type)
        {
            foreach (Google.GData.Contacts.Relation instance in members)
            {
                if (!string.IsNullOrEmpty(instance.Value))
                {
                    if (instance.Rel == type)
                    {
                        return checkNullString(instance.Value);
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Maps a Google phone entry to a device tel type. An entry with no Rel but the label
        /// "galaxy" maps back to galaxy. Any other entry with no Rel and a label is Custom. Known
        /// Rel URIs map by the table, and everything else is Other.
        /// </summary>
        protected TelNumbers.TEL_TYPE telType_GoogleToPhonebook(PhoneNumber tel)
        {
            // This mirrors the write side, where galaxy has no Rel and its label defaults to the
            // enum name. A galaxy number therefore survives a round trip: galaxy → Label "galaxy"
            // → galaxy.
            if (tel.Rel == null && !string.IsNullOrEmpty((tel.Label)) && (tel.Label == TelNumbers.TEL_TYPE.galaxy.ToString()))
            {
                return TelNumbers.TEL_TYPE.galaxy;
            }
            if (string.IsNullOrEmpty(tel.Rel) && !string.IsNullOrEmpty(tel.Label))
            {
                return TelNumbers.TEL_TYPE.Custom;
            }

            switch (tel.Rel)
            {
                case "http://schemas.google.com/g/2005#assistant":
                    return TelNumbers.TEL_TYPE.Assistant;
                case "http://schemas.google.com/g/2005#callback":
                    return TelNumbers.TEL_TYPE.Callback;
                case "http://schemas.google.com/g/2005#car":
                    return TelNumbers.TEL_TYPE.CarPhone;
                case "http://schemas.google.com/g/2005#company_main":
                    return TelNumbers.TEL_TYPE.CompanyMain;
                // The fax and mobile mappings pair with telType_PhonebookToGoogle. WorkFAX is
                // written as fax, and fax reads back as WorkFAX, so the type round-trips.
                case "http://schemas.google.com/g/2005#fax":
                    return TelNumbers.TEL_TYPE.WorkFAX;
                case "http://schemas.google.com/g/2005#home":
                    return TelNumbers.TEL_TYPE.Home1;
                case "http://schemas.google.com/g/2005#home_fax":
                    return TelNumbers.TEL_TYPE.HomeFAX;
                case "http://schemas.google.com/g/2005#isdn":
                    return TelNumbers.TEL_TYPE.ISDN;
                case "http://schemas.google.com/g/2005#main":
                    return TelNumbers.TEL_TYPE.Main;
                // Google mobile reads as HomeMobile. On the write side both Mobile and HomeMobile
                // produce mobile, so Mobile comes back as HomeMobile.
                case "http://schemas.google.com/g/2005#mobile":
                    return TelNumbers.TEL_TYPE.HomeMobile;
                case "http://schemas.google.com/g/2005#other":
                    return TelNumbers.TEL_TYPE.Other;
                case "http://schemas.google.com/g/2005#other_fax":
                    return TelNumbers.TEL_TYPE.OtherFAX;
                case "http://schemas.google.com/g/2005#pager":
                    return TelNumbers.TEL_TYPE.Pager;
                case "http://schemas.google.com/g/2005#radio":
                    return TelNumbers.TEL_TYPE.Radio;
                // satellite also reads as galaxy. On write, galaxy has no Rel, so a satellite
                // number is stored back with the label "galaxy".
                case "http://schemas.google.com/g/2005#satellite":
                    return TelNumbers.TEL_TYPE.galaxy;
                case "http://schemas.google.com/g/2005#telex":
                    return TelNumbers.TEL_TYPE.Telex;
                case "http://schemas.google.com/g/2005#tty_tdd":
                    return TelNumbers.TEL_TYPE.TTY_TDD;
                case "http://schemas.google.com/g/2005#voip":
                    return TelNumbers.TEL_TYPE.VoIP;
                case "http://schemas.google.com/g/2005#work":
                    return TelNumbers.TEL_TYPE.WorkVoice1;
                // work_fax reads as OtherFAX, and OtherFAX is written as work_fax, so this pair
                // round-trips as well.
                case "http://schemas.google.com/g/2005#work_fax":
                    return TelNumbers.TEL_TYPE.OtherFAX;
                case "http://schemas.google.com/g/2005#work_mobile":
                    return TelNumbers.TEL_TYPE.WorkMobile;
                case "http://schemas.google.com/g/2005#work_pager":
                    return TelNumbers.TEL_TYPE.WorkPager;
                case "http://schemas.google.com/g/2005#general":
                    return TelNumbers.TEL_TYPE.Other;
                case "http://schemas.google.com/g/2005#internal-extension":
                    return TelNumbers.TEL_TYPE.Other;
                case "http://schemas.google.com/g/2005#netmeeting":
                    return TelNumbers.TEL_TYPE.Other;
                default:
                    return TelNumbers.TEL_TYPE.Other;
            }
        }

        /// <summary>
        /// Removes hyphens and spaces, for example "010-1234 5678" becomes "01012345678". A null
        /// argument would throw.
        /// </summary>
        protected string NomalizeTelephoneNumber(string sTelNumber)
        {
            string result = string.Empty;
            result = sTelNumber.Replace("-", "");
            result = result.Replace(" ", "");

            return result;
        }

        /// <summary>
        /// Website Rel values are plain words, not schema URIs. An empty Rel means a labelled
        /// custom URL, and an unknown word gives NONE.
        /// </summary>
        protected CommonTypeElement.TYPE urlType_GoogleToPhonebook(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return CommonTypeElement.TYPE.CUSTOM;
            if (rel == "home") return CommonTypeElement.TYPE.HOME;
            if (rel == "work") return CommonTypeElement.TYPE.WORK;
            if (rel == "home-page") return CommonTypeElement.TYPE.HOME;
            if (rel == "blog") return CommonTypeElement.TYPE.BLOG;
            if (rel == "profile") return CommonTypeElement.TYPE.PROFILE;
            if (rel == "ftp") return CommonTypeElement.TYPE.OTHER;
            if (rel == "other") return CommonTypeElement.TYPE.OTHER;

            return CommonTypeElement.TYPE.NONE;
        }

        /// <summary>
        /// Used for email, address and IM types. An empty Rel is CUSTOM, the three schema URIs map
        /// directly, and any other non-empty Rel falls to OTHER.
        /// </summary>
        protected CommonTypeElement.TYPE normalType_GoogleToPhonebook(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return CommonTypeElement.TYPE.CUSTOM;

            switch (rel)
            {
                case "http://schemas.google.com/g/2005#home":
                    return CommonTypeElement.TYPE.HOME;

                case "http://schemas.google.com/g/2005#work":
                    return CommonTypeElement.TYPE.WORK;

                case "http://schemas.google.com/g/2005#other":
                    return CommonTypeElement.TYPE.OTHER;
            }

            return CommonTypeElement.TYPE.OTHER;
        }

        /// <summary>
        /// Wraps a Google label in the device custom-type form, for example "Gym" becomes
        /// "Custom(Gym)" and "" becomes "Custom(Custom)". Null stays null, so the TypeString of
        /// entries without a label stays null.
        /// </summary>
        protected string customType_TypeValue(string text)
        {
            if (text == null) return null;

            if (string.IsNullOrEmpty(text))
            {
                // customType_GetValue undoes this: "Custom(Custom)" gives "", which keeps an empty
                // label empty after a round trip.
                text = "Custom";
            }

            return "Custom(" + text + ")";
        }

        protected CommonTypeElement.TYPE messengerType_GoogleToPhonebook(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return CommonTypeElement.TYPE.CUSTOM;
            if (rel.IndexOf("http://") == -1)
                return CommonTypeElement.TYPE.CUSTOM;

            switch (rel)
            {
                case "http://schemas.google.com/g/2005#GOOGLE_TALK":
                    return CommonTypeElement.TYPE.GtalkName;

                case "http://schemas.google.com/g/2005#AIM":
                    return CommonTypeElement.TYPE.AIM;

                case "http://schemas.google.com/g/2005#YAHOO":
                    return CommonTypeElement.TYPE.YMSG;

                case "http://schemas.google.com/g/2005#SKYPE":
                    return CommonTypeElement.TYPE.SKYPE;

                case "http://schemas.google.com/g/2005#QQ":
                    return CommonTypeElement.TYPE.QQ;

                case "http://schemas.google.com/g/2005#MSN":
                    return CommonTypeElement.TYPE.MSN;

                case "http://schemas.google.com/g/2005#ICQ":
                    return CommonTypeElement.TYPE.ICQ;

                case "http://schemas.google.com/g/2005#JABBER":
                    return CommonTypeElement.TYPE.JABBER;
            }

            // An unrecognized schema protocol is not kept as text. It becomes plain OTHER.
            return CommonTypeElement.TYPE.OTHER;
        }

        /// <summary>
        /// Converts a Google contact into a device phonebook item. It fills memberships, names,
        /// relations, photo, phones, URLs, addresses, messengers, birthday, anniversaries and
        /// events, organizations, emails, hobby, memo and nine user-defined extension fields. Each
        /// list is capped, then trimmed by the RemoveExcess calls and adapted by the profile. The
        /// call blocks while a photo downloads.
        /// </summary>
        public override PhonebookItem targetContact2kies(Object obj)
        {
            Contact googleContact = obj as Contact;
            DebugLog(string.Format("evvinorGroup2target entry.Name='{0}'", GetKeyName(googleContact)));
            ContactEntry entry = googleContact.ContactEntry;

            PhonebookItem item = new PhonebookItem();
            // Each conversion takes the next record id. FindContactEntrySelf relies on these ids
            // to map an item back to a Self.
            item.RecordID = pb_recordid++;

            if (SupportGroup == true)
            {
                // group membership
                ExtensionCollection<Google.GData.Contacts.GroupMembership> groupList = entry.GroupMembership;
                // Memberships are resolved through _groupList, so groups must already be cached.
                // Deleted memberships, the default group and groups missing from the cache are
                // left out.
                if ((groupList != null) && (groupList.Count > 0))
                {
                    string GroupInfo = string.Format("SupportGroup : '{0}' - grouplist : ", this.GetKeyName(googleContact));

                    foreach (Google.GData.Contacts.GroupMembership member in groupList)
                    {
                        // deleted attribute...
                        if (member.HRef != null &&
                            member.Deleted != "true" &&
                            member.HRef != groupdefaultId) // default group -> ignore..
                        {
                            // Groups stays null when no membership qualifies.
                            // evvinorContact2target treats a null Groups as "leave memberships
                            // unchanged".
                            if (item.Groups == null)
                            {
                                item.Groups = new List<PhoneBookGroupItem>();
                            }
                            PhoneBookGroupItem pbGroup = FindGroupItem(member.HRef);
                            if (pbGroup != null)
                            {
                                item.Groups.Add(pbGroup);
                                GroupInfo += "'" + pbGroup.GroupName + "', ";
                            }
                        }
                    }
                    DebugLog(GroupInfo);
                }
            }
            // Name
            if (entry.Name != null)
            {
                item.FirstName = checkNullString(entry.Name.GivenName);
                item.LastName = checkNullString(entry.Name.FamilyName);
                item.SuffixName = checkNullString(entry.Name.NameSuffix);
                item.TitleName = checkNullString(entry.Name.NamePrefix);

                // For a device whose profile allows only a first name, all name parts fold into
                // FirstName. For example, Given "Ann", Family "Lee", FullName "Ann Lee" give
                // FirstName "Ann Lee" and an empty LastName.
                if (_pbProfile != null
                    && _pbProfile.FirstNameMaxByte > 0
                    && _pbProfile.LastNameMaxByte == 0
                    && _pbProfile.SuffixNameMaxByte == 0
                    && _pbProfile.TitleNameMaxByte == 0)
                {
                    // FullName replaces the given name only when it is non-empty and differs from
                    // it. Otherwise the given name alone is kept.
                    if (!string.IsNullOrEmpty(entry.Name.FullName)
                        && checkNullString(entry.Name.GivenName) != checkNullString(entry.Name.FullName))
                    {
                        item.FirstName = checkNullString(entry.Name.FullName);
                    }
                    item.LastName = "";
                    item.SuffixName = "";
                    item.TitleName = "";
                }
            }


            // NickName
            item.NickName = checkNullString(entry.Nickname);

            // RelationInfo
            string[] relInfo = { "spouse", "child", "manager", "assistant", "partner" };
            // The five fixed relation fields take the first matching value. The "partner" relation
            // is stored in CustomerID, which evvinorContact2target writes back as "partner".
            item.Spouse = relation_GoogleToPhonebook(entry.Relations, relInfo[0]);
            item.Children = relation_GoogleToPhonebook(entry.Relations, relInfo[1]);
            item.Manager = relation_GoogleToPhonebook(entry.Relations, relInfo[2]);
            item.AssistantName = relation_GoogleToPhonebook(entry.Relations, relInfo[3]);
            item.CustomerID = relation_GoogleToPhonebook(entry.Relations, relInfo[4]);

            // Every relation with a value also goes into RelationList with its type. Unknown Rel
            // values are dropped from the list.
            foreach (Google.GData.Contacts.Relation rel in entry.Relations)
            {
                if (!string.IsNullOrEmpty(rel.Value))
                {
                    NormalData info = new NormalData();
                    switch (rel.Rel)
                    {
                        case "spouse":
                            info.Type = CommonTypeElement.TYPE.SPOUSE;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "child":
                            info.Type = CommonTypeElement.TYPE.CHILD;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "mother":
                            info.Type = CommonTypeElement.TYPE.MOTHER;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "father":
                            info.Type = CommonTypeElement.TYPE.FATHER;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "parent":
                            info.Type = CommonTypeElement.TYPE.PARENT;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "brother":
                            info.Type = CommonTypeElement.TYPE.BROTHER;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "sister":
                            info.Type = CommonTypeElement.TYPE.SISTER;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "friend":
                            info.Type = CommonTypeElement.TYPE.FRIEND;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "manager":
                            info.Type = CommonTypeElement.TYPE.MANAGER;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "assistant":
                            info.Type = CommonTypeElement.TYPE.ASSISTANT;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "partner":
                            info.Type = CommonTypeElement.TYPE.PARTNER;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "domestic-partner":
                            info.Type = CommonTypeElement.TYPE.DOMESTICPARTNER;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "referred-by":
                            info.Type = CommonTypeElement.TYPE.REFFEREDBY;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        case "relative":
                            info.Type = CommonTypeElement.TYPE.RELATIVE;
                            info.Value = rel.Value;
                            item.RelationList.Add(info);
                            break;
                        default:
                            break;
                    }
                }
            }

            // getGooglePhoto downloads synchronously to a local file and returns its path, or null
            // when there is no photo, photos are off, or the download fails.
            string SavedPhotoFilePath = getGooglePhoto(googleContact, item);
            if (!string.IsNullOrEmpty(SavedPhotoFilePath))
            {
                item.Photo_Type = "IMAGE_PHOTO";
                item.ThumbNailPath = SavedPhotoFilePath;
                DebugLog("googleContact2kiesPhonbookItem getGooglePhoto completed!");
            }
            // TelNumbers -14, NormalData4
            foreach (PhoneNumber phoneNumber in entry.Phonenumbers)
            {
                if (!string.IsNullOrEmpty(phoneNumber.Value))
                {
                    TelNumbers info = new TelNumbers();
                    info.Type = telType_GoogleToPhonebook(phoneNumber);
                    info.TypeString = customType_TypeValue(phoneNumber.Label);
                    info.Value = phoneNumber.Value;
                    item.TelNum.Add(info);
                }
                // The cap is checked after each entry, so the loop stops once 14 numbers are
                // collected. Empty values are skipped and not counted.
                if (item.TelNum.Count == 14) break;
            }

            // Url -10, NormalData2
            foreach (Google.GData.Contacts.Website website in entry.Websites)
            {
                if (!string.IsNullOrEmpty(website.Href))
                {
                    NormalData info = new NormalData();
                    info.Type = urlType_GoogleToPhonebook(website.Rel);
                    info.TypeString = customType_TypeValue(website.Label);
                    info.Value = website.Href;
                    item.Url.Add(info);
                }

                if (item.Url.Count == 10) break;
            }

            // Address - Addresses 10
            foreach (Google.GData.Extensions.StructuredPostalAddress postaddress in entry.PostalAddresses)
            {
                if (!string.IsNullOrEmpty(postaddress.FormattedAddress))
                {
                    Addresses info = new Addresses();
                    info.Type = normalType_GoogleToPhonebook(postaddress.Rel);
                    info.TypeString = customType_TypeValue(postaddress.Label);
                    // Every address is marked DOMESTIC, whatever its country.
                    info.DomesticType = Addresses.DOMESTIC_TYPE.DOMESTIC;
                    info.AddrCountry = checkNullString(postaddress.Country);
                    info.AddrRegion = checkNullString(postaddress.Region);
                    info.AddrLocality = checkNullString(postaddress.City);
                    info.AddrStreet = checkNullString(postaddress.Street);
                    info.AddrPobox = checkNullString(postaddress.Pobox);
                    info.AddrPostalCode = checkNullString(postaddress.Postcode);

                    string formattedAddress = postaddress.FormattedAddress;
                    // When the profile does not accept line breaks in extended addresses, CRLF
                    // pairs become spaces. The result is used only when the device supports
                    // extended addresses alone.
                    if (_pbProfile != null && !string.IsNullOrEmpty(formattedAddress) && !_pbProfile.AddressExtendedAcceptReturn)
                    {
                        formattedAddress = formattedAddress.Replace("\r\n", " ");
                    }

                    // Applies only when the device has an extended-address field and
                    // _bSupportOnlyAddrExt is set. In that case the formatted address may replace
                    // the street.
                    DataFieldInfo addrExtField = _deviceProfile.GetFieldInfo(FIELD_ADDRESS_EXTENDED);
                    if (addrExtField != null && _bSupportOnlyAddrExt == true)
                    {
                        // DOMESTIC layout: the full formatted address goes into the street when
                        // the device has no street field, or only one of zero length.
                        if (addrExtField.value.ToUpper() == ADDRESS_EXTENDED_DOMESTIC)
                        {
                            DataFieldInfo StreetField = _deviceProfile.GetFieldInfo(FIELD_ADDRESS_STREET);
                            if (StreetField == null || StreetField.maxLength <= 0)
                            {
                                info.AddrStreet = checkNullString(formattedAddress);
                            }
                        }
                        else
                        {
                            // Other layouts: the formatted address goes into the street only when
                            // the device lacks usable locality and street fields.
                            DataFieldInfo LocalityField = _deviceProfile.GetFieldInfo(FIELD_ADDRESS_LOCALITY);
                            DataFieldInfo StreetField = _deviceProfile.GetFieldInfo(FIELD_ADDRESS_STREET);
                            if (LocalityField == null || LocalityField.maxLength <= 0)
                            {
                                if (StreetField == null || StreetField.maxLength <= 0)
                                {
                                    info.AddrStreet = checkNullString(formattedAddress);
                                }
                            }
                        }
                    }

                    //PhonebookContact
                    item.Address.Add(info);
                }
                // Addresses, like URLs, messengers, companies and emails, are capped at 10.
                if (item.Address.Count == 10) break;
            }

            // Messenger
            foreach (IMAddress imAddress in entry.IMs)
            {
                if (!string.IsNullOrEmpty(imAddress.Address))
                {
                    NormalData info = new NormalData();
                    // Custom messengers keep their protocol name as "Custom(name)", which
                    // customType_GetValue turns back into the protocol on write.
                    info.Type = messengerType_GoogleToPhonebook(imAddress.Protocol);
                    if (info.Type == CommonTypeElement.TYPE.CUSTOM)
                    {
                        info.TypeString = customType_TypeValue(imAddress.Protocol == null ? string.Empty : imAddress.Protocol);
                    }
                    info.Value = imAddress.Address;
                    item.Messenger.Add(info);
                }
                if (item.Messenger.Count == 10) break;
            }

            // Birthday
            if (!string.IsNullOrEmpty(entry.Birthday))
            {
                // DateTime.Parse uses the current culture. A value it cannot parse throws out of
                // this conversion.
                DateTime birthday = DateTime.Parse(entry.Birthday);
                // Birthdays with a year of 4501 or later are ignored. Anniversaries and other
                // events use the same cutoff.
                if (birthday.Year < 4501)
                {
                    item.Birthday = birthday;
                    item.BirthdayType = 0;
                }
            }

            // BirthDay - EvnetDate
            ExtensionCollection<Google.GData.Contacts.Event> events = entry.Events;
            // Anniversary
            foreach (Google.GData.Contacts.Event contactEvent in events)
            {
                // The first anniversary event within the year limit becomes the main Anniversary.
                if (contactEvent.Relation == "anniversary")
                {
                    if ((contactEvent.When.StartTime).Year < 4501)
                    {
                        item.Anniversary = contactEvent.When.StartTime;
                        item.AnniversaryType = 0;
                        if (contactEvent.Relation == "anniversary")
                        {
                            break;
                        }
                    }
                }
            }

            // EventList
            foreach (Google.GData.Contacts.Event Evinstance in events)
            {
                // Every event within the year limit, anniversaries included, becomes an EventDay.
                // Labelled events become CUSTOM with TypeString "Custom(label)", so they never
                // equal "anniversary".
                if ((Evinstance.When.StartTime).Year < 4501)
                {
                    EventDay eventDay = new EventDay();
                    eventDay.Date = Evinstance.When.StartTime;
                    eventDay.DateType = 0;

                    if (string.IsNullOrEmpty(Evinstance.Label))
                    {
                        eventDay.TypeString = Evinstance.Relation;
                    }
                    else
                    {
                        eventDay.Type = CommonTypeElement.TYPE.CUSTOM;
                        eventDay.TypeString = customType_TypeValue(Evinstance.Label);
                    }
                    // Anniversaries go into Anniversarys, except one whose date equals the main
                    // Anniversary. So two anniversaries A then B give Anniversary A and
                    // Anniversarys [B].
                    if (eventDay.TypeString == "anniversary")
                    {
                        item.Anniversarys.Add(eventDay);
                        if (eventDay.Date == item.Anniversary)
                        {
                            item.Anniversarys.Remove(eventDay);
                        }
                    }
                    else
                    {
                        item.EventList.Add(eventDay);
                    }
                }
            }

            // Dapartment, CompanyName, Office Location, JobTitle (Organization 10 & Company10), & CompanyName
            ExtensionCollection<Google.GData.Extensions.Organization> organizations = entry.Organizations;
            // Each organization is added to CompanyList. The scalar company, department, location
            // and job-title fields take the first non-empty value found across organizations.
            foreach (Google.GData.Extensions.Organization o in organizations)
            {
                Evvinor.Common.DeviceServiceLib.DeviceDataService.Data.Organization company = new Evvinor.Common.DeviceServiceLib.DeviceDataService.Data.Organization();
                company.Name = checkNullString(o.Name);
                company.Department = checkNullString(o.Department);
                company.Position = checkNullString(o.Title);

                item.CompanyList.Add(company);

                if (item.Department.Length == 0) item.Department = checkNullString(o.Department);
                if (item.CompanyName.Length == 0) item.CompanyName = checkNullString(o.Name);
                if (item.OfficeLocation.Length == 0) item.OfficeLocation = checkNullString(o.Location);
                if (item.JobTitle.Length == 0) item.JobTitle = checkNullString(o.Title);

                if (item.CompanyList.Count == 10) break;
            }

            // Email
            ExtensionCollection<Google.GData.Extensions.EMail> email_list = entry.Emails;
            foreach (EMail email in email_list)
            {
                if (!string.IsNullOrEmpty(email.Address))
                {
                    NormalData info = new NormalData();
                    info.Type = normalType_GoogleToPhonebook(email.Rel);
                    info.TypeString = customType_TypeValue(email.Label);
                    info.Value = email.Address;
                    item.Email.Add(info);
                }

                if (item.Email.Count == 10) break;
            }

            // Hobby
            ExtensionCollection<Google.GData.Contacts.Hobby> hobbyCollection = entry.Hobbies;
            foreach (Google.GData.Contacts.Hobby hobby in hobbyCollection)
            {
                if (!string.IsNullOrEmpty(hobby.Value))
                {
                    item.Hobby = (hobby.Value);
                    break;
                }
            }

            //Memo
            if (entry.Content.Type != null && entry.Content.Type == "text" && !string.IsNullOrEmpty(entry.Content.Content))
            {
                // Only plain-text content becomes a memo, stored with type HOME.
                NormalData info = new NormalData();
                info.Type = CommonTypeElement.TYPE.HOME;
                info.Value = entry.Content.Content;
                item.MemoList.Add(info);
            }

            // extension
            string[] fieldInfo = new string[9];
            // Nine extension keys are kept as user-defined fields. evvinorContact2target writes
            // the same names, and keys here are compared case-insensitively.
            fieldInfo[0] = "MiddleName";
            fieldInfo[1] = "ReadingFirstName";
            fieldInfo[2] = "ReadingLastName";
            fieldInfo[3] = "ReadingMiddleName";
            fieldInfo[4] = "FilterName";
            fieldInfo[5] = "GovermentID";
            fieldInfo[6] = "Account";
            fieldInfo[7] = "AsisstantNumber";
            fieldInfo[8] = "BloodType";

            ExtensionCollection<Google.GData.Contacts.UserDefinedField> userDefinedFields = entry.UserDefinedFields;
            foreach (Google.GData.Contacts.UserDefinedField field in userDefinedFields)
            {
                // For a repeated key, the last matching field wins, since each match overwrites
                // the item property.
                if (String.Compare(field.Key, fieldInfo[0], true) == 0)
                {
                    item.MiddleName = checkNullString(field.Value);
                }
                else if (String.Compare(field.Key, fieldInfo[1], true) == 0)
                {
                    item.ReadingFirstName = checkNullString(field.Value);
                }
                else if (String.Compare(field.Key, fieldInfo[2], true) == 0)
                {
                    item.ReadingLastName = checkNullString(field.Value);
                }
                else if (String.Compare(field.Key, fieldInfo[3], true) == 0)
                {
                    item.ReadingMiddleName = checkNullString(field.Value);
                }
                else if (String.Compare(field.Key, fieldInfo[4], true) == 0)
                {
                    item.FilterName = checkNullString(field.Value);
                }
                else if (String.Compare(field.Key, fieldInfo[5], true) == 0)
                {
                    item.GovermentID = checkNullString(field.Value);
                }
                else if (String.Compare(field.Key, fieldInfo[6], true) == 0)
                {
                    item.Account = checkNullString(field.Value);
                }
                else if (String.Compare(field.Key, fieldInfo[7], true) == 0)
                {
                    item.AsisstantNumber = checkNullString(field.Value);
                }
                else if (String.Compare(field.Key, fieldInfo[8], true) == 0)
                {
                    item.BloodType = checkNullString(field.Value);
                }

            }
            // The server's Updated time becomes the item's modification time.
            item.LastModificationTime = entry.Updated;

            // RemoveExcess trimming and then the profile's ConvertValidTargetItem adapt the item
            // to device limits. ConvertValidTargetItem may return a different instance.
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

            return item;
        }

        /// <summary>
        /// Returns the text after the last "/", for example "a/b/c" gives "c". A string with no
        /// slash, or whose only slash is at index 0, gives "".
        /// </summary>
        protected string makeUniqueID(string entrySelf)
        {
            int last_slash = entrySelf.LastIndexOf("/");
            string id = "";

            // last_slash > 0 also rejects a slash at the very start, which would otherwise give a
            // name with nothing before it.
            if (last_slash > 0)
            {
                id = entrySelf.Substring(last_slash + 1, entrySelf.Length - (last_slash + 1));
            }

            return id;
        }

        // thread safe류의 함수는 없음.            
        private string getGooglePhoto(Contact entry, PhonebookItem item)
        {
            // Downloads a contact photo to folderPath\Photo\<id>.jpg and waits for the download to
            // finish. It returns null unless a profile exists, modification times and photos are
            // supported, an auth token is present, and the contact has a photo URI and etag.
            if (_pbProfile == null)
            {
                return null;
            }

            if (this.SupportLastModificationTime == false)
            {
                return null;
            }

            if (_pbProfile.IsPhotoSupported == false)
            {
                return null;
            }

            if (this.AuthToken.Length == 0)
            {
                return null;
            }

            if (entry == null)
            {
                return null;
            }

            if (entry.PhotoUri == null)
            {
               return null;
            }

            if (string.IsNullOrEmpty(entry.PhotoUri.AbsoluteUri))
            {
                return null;
            }

            // No photo etag means the contact has no photo on the service, so no request is made.
            if (string.IsNullOrEmpty(entry.PhotoEtag))
            {
                return null;
            }

            this.DebugLog(string.Format("start getGooglePhoto entry.Name.FullName='{0}', entry.PhotoUri='{1}'",
                checkNullString(entry.Name.FullName),
                entry.PhotoUri));

            // CreateDirectory does nothing if the folder already exists, so this is repeated
            // safely on every call.
            string foldername = folderPath + "\\Photo\\";
            Directory.CreateDirectory(foldername);

            string id = makeUniqueID(entry.Self);

            // The file is named by the last Self segment. Converting the same contact again
            // overwrites the same file.
            foldername = foldername + id + ".jpg";

            try
            {

                HttpWebRequest Photorequest = (HttpWebRequest)WebRequest.Create(entry.PhotoUri);
                // The request carries the logged-in token in the GoogleLogin authorization header.
                Photorequest.Headers.Add("Authorization", "GoogleLogin auth=" + this.AuthToken);
                Photorequest.UserAgent = "QUAVILOR_EVVINOR";



                // Create the state object.                 
                RequestState rs = new RequestState();

                // Put the request into the state object so it can be passed around.
                rs.request = Photorequest;
                rs.FilePath = foldername;
                rs.item = item;

                // Issue the async request.
                allDone.Reset();
                // allDone is reset before the request starts. ReadCallBack sets it after the file
                // is written, and either callback sets it on failure. The registered wait aborts
                // the request after DefaultTimeout, which makes EndGetResponse throw and set
                // allDone, so this thread does not wait forever on a stalled request.
                IAsyncResult r = Photorequest.BeginGetResponse(new AsyncCallback(ReadRespCallback), rs);

                // Register a timeout.
                ThreadPool.RegisterWaitForSingleObject(r.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), Photorequest, DefaultTimeout, true);

                // Wait until the ManualResetEvent is set so that the application                                             
                // does not exit until after the callback is called.                

                allDone.WaitOne();
                // a failed request leaves no photo file behind
                return File.Exists(foldername) ? foldername : null;

            }
            catch (Exception ex)
            {
                // A failure while creating or starting the request is logged, and the method
                // returns null.
                DebugLog(ex.ToString());
            }

            return null;

        }

        /// <summary>
        /// Registered once per download. timedOut is true only when DefaultTimeout passed before
        /// the response; the request is then aborted.
        /// </summary>
        private static void TimeoutCallback(object state, bool timedOut)
        {
            if (timedOut)
            {

                HttpWebRequest request = state as HttpWebRequest;

                if (request != null)
                {
                    request.Abort();
                }
            }
        }

        /// <summary>
        /// First callback. It ends the response, keeps its stream in RequestState, and starts the
        /// first BUFFER_SIZE read. Any failure, including an abort after timeout, sets allDone so
        /// getGooglePhoto can return.
        /// </summary>
        private static void ReadRespCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                // State of request is asynchronous.                 
                RequestState rs = (RequestState)asynchronousResult.AsyncState;
                HttpWebRequest request = rs.request;
                // EndGetResponse throws on HTTP errors and aborts, and the catch below handles
                // both.
                rs.response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);

                // Get the stream associated with the response.                 
                Stream responseStream = rs.response.GetResponseStream();

                // Store the response stream in RequestState to read stream asynchronously.                 
                rs.streamResponse = responseStream;

                // Pass rs.BufferRead to BeginRead.                  
                // Read the data into rs.BufferRead                 
                responseStream.BeginRead(rs.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(ReadCallBack), rs);

            }
            catch (Exception e)
            {
                Trace.WriteLine("[Google] " + e.Message);
                Trace.WriteLine("[Google] " + e.StackTrace);
                allDone.Set();
            }


        }

        /// <summary>
        /// Read loop. Each chunk is appended to TotalBuff and another read starts, until a read
        /// returns 0. Then the bytes are written to the target file if more than one was received,
        /// the streams are closed, and allDone is set.
        /// </summary>
        private static void ReadCallBack(IAsyncResult asyncResult)
        {
            try
            {
                RequestState rs = (RequestState)asyncResult.AsyncState;
                Stream responseStream = rs.streamResponse;
                // EndRead returns the number of bytes read in this round, and 0 means the stream
                // has ended.
                int read = responseStream.EndRead(asyncResult);

                // Read the response data.                  
                if (read > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        rs.TotalBuff.Add(rs.BufferRead[i]);
                    }

                    // ASCII gives one character per byte, so requestData.Length equals the byte
                    // count. It is only used for the size check below.
                    rs.requestData.Append(Encoding.ASCII.GetString(rs.BufferRead, 0, read));
                    // Continue reading data until                  
                    // responseStream.EndRead returns 0.                  
                    responseStream.BeginRead(rs.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(ReadCallBack), rs);
                }
                else
                {
                    // A body of 0 or 1 byte writes no file, and getGooglePhoto then returns null
                    // because the file does not exist.
                    if (rs.requestData.Length > 1)
                    {
                        FileInfo file = new FileInfo(rs.FilePath);
                        FileStream stream = file.Create();
                        if (stream == null) return;
                        stream.Write(rs.TotalBuff.ToArray(), 0, rs.TotalBuff.Count);
                        stream.Close();

                        Trace.WriteLine("[Google] " + string.Format("[ReadCallBack] buffer info : length : {0}, FilePath : {1}", rs.TotalBuff.Count, rs.FilePath));

                    }

                    // The response is closed only on this path. The failure paths set allDone
                    // without closing it.
                    responseStream.Close();
                    rs.response.Close();
                    allDone.Set();
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine("[Google] " + e.Message);
                Trace.WriteLine("[Google] " + e.StackTrace);
                allDone.Set();
            }

        }

        // RequestState class                 
        public class RequestState
        {
            /// <summary>
            /// Per-download state passed between the callbacks: the request, response and stream,
            /// the read buffer, the accumulated bytes and the destination path.
            /// </summary>
            public StringBuilder requestData;

            public byte[] BufferRead;

            public HttpWebRequest request;

            public HttpWebResponse response;

            public Stream streamResponse;

            /// <summary>
            /// Holds every byte read so far. The file is written from this list once the stream
            /// ends.
            /// </summary>
            public List<byte> TotalBuff;

            public string FilePath;

            public PhonebookItem item;

            /// <summary>
            /// Allocates the BUFFER_SIZE read buffer and empty accumulators. response stays unset
            /// until ReadRespCallback assigns it.
            /// </summary>
            public RequestState()
            {
                BufferRead = new byte[BUFFER_SIZE];
                requestData = new StringBuilder("");
                request = null;
                streamResponse = null;
                TotalBuff = new List<byte>();
                FilePath = "";
                item = null;
            }
        }


        /// <summary>
        /// Makes a group name valid. It is cut to 40 characters, then a "(n)" suffix is appended
        /// until no other cached group has the same name. Entries keyed by suid are excluded from
        /// the comparison. Without a cache, the name is returned unchanged, not even truncated.
        /// </summary>
        private string validGroupName(string groupName, string suid)
        {
            if (_groupList == null) return groupName;
            string groupNameValue = groupName;

            // Longer names are cut to 40 characters before the uniqueness check.
            if (groupNameValue.Length > 40)
            {
                groupNameValue = groupNameValue.Substring(0, 40);
            }

            if (groupName != groupNameValue)
            {
                DebugLog(string.Format("convertValideGroup - too long group name. so changed group name '{0}' to '{1}'.",
                    groupName,
                    groupNameValue));

                groupName = groupNameValue;
            }

            // Each collision restarts the scan with the next number. For example, with "Friends"
            // and "Friends(1)" both cached, "Friends" becomes "Friends(1)" and then "Friends(2)".
            bool hasSameName = true;
            int num = 1;
            while (hasSameName)
            {
                bool hasChange = false;

                foreach (KeyValuePair<string, PhoneBookGroupItem_Custom> instance in _groupList)
                {
                    // An entry is skipped when its key equals suid, so a group being renamed is
                    // not compared with itself.
                    if (string.IsNullOrEmpty(suid) || suid != instance.Key)
                    {
                        if (instance.Value.GroupItem.GroupName == groupNameValue)
                        {
                            // Over 36 characters, the tail is cut by 3 characters (4 once num
                            // reaches 10), so the suffix keeps the name near the 40-character
                            // limit.
                            if (groupNameValue.Length > 36)
                            {
                                groupNameValue = groupNameValue.Substring(0, groupNameValue.Length - (num >= 10 ? 4 : 3));
                            }
                            // An existing "(...)" is cut from its last "(" before the new number
                            // is added. So "Team (East)" colliding becomes "Team (1)".
                            if (groupNameValue.Contains("(") && groupNameValue.Contains(")"))
                            {
                                groupNameValue = groupNameValue.Substring(0, groupNameValue.LastIndexOf('('));
                            }
                            groupNameValue += string.Format("({0})", num++);
                            hasChange = true;
                            break;
                        }
                    }
                }

                // The loop ends only after a full scan finds no collision.
                if (hasChange == false)
                {
                    hasSameName = false;
                }
            }

            if (groupName != groupNameValue)
            {
                DebugLog(string.Format("convertValideGroup - have same group name. so changed group name '{0}' to '{1}'.",
                    groupName,
                    groupNameValue));
            }

            return groupNameValue;
        }

        /// <summary>
        /// Writes a phonebook group into a Google group. The validated name goes into Title and
        /// Content and back into the phonebook item. It returns false for missing input or a system
        /// group, and true otherwise, including when a non-system group has no GroupEntry and
        /// nothing is written.
        /// </summary>
        public override bool evvinorGroup2target(Object obj1, Object obj2)
        {
            Google.Contacts.Group googleGroup = obj1 as Google.Contacts.Group;
            PhoneBookGroupItem phonebookGroup = obj2 as PhoneBookGroupItem;

            if (googleGroup == null) return false;
            if (phonebookGroup == null) return false;

            DebugLog(string.Format("evvinorGroup2target item.GroupName='{0}'", checkNullString(phonebookGroup.GroupName)));
            if (!IsSystemGroup(googleGroup))
            {
                if (googleGroup.GroupEntry != null)
                {
                    // Self is passed as the key to exclude in validGroupName.
                    string validName = validGroupName(phonebookGroup.GroupName, googleGroup.Self);

                    // The phonebook item also receives the adjusted name, so callers see exactly
                    // what was sent.
                    phonebookGroup.GroupName = googleGroup.Title = googleGroup.Content = checkNullString(validName);
                }
            }
            else // system group display name
            {
                DebugLog(string.Format("group='{0}' is system group. so can't change.", googleGroup.Title));
                // System groups are refused, and modifyGroup and insertGroup then report failure.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps a device tel type to a Google phone Rel. Several device types share one Rel, for
        /// example HomeVoice1, HomeVoice2 and Home1 all become home. Custom and galaxy return null,
        /// and the caller then sets a label.
        /// </summary>
        protected string telType_PhonebookToGoogle(TelNumbers.TEL_TYPE type)
        {
            switch (type)
            {
                case TelNumbers.TEL_TYPE.Assistant:
                    return "http://schemas.google.com/g/2005#assistant";
                case TelNumbers.TEL_TYPE.Callback:
                    return "http://schemas.google.com/g/2005#callback";
                case TelNumbers.TEL_TYPE.CarPhone:
                    return "http://schemas.google.com/g/2005#car";
                case TelNumbers.TEL_TYPE.CompanyMain:
                    return "http://schemas.google.com/g/2005#company_main";
                case TelNumbers.TEL_TYPE.WorkFAX:
                    return "http://schemas.google.com/g/2005#fax";
                case TelNumbers.TEL_TYPE.HomeVoice1:
                case TelNumbers.TEL_TYPE.HomeVoice2:
                case TelNumbers.TEL_TYPE.Home1:
                    return "http://schemas.google.com/g/2005#home";
                case TelNumbers.TEL_TYPE.HomeFAX:
                    return "http://schemas.google.com/g/2005#home_fax";
                case TelNumbers.TEL_TYPE.ISDN:
                    return "http://schemas.google.com/g/2005#isdn";
                case TelNumbers.TEL_TYPE.Main:
                    return "http://schemas.google.com/g/2005#main";
                case TelNumbers.TEL_TYPE.Mobile:
                    return "http://schemas.google.com/g/2005#mobile";
                case TelNumbers.TEL_TYPE.Other:
                    return "http://schemas.google.com/g/2005#other";
                case TelNumbers.TEL_TYPE.HomeMobile:
                    return "http://schemas.google.com/g/2005#mobile";
                case TelNumbers.TEL_TYPE.Pager:
                    return "http://schemas.google.com/g/2005#pager";
                case TelNumbers.TEL_TYPE.Radio:
                    return "http://schemas.google.com/g/2005#radio";
                // galaxy has no Rel and keeps its name as a label, so telType_GoogleToPhonebook
                // can recognize it on the way back.
                case TelNumbers.TEL_TYPE.galaxy:
                    return null;
                case TelNumbers.TEL_TYPE.Telex:
                    return "http://schemas.google.com/g/2005#telex";
                case TelNumbers.TEL_TYPE.TTY_TDD:
                    return "http://schemas.google.com/g/2005#tty_tdd";
                case TelNumbers.TEL_TYPE.VoIP:
                    return "http://schemas.google.com/g/2005#voip";
                case TelNumbers.TEL_TYPE.WorkVoice1:
                case TelNumbers.TEL_TYPE.WorkVoice2:
                    return "http://schemas.google.com/g/2005#work";
                case TelNumbers.TEL_TYPE.OtherFAX:
                    return "http://schemas.google.com/g/2005#work_fax";
                case TelNumbers.TEL_TYPE.WorkMobile:
                    return "http://schemas.google.com/g/2005#work_mobile";
                case TelNumbers.TEL_TYPE.WorkPager:
                    return "http://schemas.google.com/g/2005#work_pager";
                // Unknown device types become other, and read back as Other.
                case TelNumbers.TEL_TYPE.Custom:
                    return null;
                default:
                    return "http://schemas.google.com/g/2005#other";
            }
        }

        /// <summary>
        /// Maps a device type to a website Rel word. CUSTOM returns null so the caller writes a
        /// label, and unmatched types become "other".
        /// </summary>
        protected string urlType_PhonebookToGoogle(CommonTypeElement.TYPE type)
        {
            switch (type)
            {
                case CommonTypeElement.TYPE.HOME:
                case CommonTypeElement.TYPE.HOME1:
                    return "home";
                case CommonTypeElement.TYPE.WORK:
                case CommonTypeElement.TYPE.WORK1:
                    return "work";
                case CommonTypeElement.TYPE.BLOG:
                    return "blog";
                case CommonTypeElement.TYPE.PROFILE:
                    return "profile";
                case CommonTypeElement.TYPE.CUSTOM:
                    return null;
                default:
                    return "other";
            }

        }

        /// <summary>
        /// Maps a device type to a schema Rel URI for email, address and IM entries. CUSTOM returns
        /// null and triggers a label. Every other unmatched type becomes other.
        /// </summary>
        protected string normalType_PhonebookToGoogle(CommonTypeElement.TYPE type)
        {
            switch (type)
            {
                case CommonTypeElement.TYPE.HOME:
                case CommonTypeElement.TYPE.HOME1:
                    return "http://schemas.google.com/g/2005#home";
                case CommonTypeElement.TYPE.WORK:
                case CommonTypeElement.TYPE.WORK1:
                    return "http://schemas.google.com/g/2005#work";
                case CommonTypeElement.TYPE.OTHER:
                    return "http://schemas.google.com/g/2005#other";
                case CommonTypeElement.TYPE.CUSTOM:
                    return null;
                default:
                    return "http://schemas.google.com/g/2005#other";
            }

        }

        /// <summary>
        /// Recovers the label from the device custom form: "Custom(Gym)" gives "Gym",
        /// "Custom(Custom)" gives "", and null or "" gives null.
        /// </summary>
        protected string customType_GetValue(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            // Every ")" is removed, not only the closing one, so a label such as "a(b)" comes back
            // as "a(b".
            text = text.Replace("Custom(", "");
            text = text.Replace("custom(", "");
            text = text.Replace(")", "");


            // "Custom" alone is the marker for an empty label that customType_TypeValue produced.
            if (text == "Custom")
            {
                return "";
            }

            return text;
        }

        /// <summary>
        /// Maps a device messenger type to a protocol URI. CUSTOM returns null so the caller uses
        /// the custom name, and any other unmatched type becomes the MSN protocol.
        /// </summary>
        protected string messengerType_PhonebookToGoogle(CommonTypeElement.TYPE type)
        {
            switch (type)
            {
                case CommonTypeElement.TYPE.GtalkName:
                    return "http://schemas.google.com/g/2005#GOOGLE_TALK";
                case CommonTypeElement.TYPE.AIM:
                    return "http://schemas.google.com/g/2005#AIM";
                case CommonTypeElement.TYPE.YMSG:
                    return "http://schemas.google.com/g/2005#YAHOO";
                case CommonTypeElement.TYPE.SKYPE:
                    return "http://schemas.google.com/g/2005#SKYPE";
                case CommonTypeElement.TYPE.QQ:
                    return "http://schemas.google.com/g/2005#QQ";
                case CommonTypeElement.TYPE.MSN:
                    return "http://schemas.google.com/g/2005#MSN";
                case CommonTypeElement.TYPE.ICQ:
                    return "http://schemas.google.com/g/2005#ICQ";
                case CommonTypeElement.TYPE.JABBER:
                    return "http://schemas.google.com/g/2005#JABBER";
                case CommonTypeElement.TYPE.CUSTOM:
                    return null;
                default:
                    return "http://schemas.google.com/g/2005#MSN";
            }
        }


        /// <summary>
        /// Adds Rel to the entry's relations after removing the first member equal in both Rel and
        /// Value. Since members is the entry's own relation collection, repeated relations collapse
        /// into one.
        /// </summary>
        private void compareRelation(Google.GData.Contacts.Relation Rel,
        ExtensionCollection<Google.GData.Contacts.Relation> members,
        ContactEntry e)
        {
            if (members != null)
            {
                foreach (Google.GData.Contacts.Relation instance in members)
                {
                    // The equality check needs both type and value to match. The same person as
                    // spouse and as friend stays as two entries.
                    if (Rel.Rel == instance.Rel && Rel.Value == instance.Value)
                    {
                        members.Remove(instance);
                        break;
                    }
                }
                e.Relations.Add(Rel);
            }
            else
            {
                e.Relations.Add(Rel);
            }
        }

        /// <summary>
        /// Adds one relation for a non-empty value; empty values add nothing.
        /// </summary>
        protected void relation_PhonebookToGoogle(ExtensionCollection<Google.GData.Contacts.Relation> members, string type, string value)
        {
            if (string.IsNullOrEmpty(value)) return;

            Google.GData.Contacts.Relation instanceData = new Google.GData.Contacts.Relation();
            instanceData.Rel = type;
            instanceData.Value = value;

            members.Add(instanceData);
        }

        /// <summary>
        /// Adds one user-defined field for a non-empty value, with no length budget applied.
        /// </summary>
        protected void userdefined_PhonebookToGoogle(ExtensionCollection<UserDefinedField> fields, string type, string value)
        {
            if (string.IsNullOrEmpty(value)) return;

            UserDefinedField instanceData = new UserDefinedField();
            instanceData.Key = type;
            instanceData.Value = value;

            fields.Add(instanceData);
        }

        /// <summary>
        /// Character budget of 26000 per contact. A value is accepted only if the running total
        /// stays below the limit. For example, with 25990 used, a 20-character value is logged and
        /// dropped ("" is returned) without being counted, while a later 5-character value is still
        /// accepted. Null or empty values are returned as they are and not counted.
        /// </summary>
        protected string checkStringLength(string value)
        {
            // After the budget is spent, every value is refused and _addfield turns off the
            // remaining field loops.
            if (this._fulllength >= 26000)
            {
                _addfield = false;
                return string.Empty;
            }

            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // The check is strict: a value bringing the total to exactly 26000 is refused.
            if (this._fulllength + value.Length < 26000)
            {
                _fulllength += value.Length;
                return value;
            }
            else
            {
                string message = value;
                // The log message is cut to 47 characters plus "...".
                if (message.Length > 50)
                {
                    message = message.Substring(0, 47) + "...";
                }
                this.DebugLog(string.Format("checkStringLength length={0}, value='{1}' except this data. because of too large for each contact.", value.Length, message));
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes a phonebook item into a Google contact for insert or update. Each collection on
        /// the entry (relations, phones, websites, addresses, IMs, events, organizations, emails,
        /// hobbies, user-defined fields) is cleared and rebuilt from the item, so values present
        /// only on the service are dropped. Returns false only when the entry is missing.
        /// </summary>
        public override bool evvinorContact2target(Object obj1, Object obj2)
        {
            Contact googleContact = obj1 as Contact;
            PhonebookItem phonebookItem = obj2 as PhonebookItem;
            DebugLog(string.Format("evvinorContact2target item.FirstName='{0}', item.LastName='{1}'", checkNullString(phonebookItem.FirstName), checkNullString(phonebookItem.LastName)));

            ContactEntry entry = googleContact.ContactEntry;
            if (entry == null) return false;
            bool bContainsInformation = false;
            // The budget starts over for every contact written.
            this._fulllength = 0;
            
            // Support GroupMembership
            ExtensionCollection<Google.GData.Contacts.GroupMembership> groupList = entry.GroupMembership;
            // Without group support, existing memberships are kept, and the default group is added
            // only when the list is empty.
            if (SupportGroup == false)
            {
                if ((groupList != null) && (groupList.Count == 0) &&
                    (string.IsNullOrEmpty(groupdefaultId) == false))
                {
                    // contact must have 1 GroupMembership at least.
                    Google.GData.Contacts.GroupMembership defaultGroup = new Google.GData.Contacts.GroupMembership();
                    defaultGroup.HRef = groupdefaultId;
                    groupList.Add(defaultGroup);
                }
            }
            else
            {
                if (phonebookItem.Groups != null)
                {
                    // When the item has a group list, memberships are replaced by the groups
                    // FindGroupEntryID can resolve by name. Names it cannot resolve are dropped. A
                    // null Groups leaves memberships as they are.
                    groupList.Clear();
                    if (phonebookItem.Groups.Count > 0)
                    {
                        string GroupInfo = string.Format("SupportGroup : '{0} {1}' - grouplist : ",
                            this.checkNullString(phonebookItem.FirstName),
                            this.checkNullString(phonebookItem.LastName));

                        foreach (PhoneBookGroupItem item in phonebookItem.Groups)
                        {
                            // Groups are resolved by the cached OriginalName. A group renamed on
                            // the device after caching no longer resolves here.
                            string entryID = FindGroupEntryID(item);
                            if (string.IsNullOrEmpty(entryID) == false)
                            {
                                Google.GData.Contacts.GroupMembership member = new Google.GData.Contacts.GroupMembership();
                                member.HRef = entryID;
                                groupList.Add(member);
                                GroupInfo += "'" + item.GroupName + "', ";
                            }
                        }
                        DebugLog(GroupInfo);
                    }
                }

                // The default group is added whenever memberships end up empty, as long as its id
                // is known.
                if (groupList.Count == 0 && string.IsNullOrEmpty(groupdefaultId) == false)
                {
                    // contact must have 1 GroupMembership at least.
                    Google.GData.Contacts.GroupMembership defaultGroup = new Google.GData.Contacts.GroupMembership();
                    defaultGroup.HRef = groupdefaultId;
                    groupList.Add(defaultGroup);
                }
            }

            // Name
            if (entry.Name == null)
            {
                // A contact without a Name gets an empty one so the assignments below have an
                // object to write to.
                entry.Name = new Google.GData.Extensions.Name();
            }
            else
            {
                if (_pbProfile != null
                    && _pbProfile.FirstNameMaxByte > 0
                    && _pbProfile.LastNameMaxByte == 0
                    && _pbProfile.SuffixNameMaxByte == 0
                    && _pbProfile.TitleNameMaxByte == 0)
                {
                    // For first-name-only profiles, a fresh Name discards the server's family
                    // name, prefix and suffix, mirroring how targetContact2kies folded them into
                    // FirstName.
                    entry.Name = null;
                    entry.Name = new Google.GData.Extensions.Name();
                }
            }

            entry.Name.GivenName = checkStringLength(phonebookItem.FirstName);
            entry.Name.FamilyName = checkStringLength(phonebookItem.LastName);
            entry.Name.NameSuffix = checkStringLength(phonebookItem.SuffixName);
            entry.Name.NamePrefix = checkStringLength(phonebookItem.TitleName);
            // FullName is set from DisplayName unless DisplayName equals the fixed literal
            // compared here, in which case FullName keeps its previous value.
            if (phonebookItem.DisplayName != "<이름 없음>")
            {
                entry.Name.FullName = checkStringLength(phonebookItem.DisplayName);
            }

            entry.Nickname = checkStringLength(phonebookItem.NickName);

            // Notes whether anything identifying was written. FullName is not counted. MaidenName
            // is never written here but counts if the service already had one.
            if (!string.IsNullOrEmpty(entry.Name.GivenName) || !string.IsNullOrEmpty(entry.Name.FamilyName) ||
                !string.IsNullOrEmpty(entry.Name.NameSuffix) ||
                !string.IsNullOrEmpty(entry.MaidenName) || !string.IsNullOrEmpty(entry.Nickname))
            {
                bContainsInformation = true;
            }

            // RelationInfo
            string[] relInfo = { "spouse", "child", "manager", "assistant", "partner" };
            ExtensionCollection<Google.GData.Contacts.Relation> removeList;
            ExtensionCollection<Google.GData.Contacts.Relation> relationlist;

            // The five fixed relation fields are added first, with "partner" carrying CustomerID.
            removeList = entry.Relations;
            if (removeList != null) removeList.Clear();
            relation_PhonebookToGoogle(removeList, relInfo[0], phonebookItem.Spouse);
            relation_PhonebookToGoogle(removeList, relInfo[1], phonebookItem.Children);
            relation_PhonebookToGoogle(removeList, relInfo[2], phonebookItem.Manager);
            relation_PhonebookToGoogle(removeList, relInfo[3], phonebookItem.AssistantName);
            relation_PhonebookToGoogle(removeList, relInfo[4], phonebookItem.CustomerID);

            if (phonebookItem.RelationList.Count != 0)
            {
                relationlist = entry.Relations;
                // relationlist and removeList are the same collection. When RelationList is
                // non-empty, this clear discards the fixed-field relations just added, and the
                // relations come only from RelationList.
                if (relationlist != null) relationlist.Clear();
                foreach (NormalData item in phonebookItem.RelationList)
                {
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        Google.GData.Contacts.Relation rel = new Google.GData.Contacts.Relation();

                        switch (item.Type)
                        {
                            case CommonTypeElement.TYPE.SPOUSE:
                                rel.Rel = "spouse";
                                break;
                            case CommonTypeElement.TYPE.CHILD:
                                rel.Rel = "child";
                                break;
                            case CommonTypeElement.TYPE.MOTHER:
                                rel.Rel = "mother";
                                break;
                            case CommonTypeElement.TYPE.FATHER:
                                rel.Rel = "father";
                                break;
                            case CommonTypeElement.TYPE.PARENT:
                                rel.Rel = "parent";
                                break;
                            case CommonTypeElement.TYPE.BROTHER:
                                rel.Rel = "brother";
                                break;
                            case CommonTypeElement.TYPE.SISTER:
                                rel.Rel = "sister";
                                break;
                            case CommonTypeElement.TYPE.FRIEND:
                                rel.Rel = "friend";
                                break;
                            case CommonTypeElement.TYPE.MANAGER:
                                rel.Rel = "manager";
                                break;
                            case CommonTypeElement.TYPE.ASSISTANT:
                                rel.Rel = "assistant";
                                break;
                            case CommonTypeElement.TYPE.PARTNER:
                                rel.Rel = "partner";
                                break;
                            case CommonTypeElement.TYPE.DOMESTICPARTNER:
                                rel.Rel = "domestic-partner";
                                break;
                            case CommonTypeElement.TYPE.REFFEREDBY:
                                rel.Rel = "referred-by";
                                break;
                            case CommonTypeElement.TYPE.RELATIVE:
                                rel.Rel = "relative";
                                break;
                            default:
                                // Device relation types without a Google match are written as
                                // "custom". targetContact2kies does not read "custom" back into
                                // RelationList.
                                rel.Rel = "custom";
                                break;
                        }

                        rel.Value = item.Value;

                        // removeList is the entry's relation collection, so compareRelation drops
                        // an earlier identical relation before adding this one.
                        this.compareRelation(rel, removeList, entry);
                    }
                }
            }

            // TelNumbers
            ExtensionCollection<Google.GData.Extensions.PhoneNumber> phonelist = entry.Phonenumbers;
            // Phones are rebuilt from the item in order.
            if (phonelist != null) phonelist.Clear();
            foreach (TelNumbers item in phonebookItem.TelNum)
            {
                // The loop stops at the first empty value, or once the budget is spent or refuses
                // a number, so later numbers are not written. For example, [a, "", b] writes only
                // a.
                if (!string.IsNullOrEmpty(item.Value) && _addfield == true && checkStringLength(item.Value) != string.Empty)
                {
                    PhoneNumber copy = new PhoneNumber();
                    copy.Rel = telType_PhonebookToGoogle(item.Type);
                    // A null Rel (Custom or galaxy) needs a label. Custom takes its name from the
                    // TypeString, and galaxy uses its TypeString or the enum name "galaxy".
                    if (copy.Rel == null)
                    {
                            if (item.Type == TelNumbers.TEL_TYPE.Custom)
                            {
                                // PhonebookParseHelper.GetCustomTypeName extracts the custom name
                                // from the device TypeString for the label.
                                copy.Label = PhonebookParseHelper.GetCustomTypeName(item.TypeString);
                            }
                            else
                            {
                                copy.Label = string.IsNullOrEmpty(item.TypeString) ? item.Type.ToString() : item.TypeString;
                            }
                    }
                    copy.Value = item.Value;
                    phonelist.Add(copy);

                    bContainsInformation = true;
                }
                else
                {
                    break;
                }

            }
            // Url
            ExtensionCollection<Google.GData.Contacts.Website> websites = entry.Websites;
            // Websites follow the same rules as phones. A null Rel, meaning a custom type, takes
            // its label from the custom form.
            if (websites != null) websites.Clear();
            foreach (NormalData item in phonebookItem.Url)
            {
                if (!string.IsNullOrEmpty(item.Value) && _addfield == true && checkStringLength(item.Value) != string.Empty)
                {
                    Google.GData.Contacts.Website website = new Google.GData.Contacts.Website();
                    website.Rel = urlType_PhonebookToGoogle(item.Type);
                    if (website.Rel == null)
                    {
                        website.Label = customType_GetValue(item.TypeString);
                    }
                    website.Href = item.Value;
                    websites.Add(website);
                    bContainsInformation = true;
                }
                else
                {
                    break;
                }

            }
            // Address
            ExtensionCollection<Google.GData.Extensions.StructuredPostalAddress> addrList = entry.PostalAddresses;
            // The address loop breaks at the first address that is entirely empty, when _addfield
            // is off, or when the composed full address is refused by the budget. && binds tighter
            // than ||, so the long empty-field chain is one clause.
            if (addrList != null) addrList.Clear();
            foreach (Evvinor.Common.DeviceServiceLib.DeviceDataService.Data.Addresses Addrinstance in phonebookItem.Address)
            {
                if (string.IsNullOrEmpty(Addrinstance.AddrCountry) &&
                    string.IsNullOrEmpty(Addrinstance.AddrRegion) &&
                    string.IsNullOrEmpty(Addrinstance.AddrLocality) &&
                    string.IsNullOrEmpty(Addrinstance.AddrStreet) &&
                    string.IsNullOrEmpty(Addrinstance.AddrExt) &&
                    string.IsNullOrEmpty(Addrinstance.AddrPobox) &&
                    string.IsNullOrEmpty(Addrinstance.AddrPostalCode) &&
                    string.IsNullOrEmpty(PhonebookItemHelper.ComposeFullAddressFromAddress(Addrinstance)) ||
                    _addfield == false ||
                    (!string.IsNullOrEmpty(PhonebookItemHelper.ComposeFullAddressFromAddress(Addrinstance)) && checkStringLength(PhonebookItemHelper.ComposeFullAddressFromAddress(Addrinstance)) == string.Empty))
                {
                    break;
                }

                StructuredPostalAddress postAdd = new StructuredPostalAddress();
                postAdd.Rel = normalType_PhonebookToGoogle(Addrinstance.Type);
                if (postAdd.Rel == null)
                {
                    postAdd.Label = customType_GetValue(Addrinstance.TypeString);
                }

                // A device that supports only extended addresses sends one FormattedAddress
                // composed from the parts. Otherwise structured parts are sent, with AddrExt in
                // Neighborhood.
                DataFieldInfo addrExtField = _deviceProfile.GetFieldInfo(FIELD_ADDRESS_EXTENDED);
                if (addrExtField != null && _bSupportOnlyAddrExt == true)
                {
                    postAdd.FormattedAddress = checkNullString(PhonebookItemHelper.ComposeFullAddressFromAddress(Addrinstance));
                }
                else
                {
                    postAdd.Country = checkNullString(Addrinstance.AddrCountry);
                    postAdd.Region = checkNullString(Addrinstance.AddrRegion);
                    postAdd.City = checkNullString(Addrinstance.AddrLocality);
                    postAdd.Street = checkNullString(Addrinstance.AddrStreet);
                    postAdd.Pobox = checkNullString(Addrinstance.AddrPobox);
                    postAdd.Postcode = checkNullString(Addrinstance.AddrPostalCode);
                    postAdd.Neighborhood = checkNullString(Addrinstance.AddrExt);
                }

                addrList.Add(postAdd);
                bContainsInformation = true;
            }

            //Messenger
            ExtensionCollection<Google.GData.Extensions.IMAddress> protocol = entry.IMs;
            if (protocol != null) protocol.Clear();
            foreach (NormalData item in phonebookItem.Messenger)
            {
                if (!string.IsNullOrEmpty(item.Value) && _addfield == true && checkStringLength(item.Value) != string.Empty)
                {
                    Google.GData.Extensions.IMAddress imAddress = new Google.GData.Extensions.IMAddress();
                    // Protocol comes from the messenger mapping. Rel comes from
                    // normalType_PhonebookToGoogle, which sends messenger types such as AIM to
                    // other.
                    imAddress.Protocol = messengerType_PhonebookToGoogle(item.Type);
                    imAddress.Rel = normalType_PhonebookToGoogle(item.Type);
                    if (imAddress.Protocol == null)
                    {
                        imAddress.Protocol = customType_GetValue(item.TypeString);
                        imAddress.Rel = "http://schemas.google.com/g/2005#other";
                    }
                    imAddress.Address = item.Value;
                    protocol.Add(imAddress);
                    bContainsInformation = true;
                }
                else
                {
                    break;
                }
            }

            // Birthday
            DateTime errorCheck = phonebookItem.Birthday;
            if (!string.IsNullOrEmpty(errorCheck.ToString()))
            {
                DateTime birthday = phonebookItem.Birthday;
                // Year 1 is the default DateTime value and means no birthday. Any other date is
                // written as yyyy-MM-dd.
                if (birthday.Year != 1)
                {
                    entry.Birthday = phonebookItem.Birthday.ToString("yyyy-MM-dd");
                }
            }

            ExtensionCollection<Google.GData.Contacts.Event> removeEvent = entry.Events;
            // All events are cleared and rebuilt from the main anniversary, the extra
            // anniversaries and the event list.
            if (removeEvent != null) removeEvent.Clear();

            // Anniversary
            errorCheck = phonebookItem.Anniversary;
            if (!string.IsNullOrEmpty(errorCheck.ToString()))
            {
                errorCheck = phonebookItem.Anniversary;
                if (errorCheck.Year != 1)
                {
                    errorCheck = phonebookItem.Anniversary;
                    Google.GData.Contacts.Event ev = new Google.GData.Contacts.Event();
                    // Passing through ToShortDateString and Parse in the current culture drops the
                    // time of day. The anniversary is then sent as an all-day event.
                    DateTime start = DateTime.Parse(errorCheck.ToShortDateString());
                    ev.Relation = "anniversary";

                    ev.When = new When();
                    ev.When.StartTime = start;
                    ev.When.AllDay = true;
                    removeEvent.Add(ev);
                }
            }

            //Anniversary  
            if (phonebookItem.Anniversarys != null)
            {
                // Each extra anniversary is added as an all-day event, except one on the same date
                // as the main anniversary, which is not added again.
                foreach (EventDay eventday in phonebookItem.Anniversarys)
                {
                    errorCheck = eventday.Date;
                    DateTime start = DateTime.Parse(errorCheck.ToString());
                    Google.GData.Contacts.Event ev = new Google.GData.Contacts.Event();
                    ev.Relation = "anniversary";
                    ev.When = new When();
                    ev.When.StartTime = start;
                    ev.When.AllDay = true;
                    if (start == DateTime.Parse(phonebookItem.Anniversary.ToShortDateString()))
                    {
                        removeEvent.Remove(ev);
                    }
                    else
                    {
                        removeEvent.Add(ev);
                    }
                }
            }
            // Events with no TypeString get the relation "other". Events with a TypeString get a
            // label recovered from the custom form, for example "Custom(Exam)" gives "Exam".
            if (phonebookItem.EventList.Count != 0)
            {
                foreach (EventDay ED in phonebookItem.EventList)
                {
                    errorCheck = ED.Date;
                    DateTime start = DateTime.Parse(errorCheck.ToString());
                    ED.DateType = 0;

                    Google.GData.Contacts.Event ev = new Google.GData.Contacts.Event();
                    if (string.IsNullOrEmpty(ED.TypeString))
                    {
                        //Google에는 etype가 없어서, 저장했었다면 다른 기기에서는 custom으로 밖에 뜨지 않는다.
                        ev.Relation = "other";
                    }
                    else
                    {
                        ev.Label = customType_GetValue(ED.TypeString);
                    }

                    ev.When = new When();
                    ev.When.StartTime = start;
                    ev.When.AllDay = true;
                    removeEvent.Add(ev);
                }
            }

            // Organization
            ExtensionCollection<Google.GData.Extensions.Organization> companyInfo = entry.Organizations;
            if (companyInfo != null) companyInfo.Clear();

            foreach (Evvinor.Common.DeviceServiceLib.DeviceDataService.Data.Organization company in phonebookItem.CompanyList)
            {
                // Organizations stop at the first company with no name, department or position, or
                // once _addfield is off. They are not charged to the budget.
                if ((string.IsNullOrEmpty(company.Name) &&
                    string.IsNullOrEmpty(company.Department) && string.IsNullOrEmpty(company.Position)) || _addfield == false) break;

                Google.GData.Extensions.Organization Org = new Google.GData.Extensions.Organization();
                Org.Rel = "http://schemas.google.com/g/2005#work";
                Org.Name = checkNullString(company.Name);
                Org.Department = checkNullString(company.Department);
                Org.Title = checkNullString(company.Position);
                // Every organization gets the single item-level OfficeLocation.
                Org.Location = checkNullString(phonebookItem.OfficeLocation);
                companyInfo.Add(Org);
            }

            // Email
            ExtensionCollection<Google.GData.Extensions.EMail> emailInfo = entry.Emails;
            if (emailInfo != null) emailInfo.Clear();

            foreach (NormalData item in phonebookItem.Email)
            {
                string value = item.Value;
                // Emails stop at the first empty value or once _addfield is off.
                if (string.IsNullOrEmpty(item.Value) || _addfield == false)
                {
                    break;
                }
                else if (item.Value.Length > 530)
                {
                    // Addresses over 530 characters are cut before the budget check. A
                    // 600-character address is charged and stored as 530 characters.
                    value = item.Value.Substring(0, 530);
                }

                // A budget refusal ends the email loop, as it does for phones.
                if (checkStringLength(value) == string.Empty)
                {
                    break;
                }

                Google.GData.Extensions.EMail mail = new Google.GData.Extensions.EMail();
                mail.Rel = normalType_PhonebookToGoogle(item.Type);
                if (mail.Rel == null)
                {
                    mail.Label = customType_GetValue(item.TypeString);
                }
                mail.Address = checkNullString(item.Value);
                // Truncation is applied again to the stored address, so the stored value matches
                // the charged one.
                if (mail.Address.Length > 530)
                {
                    mail.Address = mail.Address.Substring(0, 530);
                }
                emailInfo.Add(mail);
                bContainsInformation = true;
            }

            // Hobby
            ExtensionCollection<Google.GData.Contacts.Hobby> hobbyCollection = entry.Hobbies;
            if (hobbyCollection != null) hobbyCollection.Clear();

            // Only one hobby is written, and only if it passes the budget.
            if (!string.IsNullOrEmpty(phonebookItem.Hobby) && _addfield == true && checkStringLength(phonebookItem.Hobby) != string.Empty)
            {
                Google.GData.Contacts.Hobby hobby = new Google.GData.Contacts.Hobby();
                hobby.Value = checkNullString(phonebookItem.Hobby);
                hobbyCollection.Add(hobby);
            }

            //Memo - google call contact memo as content
            foreach (NormalData item in phonebookItem.MemoList)
            {
                // Only the first memo is considered. Both branches leave the loop after it, and a
                // refused first memo means no memo is written.
                if (!string.IsNullOrEmpty(item.Value) && _addfield == true && checkStringLength(item.Value) != string.Empty)
                {
                    if (entry.Content == null)
                    {
                        entry.Content = new Google.GData.Client.AtomContent();
                    }
                    entry.Content.Type = "text";
                    entry.Content.Content = item.Value;
                    bContainsInformation = true;
                    break;
                }
                else
                {
                    break;
                }
            }

            // extension
            string[] fieldInfo = new string[9];
            fieldInfo[0] = "MiddleName";
            fieldInfo[1] = "ReadingFirstName";
            fieldInfo[2] = "ReadingLastName";
            fieldInfo[3] = "ReadingMiddleName";
            fieldInfo[4] = "FilterName";
            fieldInfo[5] = "GovermentID";
            fieldInfo[6] = "Account";
            fieldInfo[7] = "AsisstantNumber";
            fieldInfo[8] = "BloodType";

            ExtensionCollection<Google.GData.Contacts.UserDefinedField> userDefinedFields = entry.UserDefinedFields;
            // User-defined fields are rebuilt for the nine keys that targetContact2kies reads.
            // Empty values are left out.
            if (userDefinedFields != null) userDefinedFields.Clear();

            userdefined_PhonebookToGoogle(userDefinedFields, fieldInfo[0], phonebookItem.MiddleName);
            userdefined_PhonebookToGoogle(userDefinedFields, fieldInfo[1], phonebookItem.ReadingFirstName);
            userdefined_PhonebookToGoogle(userDefinedFields, fieldInfo[2], phonebookItem.ReadingLastName);
            userdefined_PhonebookToGoogle(userDefinedFields, fieldInfo[3], phonebookItem.ReadingMiddleName);
            userdefined_PhonebookToGoogle(userDefinedFields, fieldInfo[4], phonebookItem.FilterName);
            userdefined_PhonebookToGoogle(userDefinedFields, fieldInfo[5], phonebookItem.GovermentID);
            userdefined_PhonebookToGoogle(userDefinedFields, fieldInfo[6], phonebookItem.Account);
            userdefined_PhonebookToGoogle(userDefinedFields, fieldInfo[7], phonebookItem.AsisstantNumber);
            userdefined_PhonebookToGoogle(userDefinedFields, fieldInfo[8], phonebookItem.BloodType);

            // An entry with no name, phone, URL, address, IM, email or memo gets the nickname "No
            // name".
            if (bContainsInformation == false)
            {
                entry.Nickname = "No name";
            }

            return true;
        }

        /// <summary>
        /// Returns the part after the last backslash, for example "C:\a\b.jpg" gives "b.jpg". With
        /// no backslash, LastIndexOf is -1 and the whole string is returned.
        /// </summary>
        private string ExtractFileName(string filePath)
        {
            int pos = 0;
            string fileName = "";
            pos = filePath.LastIndexOf("\\");
            fileName = filePath.Substring(pos+1);

            return fileName;
        }
        
        /// <summary>
        /// Uploads the item's photo to a contact. It checks that photos are supported and that the
        /// item holds an IMAGE_PHOTO path, then looks for the file, re-encodes it as JPEG and sends
        /// it with SetPhoto. Any failure returns null.
        /// </summary>
        private string setGooglePhoto(Contact entry, PhonebookItem item)
        {
            if (entry == null)
            {
                return null;
            }

            if (_pbProfile == null)
            {
                return null;
            }

            if (this.SupportLastModificationTime == false)
            {
                return null;
            }

            if (_pbProfile.IsPhotoSupported == false)
            {
                return null;
            }

            if (string.IsNullOrEmpty(item.ThumbNailPath))
            {
                return null;
            }

            if (item.Photo_Type != "IMAGE_PHOTO")
            {
                return null;
            }

            DebugLog(string.Format("[Google_Photo] start setGooglePhoto entry.Name.FullName='{0}', item.ThumbNailPath='{1}'",
                checkNullString(entry.Name.FullName),
                item.ThumbNailPath));

            FileStream fileStream = null;
            
            try
            {
                // 다른 앨롱스에서 컨택정보를 수정하는 시점에서 로컬 Path에 Image가 없다. 이 Image를 silent_sync가 Google 사진으로 Update한다...
                string localPath = Path.GetDirectoryName(folderPath) + "\\Local\\Photo\\" + ExtractFileName(item.ThumbNailPath);
                // The file is first looked for under <parent of folderPath>\Local\Photo with the
                // same file name. For folderPath "C:\x\Google" that is "C:\x\Local\Photo\b.jpg".
                // The ThumbNailPath itself is the fallback.
                FileInfo info = new FileInfo(localPath);

                if (info == null || !info.Exists)
                {
                    DebugLog(string.Format("[Google_Photo] setGooglePhoto file not found!! localpath='{0}'", localPath));
                    localPath = item.ThumbNailPath;

                    FileInfo thumbnailInfo = new FileInfo(item.ThumbNailPath);
                    if (thumbnailInfo == null || !thumbnailInfo.Exists)
                    {
                        DebugLog(string.Format("[Google_Photo] setGooglePhoto file not found!! localpath='{0}'", localPath));
                        return null;
                    }
                }
                
                // Any image format that Bitmap can load is accepted. Setting the resolution to 96
                // dpi changes only metadata before the JPEG encode.
                Bitmap bmpSrc = new Bitmap(localPath);
                bmpSrc.SetResolution(96, 96);

                MemoryStream jpegStream = new MemoryStream();
                bmpSrc.Save(jpegStream, ImageFormat.Jpeg);
                jpegStream.Seek(0, SeekOrigin.Begin);


                // A separate ContactsRequest is built from requestSetting for the upload. The
                // stream was rewound above so SetPhoto reads the JPEG from its start.
                ContactsRequest modifyRequest = new ContactsRequest(requestSetting);
                modifyRequest.SetPhoto(entry, jpegStream);
                jpegStream.Close();
                
                DebugLog(string.Format("[Google_Photo] end setGooglePhoto localpath='{0}'", localPath));
  
                return ("요기에 추가한 정보를 넣어야 된다..!!!!");
                                
            }
            catch (Exception ex)
            {                
                if (fileStream != null && fileStream.CanRead == true)
                    fileStream.Close();

                DebugLog(ex.ToString());
            }

            return null;
        }

        // 기본 Delay 10000ms, 30sec Wait
        private void addContactPhoto(Contact googleContact, PhonebookItem evvinorContact)
        {
            // Starts a background upload thread with a 10000 ms initial delay. The contact is then
            // listed in _addContactPhotoList, which EndSession checks before deciding to wait.
            Thread addJob = new Thread(new ParameterizedThreadStart(addContactPhotoThread));
            addJob.IsBackground = true;
            // Parameters are passed as an object array: the contact, the phonebook item, and the
            // delay in ms.
            addJob.Start(new Object[] { googleContact, evvinorContact, 10000 });

            // The list entry is removed by the thread only after a confirmed upload. A failed
            // upload stays listed, and EndSession then waits its full 30 seconds.
            _addContactPhotoList.Add(googleContact);
        }
        /// <summary>
        /// Starts an upload thread with PHOTO_UPLOAD_SLEEP as the delay. The contact is not added
        /// to _addContactPhotoList, so EndSession does not wait for this thread.
        /// </summary>
        private void addContactPhoto(Contact googleContact, PhonebookItem evvinorContact, int sleep)
        {
            Thread addJob = new Thread(new ParameterizedThreadStart(addContactPhotoThread));
            addJob.IsBackground = true;
            addJob.Start(new Object[] { googleContact, evvinorContact, PHOTO_UPLOAD_SLEEP });
        }

        /// <summary>
        /// Background photo upload. It sleeps, uploads, and retrieves the contact again to check
        /// for a photo etag and URI. If they are missing, it waits 15 s, checks once more, and
        /// uploads a second time without checking afterward. On a confirmed photo it stamps the
        /// metadata with the server's Updated time and signals EndSession when it is the last
        /// pending upload.
        /// </summary>
        private void addContactPhotoThread(Object param)
        {
            Object[] parameters = param as Object[];

            //Parameter
            Contact googleContact = parameters[0] as Contact;
            PhonebookItem evvinorContact = parameters[1] as PhonebookItem;
            // The delay is unboxed from the array. With the 10000 ms default and one retry, a
            // thread can run past 25 s before reaching the finally block.
            int sleep = (int)parameters[2];

            Contact CheckPhotoUpLoad = null;
            
            try
            {
                //일정 Thread 시간 주고 Photo를 재등록 한다.
                Thread.Sleep(sleep);
                // The upload result is not used here. Success is judged by retrieving the contact
                // again.
                setGooglePhoto(googleContact, evvinorContact);

                //Logic 1: 구글이 업로드를 하지 못했을 경우는 15초후 한번 더하고, Google 업로드 한 실제 이미지를 브라우저에서 체크한다.(차선책)
                CheckPhotoUpLoad = request.Retrieve<Contact>(new Uri(googleContact.Self));

                // A contact without a photo etag or URI after retrieval means the upload did not
                // take effect.
                if (CheckPhotoUpLoad == null || string.IsNullOrEmpty(CheckPhotoUpLoad.PhotoEtag) || CheckPhotoUpLoad.PhotoUri == null)
                {                    
                    // After the retry upload there is no further check, so the finally block
                    // judges only the last retrieved state.
                    Thread.Sleep(PHOTO_UPLOAD_SLEEP);

                    CheckPhotoUpLoad = request.Retrieve<Contact>(new Uri(googleContact.Self));
                    if (CheckPhotoUpLoad == null || string.IsNullOrEmpty(CheckPhotoUpLoad.PhotoEtag) || CheckPhotoUpLoad.PhotoUri == null)
                    {                        
                        DebugLog(string.Format("[Google_Photo] Retry GoogleContact Photo Upload -> [Name={0},Path={1}]", evvinorContact.DisplayName, evvinorContact.ThumbNailPath));
                        setGooglePhoto(googleContact, evvinorContact);
                    }
                }              
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
            finally
            {
                // Failure only logs. The contact stays in _addContactPhotoList, so _photoWaitEvent
                // is not set by this thread.
                if (CheckPhotoUpLoad == null || string.IsNullOrEmpty(CheckPhotoUpLoad.PhotoEtag) || CheckPhotoUpLoad.PhotoUri == null)
                {
                    DebugLog(string.Format("[Google_Photo] GoogleContact Photo Upload ->Fail [Name={0},Path={1}]", evvinorContact.DisplayName, evvinorContact.ThumbNailPath));
                }
                else
                {
                    ItemMetadata MetadataUpdate = null;
                    // Contact metadata is looked up by Self, the same key enumeration stores.
                    metadataStore.TryGetItemContact(CheckPhotoUpLoad.Self, out MetadataUpdate);
                    DebugLog(string.Format("[Google_Photo] addContactPhotoThread - Name={0}, oldLastWriteTimeUtc={1},newLastWriteTimeUtc={2},_addContactPhotoList.Count={3:d}",
                        CheckPhotoUpLoad.Name, MetadataUpdate.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"), CheckPhotoUpLoad.ContactEntry.Updated.ToString("yyyy-MM-dd HH:mm:ss"), _addContactPhotoList.Count));

                    // The stored write time follows the server's Updated time after the photo
                    // change, so it matches the service's current timestamp.
                    MetadataUpdate.LastWriteTimeUtc = CheckPhotoUpLoad.ContactEntry.Updated;
                    metadataStore.SetItemInfo(MetadataUpdate);

                    _addContactPhotoList.Remove(googleContact);

                    // The last confirmed upload releases EndSession's wait.
                    if (_addContactPhotoList.Count == 0)
                    {                        
                        _photoWaitEvent.Set();
                        DebugLog(string.Format("[Google_Photo] all addContactPhotoThread is Done!!!!!"));
                    }
                }
            }            
        }

        /// <summary>
        /// Deletes a contact's photo by URI and etag, then retrieves the contact again and stamps
        /// its metadata with the new Updated time. Any exception returns false.
        /// </summary>
        private bool deleteContactPhoto(Contact contact)
        {
            try
            {
                ContactsRequest deleteRequest = new ContactsRequest(requestSetting);
                // Deleting by etag applies to the photo version that was read. A photo changed on
                // the server since then makes the call throw and the method return false.
                deleteRequest.Service.Delete(contact.PhotoUri, contact.PhotoEtag);

                Contact CheckPhotoUpLoad = request.Retrieve<Contact>(new Uri(contact.Self));
                ItemMetadata MetadataUpdate = null;
                metadataStore.TryGetItemContact(CheckPhotoUpLoad.Self, out MetadataUpdate);
                DebugLog(string.Format("deleteContactPhoto - UpdateMetadata.LastWriteUTC - Name={0}, oldLastWriteTimeUtc={1},newLastWriteTimeUtc={2}",
                            CheckPhotoUpLoad.Name,
                            MetadataUpdate.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"),
                            CheckPhotoUpLoad.ContactEntry.Updated.ToString("yyyy-MM-dd HH:mm:ss")
                            ));
                MetadataUpdate.LastWriteTimeUtc = CheckPhotoUpLoad.ContactEntry.Updated;
                metadataStore.SetItemInfo(MetadataUpdate);

            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Retrieves a group by its Id URI. It returns null for an empty id or any retrieval
        /// failure, and the cause only goes to the log.
        /// </summary>
        protected Google.Contacts.Group FindGroup(string entryID)
        {
            if (string.IsNullOrEmpty(entryID)) return null;

            try
            {
                return request.Retrieve<Google.Contacts.Group>(new Uri(entryID));
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Returns the default user's contacts that belong to the group, or null when there are
        /// none. Callers treat null as "no members".
        /// </summary>
        protected Feed<Contact> FindGroupContacts(Google.Contacts.Group googleGroup)
        {
            if (googleGroup == null) return null;

            Google.GData.Contacts.ContactsQuery query =
                new Google.GData.Contacts.ContactsQuery(
                    Google.GData.Contacts.ContactsQuery.CreateContactsUri("default"));

            // only about 'contact'
            query.Group = googleGroup.Id;
            ContactsRequest requestComponent = new ContactsRequest(requestSetting);
            Feed<Contact> result = requestComponent.Get<Contact>(query);
            // Returning null for an empty result lets callers test membership with a single null
            // check.
            if (result.TotalResults == 0) return null;

            return result;
        }

        /// <summary>
        /// Retrieves a contact by its Self URI with up to two attempts, so one transient failure
        /// does not lose the contact. It returns null after two failures or for an empty Self.
        /// </summary>
        protected Contact FindContact(string entrySelf)
        {
            if (string.IsNullOrEmpty(entrySelf)) return null;

            for (int i = 0; i < 2; i++)
            {
                try
                {
                    return request.Retrieve<Contact>(new Uri(entrySelf));
                }
                catch (Exception ex)
                {
                    DebugLog(ex.ToString());
                }
            }
            
            return null;
        }

        /// <summary>
        /// Returns the cached group item for a group Id, or null when the cache is not built or has
        /// no such Id.
        /// </summary>
        protected PhoneBookGroupItem FindGroupItem(string entryID)
        {
            try
            {
                if (_groupList == null)
                {
                    return null;
                }
                PhoneBookGroupItem_Custom item = null;
                if (_groupList.TryGetValue(entryID, out item) == true)
                {
                    return item.GroupItem;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Returns the cached item for a Self, using the list built by makePhonbookList.
        /// </summary>
        protected PhonebookItem FindPhonbookItem(string entrySelf)
        {
            try
            {
                if (_phonbookList == null)
                {
                    return null;
                }
                PhonebookItem item = null;
                if (_phonbookList.TryGetValue(entrySelf, out item) == true)
                {
                    return item;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Maps a device group to its Id by comparing the cached OriginalName with the item's
        /// GroupName, scanning in order. The first match wins, and no match returns null.
        /// </summary>
        protected string FindGroupEntryID(PhoneBookGroupItem item)
        {
            try
            {
                if (_groupList == null)
                {
                    return null;
                }

                foreach (KeyValuePair<string, PhoneBookGroupItem_Custom> pair in _groupList)
                {
                    if (pair.Value.OriginalName != null)
                    {
                        // Matching uses the name at caching time, which insertGroup and
                        // modifyGroup set to the submitted name.
                        if (pair.Value.OriginalName == item.GroupName)
                        {
                            return pair.Key;
                        }
                    }
                    else
                    {
                        if (pair.Value.GroupItem == null) return null;
                        if (pair.Value.OriginalName == item.GroupName) 
                            return pair.Key;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Recovers a Self by RecordID from the makePhonbookList cache. Ids restart at 0 on each
        /// rebuild, so an item from before the last rebuild can match a different contact.
        /// </summary>
        protected string FindContactEntrySelf(PhonebookItem item)
        {
            try
            {
                if (_phonbookList == null)
                {
                    return null;
                }

                foreach (KeyValuePair<string, PhonebookItem> pair in _phonbookList)
                {
                    if (pair.Value.RecordID == item.RecordID)
                    {
                        return pair.Key;
                    }
                }

            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Builds the full in-memory view of the account without touching metadata. It needs a
        /// login token, creates the contacts query, then caches groups and then contacts. Failures
        /// are logged only.
        /// </summary>
        public override void loadContacts()
        {
            try
            {
                if (this.AuthToken.Length == 0)
                {
                    DebugLog(string.Format("not login..please login first."));
                    return;
                }

                query = new Google.GData.Contacts.ContactsQuery(Google.GData.Contacts.ContactsQuery.CreateContactsUri("default"));

                DebugLog("<===========start group and phonebook list.");
                // Groups come first because contact conversion maps memberships through
                // _groupList.
                makeGroupList();
                makePhonbookList();                
                DebugLog("<===========end group and phonebook list.");
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }

        }

        /// <summary>
        /// Rebuilds the group cache from the group feed and restarts group record ids at 0. Unlike
        /// enumeration it keeps every group, system groups included, and sets groupdefaultId only
        /// if it is not already known.
        /// </summary>
        protected void makeGroupList()
        {
            // get list
            Feed<Google.Contacts.Group> groupFeed = request.GetGroups();
            if (groupFeed.AtomFeed != null)
            {
                groupfeedUri = new Uri(groupFeed.AtomFeed.Feed);
                groupbatchUri = new Uri(groupFeed.AtomFeed.Batch);
            }

            if (_groupList == null)
            {
                _groupList = new Dictionary<string, PhoneBookGroupItem_Custom>();
            }

            // RecordID clear
            _groupList.Clear();
            // Record ids restart here, so group RecordIDs run 0, 1, 2… in feed order.
            this.group_recordid = 0;
            if (groupFeed == null || groupFeed.TotalResults <= 0)
            {
                DebugLog("get Feed<Group> Entries=0");
            }
            else
            {
                DebugLog(string.Format("get Feed<Group>.Entries={0}", groupFeed.TotalResults));
                foreach (Google.Contacts.Group googleGroup in groupFeed.Entries)
                {
                    PhoneBookGroupItem_Custom groupInfo = new PhoneBookGroupItem_Custom();
                    groupInfo.GroupItem = this.targetGroup2kies(googleGroup);
                    groupInfo.OriginalName = groupInfo.GroupItem.GroupName;
                    
                    // Dictionary.Add throws on a repeated Id, and loadContacts would log it and
                    // stop building the lists.
                    _groupList.Add(googleGroup.Id, groupInfo);
                    // The default group is searched only until found. After that, groupdefaultId
                    // keeps its value.
                    if (string.IsNullOrEmpty(groupdefaultId) == true)
                    {
                        string groupTitle = "";

                        if (!IsSystemGroup(googleGroup))
                        {
                            if (googleGroup.GroupEntry != null)
                            {
                                groupTitle = checkNullString(googleGroup.Title);
                            }
                        }
                        else
                        {
                            groupTitle = getSystemGroupName(googleGroup);
                        }

                        if (groupTitle == groupDefaultName)
                        {
                            groupdefaultId = googleGroup.Id;
                        }
                    }
                    DebugLog(string.Format(" get PhoneBookGroupItem.RecordID={0}, entry.Id={1}", groupInfo.GroupItem.RecordID, googleGroup.Id));
               }
            }
        }

        /// <summary>
        /// Fetches the group feed only when groupdefaultId is still unknown, and stops at the first
        /// group whose key name is "Contacts". It also refreshes the group URIs.
        /// </summary>
        protected void setDefaultGroup()
        {
            // get list
            if (string.IsNullOrEmpty(groupdefaultId) == false) return;

            Feed<Google.Contacts.Group> groupFeed = request.GetGroups();
            if (groupFeed.AtomFeed != null)
            {
                groupfeedUri = new Uri(groupFeed.AtomFeed.Feed);
                groupbatchUri = new Uri(groupFeed.AtomFeed.Batch);
            }

            if (groupFeed == null || groupFeed.TotalResults <= 0)
            {
                DebugLog("get Feed<Group> Entries=0");
            }
            else
            {
                DebugLog(string.Format("get Feed<Group>.Entries={0}", groupFeed.TotalResults));
                foreach (Google.Contacts.Group googleGroup in groupFeed.Entries)
                {
                    string groupName = GetKeyName(googleGroup);
                    DebugLog(string.Format("get Feed<Group>.Entries.GroupTitle='{0}', path={1}", groupName, googleGroup.Id));
                    // The comparison is exact and case-sensitive against groupDefaultName.
                    if (groupName == groupDefaultName)
                    {
                        groupdefaultId = googleGroup.Id;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the Self-keyed phonebook cache by converting every contact. Each conversion may
        /// download a photo, and record ids restart at 0.
        /// </summary>
        protected void makePhonbookList()
        {
            Feed<Contact> feed = request.GetContacts();
            if (feed.AtomFeed != null)
            {
                contactfeedUri = new Uri(feed.AtomFeed.Feed);
                contactbatchUri = new Uri(feed.AtomFeed.Batch);
            }

            // A new dictionary replaces any earlier cache.
            _phonbookList = new Dictionary<string, PhonebookItem>();
            this.pb_recordid = 0;

            if (feed == null || feed.TotalResults <= 0)
            {
                DebugLog("get Feed<Contact> Entries=0");
            }
            else
            {
                DebugLog(string.Format("get Feed<Contact>.Entries={0}", feed.TotalResults));
                foreach (Contact googleContact in feed.Entries)
                {
                    PhonebookItem pitem = targetContact2kies(googleContact);
                    // Dictionary.Add throws on a repeated Self.
                    _phonbookList.Add(googleContact.Self, pitem);

                    DebugLog(string.Format("get PhonebookItem.RecordID={0}, entry.Self={1}", pitem.RecordID, googleContact.Self));
                }
            }
        }

        /// <summary>
        /// Resolves the group Id from the item's name and then renames that group. It returns null
        /// when the name does not resolve.
        /// </summary>
        private Google.Contacts.Group modifyGroup(PhoneBookGroupItem item)
        {
            if (item == null) return null;

            string entryID = FindGroupEntryID(item);

            return modifyGroup(entryID, item);
        }

        /// <summary>
        /// Renames a group on the service. A system group is returned as it is and counts as
        /// success. For others, the validated name is written and updated, and the result is
        /// accepted only if the returned title matches. The cache then maps the Id to the item
        /// under its submitted name.
        /// </summary>
        private Google.Contacts.Group modifyGroup(string entryID, PhoneBookGroupItem item)
        {
            if (item == null) return null;
            if (string.IsNullOrEmpty(entryID)) return null;

            try
            {
                DebugLog(string.Format("modify group='{0}' start.", item.GroupName));

                Google.Contacts.Group googleGroup = FindGroup(entryID);
                if (googleGroup == null)
                {
                    return null;
                }

                // System groups cannot change, so returning them unchanged lets the caller record
                // success without a service call.
                if (this.IsSystemGroup(googleGroup))
                {
                    //싱크시까지 넘어오지 않기에 문제가 없어서 그렇지만 혹시 Item 추가를 대비해 확인해 두자.
                    //컨택트 영역에서 처리해 주므로 소용 없음.
                    DebugLog(string.Format("modify group='{0}' failed. system group can't change. but it's ok...", googleGroup.SystemGroup));
                    return googleGroup;
                }

                // The cache entry takes the name as submitted, before validGroupName possibly
                // changes it.
                PhoneBookGroupItem_Custom item_custom = new PhoneBookGroupItem_Custom();
                item_custom.GroupItem = item;
                item_custom.OriginalName = item.GroupName;
                                
                if (this.evvinorGroup2target(googleGroup, item) == true)
                {
                    Google.Contacts.Group result = request.Update<Google.Contacts.Group>(googleGroup);
                    // An update whose returned title differs from the one sent is treated as a
                    // failure.
                    if (result != null && result.Title == googleGroup.Title)
                    {
                        _groupList[result.Id] = item_custom;
                        
                        DebugLog(string.Format("modify group='{0}' succeed.", result.Title));
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }

            DebugLog(string.Format("update group='{0}' failed.", item.GroupName));
            return null;
        }

        /// <summary>
        /// Creates a group by posting to groupfeedUri, which an earlier group feed fetch must have
        /// set. On success the new Id is cached with the submitted name.
        /// </summary>
        private Google.Contacts.Group insertGroup(PhoneBookGroupItem item)
        {
            if (item == null) return null;

            try
            {
                DebugLog(string.Format("insert group='{0}' start.", item.GroupName));
                Google.Contacts.Group googleGroup = new Google.Contacts.Group();
                // A new GroupEntry gives evvinorGroup2target an entry to fill.
                googleGroup.AtomEntry = new Google.GData.Contacts.GroupEntry();
                

                PhoneBookGroupItem_Custom item_custom = new PhoneBookGroupItem_Custom();
                item_custom.GroupItem = item;
                item_custom.OriginalName = item.GroupName;

                if (this.evvinorGroup2target(googleGroup, item) == true)
                {
                    Google.Contacts.Group result = request.Insert<Google.Contacts.Group>(groupfeedUri, googleGroup);
                    if (result != null)
                    {
                        _groupList.Add(result.Id, item_custom);
                        DebugLog(string.Format("insert group='{0}' succeed.", result.Title));
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
            DebugLog(string.Format("insert group='{0}' failed.", item.GroupName));
            return null;
        }

        /// <summary>
        /// Deletes the group that a device group name resolves to. A system group is reported as
        /// deleted without a call. A group already gone from the service is removed from the cache
        /// and also reported as deleted.
        /// </summary>
        private bool deleteGroup(PhoneBookGroupItem item)
        {
            if (item == null) return false;
            
            try
            {
                string entryID = FindGroupEntryID(item);
                if (string.IsNullOrEmpty(entryID)) return false;

                DebugLog(string.Format("delete group='{0}' start.", item.GroupName));
                Google.Contacts.Group group = FindGroup(entryID);
                if (group != null)
                {
                    // System groups are left on the service but reported as deleted, so the sync
                    // does not stall on them.
                    if (this.IsSystemGroup(group))
                    {
                        DebugLog(string.Format("delete group='{0}' failed. system group can't delete. but it's ok...", group.SystemGroup));
                        return true;
                    }
                    request.Delete<Google.Contacts.Group>(group);
                    _groupList.Remove(entryID);
                    DebugLog(string.Format("delete group='{0}' succeed.", item.GroupName));
                    return true;
                }
                else
                {
                    this._groupList.Remove(entryID);
                    DebugLog(string.Format("delete group='{0}' succeed. - already deleted item in google site.", entryID));
                    return true;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }

            DebugLog(string.Format("delete group='{0}' failed.", item.GroupName));
            return false;

        }

        /// <summary>
        /// Deletes a group by Id, with the same success rules as the name-based overload, but
        /// leaves _groupList unchanged.
        /// </summary>
        private bool deleteGroup(string entryID)
        {
            if (string.IsNullOrEmpty(entryID)) return false;

            try
            {
                DebugLog(string.Format("delete group='{0}' start.", entryID));
                Google.Contacts.Group group = FindGroup(entryID);
                if (group != null)
                {
                    if (this.IsSystemGroup(group))
                    {
                        DebugLog(string.Format("delete group='{0}' failed. system group can't delete.", group.Title));
                        return true;
                    }
                    request.Delete<Google.Contacts.Group>(group);
                    DebugLog(string.Format("delete group='{0}' succeed.", entryID));
                    return true;
                }
                else
                {
                    DebugLog(string.Format("delete group='{0}' succeed. - already deleted item in google site.", entryID));
                    return true;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }

            DebugLog(string.Format("delete group='{0}' failed.", entryID));
            return false;

        }

        /// <summary>
        /// Resolves the Self by RecordID and then updates that contact, returning null when the
        /// item is not in the cache.
        /// </summary>
        private Contact modifyContact(PhonebookItem item)
        {
            if (item == null) return null;

            string entrySelf = FindContactEntrySelf(item);

            return modifyContact(entrySelf, item);
        }
    
        /// <summary>
        /// Updates a contact on the service. It retrieves the contact again, writes the item into
        /// it, and sends the update. Then it uploads the item's photo synchronously when the item
        /// has one, or deletes the server photo when the item has none and the service still has
        /// one. Photo results do not change the return value.
        /// </summary>
        private Contact modifyContact(string entrySelf, PhonebookItem item)
        {
            if (item == null) return null;
            if (string.IsNullOrEmpty(entrySelf)) return null;

            string name = item.LastName + item.FirstName;

            try
            {
                DebugLog(string.Format("update contact='{0}' start.", name));
                Contact googleContact = this.FindContact(entrySelf);
                if (googleContact == null)
                {
                    return null;
                }

                // evvinorContact2target returns false only for a contact without an entry, which
                // is reported as a failed update.
                if (this.evvinorContact2target(googleContact, item) == true)
                {
                    Contact result = modifyContact(googleContact);

                    if (result != null)
                    {
                        // Existing contacts get their photo in this thread. New contacts get it
                        // later on a background thread.
                        if (string.IsNullOrEmpty(item.ThumbNailPath) == false)
                        {
                            setGooglePhoto(result, item);
                        }
                        else if (string.IsNullOrEmpty(item.ThumbNailPath) && !string.IsNullOrEmpty(result.PhotoEtag))
                        {
                            // The photo is deleted only when the service still reports an etag for
                            // it.
                            this.deleteContactPhoto(result);
                        }


                        DebugLog(string.Format("update contact='{0}' succeed.", name));
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }

            DebugLog(string.Format("update contact='{0}' failed.", name));
            return null;
        }

        /// <summary>
        /// Sends an entry as it stands. It returns null and logs on any failure.
        /// </summary>
        private Contact modifyContact(Contact modify)
        {
            if (modify == null) return null;
 
            try
            {
                    return request.Update<Contact>(modify);
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Queues one operation for batch sending. It gives the entry the next batch id and the
        /// operation type, then sends the batch once 100 operations are queued. It returns true at
        /// queue time, before the service has seen the operation.
        /// </summary>
        private bool addcontact_BatchProcess(Contact entry, GDataBatchOperationType type)
        {
            DebugLog(string.Format("addcontact_BatchProcess type={0}, entry.Name='{1}'", type.ToString(), GetKeyName(entry)));
            GDataBatchEntryData data = new GDataBatchEntryData();
            // Ids are the string forms of 0, 1, 2…, reset after each send.
            data.Id = contactBatchId.ToString();
            data.Type = type;
            entry.BatchData = data;
            contactBatchList.Add(entry);
            contactBatchId++;

            // BatchCount Limit 100
            docontact_BatchProcess(false);
            // The send happens inside the call that queues the 100th operation.
            return true;
        }

        /// <summary>
        /// Sends queued contact operations, in batch mode only. A batch goes out when exactly 100
        /// are queued, or on a forced flush with at least one queued, such as the remaining 37 at
        /// EndSession. Entries returned without errors get their metadata write time set to the
        /// local DateTime.Now.
        /// </summary>
        private int docontact_BatchProcess(bool noCount)
        {
            if (this.processType != PROCESS_TYPE.BATCH)
            {
                return 0;
            }

            // The count test is for equality with 100, and each add flushes at that size, so the
            // queue never grows past it.
            if ((noCount && contactBatchList.Count > 0) || contactBatchList.Count == 100)
            {
                DebugLog(string.Format("<===========start contact batch count={0}", contactBatchList.Count));
                Feed<Contact> feed = request.Batch<Contact>(contactBatchList, contactbatchUri, GDataBatchOperationType.Default);

                if (feed == null) return 0;
                int i = 0;
                foreach (Contact googleContact in feed.Entries)
                {
                    if (googleContact.BatchData.Status.Errors != null &&
                        googleContact.BatchData.Status.Errors.Count > 0)
                    {
                        foreach (GDataBatchError batchError in googleContact.BatchData.Status.Errors)
                        {
                            string result = "contact batch error - ";
                            result += (googleContact.Name.FullName + ":");
                            result += batchError.Reason;
                        }
                    }
                    else
                    {
                        ItemMetadata metadata = null;
                        if (metadataStore.TryGetItem(googleContact.Self, out metadata))
                        {
                            // The stored time is the local clock at send time, not the server's
                            // Updated time.
                            metadata.LastWriteTimeUtc = DateTime.Now;
                            metadataStore.SetItemInfo(metadata);
                        }
                    }
                    i++;
                }

                DebugLog(string.Format("<===========end contact batch count={0}, {1}", feed.TotalResults,
                    (contactBatchList.Count == i) ? "all succeed!!" : "some item failed!!"));
                // The queue and ids reset after each send, whatever the per-entry results.
                contactBatchList.Clear();
                contactBatchId = 0;
            }
            return 0;
        }


        /// <summary>
        /// Deletes the contact whose Self the item's RecordID resolves to. It returns false when
        /// the item is null or the RecordID cannot be resolved.
        /// </summary>
        private bool deleteContact(PhonebookItem item)
        {
            if (item == null) return false;
            
            try
            {
                string entrySelf = FindContactEntrySelf(item);
                if (string.IsNullOrEmpty(entrySelf)) return false;

                return deleteContact(entrySelf);
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Deletes a contact by Self. A contact already gone counts as deleted. In batch mode the
        /// delete is only queued and true is returned.
        /// </summary>
        private bool deleteContact(string entrySelf)
        {
            if (string.IsNullOrEmpty(entrySelf)) return false;

            try
            {
                DebugLog(string.Format("delete contact='{0}' start.", entrySelf));
                Contact contact = FindContact(entrySelf);
                if (contact != null)
                {
                    // Batch mode queues the delete, and the actual removal happens at the next
                    // flush.
                    if (this.processType == PROCESS_TYPE.BATCH)
                    {
                        return addcontact_BatchProcess(contact, GDataBatchOperationType.delete);
                    }

                    request.Delete<Contact>(contact);
                    DebugLog(string.Format("delete contact='{0}' succeed.", entrySelf));
                    return true;
                }
                else
                {
                    // Nothing to delete is treated as success, so a contact removed elsewhere does
                    // not fail the sync.
                    DebugLog(string.Format("delete contact='{0}' succeed. - already deleted item in google site.", entrySelf));
                    return true;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
            DebugLog(string.Format("delete contact='{0}' failed.", entrySelf));
            return false;
        }

        /// <summary>
        /// Creates a contact by posting to contactfeedUri, which the contact enumeration sets. On
        /// success it queues a delayed background photo upload when the item has a photo path, and
        /// returns the created contact with its server-assigned Self.
        /// </summary>
        private Contact insertContact(PhonebookItem item)
        {
            if (item == null) return null;
            string name = item.LastName + item.FirstName;
            
            try
            {
                DebugLog(string.Format("insert contact='{0}' start.", name));
                Contact googleContact = new Contact();
                // A new ContactEntry gives evvinorContact2target an entry to fill.
                googleContact.AtomEntry = new Google.GData.Contacts.ContactEntry();
                
                if (this.evvinorContact2target(googleContact, item) == true)
                {
                    // Insert returns the stored contact, and the caller takes its Self as the new
                    // SUID.
                    Contact insert = request.Insert<Contact>(contactfeedUri, googleContact);
                    if (insert != null)
                    {
                        if (string.IsNullOrEmpty(item.ThumbNailPath) == false)
                        {
                            // The photo goes up on a separate thread after a delay instead of in
                            // the insert call, and EndSession waits for these threads.
                            addContactPhoto(insert, item);
                        }
                        DebugLog(string.Format("insert contact='{0}' succeed.", name));
                        return insert;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }

            DebugLog(string.Format("insert contact='{0}' failed.", name));
            return null;
        }
    }
}
