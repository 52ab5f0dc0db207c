/*
 * Synchronizes a device phonebook with a Yahoo contacts account by reading the account's
 * contactsync feed and writing changes back as contactsync action documents. FindLocalChanges
 * turns the feed into insert, update and delete metadata keyed by each contact's server URI, and
 * the sync engine then calls LoadChangeData_* and ApplyChangeData_* per item. Writes go through
 * evvinorContact2target or evvinorGroup2target, which leave the request body in _xmlActionBody,
 * and then through CommonAction, which records the server's URI, time, operation and revision in
 * lastAction for the caller to copy into metadata. targetContact2kies and ParsingData turn server
 * XML back into PhonebookItem, and categories are cached in _groupList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Phonebook;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Interface.Device;
using System.Net;
using System.Xml;

using Evvinor.Plugin.SyncProviderLib.Yahoo.Xml;
using Evvinor.Plugin.SyncProviderLib.Yahoo.HttpWebException;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Contact and category side of the Yahoo provider; the base class supplies the HTTP client
    /// (yahooHttp), request signing (prepareGet, preparePut, preparePost, getAuthorizationHeader),
    /// lastAction, the metadata store and the progress and counter members used below.
    /// </summary>
    public class YahooProvider_Contact : YahooProvider 
    {
        /// <summary>
        /// Limits applied while building outgoing contact XML: MaxGroupsPerContact caps addTo
        /// category entries, MaxFieldPerContact caps fields elements through IsFullFields,
        /// MaxTextValue caps one text value and MaxXmlValue caps the combined sub-elements of one
        /// structured value.
        /// </summary>
        public class Validity
        {
            public static readonly int MaxContact = 5000;
            public static readonly int MaxGroup = 1000;
            public static readonly int MaxFieldPerContact = 48;
            public static readonly int MaxGroupsPerContact = 32;
            /// <summary>
            /// Counted in UTF-8 bytes, not characters, by CheckTextValueLength, so text in
            /// multi-byte scripts is cut after fewer characters than this number.
            /// </summary>
            public static readonly int MaxTextValue = 4095;
            /// <summary>
            /// CheckXmlValueLength compares with &gt;=, so a value element whose children would
            /// reach exactly 4095 bytes is already refused.
            /// </summary>
            public static readonly int MaxXmlValue = 4095;
        }
        /// <summary>
        /// URL templates on top of the base ApiBase; {0} is the user GUID and {1} is a numeric
        /// contact id (CONTACT) or a URL-encoded category name (CATEGORY). URIs built from CONTACT
        /// are the Suids stored in metadata, and GetIDFromSuid recovers the id by taking the text
        /// after the last slash.
        /// </summary>
        public class Link
        {
            public static string CATEGORIES { get { return ApiBase + "/user/{0}/categories"; } }
            public static string CONTACTS { get { return ApiBase + "/user/{0}/contacts"; } }
            public static string CATEGORY { get { return ApiBase + "/user/{0}/category/{1}"; } }
            public static string CONTACT { get { return ApiBase + "/user/{0}/contact/{1}"; } }
        }
        /// <summary>
        /// CONTACT_SYNC wraps one action fragment in a contactsync document, with {0} the revision
        /// the client last saw and {1} the action XML; HEADER_CONTACTS is the bare root used when
        /// usingSync is false.
        /// </summary>
        public class XmlMarkup
        {
            public static readonly string HEADER_CONTACTS = "<contact></contact>";
            public static readonly string HEADER_CATEGORIES = "<categories></categories>";
            public static readonly string CONTACT_SYNC = "<?xml version=\"1.0\"?><contactsync xmlns=\"http://contactsync.example/\" rev=\"{0}\">{1}</contactsync>";
        }
        /// <summary>
        /// Element and field-type names of the Yahoo contact XML; the same constants are used when
        /// writing (DefaultElement, MakeElement) and when reading (ParsingData, GetKeyName), so
        /// changing one side changes both.
        /// </summary>
        public class Fields
        {
            public static readonly string CONTACT = "contact";
            public static readonly string CONTACTS = "contacts";
            public static readonly string GUID = "guid";
            public static readonly string NICKNAME = "nickname";
            public static readonly string EMAIL = "email";
            public static readonly string YAHOOID = "yahooid";
            public static readonly string OTHERID = "otherid";
            public static readonly string PHONE = "phone";
            public static readonly string JOBTITLE = "jobTitle";
            public static readonly string COMPANY = "company";
            public static readonly string NOTES = "notes";
            public static readonly string LINK = "link";
            public static readonly string CUSTOM = "custom";
            public static readonly string NAME = "name";
            public static readonly string ADDRESS = "address";
            public static readonly string BIRTHDAY = "birthday";
            public static readonly string ANNIVERSARY = "anniversary";
            /// <summary>
            /// Titles of custom fields, matched by index: evvinorContact2target writes entries 0 to
            /// 14 and ParsingData reads back entries 0 to 13, so reordering or inserting anywhere
            /// but at the end shifts the meaning of fields already stored on the server.
            /// </summary>
            public static readonly string[] USERDEF = {    "ReadingFirstName",    //0x0
															"ReadingLastName",    //0x1
															"ReadingMiddleName",    //0x2
															"FilterName",    //0x3
															"GovermentID",    //0x4
															"Account",    //0x5
															"AsisstantNumber",    //0x6
															"BloodType",    //0x7
															"Spouse",    //0x8
															"Children",    //0x9
															"Manager",    //0xa
															"AssistantName",    //0xb
															"CustomerID",    //0xc
															"Hobby",    //0xd
															"MiddleName"}; //0xe
            public static readonly string CATEGORY = "category";
            public static readonly string CATEGORIES = "categories";
            /// <summary>
            /// Child elements of a name field's structured value; the two sound elements are
            /// written empty and are not read back.
            /// </summary>
            public class Names
            { 
                public static readonly string GIVEN = "givenName";
                public static readonly string MIDDLE = "middleName";
                public static readonly string FAMILY = "familyName";
                public static readonly string PREFIX = "prefix";
                public static readonly string SUFFIX = "suffix";
                public static readonly string GIVENSOUND = "givenNameSound";
                public static readonly string FAMILYSOUND = "familyNameSound";
            }
            /// <summary>
            /// Child elements of an address field's structured value as written by
            /// evvinorContact2target and read by ConvertAddressYahooToEvvinor.
            /// </summary>
            public class Addresses
            { 
                public static readonly string STREET = "street";
                public static readonly string CITY = "city";
                public static readonly string STATE = "stateOrProvince";
                public static readonly string POSTALCODE = "postalCode";
                public static readonly string COUNTRY = "country";
                public static readonly string COUNTRYCODE = "countryCode";
            }
            /// <summary>
            /// Child elements of a birthday or anniversary value, each holding a decimal number.
            /// </summary>
            public class yahooDate
            {
                public static readonly string DAY = "day";
                public static readonly string MONTH = "month";
                public static readonly string YEAR = "year";
            }
        }

        /// <summary>
        /// Category cache keyed by the category URI from the yahoo uri attribute; the value keeps
        /// the parsed group and OriginalName, the name before local sanitizing, which
        /// FindGroupItemByName matches on. Null until MakeGroupList or FindLocalChange_forGroup
        /// fills it; InsertGroup, ModifyGroup and DeleteGroup keep it in step with the server.
        /// </summary>
        private Dictionary<string, PhoneBookGroupItem_Custom> _groupList = null;
        /// <summary>
        /// Contact cache keyed by contact URI, filled by MakePhonbookList and MakeChangedList
        /// through XmlToPhonebookItem and read through FindPhonbookItem.
        /// </summary>
        private Dictionary<string, PhonebookItem> _phonbookList = null;
        protected int groupTotal = 0;
        protected int phonebookTotal = 0;

        /// <summary>
        /// Device phonebook profile used to normalize parsed contacts in targetContact2kies and to
        /// build metadata key names in GetKeyName.
        /// </summary>
        private PhonebookProfile _pbProfile = null;

        /// <summary>
        /// Reset at the start of each evvinorContact2target and set when a name, nickname, phone,
        /// URL or email field is written; if it stays false a "No name" nickname field is added so
        /// the contact carries at least one identifying field.
        /// </summary>
        bool _bcanAdd = false;

        /// <summary>
        /// When true, contact fields are appended inside the caller's contacts action with an
        /// op=add child each, and InsertContact goes through InsertContactBySync; when false a bare
        /// contact document is built and posted directly.
        /// </summary>
        bool usingSync = true;

        // times CommonAction sends a contactsync again after a busy, failed or unauthorized answer
        private const int COMMON_ACTION_RETRY = 3;

        /// <summary>
        /// Output buffer of evvinorContact2target and evvinorGroup2target; callers read it right
        /// after the call, because the string argument they pass in is not changed by the callee.
        /// </summary>
        private string _xmlActionBody = string.Empty;

        /// <summary>
        /// Builds the phonebook profile for a USIM-type device and turns group support off, so
        /// category handling in change detection, parsing and writing stays disabled unless
        /// SupportGroup is set later.
        /// </summary>
        public YahooProvider_Contact(SYNC_DATASTORE datastore, Guid replicaId, string folderPath, string knowledgeFilePath, string metadataFilePath, string tickCountFilePath, IDeviceConnection connection)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
        {
            // A null connection is allowed; the profile then gets no device info.
            IDeviceInfo infoDevice = connection != null ? connection.Parent : null;
            _pbProfile = new PhonebookProfile(_deviceProfile, null, SIMType.USIM, _deviceProfileForDevice, infoDevice);
			
			// With SupportGroup false, FindLocalChange_forContact skips categories,
			// evvinorContact2target writes no addTo entries, targetContact2kies ignores category
			// children and RemoveAllFields sends no removeFrom entries.
			base.SupportGroup = false;
        }

        /// <summary>
        /// Closes the metadata store and drops both caches; the store is saved only when the sync
        /// was not cancelled, but it is closed and released either way.
        /// </summary>
        public override void Dispose()
        {
            if (metadataStore != null)
            {
                if (!this.IsSyncCancel)
                {
                    metadataStore.Save();
                }
                metadataStore.CloseStore();
                metadataStore = null;
            }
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
        }

		/// <summary>
		/// Builds the payload the sync engine sends for one contact: the current server copy,
		/// fetched by a GET through FindContact, plus the metadata's key name, mobile-number and
		/// email keys. Returns null for null or non-contact metadata and when the server no longer
		/// has the contact.
		/// </summary>
		public override object LoadChangeData_forContact(ItemMetadata item)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeData_forContact");
            if (item == null)
                return null;

            if (!(item is ItemContactMetadata))
                return null;

            var metaTemp = item as ItemContactMetadata;

            // A network request per item; a Yahoo_HttpWebException other than Not Found propagates
            // out of FindContact to the engine.
            PhonebookItem oldItem = this.FindContact(item.Suid);
            if (oldItem == null)
                return null;

            TransferContactMechanism dataTransfer = new TransferContactMechanism(oldItem, metaTemp.Uri, metaTemp.MobileNumberUri, metaTemp.EmailAddressUri);
            dataTransfer.OldContact = oldItem;
            SetLastProcessMethodInfo("End : LoadChangeData_forContact");
            return dataTransfer;
        }

        /// <summary>
        /// Builds the payload for one category from the _groupList cache without a network call,
        /// and refreshes the stored metadata so its Uri holds the current group name, which
        /// CheckDuplicate_forGroup later uses as the match key.
        /// </summary>
        public override object LoadChangeData_forGroup(ItemMetadata item)
        {
            SetLastProcessMethodInfo("Begin : LoadChangeData_forGroup");
            if (item == null)
                return null;

            if (!(item is ItemGroupMetadata))
                return null;

            var metaTemp = item as ItemGroupMetadata;
            // Returns null when the cache was never filled or no longer holds this URI, so a group
            // removed from the cache is reported as having no data.
            PhoneBookGroupItem oldItem = this.FindGroup(item.Suid);
            if (oldItem == null)
                return null;

            TransferGroupMechanism dataTransfer = new TransferGroupMechanism(oldItem, oldItem.GroupName);
            metaTemp.ItemOldData = oldItem;
            metaTemp.Uri = oldItem.GroupName;
            // Persists the refreshed name and old data before the payload is returned.
            this.metadataStore.SetItemInfo(item);

            dataTransfer.OldItemData = oldItem;
            SetLastProcessMethodInfo("End : LoadChangeData_forGroup");
            return dataTransfer;
        }

        /// <summary>
        /// Applies one incoming contact change to the server. A merge updates an existing server
        /// contact; a live create or update inserts or rewrites it; a tombstone deletes it unless
        /// another live metadata entry still maps to the same server URI. After a write, the item's
        /// Suid and time are taken from lastAction, which CommonAction filled during the request.
        /// </summary>
        public override void ApplyChangeData_forContact(Microsoft.Synchronization.SaveChangeAction saveAction, Microsoft.Synchronization.ItemChange change, ItemMetadata item, Microsoft.Synchronization.SaveChangeContext saveChangeContext)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeData_forContact");
            if (item == null)
                return;

            if (!(item is ItemContactMetadata))
                return;


            // ChangeData is the TransferContactMechanism produced by the other replica's
            // LoadChangeData_forContact.
            var dataTransfer = saveChangeContext.ChangeData as TransferContactMechanism;
            item.MappedItem = true;
            // A merge is acted on only when both the server copy and the incoming contact exist;
            // otherwise nothing is sent and execution goes straight to the final log, because the
            // other branches are else-if alternatives.
            if (saveAction == Microsoft.Synchronization.SaveChangeAction.UpdateVersionAndMergeData)
            {
                PhonebookItem temp = FindContact(item.Suid);
                PhonebookItem addItem = dataTransfer.Contact;
                if (temp != null && addItem != null)   // modifyItem
                {
                    PhonebookItem newItem = ModifyContact(item.Suid, addItem);
                    if (newItem == null)
                    {
                        // The message is a resource key string; the engine sees a failed item.
                        throw new Exception("Res.SYN_ERR_CannotUse");
                    }
                    // lastAction was filled by CommonAction inside ModifyContact; copying Uri to
                    // Suid keeps the metadata keyed by the server's contact URI.
                    item.LastWriteTimeUtc = this.lastAction.Modified;
                    item.Suid = this.lastAction.Uri;
                    (item as ItemContactMetadata).ItemOldData = newItem;
					// A merge-update is counted in AddedCount rather than UpdatedCount.
					this.AddedCount++;

                    SetLastProcessMethodInfo("End : ApplyChangeData_forContact");
                    return;
                }
            }
            else if (change.ChangeKind != Microsoft.Synchronization.ChangeKind.Deleted && saveAction != Microsoft.Synchronization.SaveChangeAction.UpdateVersionOnly && !item.IsTombstone ||
                (change.ChangeKind == Microsoft.Synchronization.ChangeKind.Update && saveAction == Microsoft.Synchronization.SaveChangeAction.Create && item.IsTombstone))
            {
                // Reached for a live create or update, or for a Create of an Update on a
                // tombstoned item, which brings it back; the condition relies on && binding
                // tighter than ||.
                DebugLog("Applying changes..");
                // The item is being written back, so it must stop being a tombstone before its
                // metadata is updated below.
                item.IsTombstone = false;
                PhonebookItem addItem = dataTransfer.Contact;
                // Existence is checked on the server by Suid: a missing contact is inserted, an
                // existing one is rewritten in place.
                PhonebookItem newItem = FindContact(item.Suid);
                if (newItem == null)
                {
                    newItem = InsertContact(addItem);
					if (newItem != null)
					{
						// lastAction.Operate is the op the server reported in its result; "merge"
						// means the server folded the new contact into an existing one, so it is
						// counted as an update.
						if (this.lastAction.Operate == "add")
							this.AddedCount++;
						else if (this.lastAction.Operate == "merge")
							this.UpdatedCount++;
					}
                }
                else
                {
                    // ModifyContact removes every existing field and adds the incoming ones in a
                    // single update action.
                    newItem = ModifyContact(item.Suid, addItem);
					this.UpdatedCount++;
                    // Other contact metadata entries that share this Suid are collected first and
                    // only re-pointed afterwards, outside the enumeration of metadataStore, so
                    // they follow the server contact to its URI from lastAction.
                    List<ItemMetadata> sameSuidItems = null;
                    foreach (ItemMetadata other in metadataStore)
                    {
                        if (other is ItemContactMetadata && other.Suid == item.Suid && other.ItemId != item.ItemId && !item.IsTombstone)
                        {
                            if (sameSuidItems == null)
                            {
                                sameSuidItems = new List<ItemMetadata>();
                            }
                            sameSuidItems.Add(other);
                        }
                    }
                    if (sameSuidItems != null && sameSuidItems.Count > 0)
                    {
                        foreach (ItemMetadata other in sameSuidItems)
                        {
                            other.Suid = this.lastAction.Uri;
                        }
                    }
                }
                // Covers both an insert and a modify that returned null; either way the item fails
                // and its metadata is not touched.
                if (newItem == null)
                {
                    SetLastProcessMethodInfo("End : ApplyChangeData_forContact");
                    throw new Exception("Res.SYN_ERR_CannotUse");
                }
                // Time and URI come from the server's reply, so the next change scan compares
                // against server values.
                item.LastWriteTimeUtc = this.lastAction.Modified;
                item.Suid = this.lastAction.Uri;
                (item as ItemContactMetadata).ItemOldData = newItem;
                DebugLog("END");
            }
            else if (item.IsTombstone)
            {
                // Deleting is skipped while another live contact metadata entry maps to the same
                // server URI; the server contact goes only when the last such entry is tombstoned.
                // Example: two device entries merged into one server contact, deleting one of them
                // leaves the server contact in place.
                bool canDelete = true;
                foreach (ItemMetadata other in metadataStore)
                {
                    if (other is ItemContactMetadata && other.Suid == item.Suid && other.ItemId != item.ItemId && !other.IsTombstone)
                    {
                        canDelete = false;
                        break;
                    }
                }
                if (canDelete)
                {
                    // DeleteContact also returns true when the server no longer has the contact.
                    if (!DeleteContact(item.Suid))
                    {
                        SetLastProcessMethodInfo("End : ApplyChangeData_forContact");
                        throw new Exception("Res.SYN_ERR_CannotUse");
                    }
                    // Counted only when a delete was actually attempted and succeeded, not when it
                    // was skipped for a shared URI.
                    this.DeletedCount++;
                }
            }
            DebugLog("Leave ApplyChangeData Function...");
            SetLastProcessMethodInfo("End : ApplyChangeData_forContact");
        }

        /// <summary>
        /// Applies one incoming category change: merges are ignored, live changes insert or rename
        /// the category on the server, tombstones delete it. Unlike contacts, no check for other
        /// metadata sharing the URI is made before deleting.
        /// </summary>
        public override void ApplyChangeData_forGroup(Microsoft.Synchronization.SaveChangeAction saveAction, Microsoft.Synchronization.ItemChange change, ItemMetadata item, Microsoft.Synchronization.SaveChangeContext saveChangeContext)
        {
            SetLastProcessMethodInfo("Begin : ApplyChangeData_forGroup");
            if (item == null)
                return;

            if (!(item is ItemGroupMetadata))
                return;


            var dataTransfer = saveChangeContext.ChangeData as TransferGroupMechanism;
            item.MappedItem = true;
            // Group merges do not touch the server; only the mapped flag set above is kept.
            if (saveAction == Microsoft.Synchronization.SaveChangeAction.UpdateVersionAndMergeData)
            {
                SetLastProcessMethodInfo("End : ApplyChangeData_forGroup");
                return;
            }
            if (change.ChangeKind != Microsoft.Synchronization.ChangeKind.Deleted && saveAction != Microsoft.Synchronization.SaveChangeAction.UpdateVersionOnly && !item.IsTombstone ||
                (change.ChangeKind == Microsoft.Synchronization.ChangeKind.Update && saveAction == Microsoft.Synchronization.SaveChangeAction.Create && item.IsTombstone))
            {
                DebugLog("Applying changes..");
                item.IsTombstone = false;
                // The incoming group data travels as ItemData of the TransferGroupMechanism built
                // by LoadChangeData_forGroup.
                PhoneBookGroupItem addItem = dataTransfer.ItemData as PhoneBookGroupItem;
                PhoneBookGroupItem newItem = FindGroup(item.Suid);
                if (newItem == null)
                {
                    newItem = InsertGroup(addItem);
                    if (newItem != null)
                    {
                        this.AddedCount++;
                    }
                }
                else
                {
                    // The server category id from the cache is carried over so the update action
                    // targets the existing category.
                    addItem.RecordID = newItem.RecordID;
                    newItem = ModifyGroup(item.Suid, addItem);
					this.UpdatedCount++;
                }
                if (newItem == null)
                {
                    SetLastProcessMethodInfo("End : ApplyChangeData_forGroup");
                    throw new Exception("Res.SYN_ERR_CannotUse");
                }
                item.LastWriteTimeUtc = this.lastAction.Modified;
                // Uri takes the name actually sent, which can differ from the incoming one after
                // GetValideCategoryName and GetValidGroupName, for example "My Friends" stored as
                // "MyFriends".
                item.Suid = this.lastAction.Uri;
                (item as ItemGroupMetadata).Uri = newItem.GroupName;
                (item as ItemGroupMetadata).ItemOldData = newItem;
                DebugLog("END");
            }
            else if (item.IsTombstone)
            {
                // DeleteGroup returns true when the group is already missing from the cache.
                if (!DeleteGroup(item.Suid))
                {
                    SetLastProcessMethodInfo("End : ApplyChangeData_forGroup");
                    throw new Exception("Res.SYN_ERR_CannotUse");
                }
				this.DeletedCount++;
            }
            SetLastProcessMethodInfo("End : ApplyChangeData_forGroup");
        }

        /// <summary>
        /// Return the value of the event after searching for duplicated data based on the current item target.
        /// </summary>
        /// <param name="item">MetaData which is listed in earlier time.</param>
        /// <param name="targetItem">Target data with the same key searched in a current item target.</param>
        public override FirstSyncDuplicateState CheckDuplicate_forContact(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            // Used on first sync: when an incoming contact matches existing metadata by key name,
            // mobile number and email (as weighed by _pbSettingInfo), the incoming metadata takes
            // over the existing entry's Suid, time and hash, replaces it in the store, and the
            // server copy is compared with the incoming data to choose the returned state. Items
            // already in the store, items with an empty key name and items without a match return
            // NoDuplicate.
            SetLastProcessMethodInfo("Begin : CheckDuplicate_forContact");
            ItemContactMetadata itemTemp = item as ItemContactMetadata;
            PhonebookItem sourceTemp = sourceItem as PhonebookItem;

            targetItem = null;
            if (metadataStore.Has(itemTemp.ItemId))
            {
                return FirstSyncDuplicateState.NoDuplicate;
            }
            ItemMetadata duplicateData;
            if (itemTemp.Uri.Length > 0 && metadataStore.TryGetDuplicateItem(itemTemp.Uri, itemTemp.MobileNumberUri, itemTemp.EmailAddressUri, out duplicateData,base._pbSettingInfo))
            {
                if (duplicateData == null)
                {
                    return FirstSyncDuplicateState.NoDuplicate;
                }
                // The server copy is fetched again so the comparison uses current data rather than
                // what the metadata remembered.
                PhonebookItem oldItem = FindContact(duplicateData.Suid);
                if (oldItem != null)
                {
                    (duplicateData as ItemContactMetadata).ItemOldData = oldItem;
                }
                Dictionary<string, string> diffItem = null;
                // A diff is computed only when both sides exist; if either is missing diffItem
                // stays null and the result cannot be TotallySame.
                if (sourceTemp != null && (duplicateData as ItemContactMetadata).ItemOldData != null)
                {
                    diffItem = PhonebookSyncHelper.GetDataDiff(PhonebookSyncHelper.GetDataDictionary((duplicateData as ItemContactMetadata).ItemOldData), PhonebookSyncHelper.GetDataDictionary(sourceTemp));
                }

                // The incoming item now points at the same server contact, so later applies update
                // that contact instead of creating a second one.
                itemTemp.Suid = duplicateData.Suid;
                itemTemp.LastWriteTimeUtc = duplicateData.LastWriteTimeUtc;
                itemTemp.Hash = duplicateData.Hash;
                itemTemp.MappedItem = true;
                itemTemp.ItemOldData = (duplicateData as ItemContactMetadata).ItemOldData;
                metadataStore.ChangeItemInfo(duplicateData, itemTemp);
                // A matched duplicate is counted as added.
                this.AddedCount++;

                DebugLog(string.Format("Merged {0} {1} {2} {3}", itemTemp.ItemId.ToString(), itemTemp.Suid, itemTemp.ChangeVersion.ToString(), itemTemp.Uri));
                if (diffItem != null && diffItem.Count == 0)
                {
                    return FirstSyncDuplicateState.TotallySame;
                }

                // item and itemTemp are the same object, so this fetches the server contact whose
                // Suid was just copied in.
                PhonebookItem oldtargetItem = FindContact(item.Suid);
                if (oldtargetItem == null)
                    return FirstSyncDuplicateState.NoDuplicate;

                targetItem = oldtargetItem;

                Dictionary<string, string> target2sourceItem = null;
                // A null merge result means the two sides conflict, a non-empty result means
                // fields can be merged, and an empty result means there is nothing to merge.
                target2sourceItem = PhonebookSyncHelper.GetMergeItemSource2Target(PhonebookSyncHelper.GetDataDictionary(sourceTemp), PhonebookSyncHelper.GetDataDictionary(oldtargetItem));
                if (target2sourceItem == null)
                {
                    return FirstSyncDuplicateState.SameButConflict;
                }
                else
                {
                    if (target2sourceItem.Count > 0)
                    {
                        return FirstSyncDuplicateState.SameCanMerge;
                    }
                    return FirstSyncDuplicateState.NoItemMerge;
                }
            }
            SetLastProcessMethodInfo("Begin : CheckDuplicate_forContact");
            return FirstSyncDuplicateState.NoDuplicate;
        }

        /// <summary>
        /// Category variant: matches only by group name held in Uri, and any match is reported as
        /// TotallySame without comparing content; the existing metadata entry is replaced by the
        /// incoming one as for contacts.
        /// </summary>
        public override FirstSyncDuplicateState CheckDuplicate_forGroup(ref ItemMetadata item, object sourceItem, out object targetItem)
        {
            SetLastProcessMethodInfo("Begin : CheckDuplicate_forGroup");
            ItemGroupMetadata itemTemp = item as ItemGroupMetadata;

            targetItem = null;
            if (metadataStore.Has(itemTemp.ItemId))
            {
                return FirstSyncDuplicateState.NoDuplicate;
            }
            ItemMetadata duplicateData;
            if (itemTemp.Uri.Length > 0 && metadataStore.TryGetDuplicateItem(itemTemp.Uri, out duplicateData))
            {
                if (duplicateData == null)
                {
                    return FirstSyncDuplicateState.NoDuplicate;
                }
                PhoneBookGroupItem oldItem = FindGroup(duplicateData.Suid);
                if (oldItem != null)
                {
                    (duplicateData as ItemGroupMetadata).ItemOldData = oldItem;
                }
                itemTemp.Suid = duplicateData.Suid;
                itemTemp.LastWriteTimeUtc = duplicateData.LastWriteTimeUtc;
                itemTemp.Hash = duplicateData.Hash;
                itemTemp.MappedItem = true;
                itemTemp.ItemOldData = (duplicateData as ItemGroupMetadata).ItemOldData;
                metadataStore.ChangeItemInfo(duplicateData, itemTemp);
                this.AddedCount++;

                DebugLog(string.Format("Merged {0} {1} {2} {3}", itemTemp.ItemId.ToString(), itemTemp.Suid, itemTemp.ChangeVersion.ToString(), itemTemp.Uri));
                return FirstSyncDuplicateState.TotallySame;
            }
            SetLastProcessMethodInfo("End : CheckDuplicate_forGroup");
            return FirstSyncDuplicateState.NoDuplicate;
        }

        /// <summary>
        /// Entry point for change detection; needs a logged-in session. Sequence 1 scans the server
        /// feed, any other sequence runs the manual-merge pass, both through the findLocalChange
        /// delegate.
        /// </summary>
        protected override void FindLocalChanges(int iSequence)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChanges");
            if (!this.IsLogin)
                throw new Exception(Locale.Resources.Res.MSG_WebSyncLoginConnectFailRetry);

            findLocalChange find = null;
            if (iSequence == 1)
            {
                // The revision is forced to "0", which asks the server for a full listing, when it
                // is empty or zero or when _lastSyncedDate is still the default DateTime whose
                // year is 1.
                if (string.IsNullOrEmpty(lastAction.RevisionNumber) || Convert.ToInt32(lastAction.RevisionNumber) == 0 || _lastSyncedDate.Year == 1)
                {
                    lastAction.RevisionNumber = "0";
                }
                find = new findLocalChange(this.FindLocalChange_forContact);
            }
            else
            {
                find = new findLocalChange(FindLocalChangesManualMerge);
            }
            find(iSequence);
            SetLastProcessMethodInfo("End : FindLocalChanges");
        }


        /// <summary>
        /// Reads the contactsync feed for the current revision and records metadata changes. With
        /// revision 0 the feed lists every contact: unknown URIs become inserts, known ones
        /// updates, and setDeleteMeta gets the list of URIs seen. With a higher revision only the
        /// add, update and remove entries are applied. The revision in the reply is stored for the
        /// next run, and failures are classified into ErrorReason and rethrown.
        /// </summary>
        public override void FindLocalChange_forContact(int iSequence)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChange_forContact");
            DebugLog("<===========start phonebook list. (FindLocalChangesNormal)");
            checkAuthExpired();
            int iTotal = 0;
            int iCurrent = 0;
            try
            {
                // get phonebook list
                string uriContacts = string.Format(Link.CONTACTS, Consumer.AuthInfo.UserGuid);
                // view=sync with rev asks for the changes since that revision; rev 0 returns
                // everything.
                Hashtable tbDefaultParams = new Hashtable();
                tbDefaultParams.Add("view", "sync");
                tbDefaultParams.Add("rev", lastAction.RevisionNumber);
                // Rewrites the URI in place to carry the parameters; the authorization header is
                // computed from that final URI, so it must come after this call.
                this.yahooHttp.GetUriWithDefaultParams(uriContacts, ref uriContacts, ref tbDefaultParams);
                this.yahooHttp.setAuthorization_header = this.getAuthorizationHeader("GET", uriContacts);
                HttpWebResponse httpWebResponse = this.yahooHttp.GetRequest(uriContacts);
                XmlDocument xmldoc = yahooHttp.GetResponseToXML(httpWebResponse);
                YahooXml yahooXml = new YahooXml(xmldoc);
                if (yahooXml == null)
                    throw new Exception("error");
                // Any root other than contactsync is treated as a failed request.
                if (!yahooXml.IsRootName("contactsync"))
                    throw new Exception("error");
                XmlNodeList list;
                // The progress total counts contacts only in full mode; in incremental mode it
                // counts only categories when groups are supported.
                if (Convert.ToInt32(lastAction.RevisionNumber) == 0)
                {
                    list = yahooXml.GetSelectNodes("/contactsync/contacts");

                    if (list != null && list.Count > 0)
                    {
                        iTotal += list.Count;
                    }
                }
                // Categories are processed before contacts and share the same total and counter,
                // so one progress bar covers both.
                if (base.SupportGroup)
                {
                    // get group list
                    list = yahooXml.GetSelectNodes("/contactsync/categories");
                    if (list != null && list.Count > 0)
                    {
                        iTotal += list.Count;
                    }
                    FindLocalChange_forGroup(iSequence, iTotal, ref iCurrent, yahooXml);
                }

                List<string> lstUri = null;
                Dictionary<string, object> hashPhonebookList;
                if (Convert.ToInt32(lastAction.RevisionNumber) == 0)
                {
                    lstUri = null;

                    list = yahooXml.GetSelectNodes("/contactsync/contacts");
                    if (list != null && list.Count > 0)
                    {
                        DebugLog(string.Format("get contacts.result={0}", list.Count));
                        hashPhonebookList = getHashTable(SYNC_TABLES.Phonebook);
                        if (lstUri == null)
                        {
                            lstUri = new List<string>();
                        }
                        foreach (XmlNode node in list)
                        {
                            if (this.IsSyncCancel)
                            {
                                break;
                            }
                            // The uri attribute is the metadata key for this contact.
                            string uri = yahooXml.GetAttributeValue(node, ATTR_URI);
                            lstUri.Add(uri);
                            string strUpdated = yahooXml.GetAttributeValue(node, ATTR_UPDATED);
                            DateTime dtUpdated = DateTime.Parse(strUpdated);
                            bool nameChanged = false;

                            // New URIs are inserted with the name, first phone and first email
                            // keys that CheckDuplicate_forContact later matches on; known URIs are
                            // marked updated with the server's updated time, and nameChanged is
                            // passed as false.
                            if (!hashPhonebookList.ContainsKey(uri))
                            {
                                setInsertMeta(uri, GetKeyName(node), GetKeyPhoneNumber(node), GetKeyEmailAddress(node), dtUpdated);
                            }
                            else
                            {
                                setUpdateMeta(SYNC_TABLES.Phonebook, uri, dtUpdated, nameChanged);
                            }
                            // Progress is reported after each contact so the count rises by one
                            // per node.
                            iCurrent++;
                            callProgressEvent(iCurrent, iTotal, iSequence);
                        }
                    }
                    setDeleteMeta(SYNC_TABLES.Phonebook, lstUri);
                }
                else
                {
                    // Incremental mode: add nodes become inserts with their key values and update
                    // nodes become updates.
                    list = yahooXml.GetSelectNodes("contacts[op='add']");
                    if (list != null && list.Count > 0)
                    {
                        DebugLog(string.Format("get add contacts.ChildNodes={0}", list.Count));
                        foreach (XmlNode node in list)
                        {
                            string uri = yahooXml.GetAttributeValue(node, ATTR_URI);
                            string strUpdated = yahooXml.GetAttributeValue(node, ATTR_UPDATED);
                            DateTime dtUpdated = DateTime.Parse(strUpdated);
                            setInsertMeta(uri, GetKeyName(node), GetKeyPhoneNumber(node), GetKeyEmailAddress(node), dtUpdated);
                        }
                    }

                    list = yahooXml.GetSelectNodes("contacts[op='update']");
                    if (list != null && list.Count > 0)
                    {
                        DebugLog(string.Format("get update contacts.ChildNodes={0}", list.Count));
                        foreach (XmlNode node in list)
                        {
                            string uri = yahooXml.GetAttributeValue(node, ATTR_URI);
                            string strUpdated = yahooXml.GetAttributeValue(node, ATTR_UPDATED);
                            DateTime dtUpdated = DateTime.Parse(strUpdated);
                            bool nameChanged = false;
                            setUpdateMeta(SYNC_TABLES.Phonebook, uri, dtUpdated, nameChanged);
                        }
                    }

                    list = yahooXml.GetSelectNodes("contacts[op='remove']");
                    if (list != null && list.Count > 0)
                    {
                        DebugLog(string.Format("get remove contacts.ChildNodes={0}", list.Count));
                        foreach (XmlNode node in list)
                        {
                            // A remove entry carries the contact id as its last child; the URI is
                            // rebuilt from Link.CONTACT so it matches the Suid stored when the
                            // contact was added.
                            string id = node.LastChild.InnerText;
                            string uri = string.Format(Link.CONTACT, Consumer.AuthInfo.UserGuid, id);
                            setDeleteMeta(SYNC_TABLES.Phonebook, uri);
                        }
                    }
                }
                // Stored only after the whole feed was processed; when an exception is thrown the
                // old revision stays and the next run asks for the same changes again.
                lastAction.RevisionNumber = yahooXml.GetAttributeValue("yahoo:rev");
                DebugLog(string.Format("lastAction.RevisionNumber='{0}'", lastAction.RevisionNumber));
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());

                // "502" is tested first because it also contains "50"; the tests run over the full
                // exception text, stack trace included.
                if (ex.ToString().Contains("502"))
                {
                    this.ErrorReason = Error_Reason.NETWORKERROR;
                }
                else if (ex.ToString().Contains("50") || ex.ToString().Contains("202") || ex.ToString().Contains("Server internal error"))
                {
                    this.ErrorReason = Error_Reason.SERVERERROR;
                }
                else
                {
                    this.ErrorReason = Error_Reason.OTHERERROR;
                }
                // Rethrown as a plain Exception carrying the original text after ErrorReason is
                // set.
                throw new Exception(ex.ToString());
            }
            DebugLog("<===========end phonebook list.");
            // Sent when nothing was counted, which includes every incremental run without
            // categories.
            if (iTotal == 0)
                callProgressEvent(0, 0, 10+iSequence);
            SetLastProcessMethodInfo("End : FindLocalChange_forContact");
        }
        /// <summary>
        /// Rebuilds _groupList from the categories in the same contactsync reply and records group
        /// changes: new URIs are inserted, known URIs are updated only when the stored name
        /// differs, and URIs not seen are passed to setDeleteMeta. Any exception is replaced by the
        /// login-retry message.
        /// </summary>
        public override void FindLocalChange_forGroup(int iSequence, int iTotal, ref int iCurrent, object obj)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChange_forContact");
            YahooXml yahooXml = obj as YahooXml;

            // Find Delete Group
            List<string> lstUri = null;
            DebugLog("<===========start group list. (FindLocalChangesNormal_Group)");
            try
            {
                if (_groupList == null)
                {
                    _groupList = new Dictionary<string, PhoneBookGroupItem_Custom>();
                }
                else
                {
                    _groupList.Clear();
                }
                // get group list
                XmlNodeList list = yahooXml.GetSelectNodes("/contactsync/categories");
                if (list != null && list.Count > 0)
                {
                    DebugLog(string.Format("get categories.result={0}", list.Count));
                    Dictionary<string, object> hashGroupList = getHashTable(SYNC_TABLES.Group);
                    if (lstUri == null)
                    {
                        lstUri = new List<string>();
                    }
                    foreach (XmlNode node in list)
                    {
                        if (this.IsSyncCancel)
                        {
                            break;
                        }
                        // Fills the cache entry for this node; the lookup two lines down depends
                        // on it. If a URI appears twice, the second Add is refused and logged and
                        // the first entry is used.
                        this.XmlToGroupItem(yahooXml, node);
                        string uri = yahooXml.GetAttributeValue(node, ATTR_URI);
                        lstUri.Add(uri);
                        string name = _groupList[uri].GroupItem.GroupName;
                        string strUpdated = yahooXml.GetAttributeValue(node, ATTR_UPDATED);
                        DateTime dtUpdated = DateTime.Parse(strUpdated);

                        if (!hashGroupList.ContainsKey(uri))
                        {
                            setInsertMeta_Group(uri, name, dtUpdated);
                        }
                        else
                        {
                            // Group metadata keeps the name in Uri, so a rename is the only change
                            // detected for a known category.
                            if (((ItemGroupMetadata)hashGroupList[uri]).Uri != name)
                            {
                                setUpdateMeta(SYNC_TABLES.Group, uri, dtUpdated, true);
                            }
                        }
                        iCurrent++;
                        callProgressEvent(iCurrent, iTotal, iSequence);
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                throw new Exception(Locale.Resources.Res.MSG_WebSyncLoginConnectFailRetry);
            }
            // Outside the try but reached only on success, because the catch rethrows.
            setDeleteMeta(SYNC_TABLES.Group, lstUri);
            DebugLog("<===========end group list.");
            SetLastProcessMethodInfo("End : FindLocalChange_forContact");


        }
        /// <summary>
        /// For each Suid listed in lstFirstCustomSyncSuid that has metadata and still exists on the
        /// server, stamps a new change version from the current tick count and the server's
        /// modification time so the engine sends it again; the list is cleared afterwards so each
        /// Suid is handled once.
        /// </summary>
        private void FindLocalChangesManualMerge(int iSequence)
        {
            SetLastProcessMethodInfo("Begin : FindLocalChangesManualMerge");
            ulong newTick = this._tickCount;
            bool getinfo = false;
            ItemMetadata item = null;
            foreach (string suid in lstFirstCustomSyncSuid)
            {
                getinfo = metadataStore.TryGetItem(suid, out item);
                if (getinfo)
                {
                    // A network GET per Suid; entries whose contact is gone are skipped but still
                    // cleared from the list.
                    PhonebookItem phonebook = FindContact(suid);
                    if (phonebook != null)
                    {
                        item.ChangeVersion = new Microsoft.Synchronization.SyncVersion(0, newTick);
                        item.LastWriteTimeUtc = phonebook.LastModificationTime;
                        metadataStore.SetItemInfo(item);
                    }
                }
            }
            lstFirstCustomSyncSuid.Clear();
            SetLastProcessMethodInfo("End : FindLocalChangesManualMerge");
        }

        /// <summary>
        /// Sanitizes and shortens the group name, makes it unique among cached categories, writes
        /// it back into the caller's item, and leaves a category body with the escaped name in
        /// _xmlActionBody for InsertGroup.
        /// </summary>
        public override bool evvinorGroup2target(object obj1, object obj2)
        {
            PhoneBookGroupItem item = obj1 as PhoneBookGroupItem;
            if (item == null)
            {
                return false;
            }
            DebugLog(string.Format("evvinorGroup2target item.GroupName='{0}'", CheckNullString(item.GroupName)));

            // Example: "My Friends (2)" loses spaces and brackets to "MyFriends2", then
            // GetValidGroupName cuts it to at most 15 characters and adds a suffix if another
            // category already has that name.
            string convName = GetValideCategoryName(item.GroupName);
            item.GroupName = convName = GetValidGroupName(convName, item.RecordID);

            // SecurityElement.Escape replaces <, >, &, quote and apostrophe with entities so the
            // name cannot break the XML.
            _xmlActionBody = string.Format("<category><name>{0}</name></category>", System.Security.SecurityElement.Escape(convName));
            return true;
        }

        /// <summary>
        /// Turns a PhonebookItem into Yahoo field XML. With usingSync the fields are appended
        /// inside the caller's action element (for example contacts op=add with a refid), otherwise
        /// under a bare contact root; the result is left in _xmlActionBody. Sections are written in
        /// a fixed order and each DefaultElement call stops adding once 48 fields elements exist,
        /// so later sections such as custom fields are the first to be dropped.
        /// </summary>
        public override bool evvinorContact2target(object obj1, object obj2)
        {
            PhonebookItem item = obj1 as PhonebookItem;
            string xmlBody = obj2 as String;
            if (item == null)
            {
                return false;
            }
            DebugLog(string.Format("evvinorContact2target item.FirstName='{0}', item.LastName='{1}'", CheckNullString(item.FirstName), CheckNullString(item.LastName)));
            XmlDocument xmldoc = new XmlDocument();
            // xmlBody must be well-formed XML with a single root; LoadXml throws otherwise.
            if (usingSync)
                xmldoc.LoadXml(xmlBody);
            else
                xmldoc.LoadXml(XmlMarkup.HEADER_CONTACTS);
            if (xmldoc == null)
            {
                return false;
            }
            XmlElement xmlRootElement = xmldoc.DocumentElement;
            if (xmlRootElement == null)
            {
                return false;
            }
            _bcanAdd = false;

            #region check and make element category
            // Only groups that FindGroupItemByName resolves in the cache get an addTo entry with
            // the server category id.
            if (this.SupportGroup && item.Groups != null && item.Groups.Count > 0)
            {
                int iCount = 0;
                XmlNodeList nodeCategories = xmlRootElement.GetElementsByTagName(Fields.CATEGORIES);
                string sLog = string.Format("SupportGroup : '{0} {1}' - grouplist : ", CheckNullString(item.FirstName), CheckNullString(item.LastName));
                foreach (PhoneBookGroupItem groupItem in item.Groups)
                {
                    if (iCount > Validity.MaxGroupsPerContact)
                        break;
                    XmlElement nodeCategory = MakeElement(ref xmldoc, ref xmlRootElement, Fields.CATEGORIES);
                    if (nodeCategory == null)
                        break;
                    PhoneBookGroupItem groupFind = FindGroupItemByName(groupItem.GroupName);
                    if (groupFind != null)
                    {
                        MakeElement(ref xmldoc, ref nodeCategory, "op", "addTo");
                        MakeElement(ref xmldoc, ref nodeCategory, "id", groupFind.RecordID.ToString());
                        iCount++;
                        sLog += "'" + groupFind.GroupName + "', ";
                    }
                }
                DebugLog(sLog);
            }
            #endregion
            #region name
            // Name goes first so it is kept even when the field limit is reached later.
            ConvertNameEvvinorToYahoo(item, ref xmldoc);
            #endregion
            #region nickname
            if (!String.IsNullOrEmpty(item.NickName))
            {
                DefaultElement(ref xmldoc, Fields.NICKNAME, item.NickName);
                _bcanAdd = true;
            }
            #endregion
            #region checkAndMake phonenumber
            // Phones, and likewise URLs, addresses, messengers, emails and memos below, stop at
            // the first entry with an empty value, so entries after it are not written.
            foreach (TelNumbers telnumber in item.TelNum)
            {
                if (string.IsNullOrEmpty(telnumber.Value))
                    break;
                DefaultElement(ref xmldoc, Fields.PHONE, telnumber.Value, ConvertTelTypeEvvinorToYahoo(telnumber.Type));
                _bcanAdd = true;
            }
            #endregion
            #region checkAndMake URLs
            foreach (NormalData url in item.Url)
            {
                if (string.IsNullOrEmpty(url.Value))
                    break;
                // Every URL is sent with the PERSONAL flag; ParsingData reads every link back as
                // Home type.
                DefaultElement(ref xmldoc, Fields.LINK, url.Value, "PERSONAL");
                _bcanAdd = true;
            }
            #endregion
            #region checkAndMake address
            foreach (Addresses addr in item.Address)
            {
                // An address with every part empty ends the loop, as empty values do in the other
                // sections.
                if (string.IsNullOrEmpty(addr.AddrCountry)
                  && string.IsNullOrEmpty(addr.AddrRegion)
                  && string.IsNullOrEmpty(addr.AddrLocality)
                  && string.IsNullOrEmpty(addr.AddrStreet)
                  && string.IsNullOrEmpty(addr.AddrExt)
                  && string.IsNullOrEmpty(addr.AddrPobox)
                  && string.IsNullOrEmpty(addr.AddrPostalCode))
                    break;
                
                // A null value element means the 48-field limit was reached, so no more addresses
                // are added.
                XmlElement nodeAddr = DefaultElement(ref xmldoc, Fields.ADDRESS, null, ConvertAddressTypeEvvinorToYahoo(addr.Type));
                if (nodeAddr == null)
                    break;
                MakeElement(ref xmldoc, ref nodeAddr, Fields.Addresses.COUNTRY, addr.AddrCountry);
                MakeElement(ref xmldoc, ref nodeAddr, Fields.Addresses.STATE, addr.AddrRegion);
                MakeElement(ref xmldoc, ref nodeAddr, Fields.Addresses.CITY, addr.AddrLocality);
                // Street, PO box and extension are joined with spaces into one street element, for
                // example "Main St", "" and "Apt 2" give "Main St  Apt 2"; reading back puts the
                // whole text into AddrStreet.
                MakeElement(ref xmldoc, ref nodeAddr, Fields.Addresses.STREET, addr.AddrStreet + " " + addr.AddrPobox + " " + addr.AddrExt);
                MakeElement(ref xmldoc, ref nodeAddr, Fields.Addresses.POSTALCODE, addr.AddrPostalCode);
            }
            #endregion
            #region checkAndMake messengerids
            foreach (NormalData messenger in item.Messenger)
            {
                if (string.IsNullOrEmpty(messenger.Value))
                    break;
                // Yahoo accounts go out as yahooid. Custom types have "Custom(" or "custom(" and
                // ")" stripped from their label, and only the listed labels without '#' are sent
                // as otherid, so "custom(SKYPE)" becomes flag "SKYPE". Other types are mapped and
                // skipped when the mapping gives "0". Messenger fields do not set _bcanAdd.
                if (messenger.Type == CommonTypeElement.TYPE.Yahoo)
                {
                    DefaultElement(ref xmldoc, Fields.YAHOOID, messenger.Value);
                }
                else if (messenger.Type == CommonTypeElement.TYPE.Custom)
                {
                    string strFlag = new StringBuilder(messenger.TypeString).Replace("Custom(", null).Replace("custom(", null).Replace(")", null).ToString();
                    if (!strFlag.Contains("#") && (strFlag.Equals("AOL") || strFlag.Equals("IRC") || strFlag.Equals("ICQ") || strFlag.Equals("QQ") || strFlag.Equals("SKYPE") || strFlag.Equals("ALIWANGWANG") || strFlag.Equals("YJP")))
                    {
                        DefaultElement(ref xmldoc, Fields.OTHERID, messenger.Value, strFlag);
                    }
                }
                else
                {
                    string messengerType = ConvertMessengerTypeEvvinorToYahoo(messenger.Type);
                    if (messengerType != "0")
                    {
                        DefaultElement(ref xmldoc, Fields.OTHERID, messenger.Value, messengerType);
                    }
                }
            }

            #endregion
            #region checkAndMake date
            // Whether a date is written is decided by IsValidDateForYahoo; an unset DateTime,
            // whose year is 1, fails its lower bound and is left out.
            if (!string.IsNullOrEmpty(item.Birthday.ToString()))
            {
                if (IsValidDateForYahoo(item.Birthday))
                {
                    XmlElement xmlElement = DefaultElement(ref xmldoc, Fields.BIRTHDAY, null);
                    if (xmlElement != null)
                    {
                        MakeElement(ref xmldoc, ref xmlElement, Fields.yahooDate.DAY, item.Birthday.Day.ToString());
                        MakeElement(ref xmldoc, ref xmlElement, Fields.yahooDate.MONTH, item.Birthday.Month.ToString());
                        MakeElement(ref xmldoc, ref xmlElement, Fields.yahooDate.YEAR, item.Birthday.Year.ToString());
                    }
                }
            }
            if (!string.IsNullOrEmpty(item.Anniversary.ToString()))
            {
                if (IsValidDateForYahoo(item.Anniversary))
                {
                    XmlElement xmlElement = DefaultElement(ref xmldoc, Fields.ANNIVERSARY, null);
                    if (xmlElement != null)
                    {
                        MakeElement(ref xmldoc, ref xmlElement, Fields.yahooDate.DAY, item.Anniversary.Day.ToString());
                        MakeElement(ref xmldoc, ref xmlElement, Fields.yahooDate.MONTH, item.Anniversary.Month.ToString());
                        MakeElement(ref xmldoc, ref xmlElement, Fields.yahooDate.YEAR, item.Anniversary.Year.ToString());
                    }
                }
            }
            #endregion
            #region checkAndMake company
            // Only the first organization is written, with its name or, if that is empty, its
            // department.
            foreach (Organization company in item.CompanyList)
            {

                if (string.IsNullOrEmpty(company.Name)
                    && string.IsNullOrEmpty(company.Department))
                    break;

                DefaultElement(ref xmldoc, Fields.COMPANY, string.IsNullOrEmpty(company.Name) ? company.Department : company.Name);
                break;
            }
            // The job title is written separately from the company loop, even when no organization
            // exists.
            if (!string.IsNullOrEmpty(item.JobTitle))
            {
                DefaultElement(ref xmldoc, Fields.JOBTITLE, item.JobTitle);
            }
            #endregion
            #region checkAndMake email
            foreach (NormalData email in item.Email)
            {
                if (string.IsNullOrEmpty(email.Value))
                    break;
                if (email.Value.IndexOf("@") != -1 && email.Value == GetValideEmailName(email.Value))
                {
                    DefaultElement(ref xmldoc, Fields.EMAIL, email.Value);
                    _bcanAdd = true;
                }
            }
            #endregion
            #region checkAndMake memo   
            // Only the first memo is written, as one notes field.
            foreach (NormalData memo in item.MemoList)
            {
                if (string.IsNullOrEmpty(memo.Value))
                    break;
                DefaultElement(ref xmldoc, Fields.NOTES, memo.Value);
                break;
            }
            // Extra properties go out as custom fields titled from USERDEF; DefaultElementCustom
            // skips empty values.
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.ReadingFirstName, Fields.USERDEF[0]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.ReadingLastName, Fields.USERDEF[1]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.ReadingMiddleName, Fields.USERDEF[2]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.FilterName, Fields.USERDEF[3]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.GovermentID, Fields.USERDEF[4]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.Account, Fields.USERDEF[5]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.AsisstantNumber, Fields.USERDEF[6]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.BloodType, Fields.USERDEF[7]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.Spouse, Fields.USERDEF[8]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.Children, Fields.USERDEF[9]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.Manager, Fields.USERDEF[10]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.AssistantName, Fields.USERDEF[11]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.CustomerID, Fields.USERDEF[12]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.Hobby, Fields.USERDEF[13]);
            DefaultElementCustom(ref xmldoc, Fields.CUSTOM, item.MiddleName, Fields.USERDEF[14]);
            #endregion
            // Written even when the field limit is reached? No: DefaultElement returns null once
            // 48 fields exist, so a contact that is full but has no identifying field gets no
            // fallback nickname.
            if (!_bcanAdd)
            {
                DefaultElement(ref xmldoc, Fields.NICKNAME, "No name");
            }
            // The assignment to xmlBody stays inside this method; callers receive the XML only
            // through _xmlActionBody.
            _xmlActionBody = xmlBody = xmldoc.InnerXml.ToString();

            return true;
        }

        /// <summary>
        /// Cuts the name to 15 characters, then, while another cached category has the same name,
        /// replaces its last two characters (three once the counter reaches 10) with "_n". Example:
        /// "Family" clashing becomes "Fami_1"; if that clashes too it becomes "Fami_2", because the
        /// two-character suffix is what gets cut. Returns the input unchanged when the cache is not
        /// loaded.
        /// </summary>
        private string GetValidGroupName(string groupName, int recordID)
        {
            if (_groupList == null)
            {
                return groupName;
            }
            string oldName = groupName;
            if (oldName.Length > 15)
            {
                oldName = oldName.Substring(0, 15);
            }
            if (groupName != oldName)
            {
                DebugLog(string.Format("convertValideGroup - too long group name. so changed group name '{0}' to '{1}'.", groupName, oldName));
                groupName = oldName;
            }

            bool retry = true;
            int iRetry = 1;
            while (retry)
            {
                bool isEqualItem = false;
                foreach (KeyValuePair<string, PhoneBookGroupItem_Custom> pair in _groupList)
                {
                    // The category with the same positive record id is skipped, so renaming a
                    // group does not clash with its own current name.
                    if (pair.Value.GroupItem.RecordID <= 0 || recordID != pair.Value.GroupItem.RecordID)
                    {
                        if (pair.Value.GroupItem.GroupName == oldName)
                        {
                            oldName = oldName.Substring(0, oldName.Length - (iRetry < 10 ? 2 : 3));
                            oldName += string.Format("_{0}", iRetry++);
                            isEqualItem = true;
                            break;
                        }
                    }
                }
                if (!isEqualItem)
                {
                    retry = false;
                    break;
                }
            }
            if (groupName != oldName)
            {
                DebugLog(string.Format("convertValideGroup - have same group name. so changed group name '{0}' to '{1}'.", groupName, oldName));
            }
            return oldName;
        }
        /// <summary>
        /// Removes path, bracket, quote, separator and space characters from a category name; null
        /// or empty gives an empty string. Example: "Work/Team A" becomes "WorkTeamA".
        /// </summary>
        private string GetValideCategoryName(string original)
        {
            if (string.IsNullOrEmpty(original)) return String.Empty;
            string changed = original;

            changed = changed.Replace("/", "");
            changed = changed.Replace("@", "");
            changed = changed.Replace(":", "");
            changed = changed.Replace(";", "");
            changed = changed.Replace("{", "");
            changed = changed.Replace("}", "");
            changed = changed.Replace("(", "");
            changed = changed.Replace(")", "");
            changed = changed.Replace("<", "");
            changed = changed.Replace(">", "");
            changed = changed.Replace(" ", "");
            changed = changed.Replace(",", "");
            changed = changed.Replace("'", "");
            changed = changed.Replace("\"", "");

            if (original != changed)
            {
                DebugLog(string.Format("getValideCategoryName original.GroupName='{0}' => convert to '{1}'", original, changed));
            }
            return changed;
        }
        /// <summary>
        /// Used as a test by evvinorContact2target: an address is accepted only when removing these
        /// characters leaves it unchanged.
        /// </summary>
        private string GetValideEmailName(string original)
        {
            if (string.IsNullOrEmpty(original)) return String.Empty;
            string changed = original;

            changed = changed.Replace("!", "");
            changed = changed.Replace("#", "");
            changed = changed.Replace("$", "");
            changed = changed.Replace("%", "");
            changed = changed.Replace("^", "");
            changed = changed.Replace("&", "");
            changed = changed.Replace("(", "");
            changed = changed.Replace(")", "");
            changed = changed.Replace("<", "");
            changed = changed.Replace(">", "");
            changed = changed.Replace(",", "");
            changed = changed.Replace("*", "");
            changed = changed.Replace("|", "");
            changed = changed.Replace("~", "");
            changed = changed.Replace("+", "");
            changed = changed.Replace("=", "");

            if (original != changed)
            {
                DebugLog(string.Format("getValideEmailName original.EmailName='{0}' => convert to '{1}'", original, changed));
            }
            return changed;
        }
        /// <summary>
        /// Many-to-one map of device phone types to Yahoo phone flags; unlisted types go out as
        /// EXTERNAL, which reads back as OTHER. Example: IPHONE goes out as MOBILE and comes back
        /// as MOBILE.
        /// </summary>
        private string ConvertTelTypeEvvinorToYahoo(TelNumbers.TEL_TYPE type)
        {
            switch (type)
            {
                case TelNumbers.TEL_TYPE.CELL:
                case TelNumbers.TEL_TYPE.IPHONE:
                case TelNumbers.TEL_TYPE.MOBILE:
                    return "MOBILE";

                case TelNumbers.TEL_TYPE.HOME:
                case TelNumbers.TEL_TYPE.HOME_1:
                case TelNumbers.TEL_TYPE.HOME_2:
                case TelNumbers.TEL_TYPE.HOME_MOBILE:
                    return "HOME";

                case TelNumbers.TEL_TYPE.TELEPHONE:
                case TelNumbers.TEL_TYPE.WORK:
                case TelNumbers.TEL_TYPE.WORK_MOBILE:
                    return "WORK";

                case TelNumbers.TEL_TYPE.PAGER:
                case TelNumbers.TEL_TYPE.COMPANY_MAIN:
                    return "PAGER";

                case TelNumbers.TEL_TYPE.FAX:
                case TelNumbers.TEL_TYPE.FAX_HOME:
                case TelNumbers.TEL_TYPE.FAX_WORK:
                    return "FAX";

                default:
                    break;
            }
            return "EXTERNAL";
        }
        /// <summary>
        /// Home types map to HOME and everything else, including unlisted types, to WORK.
        /// </summary>
        private string ConvertAddressTypeEvvinorToYahoo(CommonTypeElement.TYPE type)
        {
            switch (type)
            {
                case CommonTypeElement.TYPE.Home:
                case CommonTypeElement.TYPE.HomeEmpty:
                    return "HOME";

                case CommonTypeElement.TYPE.Work:
                case CommonTypeElement.TYPE.WorkEmpty:
                    return "WORK";
                default:
                    break;
            }
            return "WORK";
        }
        /// <summary>
        /// Returns "0" when a type has no Yahoo flag, which evvinorContact2target treats as do not
        /// send. Aliwangwang goes out as "QQ", and ConvertMessengerTypeYahooToEvvinor maps "QQ"
        /// back to Aliwangwang.
        /// </summary>
        private string ConvertMessengerTypeEvvinorToYahoo(CommonTypeElement.TYPE type)
        {
            switch (type)
            {
                case CommonTypeElement.TYPE.Googletalk:
                    return "GOOGLE";
                case CommonTypeElement.TYPE.Icq:
                    return "ICQ";
                case CommonTypeElement.TYPE.Jabber:
                    return "JABBER";
                case CommonTypeElement.TYPE.MsnIm:
                    return "MSN";
                case CommonTypeElement.TYPE.Aliwangwang:
                    return "QQ";
                case CommonTypeElement.TYPE.Skype:
                    return "SKYPE";
                case CommonTypeElement.TYPE.Yahoo:
                    return "YAHOOPHONE";
                default:
                    break;
            }
            return "0";
        }

        /// <summary>
        /// Writes one structured name field when any of the five name parts is set; all seven child
        /// elements are written, null parts and the two sound elements as empty elements.
        /// </summary>
        private void ConvertNameEvvinorToYahoo(PhonebookItem item, ref XmlDocument xmldoc)
        {
            if (!string.IsNullOrEmpty(item.FirstName)
                || !string.IsNullOrEmpty(item.MiddleName)
                || !string.IsNullOrEmpty(item.LastName)
                || !string.IsNullOrEmpty(item.TitleName)
                || !string.IsNullOrEmpty(item.SuffixName))
            {
                // A null value makes DefaultElement create an empty value element to hold the
                // children; null from it means the field limit was reached and no name is written.
                XmlElement nameElement = DefaultElement(ref xmldoc, Fields.NAME, null);
                if (nameElement == null) return;
                MakeElement(ref xmldoc, ref nameElement, Fields.Names.GIVEN, item.FirstName);
                MakeElement(ref xmldoc, ref nameElement, Fields.Names.MIDDLE, item.MiddleName);
                MakeElement(ref xmldoc, ref nameElement, Fields.Names.FAMILY, item.LastName);
                MakeElement(ref xmldoc, ref nameElement, Fields.Names.PREFIX, item.TitleName);
                MakeElement(ref xmldoc, ref nameElement, Fields.Names.SUFFIX, item.SuffixName);
                MakeElement(ref xmldoc, ref nameElement, Fields.Names.GIVENSOUND, string.Empty);
                MakeElement(ref xmldoc, ref nameElement, Fields.Names.FAMILYSOUND, string.Empty);
                _bcanAdd = true;
            }
        }

        /// <summary>
        /// Dates outside years 1902 to 2037 are not sent; ConvertDateYahooToEvvinor applies the
        /// same range when reading.
        /// </summary>
        private bool IsValidDateForYahoo(DateTime dt)
        {
            if (1 <= dt.Day && dt.Day <= 31 && 1 <= dt.Month && dt.Month <= 12 && 1902 <= dt.Year && dt.Year <= 2037)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Plain create-and-append with no size checks, used for containers such as fields and
        /// categories.
        /// </summary>
        private XmlElement MakeElement(ref XmlDocument xmldoc, ref XmlElement xmlParent, string elementName)
        {
            XmlElement xmlTemp = xmldoc.CreateElement(elementName);
            xmlParent.AppendChild(xmlTemp);
            return xmlTemp;
        }
        /// <summary>
        /// Truncates to the first 4095 UTF-8 bytes; a cut inside a multi-byte character decodes to
        /// a replacement character. Example: 5000 ASCII characters give the first 4095.
        /// </summary>
        private string CheckTextValueLength(string textvalue)
        {
            if (string.IsNullOrEmpty(textvalue))
                return string.Empty;
            UTF8Encoding enc = new UTF8Encoding();
            byte[] bytes = enc.GetBytes(textvalue);
            if (bytes != null && bytes.Length > Validity.MaxTextValue)
            {
                string ret = enc.GetString(bytes, 0, Validity.MaxTextValue);
                return ret;
            }
            return textvalue;
        }
        /// <summary>
        /// Appends the new element only when the parent's inner XML plus the new element's content
        /// stays under 4095 UTF-8 bytes, and returns false without appending otherwise. When both
        /// are empty it returns true without appending, and MakeElement appends afterwards; when it
        /// has appended, MakeElement's second AppendChild just moves the same node to the end.
        /// </summary>
        private bool CheckXmlValueLength(XmlElement originalele, XmlElement addele)
        {
            string strOriginal = originalele.InnerXml.ToString();
            string strXMLvalue = addele.InnerXml.ToString();
            if (string.IsNullOrEmpty(strOriginal) && string.IsNullOrEmpty(strXMLvalue))
                return true;
            UTF8Encoding enc = new UTF8Encoding();
            byte[] bytes = enc.GetBytes(strOriginal + strXMLvalue);
            if (bytes != null && bytes.Length >= Validity.MaxXmlValue)
            {
                return false;
            }
            originalele.AppendChild(addele);
            return true;
        }

        /// <summary>
        /// Creates a child element with a value. Protocol elements op, id, type and flags are
        /// copied as is; other values are cut by CheckTextValueLength and postal codes further to
        /// 90 characters. Children of a value element must also pass CheckXmlValueLength, and null
        /// is returned when they do not.
        /// </summary>
        private XmlElement MakeElement(ref XmlDocument xmldoc, ref XmlElement xmlParent, string elementName, string elementValue)
        {
            XmlElement xmlTemp = xmldoc.CreateElement(elementName);
            if (elementValue != null)
            {
                //"op","id","type","flags" 에는 textvalue check 를 하지 않습니다.
                if (elementName == "op" || elementName == "id" || elementName == "type" || elementName == "flags")
                {
                    xmlTemp.InnerText = elementValue;
                }
                else
                {
                    xmlTemp.InnerText = CheckTextValueLength(elementValue);

                    if (elementName == Fields.Addresses.POSTALCODE && xmlTemp.InnerText.Length > 90)
                    {
                        xmlTemp.InnerText = xmlTemp.InnerText.Substring(0, 90);
                    }
                }
            }

            // Only sub-elements of structured values (name, address, date) face the combined-size
            // limit; value elements directly under fields do not.
            if (xmlParent.Name == "value" && !CheckXmlValueLength(xmlParent, xmlTemp))
            {
                string log = elementValue;
                if (string.IsNullOrEmpty(log))
                {
                    // An empty value that is refused returns null without logging.
                    return null;
                }
                if (log.Length > 50)
                {
                    log = log.Substring(0, 47) + "...";
                }
                DebugLog(string.Format("makeElement elementName='{0}', length={1}, elementValue='{2}' except this data. because of too large for each contact.", elementName, elementValue.Length, log));
                return null;
            }
            xmlParent.AppendChild(xmlTemp);
            return xmlTemp;
        }
        /// <summary>
        /// Counts every fields element in the document; 48 or more means no further field may be
        /// added.
        /// </summary>
        private bool IsFullFields(XmlDocument xmldoc)
        {
            XmlElement xmlRootElement = xmldoc.DocumentElement;
            XmlNodeList nodeCategories = xmlRootElement.GetElementsByTagName("fields");
            if (nodeCategories.Count >= Validity.MaxFieldPerContact)
                return true;
            return false;
        }

        /// <summary>
        /// Appends one fields element with an op=add child in sync mode, the type and the value,
        /// and returns the value element so callers can add structured children; null when the
        /// document is already full.
        /// </summary>
        private XmlElement DefaultElement(ref XmlDocument xmldoc, string typeData, string valueData)
        {
            if (IsFullFields(xmldoc))
                return null;
            XmlElement xmlRootElement = xmldoc.DocumentElement;
            XmlElement fieldsElement = MakeElement(ref xmldoc, ref xmlRootElement, "fields");
            if(usingSync) MakeElement(ref xmldoc, ref fieldsElement, "op", "add");
            MakeElement(ref xmldoc, ref fieldsElement, "type", typeData);
            XmlElement valueElement = MakeElement(ref xmldoc, ref fieldsElement, "value", valueData);
            return valueElement;
        }
        /// <summary>
        /// Same as the three-argument form but adds a flags element carrying the subtype, such as
        /// MOBILE for a phone.
        /// </summary>
        private XmlElement DefaultElement(ref XmlDocument xmldoc, string typeData, string valueData, string flagsData)
        {
            if (IsFullFields(xmldoc))
                return null;
            XmlElement xmlRootElement = xmldoc.DocumentElement;
            XmlElement fieldsElement = MakeElement(ref xmldoc, ref xmlRootElement, "fields");
            if(usingSync) MakeElement(ref xmldoc, ref fieldsElement, "op", "add");
            MakeElement(ref xmldoc, ref fieldsElement, "type", typeData);
            XmlElement valueElement = MakeElement(ref xmldoc, ref fieldsElement, "value", valueData);
            MakeElement(ref xmldoc, ref fieldsElement, "flags", flagsData);
            return valueElement;
        }
        /// <summary>
        /// Custom field variant that carries a title instead of flags and returns null for empty
        /// values as well as for a full document.
        /// </summary>
        private XmlElement DefaultElementCustom(ref XmlDocument xmldoc, string typeData, string valueData, string titleData)
        {
            if (string.IsNullOrEmpty(valueData))
                return null;
            if (IsFullFields(xmldoc))
                return null;
            XmlElement xmlRootElement = xmldoc.DocumentElement;
            XmlElement fieldsElement = MakeElement(ref xmldoc, ref xmlRootElement, "fields");
            if(usingSync) MakeElement(ref xmldoc, ref fieldsElement, "op", "add");
            MakeElement(ref xmldoc, ref fieldsElement, "type", typeData);
            XmlElement valueElement = MakeElement(ref xmldoc, ref fieldsElement, "value", valueData);
            MakeElement(ref xmldoc, ref fieldsElement, "title", titleData);
            return valueElement;
        }
        /// <summary>
        /// Given the server's current copy of a contact, appends remove operations to xmldata so
        /// the following update replaces all fields. A contact that has a yahooid field keeps it:
        /// only its other fields are removed, and this branch returns before the category handling.
        /// Otherwise every field id is removed and, with group support, memberships in categories
        /// the item no longer lists get removeFrom. Returns true on every path; exceptions are
        /// logged and what was appended so far is kept.
        /// </summary>
        private bool RemoveAllFields(YahooXml xmldoc, PhonebookItem item, ref string xmldata)
        {
            string fieldsRemove="<fields><op>remove</op><id>{0}</id></fields>";

            try
            {
                // A plain text search on the serialized XML for that exact type element.
                if (xmldoc.OuterXml.IndexOf("<type>yahooid</type>") >= 0)
                {
                    XmlNodeList listNodeYm = xmldoc.GetSelectNodes("fields[type!='yahooid']");
                    // A yahooid contact with no other fields needs no removals.
                    if (listNodeYm != null && listNodeYm.Count == 0)
                    {
                        return true;
                    }
                    foreach (XmlNode node in listNodeYm)
                    {
                        string strId = "";
                        foreach (XmlNode nodeChild in node)
                        {
                            if (nodeChild.Name == "id")
                            {
                                strId = nodeChild.InnerText;
                                break;
                            }
                        }
                        if (!string.IsNullOrEmpty(strId))
                        {
                            xmldata += string.Format(fieldsRemove, strId);
                        }
                    }
                    return true;
                }

                XmlNodeList nodes = xmldoc.GetSelectNodes("/contact/fields/id");
                if (nodes != null && nodes.Count > 0)
                {
                    foreach (XmlNode node in nodes)
                    {
                        string strId = node.InnerText;
                        xmldata += string.Format(fieldsRemove, strId);
                    }
                }
                if (this.SupportGroup)
                {
                    XmlNodeList nodesCategory = xmldoc.GetSelectNodes("/contact/categories");
                    if (nodesCategory != null && nodesCategory.Count > 0)
                    {
                        foreach (XmlNode node in nodesCategory)
                        {
                            string strId = "";
                            string strName = "";
                            foreach (XmlNode nodeChild in node.ChildNodes)
                            {
                                if (nodeChild.Name == "id")
                                {
                                    strId = nodeChild.InnerText;
                                }
                                else if (nodeChild.Name == "name")
                                {
                                    strName = nodeChild.InnerText;
                                }
                            }
                            // Only categories with both id and name are checked; a membership is
                            // kept when the item lists a group with the same record id.
                            if (!string.IsNullOrEmpty(strId) && !string.IsNullOrEmpty(strName))
                            {
                                bool bFind = false;
                                if (item != null && item.Groups != null)
                                {
                                    foreach (PhoneBookGroupItem groupItem in item.Groups)
                                    {
                                        if (groupItem.RecordID.ToString() == strId)
                                        {
                                            bFind = true;
                                            break;
                                        }
                                    }
                                }
                                if (!bFind)
                                {
                                    string categoryNode = "<categories><op>removeFrom</op><id>{0}</id></categories>";
                                    xmldata += string.Format(categoryNode, strId);
                                }
                            }
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
            return true;
        }

        /// <summary>
        /// Builds a PhoneBookGroupItem from a category or categories node, reading the numeric id
        /// and the name; any other node gives null.
        /// </summary>
        public override PhoneBookGroupItem targetGroup2kies(object obj)
        {
            XmlNode node = obj as XmlNode;
            if (node == null)
            {
                return null;
            }
            if (node.Name != Fields.CATEGORY && node.Name != Fields.CATEGORIES)
            {
                return null;
            }

            PhoneBookGroupItem item = new PhoneBookGroupItem();
            foreach (XmlNode nodeChild in node.ChildNodes)
            {
                switch (nodeChild.Name)
                {
                    case "id":
                        item.RecordID = Convert.ToInt32(nodeChild.InnerText);
                        break;
                    case "name":
                        // The name is decoded with CheckXmlSymbol and used for both the stored and
                        // the displayed name.
                        item.GroupName = item.DisplayGroupName = this.CheckXmlSymbol(nodeChild.InnerText);
                        break;
                }
            }
            return item;
        }
        /// <summary>
        /// Parses one contact node into a PhonebookItem: id children set RecordID, fields children
        /// are reduced to type, value and flags or title and handed to ParsingData, category
        /// children resolve groups when supported, and the node's updated time becomes
        /// LastModificationTime. Lists are then trimmed and the profile adapts the item to the
        /// device. Exceptions are logged and rethrown.
        /// </summary>
        public override PhonebookItem targetContact2kies(object obj)
        {
            XmlNode node = obj as XmlNode;
            PhonebookItem item = new PhonebookItem();
            try
            {
                if (node == null)
                {
                    return null;
                }
                if (node.Name != Fields.CONTACT && node.Name != Fields.CONTACTS)
                {
                    return null;
                }
                DebugLog(string.Format("targetContact2kies item.Name='{0}'", GetKeyName(node)));

                string strTime = null;
                foreach (XmlNode nodefield in node.ChildNodes)
                {
                    if (nodefield.Name == "id")
                    {
                        item.RecordID = Convert.ToInt32(nodefield.InnerText);
                        continue;
                    }
                    if (nodefield.Name == "fields")
                    {
                        string strType = "";
                        string strValue = "";
                        string strFlags = "";
                        foreach (XmlNode nodeChild in nodefield.ChildNodes)
                        {
                            if (nodeChild.Name == "id" || nodeChild.Name == "editedBy")
                            {
                                continue;
                            }
                            if (nodeChild.Name == "type")
                            {
                                strType = nodeChild.InnerText;
                            }
                            else if (nodeChild.Name == "value")
                            {
                                // A value with more than one child is kept as its XML, wrapped
                                // again in value tags, so ParsingData can reparse names, addresses
                                // and dates; a single child is taken as text.
                                if (nodeChild.ChildNodes.Count > 1)
                                {
                                    strValue = "<value>" + nodeChild.InnerXml.ToString() + "</value>";
                                }
                                else
                                {
                                    strValue = nodeChild.InnerText;
                                }
                            }
                            else if (nodeChild.Name == "flags" || nodeChild.Name == "title")
                            {
                                // Flags and title share one slot, so a custom field's title
                                // reaches ParsingData as its flags argument.
                                strFlags = nodeChild.InnerText;
                            }
                        }
                        // Entities are decoded here; for structured values ParsingData re-encodes
                        // them with ReplaceXmlSymbol before loading the XML again.
                        strValue = this.CheckXmlSymbol(strValue);
                        strFlags = this.CheckXmlSymbol(strFlags);
                        ParsingData(item, strType, strValue, strFlags);
                        continue;
                    }
                    if (nodefield.Name == Fields.CATEGORIES && this.SupportGroup)
                    {
                        string strUri = nodefield.Attributes[ATTR_URI].Value;
                        // Removing "contact/{id}/" from the category's uri attribute turns the
                        // contact-scoped category URI into a form that FindGroupItem can look up
                        // in _groupList.
                        strUri = strUri.Replace(string.Format("contact/{0}/", item.RecordID), "");
                        string sLog = string.Format("SupportGroup : '{0}' - grouplist : ", GetKeyName(node));
                        foreach (XmlNode nodeChild in nodefield.ChildNodes)
                        {
                            if (nodeChild.Name == "name")
                            {
                                if (item.Groups == null)
                                {
                                    item.Groups = new List<PhoneBookGroupItem>();
                                }
                                PhoneBookGroupItem groupItem = FindGroupItem(strUri);
                                if (groupItem != null)
                                {
                                    item.Groups.Add(groupItem);
                                    sLog += "'" + groupItem.GroupName + "', ";
                                }
                            }
                        }
                        DebugLog(sLog);
                        continue;
                    }
                    // The updated time is read once, at the first child that none of the branches
                    // above consumed; a contact with only id, fields and categories children keeps
                    // the default time.
                    if (string.IsNullOrEmpty(strTime))
                    {
                        strTime = node.Attributes[ATTR_UPDATED].Value;
                        DateTime dt = DateTime.Parse(strTime);
                        item.LastModificationTime = dt;
                    }
                }
                item.RemoveExcessTelNumbers();
                item.RemoveExcessUrls();
                item.RemoveExcessAddresses();
                item.RemoveExcessMessengers();
                item.RemoveExcessCompanies();
                item.RemoveExcessEmails();
                // Profile conversion comes last so it works on the already trimmed lists.
                if (this._pbProfile != null)
                {
                    item = this._pbProfile.ConvertValidTargetItem(item);
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                throw ex;
            }
            return item;
        }
        /// <summary>
        /// Inverse of ConvertTelTypeEvvinorToYahoo for the five named flags; EXTERNAL and any
        /// unknown flag give OTHER.
        /// </summary>
        protected TelNumbers.TEL_TYPE ConvertTelTypeYahooToEvvinor(string type)
        {
            if (type == "MOBILE")
                return TelNumbers.TEL_TYPE.MOBILE;
            else if (type == "HOME")
                return TelNumbers.TEL_TYPE.HOME;
            else if (type == "WORK")
                return TelNumbers.TEL_TYPE.WORK;
            else if (type == "PAGER")
                return TelNumbers.TEL_TYPE.PAGER;
            else if (type == "FAX")
                return TelNumbers.TEL_TYPE.FAX;
            else if (type == "EXTERNAL")
                return TelNumbers.TEL_TYPE.OTHER;
            else
                return TelNumbers.TEL_TYPE.OTHER;
        }
        /// <summary>
        /// Maps Yahoo messenger and link flags to device types; flags without a device type give
        /// Other, which ParsingData turns into a Custom entry. Example: "AOL" gives Other, is
        /// stored as custom(AOL), and evvinorContact2target sends it back as an otherid flagged
        /// "AOL".
        /// </summary>
        protected CommonTypeElement.TYPE ConvertMessengerTypeYahooToEvvinor(string type)
        {
            if (type == "MSN")
                return CommonTypeElement.TYPE.MsnIm;
            else if (type == "AOL")
                return CommonTypeElement.TYPE.Other;
            else if (type == "GOOGLE")
                return CommonTypeElement.TYPE.Googletalk;
            else if (type == "ICQ")
                return CommonTypeElement.TYPE.Icq;
            else if (type == "IRC")
                return CommonTypeElement.TYPE.Other;
            else if (type == "QQ")
                return CommonTypeElement.TYPE.Aliwangwang;
            else if (type == "SKYPE")
                return CommonTypeElement.TYPE.Skype;
            else if (type == "ALIWANGWANG")
                return CommonTypeElement.TYPE.Other;
            else if (type == "JABBER")
                return CommonTypeElement.TYPE.Jabber;
            else if (type == "LCS")
                return CommonTypeElement.TYPE.Other;
            else if (type == "IBM")
                return CommonTypeElement.TYPE.Other;
            else if (type == "BLOG")
                return CommonTypeElement.TYPE.Home;
            else if (type == "DOTMAC")
                return CommonTypeElement.TYPE.Other;
            else if (type == "EXTERNAL")
                return CommonTypeElement.TYPE.Work;
            else if (type == "FAX")
                return CommonTypeElement.TYPE.Work;
            else if (type == "MOBILE")
                return CommonTypeElement.TYPE.Mobile;
            else if (type == "PAGER")
                return CommonTypeElement.TYPE.Home;
            else if (type == "PERSONAL")
                return CommonTypeElement.TYPE.Home;
            else if (type == "PHOTO")
                return CommonTypeElement.TYPE.Other;
            else if (type == "WORK")
                return CommonTypeElement.TYPE.WorkEmpty;
            else if (type == "YAHOOPHONE")
                return CommonTypeElement.TYPE.Yahoo;
            else if (type == "Y360")
                return CommonTypeElement.TYPE.Other;
            return CommonTypeElement.TYPE.Other;
        }
        /// <summary>
        /// HOME and WORK map directly; any other flag gives Other.
        /// </summary>
        protected CommonTypeElement.TYPE ConvertAddressTypeYahooToEvvinor(string type)
        {
            if (type == "HOME")
                return CommonTypeElement.TYPE.Home;
            else if (type == "WORK")
                return CommonTypeElement.TYPE.Work;
            return CommonTypeElement.TYPE.Other;
        }
        /// <summary>
        /// Builds a date from day, month and year children; missing, zero or out-of-range parts
        /// give the sentinel 1900-01-01, which ParsingData treats as no date. Example: day 5, month
        /// 7, year 1990 gives 1990-07-05; year 1899 gives the sentinel.
        /// </summary>
        protected DateTime ConvertDateYahooToEvvinor(XmlNodeList nods)
        {
            DateTime dt = new DateTime(1900, 1, 1);
            int iDay = 0;
            int iMonth = 0;
            int iYear = 0;
            string strValue;
            foreach (XmlNode nodeChild in nods)
            {
                strValue = CheckXmlSymbol(nodeChild.InnerText);
                if (nodeChild.Name == Fields.yahooDate.DAY)
                {
                    iDay = Convert.ToInt32(strValue);
                }
                else if (nodeChild.Name == Fields.yahooDate.MONTH)
                {
                    iMonth = Convert.ToInt32(strValue);
                }
                else if (nodeChild.Name == Fields.yahooDate.YEAR)
                {
                    iYear = Convert.ToInt32(strValue);
                }
            }
            if (1 <= iDay && iDay <= 31 && 1 <= iMonth && iMonth <= 12 && 1902 <= iYear && iYear <= 2037)
            {
                dt = new DateTime(iYear, iMonth, iDay);
            }
            return dt;
        }
        /// <summary>
        /// Copies non-empty name parts into the item; the two sound elements are not read.
        /// </summary>
        protected void ConvertNameYahooToEvvinor(XmlNodeList nods, PhonebookItem item)
        {
            string strValue;
            foreach (XmlNode nodeChild in nods)
            {
                strValue = CheckXmlSymbol(nodeChild.InnerText);
                if (string.IsNullOrEmpty(strValue)) continue;
                if (nodeChild.Name == Fields.Names.GIVEN)
                {
                    item.FirstName = strValue;
                }
                else if (nodeChild.Name == Fields.Names.MIDDLE)
                {
                    item.MiddleName = strValue;
                }
                else if (nodeChild.Name == Fields.Names.FAMILY)
                {
                    item.LastName = strValue;
                }
                else if (nodeChild.Name == Fields.Names.PREFIX)
                {
                    item.TitleName = strValue;
                }
                else if (nodeChild.Name == Fields.Names.SUFFIX)
                {
                    item.SuffixName = strValue;
                }
            }
        }
        /// <summary>
        /// Fills the given address from the structured value and appends it to the item; the street
        /// text, which may hold street, PO box and extension joined on the way out, all goes to
        /// AddrStreet.
        /// </summary>
        protected void ConvertAddressYahooToEvvinor(XmlNodeList nods, PhonebookItem item, Addresses address)
        {
            string strValue;
            foreach (XmlNode nodeChild in nods)
            {
                strValue = CheckXmlSymbol(nodeChild.InnerText);
                if (nodeChild.Name == Fields.Addresses.COUNTRY)
                {
                    address.AddrCountry = strValue;
                }
                else if (nodeChild.Name == Fields.Addresses.STATE)
                {
                    address.AddrRegion = strValue;
                }
                else if (nodeChild.Name == Fields.Addresses.CITY)
                {
                    address.AddrLocality = strValue;
                }
                else if (nodeChild.Name == Fields.Addresses.STREET)
                {
                    address.AddrStreet = strValue;
                }
                else if (nodeChild.Name == Fields.Addresses.POSTALCODE)
                {
                    address.AddrPostalCode = strValue;
                }
            }
            item.Address.Add(address);
        }

        /// <summary>
        /// Computes the metadata key name used for duplicate matching: family and given names
        /// combined by SyncHelper.MakeMataDataName with the profile, or the decoded nickname when
        /// that yields nothing, or an empty string. Middle names are ignored.
        /// </summary>
        private string GetKeyName(XmlNode node)
        {
            if (node == null)
                return string.Empty;
            YahooXml xml = new YahooXml(node.OuterXml);
            if (xml == null)
                return string.Empty;
            XmlNode attrNode = xml.GetSelectSingleNode(string.Format("fields[type='{0}']", Fields.NAME));
            if (attrNode != null && attrNode.Name == "fields")
            {
                string strfirst = "";
                string strlast = "";
                foreach (XmlNode fieldChild in attrNode)
                {
                    if (fieldChild.Name == "value")
                    {
                        foreach (XmlNode nodeChild in fieldChild.ChildNodes)
                        {
                            string strTemp = CheckXmlSymbol(nodeChild.InnerText);
                            if (nodeChild.Name == Fields.Names.GIVEN)
                            {
                                strfirst = strTemp;
                            }
                            else if (nodeChild.Name == Fields.Names.MIDDLE)
                            {
                            }
                            else if (nodeChild.Name == Fields.Names.FAMILY)
                            {
                                strlast = strTemp;
                            }
                        }
                        // Only the first value element of the name field is read.
                        break;
                    }
                    if (!string.IsNullOrEmpty(strfirst))
                        break;
                }
                string keyName = SyncHelper.MakeMataDataName(strlast, strfirst, _pbProfile);
                if (keyName.Length > 0)
                    return keyName;
            }
            attrNode = xml.GetSelectSingleNode(string.Format("fields[type='{0}']", Fields.NICKNAME));
            if (attrNode != null && attrNode.Name == "fields")
            {
                foreach (XmlNode nodeChild in attrNode)
                {
                    if (nodeChild.Name == "value")
                    {
                        string strValue = nodeChild.InnerText;
                        if (strValue.Length <= 0)
                            break;
                        return CheckXmlSymbol(strValue);
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the first non-empty phone value as raw text, without CheckXmlSymbol decoding;
        /// empty when the contact has no phone.
        /// </summary>
        private string GetKeyPhoneNumber(XmlNode node)
        {
            if (node == null)
                return string.Empty;
            YahooXml xml = new YahooXml(node.OuterXml);
            if (xml == null)
                return string.Empty;
            XmlNodeList attrNodes = xml.GetSelectNodes(string.Format("fields[type='{0}']", Fields.PHONE));
            if (attrNodes == null)
                return string.Empty;

            foreach (XmlNode attrNode in attrNodes)
            {
                if (attrNode.Name == "fields")
                {
                    foreach (XmlNode fieldChild in attrNode)
                    {
                        if (fieldChild.Name == "value")
                        {
                            string strValue = fieldChild.InnerText;
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                return strValue;
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the first non-empty email value, decoded with CheckXmlSymbol; empty when there
        /// is none.
        /// </summary>
        private string GetKeyEmailAddress(XmlNode node)
        {
            if (node == null)
                return string.Empty;
            YahooXml xml = new YahooXml(node.OuterXml);
            if (xml == null)
                return string.Empty;
            XmlNodeList attrNodes = xml.GetSelectNodes(string.Format("fields[type='{0}']", Fields.EMAIL));
            if (attrNodes == null)
                return string.Empty;

            foreach (XmlNode attrNode in attrNodes)
            {
                if (attrNode.Name == "fields")
                {
                    foreach (XmlNode fieldChild in attrNode)
                    {
                        if (fieldChild.Name == "value" && !string.IsNullOrEmpty(fieldChild.InnerText))
                        {
                            return CheckXmlSymbol(fieldChild.InnerText);
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Turns null into an empty string for log messages.
        /// </summary>
        protected string CheckNullString(string value)
        {
            if(String.IsNullOrEmpty(value))
            {
                return "";
            }
            return value;
        }

        /// <summary>
        /// Decodes a fixed set of entities to characters; entities outside the set, such as
        /// &amp;quot;, stay as they are. Null or empty input gives an empty string.
        /// </summary>
        protected string CheckXmlSymbol(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return "";
            }
            string oldValue = value;

            value = value.Replace("&amp;", "&");
            value = value.Replace("&lt;", "<");
            value = value.Replace("&gt;", ">");
            value = value.Replace("&#39;", "'");
            value = value.Replace("&#91;", "[");
            value = value.Replace("&#92;", @"\");
            value = value.Replace("&#93;", "]");
            value = value.Replace("&#94;", "^");
            value = value.Replace("&#95;", "_");
            value = value.Replace("&#123;", "{");
            value = value.Replace("&#124;", "|");
            value = value.Replace("&#125;", "}");
            value = value.Replace("&#126;", "~");

            if (oldValue != value)
            {
                DebugLog(string.Format("checkXmlSymbol original-'{0}' -> '{1}'", oldValue, value));
            }
            return value;
        }
        /// <summary>
        /// Re-encodes the characters CheckXmlSymbol decodes, except &lt; and &gt;, so a structured
        /// value stays loadable as XML. Example:
        /// "&lt;value&gt;&lt;street&gt;A&amp;B&lt;/street&gt;&lt;/value&gt;" becomes
        /// "&lt;value&gt;&lt;street&gt;A&amp;amp;B&lt;/street&gt;&lt;/value&gt;". The ampersand is
        /// replaced first so the entities added afterwards are not escaped again.
        /// </summary>
        protected string ReplaceXmlSymbol(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            value = value.Replace("&", "&amp;");
            value = value.Replace("'", "&#39;");
            value = value.Replace("[", "&#91;");
            value = value.Replace(@"\", "&#92;");
            value = value.Replace("]", "&#93;");
            value = value.Replace("^", "&#94;");
            value = value.Replace("_", "&#95;");
            value = value.Replace("{", "&#123;");
            value = value.Replace("|", "&#124;");
            value = value.Replace("}", "&#125;");
            value = value.Replace("~", "&#126;");


            return value;
        }

        /// <summary>
        /// Remove dashes and spaces from a telephone number
        /// </summary>
        /// <param name="sTelNumber">A telephone number</param>
        /// <returns>Changed telephone number string which removed dashes</returns>
        protected string NomalizeTelephoneNumber(string sTelNumber)
        {
            // sTelNumber must not be null; Replace is called on it directly.
            string strTelNumber = string.Empty;
            strTelNumber = sTelNumber.Replace("-", "");
            strTelNumber = strTelNumber.Replace(" ", "");

            return strTelNumber;
        }
        /// <summary>
        /// Parses a structured value string and returns its root only when that root is a value
        /// element, otherwise null; parse errors are logged and rethrown.
        /// </summary>
        private XmlElement MakeXmlElement(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(value);
                XmlElement xmlRootElement = xmldoc.DocumentElement;
                if (xmlRootElement.Name == "value")
                {
                    return xmlRootElement;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                throw ex;
            }
            return null;
        }
        /// <summary>
        /// Stores one Yahoo field into the item according to its type, compared case-insensitively.
        /// Empty type or value is ignored. List fields stop growing at 14 phones or 10 URLs,
        /// addresses, messengers and emails; notes have no limit. Exceptions are logged and
        /// rethrown.
        /// </summary>
        protected void ParsingData(PhonebookItem item, string key, string value, string flags)
        {
            try
            {
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                {
                    return;
                }
                XmlElement temp;
                if (string.Compare(key, Fields.NAME, true) == 0)
                {
                    temp = MakeXmlElement(this.ReplaceXmlSymbol(value));
                    if (temp == null) return;
                    ConvertNameYahooToEvvinor(temp.ChildNodes, item);
                }
                else if (string.Compare(key, Fields.NICKNAME, true) == 0)
                {
                    item.NickName = value;
                }
                else if (string.Compare(key, Fields.PHONE, true) == 0)
                {
                    // Phones beyond the fourteenth are dropped silently.
                    if (item.TelNum.Count == 14)
                        return;
                    TelNumbers tel = new TelNumbers();
                    tel.Type = ConvertTelTypeYahooToEvvinor(flags);
                    tel.Value = value;
                    item.TelNum.Add(tel);
                }
                else if (string.Compare(key, Fields.LINK, true) == 0)
                {
                    if (item.Url.Count == 10)
                        return;
                    NormalData url = new NormalData();
                    url.Type = CommonTypeElement.TYPE.Home;
                    url.Value = value;
                    item.Url.Add(url);
                }
                else if (string.Compare(key, Fields.ADDRESS, true) == 0)
                {
                    if (item.Address.Count == 10)
                        return;
                    // Address type comes from the flags, and every parsed address is marked
                    // postal.
                    Addresses addresses = new Addresses();
                    addresses.Type = ConvertAddressTypeYahooToEvvinor(flags);
                    addresses.DomesticType = Addresses.DOMESTIC_TYPE.POSTAL;
                    temp = MakeXmlElement(this.ReplaceXmlSymbol(value));
                    if (temp == null) return;
                    ConvertAddressYahooToEvvinor(temp.ChildNodes, item, addresses);
                }
                else if (string.Compare(key, Fields.YAHOOID, true) == 0 || string.Compare(key, Fields.OTHERID, true) == 0)
                {
                    if (item.Messenger.Count == 10)
                        return;
                    NormalData messenger = new NormalData();
                    if (string.Compare(key, Fields.YAHOOID, true) == 0)
                    {
                        messenger.Type = CommonTypeElement.TYPE.Yahoo;
                    }
                    else
                    {
                        messenger.Type = ConvertMessengerTypeYahooToEvvinor(flags);
                    }

                    // Flags without a device type are kept as text in TypeString, for example
                    // flags "IRC" give custom(IRC), so they can be sent back unchanged.
                    if (messenger.Type == CommonTypeElement.TYPE.Other)
                    {
                        messenger.Type = CommonTypeElement.TYPE.Custom;
                        messenger.TypeString = string.Format("custom({0})", flags);
                    }
                    messenger.Value = value;

                    Trace.WriteLine(string.Format("ConvertMessengerTypeYahooToEvvinor - key:{0},flags:{1}", key, flags.ToString()));
                    Trace.WriteLine(string.Format("ConvertMessengerTypeYahooToEvvinor - Type:{0},TypeString:{1},value:{2}", messenger.Type, messenger.TypeString, messenger.Value));

                    item.Messenger.Add(messenger);
                }
                else if (string.Compare(key, Fields.BIRTHDAY, true) == 0 || string.Compare(key, Fields.ANNIVERSARY, true) == 0)
                {
                    if (string.Compare(key, Fields.BIRTHDAY, true) == 0)
                    {
                        // Year 1 is the default DateTime, meaning no birthday yet; a later
                        // birthday field is ignored once one is set. The anniversary check works
                        // the same way.
                        if (item.Birthday.Year != 1)
                            return;
                    }
                    if (string.Compare(key, Fields.ANNIVERSARY, true) == 0)
                    {
                        if (item.Anniversary.Year != 1)
                            return;
                    }
                    temp = MakeXmlElement(this.ReplaceXmlSymbol(value));
                    if (temp == null) return;
                    DateTime dt = ConvertDateYahooToEvvinor(temp.ChildNodes);
                    // The 1900 sentinel from ConvertDateYahooToEvvinor means the date was missing
                    // or out of range.
                    if (dt.Year != 1900)
                    {
                        if (string.Compare(key, Fields.BIRTHDAY, true) == 0)
                        {
                            item.Birthday = dt;
                            item.BirthdayType = 0;
                        }
                        else if (string.Compare(key, Fields.ANNIVERSARY, true) == 0)
                        {
                            item.Anniversary = dt;
                            item.AnniversaryType = 0;
                        }
                    }
                }
                else if (string.Compare(key, Fields.COMPANY, true) == 0)
                {
                    // Company fields set CompanyName; a later company field overwrites an earlier
                    // one, as do job title fields.
                    item.CompanyName = value;
                }
                else if (string.Compare(key, Fields.JOBTITLE, true) == 0)
                {
                    item.JobTitle = value;
                }
                else if (string.Compare(key, Fields.EMAIL, true) == 0)
                {
                    if (item.Email.Count == 10)
                        return;
                    NormalData mail = new NormalData();
                    mail.Type = CommonTypeElement.TYPE.Home;
                    mail.Value = value;
                    item.Email.Add(mail);
                }
                else if (string.Compare(key, Fields.NOTES, true) == 0)
                {
                    NormalData notes = new NormalData();
                    notes.Type = CommonTypeElement.TYPE.Home;
                    notes.Value = value;
                    item.MemoList.Add(notes);
                }
                else if (string.Compare(key, Fields.CUSTOM, true) == 0)
                {
                    // Custom fields are routed by their title, matched case-insensitively against
                    // USERDEF; unknown titles are ignored.
                    if (string.Compare(flags, Fields.USERDEF[0], true) == 0)
                    {
                        item.ReadingFirstName = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[1], true) == 0)
                    {
                        item.ReadingLastName = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[2], true) == 0)
                    {
                        item.ReadingMiddleName = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[3], true) == 0)
                    {
                        item.FilterName = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[4], true) == 0)
                    {
                        item.GovermentID = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[5], true) == 0)
                    {
                        item.Account = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[6], true) == 0)
                    {
                        item.AsisstantNumber = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[7], true) == 0)
                    {
                        item.BloodType = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[8], true) == 0)
                    {
                        item.Spouse = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[9], true) == 0)
                    {
                        item.Children = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[10], true) == 0)
                    {
                        item.Manager = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[11], true) == 0)
                    {
                        item.AssistantName = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[12], true) == 0)
                    {
                        item.CustomerID = value;
                    }
                    else if (string.Compare(flags, Fields.USERDEF[13], true) == 0)
                    {
                        item.Hobby = value;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Looks up a category in the _groupList cache by URI; empty URI or an unloaded cache gives
        /// null.
        /// </summary>
        protected PhoneBookGroupItem FindGroup(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return null;
            }
            return FindGroupItem(uri);
        }
        /// <summary>
        /// Fetches one contact from the server by URI and parses it; null when the URI is empty,
        /// when the server reports Not Found or when the root is not contact.
        /// Yahoo_HttpWebException failures are rethrown, other exceptions are logged and give null.
        /// </summary>
        protected PhonebookItem FindContact(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return null;
            }
            try
            {
                YahooXml yahooXml = FindContactXml(uri);
                if (yahooXml != null && yahooXml.IsRootName(Fields.CONTACT))
                {
                    string uriTemp = yahooXml.GetAttributeValue(ATTR_URI);
                    return targetContact2kies(yahooXml.RootElement);
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                if (ex is Yahoo_HttpWebException)
                {
                    throw;
                }
            }
            return null;
        }
        /// <summary>
        /// Signs and sends a GET for the contact URI and returns the parsed reply.
        /// </summary>
        protected YahooXml FindContactXml(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return null;
            }
            try
            {
                string xmlUri = this.prepareGet(uri);
                HttpWebResponse httpWebResponse = this.yahooHttp.GetRequest(xmlUri);
                XmlDocument xmlDoc = this.yahooHttp.GetResponseToXML(httpWebResponse);
                YahooXml yahooXml = new YahooXml(xmlDoc);
                if (yahooXml != null)
                {
                    return yahooXml;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                // only a contact that Yahoo no longer has is no contact; any other error is the caller's
                if (ex is Yahoo_HttpWebException && ex.Message.IndexOf("Not Found") == -1)
                {
                    throw;
                }
            }
            return null;
        }
        /// <summary>
        /// Cache lookup by category URI; null when the cache is not loaded or has no entry.
        /// </summary>
        protected PhoneBookGroupItem FindGroupItem(string uri)
        {
            try
            {
                if (_groupList == null)
                {
                    return null;
                }
                PhoneBookGroupItem_Custom item = null;
                if (_groupList.TryGetValue(uri, out item))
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
        /// Finds a cached category by OriginalName, the name before local sanitizing, so a device
        /// group whose name was changed on the way out still maps to its server category.
        /// </summary>
        public PhoneBookGroupItem FindGroupItemByName(string groupName)
        {
            if (_groupList == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(groupName))
            {
                return null;
            }
            foreach (KeyValuePair<string, PhoneBookGroupItem_Custom> pair in _groupList)
            {
                if (pair.Value.OriginalName != null)
                {
                    if (pair.Value.OriginalName == groupName)
                    {
                        return pair.Value.GroupItem;
                    }
                }
                else
                {
                    if (pair.Value.GroupItem == null)
                    {
                        return null;
                    }
                    if (pair.Value.OriginalName == groupName)
                    {
                        return pair.Value.GroupItem;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Cache lookup by contact URI; null when the cache is not loaded or has no entry.
        /// </summary>
        protected PhonebookItem FindPhonbookItem(string uri)
        {
            try
            {
                if (_phonbookList == null)
                {
                    return null;
                }
                PhonebookItem item = null;
                if (_phonbookList.TryGetValue(uri, out item))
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
        /// Loads server data into the caches once logged in: with a stored revision above zero only
        /// the changes since that revision, otherwise the full category and contact lists. Errors
        /// are logged and not passed on.
        /// </summary>
        public override void loadContacts()
        {
            try
            {
                if (AuthToken.Length == 0)
                {
                    DebugLog("not login..please login first.");
                    return;
                }
                DebugLog("<===========start group and phonebook list.");
                this.checkAuthExpired();
                if(Convert.ToInt32(lastAction.RevisionNumber) > 0)
                {
                    this.MakeChangedList();
                }
                else
                {
                    this.MakeGroupList();
                    this.MakePhonbookList();
                }
                DebugLog("<===========end group and phonebook list.");
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
        }
        /// <summary>
        /// Replaces the category cache with the server's full category list; a reply with another
        /// root leaves the cache empty and logs the failure.
        /// </summary>
        protected void MakeGroupList()
        {
            if (_groupList == null)
            {
                _groupList = new Dictionary<string, PhoneBookGroupItem_Custom>();
            }
            else
            {
                _groupList.Clear();
            }
            string xmlUri = this.prepareGet(Link.CATEGORIES);
            HttpWebResponse httpWebResponse = this.yahooHttp.GetRequest(xmlUri);
            XmlDocument xmldoc = yahooHttp.GetResponseToXML(httpWebResponse);
            YahooXml yahooXml = new YahooXml(xmldoc);
            if (yahooXml != null && yahooXml.IsRootName(Fields.CATEGORIES))
            {
                DebugLog(string.Format("get CATEGORIES.getRootChilds.Count={0}", yahooXml.RootChilds.Count));
                foreach (XmlNode node in yahooXml.RootChilds)
                {
                    this.XmlToGroupItem(yahooXml, node);
                }
            }
            else
            {
                DebugLog("get makeGroupList error!!!!");
            }
        }

        /// <summary>
        /// Parses one category node and stores it under its uri attribute with OriginalName set to
        /// the server name; a duplicate URI raises ArgumentException, which is logged, and the
        /// first entry is kept.
        /// </summary>
        protected void XmlToGroupItem(YahooXml doc, XmlNode node)
        {
            string strUri = doc.GetAttributeValue(node, ATTR_URI);
            string strCreated = doc.GetAttributeValue(node, ATTR_CREATED);
            string strUpdated = doc.GetAttributeValue(node, ATTR_UPDATED);
            DebugLog(string.Format("[sync] - xmlToGroupItem[arrrUri:{0}]", strUri));
            PhoneBookGroupItem_Custom itemTemp = new PhoneBookGroupItem_Custom();
            itemTemp.GroupItem = this.targetGroup2kies(node);
            itemTemp.OriginalName = itemTemp.GroupItem.GroupName;
            try
            {
                _groupList.Add(strUri, itemTemp);
            }
            catch (ArgumentException ex)
            {
                DebugLog(string.Format("Error[arrrUri:{0}]\r\n{1}", strUri, ex.ToString()));
            }
        }

        /// <summary>
        /// Replaces the contact cache with the server's full contact list; a reply with another
        /// root leaves it empty and logs the failure.
        /// </summary>
        protected void MakePhonbookList()
        {
            if (_phonbookList == null)
            {
                _phonbookList = new Dictionary<string, PhonebookItem>();
            }
            else
            {
                _phonbookList.Clear();
            }
            string xmlUri = this.prepareGet(Link.CONTACTS);
            HttpWebResponse httpWebResponse = this.yahooHttp.GetRequest(xmlUri);
            XmlDocument xmldoc = this.yahooHttp.GetResponseToXML(httpWebResponse);
            YahooXml yahooXml = new YahooXml(xmldoc);
            if (yahooXml != null && yahooXml.IsRootName(Fields.CONTACTS))
            {
                DebugLog(string.Format("get CONTACTS.ChildNodes={0}", yahooXml.RootChilds.Count));
                foreach (XmlNode node in yahooXml.RootChilds)
                {
                    this.XmlToPhonebookItem(yahooXml, node);
                }
            }
            else
            {
                DebugLog("get makePhonbookList error!!!!");
            }
        }

        /// <summary>
        /// Parses one contact node and stores it under its uri attribute; nodes that do not parse
        /// are skipped.
        /// </summary>
        protected void XmlToPhonebookItem(YahooXml doc, XmlNode node)
        {
            string strUri = doc.GetAttributeValue(node, ATTR_URI);
            string strCreated = doc.GetAttributeValue(node, ATTR_CREATED);
            string strUpdated = doc.GetAttributeValue(node, ATTR_UPDATED);
            PhonebookItem pbItem = this.targetContact2kies(node);
            if (pbItem == null)
                return;

            _phonbookList.Add(strUri, pbItem);
            DebugLog(string.Format("get PhonebookItem.RecordID={0}, name='{1}', yahoo:uri={2}", pbItem.RecordID, pbItem.LastName + pbItem.FirstName, strUri));
        }

        /// <summary>
        /// Fetches the changes since the stored revision, advances the revision at once, and
        /// rebuilds the contact cache from the contacts in the reply; the cache is left as it was
        /// when the reply lists no contacts.
        /// </summary>
        protected void MakeChangedList()
        {
            string xmlUri = string.Format(Link.CONTACTS, Consumer.AuthInfo.UserGuid);
            Hashtable tbDefaultParams = new Hashtable();
            tbDefaultParams.Add("view", "sync");
            tbDefaultParams.Add("rev", lastAction.RevisionNumber);
            this.yahooHttp.GetUriWithDefaultParams(xmlUri, ref xmlUri, ref tbDefaultParams);
            this.yahooHttp.setAuthorization_header = this.getAuthorizationHeader("GET", xmlUri);
            HttpWebResponse httpWebResponse = this.yahooHttp.GetRequest(xmlUri);
            XmlDocument xmldoc = this.yahooHttp.GetResponseToXML(httpWebResponse);
            YahooXml yahooXml = new YahooXml(xmldoc);
            if (yahooXml != null && yahooXml.IsRootName("contactsync"))
            {
                // Advanced as soon as the reply arrives, so a second call asks only for later
                // changes.
                lastAction.RevisionNumber = yahooXml.GetAttributeValue("yahoo:rev");

                // get group list
                XmlNodeList list = yahooXml.GetSelectNodes("/contactsync/categories");
                if (list != null)
                {
                    int iCount = list.Count;
                }

                // get contact list
                list = yahooXml.GetSelectNodes("/contactsync/contacts");
                if (list != null && list.Count > 0)
                {
                    if (this._phonbookList == null)
                    {
                        this._phonbookList = new Dictionary<string, PhonebookItem>();
                    }
                    this._phonbookList.Clear();
                    foreach (XmlNode node in list)
                    {
                        this.XmlToPhonebookItem(yahooXml, node);
                    }
                }

                list = yahooXml.GetSelectNodes("contacts[op='add']");
                if (list != null && list.Count > 0)
                {
                    foreach (XmlNode node in list)
                    {
                        string uri = yahooXml.GetAttributeValue(node, ATTR_URI);
                        string strCreated = yahooXml.GetAttributeValue(node, ATTR_CREATED);
                        string strUpdated = yahooXml.GetAttributeValue(node, ATTR_UPDATED);
                    }
                }

                list = yahooXml.GetSelectNodes("contacts[op='update']");
                if (list != null && list.Count > 0)
                {
                    foreach (XmlNode node in list)
                    {
                        string uri = yahooXml.GetAttributeValue(node, ATTR_URI);
                        string strCreated = yahooXml.GetAttributeValue(node, ATTR_CREATED);
                        string strUpdated = yahooXml.GetAttributeValue(node, ATTR_UPDATED);
                    }
                }

                list = yahooXml.GetSelectNodes("contacts[op='remove']");
                if (list != null && list.Count > 0)
                {
                    foreach (XmlNode node in list)
                    {
                        string id = node.LastChild.InnerText;
                        string strUri = string.Format(Link.CONTACT, Consumer.AuthInfo.UserGuid, id);
                    }
                }

            }
            else
            {
                DebugLog("get makeChangedList error!!!!");
            }
        }

        /// <summary>
        /// Sends one contactsync document with PUT and reads the result entry that findXpath
        /// selects, for example results/contacts[id='57'] or [refid='...']. "success" and "Label
        /// does not exist" count as success, and lastAction then takes the URI, op and the reply's
        /// lmt time. "User data available shortly" is resent up to three more times, and token
        /// expiry or Unauthorized triggers a token refresh and a resend under the same limit, so at
        /// most four PUTs are made. Otherwise it returns false with ErrorReason set for server and
        /// network failures.
        /// </summary>
        private bool CommonAction(string xmldata, string findXpath, int retryCount = 0)
        {
            try
            {
                DebugLog("[RequestXml]:" + xmldata);
                string xmlUri = this.preparePut(Link.CONTACTS);
                HttpWebResponse httpWebResponse = this.yahooHttp.GetPut(xmlUri, xmldata);
                XmlDocument xmldoc = this.yahooHttp.GetResponseToXML(httpWebResponse);
                YahooXml yahooXml = new YahooXml(xmldoc);
                if (yahooXml != null)
                {
                    DebugLog("[ResponseXml]:" + yahooXml.OuterXml);
                    if (yahooXml.IsRootName("syncresult"))
                    {
                        // The revision is updated from any syncresult reply, even when the entry
                        // then counts as a failure.
                        lastAction.RevisionNumber = yahooXml.GetAttributeValue("yahoo:rev");
                        XmlNode resultNode = yahooXml.GetSelectSingleNode(findXpath);
                        if (resultNode != null)
                        {
                            string responseValue = string.Empty;
                            foreach (XmlNode node in resultNode.ChildNodes)
                            {
                                if (node.Name.Equals("response"))
                                    responseValue = node.InnerText;
                                // A non-zero error value is only logged; the decision rests on the
                                // response text.
                                if (node.Name.Equals("error") && !node.InnerText.Equals("0"))
                                    DebugLog("[erroerValue] : " + node.InnerText);
                                if (node.Name.Equals("op"))
                                    DebugLog("op : " + node.InnerText);
                            }
                            DebugLog(string.Format("commonAction - responseValue : '{0}'", responseValue));

                            bool retValue = false;
                            if (string.Compare(responseValue, "success", true) == 0)
                            {
                                retValue = true;
                            }
                            if (string.Compare(responseValue, "Label does not exist", true) == 0)
                            {
                                retValue = true;
                            }
                            if (string.Compare(responseValue, "User data available shortly", true) == 0 && retryCount < COMMON_ACTION_RETRY)
                            {
                                return this.CommonAction(xmldata, findXpath, retryCount + 1);
                            }
                            if (string.Compare(responseValue, "Server internal error", true) == 0)
                            {
                                this.ErrorReason = Error_Reason.SERVERERROR;
                                return false;
                            }
                            if (retValue)
                            {
                                string time = yahooXml.GetAttributeValue("yahoo:lmt");
                                // lmt is the reply's modification time and becomes
                                // lastAction.Modified through SetLastInfo.
                                DateTime dt = DateTime.Parse(time);
                                SetLastInfo(resultNode, dt);
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                // When the token refresh fails or retries are used up, false is returned and
                // ErrorReason is not changed on this path.
                if (ex.Message.IndexOf("token_expired") != -1 || ex.Message.IndexOf("Unauthorized") != -1)
                {
                    if (retryCount < COMMON_ACTION_RETRY && this.refreshToken())
                    {
                        return this.CommonAction(xmldata, findXpath, retryCount + 1);
                    }
                }
                else if (ex.Message.IndexOf("Internal Server Error") != -1 && retryCount < COMMON_ACTION_RETRY)
                {
                    return this.CommonAction(xmldata, findXpath, retryCount + 1);
                }
                else
                {
                    // network
                    if (ex.ToString().Contains("502"))
                    {
                        this.ErrorReason = Error_Reason.NETWORKERROR;
                    }
                    else if (ex.ToString().Contains("50") || ex.ToString().Contains("202") || ex.ToString().Contains("Server internal error"))
                    {
                        this.ErrorReason = Error_Reason.SERVERERROR;
                    }
                    else
                    {
                        this.ErrorReason = Error_Reason.OTHERERROR;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Used after a POST create: copies the new item's uri and updated time from the reply
        /// root's attributes into lastAction; Operate is left unchanged.
        /// </summary>
        private void SetLastInfo(XmlAttributeCollection attrs)
        {
            if (attrs == null)
            {
                return;
            }
            string uri = attrs[ATTR_URI].Value;
            string created = attrs[ATTR_CREATED].Value;
            string updated = attrs[ATTR_UPDATED].Value;

            lastAction.Uri = uri;

            DateTime dtUpdated = DateTime.Parse(updated);
            lastAction.Modified = dtUpdated;
        }
        /// <summary>
        /// Fills lastAction from a syncresult entry: reads its id and op, stops after two such
        /// children, and builds a contact URI from the id or a category URI from the URL-encoded
        /// name the caller put in lastAction.GroupName, which is then cleared. An entry without id
        /// leaves lastAction as it was. Example: contacts with op add and id 57 give Operate "add"
        /// and the CONTACT URI ending in 57.
        /// </summary>
        private void SetLastInfo(XmlNode node, DateTime dtUpdated)
        {
            if (node == null)
            {
                return;
            }
            int iCount = 0;
            string strId = "";
            string strUri = "";
            string strOp = "";
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == "id")
                {
                    strId = child.InnerText;
                    iCount++;
                }
                else if (child.Name == "op")
                {
                    strOp = child.InnerText;
                    iCount++;
                }
                if (iCount == 2) break;
            }
            if (string.IsNullOrEmpty(strId))
            {
                return;
            }
            lastAction.Operate = strOp;
            if (node.Name == Fields.CONTACTS)
            {
                strUri = string.Format(Link.CONTACT, Consumer.AuthInfo.UserGuid, strId);
            }
            else if(node.Name == Fields.CATEGORIES && !string.IsNullOrEmpty(lastAction.GroupName))
            {
                strUri = string.Format(Link.CATEGORY, Consumer.AuthInfo.UserGuid, lastAction.GroupName);
                lastAction.GroupName = null;
            }

            lastAction.Uri = strUri;
            lastAction.Modified = dtUpdated;            
        }

        /// <summary>
        /// Renames a server category: evvinorGroup2target sanitizes and uniquifies the name in the
        /// item, then an update action with the old id and the new name is sent through
        /// CommonAction. On success the cache entry moves from the old key to lastAction.Uri,
        /// keeping the name before sanitizing as OriginalName. Failures and exceptions give null.
        /// </summary>
        private PhoneBookGroupItem ModifyGroup(string suid, PhoneBookGroupItem item)
        {
            if (item == null)
                return null;
            if (string.IsNullOrEmpty(suid))
                return null;
            try
            {
                DebugLog(string.Format("modify group.Name='{0}' start.", item.GroupName));
                string backupName = item.GroupName;
                string xmldata = "";
                if (!this.evvinorGroup2target(item, xmldata))
                {
                    goto end;
                }
                // The action is written directly here; the body evvinorGroup2target left in
                // _xmlActionBody is not sent.
                string categoryAction = string.Format("<categories><op>update</op><old><id>{0}</id></old><new><name>{1}</name></new></categories>", item.RecordID, System.Security.SecurityElement.Escape(item.GroupName));
                xmldata = string.Format(XmlMarkup.CONTACT_SYNC, lastAction.RevisionNumber, categoryAction);
                // Must be set before CommonAction, whose SetLastInfo builds the category URI from
                // it.
                lastAction.GroupName = System.Web.HttpUtility.UrlEncode(item.GroupName);
                string xpath = string.Format("results/categories[id={0}]", item.RecordID);
                if (this.CommonAction(xmldata, xpath))
                {
                    PhoneBookGroupItem groupItem = item;
                    PhoneBookGroupItem_Custom groupCustomItem = new PhoneBookGroupItem_Custom();
                    groupCustomItem.GroupItem = groupItem;
                    groupCustomItem.OriginalName = backupName;
                    _groupList.Remove(suid);
                    _groupList[lastAction.Uri] = groupCustomItem;
                    DebugLog(string.Format("modify group.Name='{0}' succeed.", item.GroupName));
                    return groupItem;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
            end:
            DebugLog(string.Format("modify group.Name='{0}' failed.", item.GroupName));
            return null;
        }
        /// <summary>
        /// Creates a category by POSTing the body from evvinorGroup2target to the categories URL,
        /// then reads the new URI and time from the reply root and caches the group parsed from the
        /// reply. OriginalName is taken before sanitizing so FindGroupItemByName still matches the
        /// device's name. Failures and exceptions give null.
        /// </summary>
        private PhoneBookGroupItem InsertGroup(PhoneBookGroupItem item)
        {
            if (item == null)
                return null;
            try
            {
                DebugLog(string.Format("insert group.Name='{0}' start.", item.GroupName));
                PhoneBookGroupItem_Custom groupCustomItem = new PhoneBookGroupItem_Custom();
                groupCustomItem.OriginalName = item.GroupName;
                string xmldata = "";
                if (!this.evvinorGroup2target(item, xmldata))
                {
                    goto end;
                }
                lastAction.GroupName = System.Web.HttpUtility.UrlEncode(item.GroupName);
                xmldata = _xmlActionBody;
                string xmlUri = this.preparePost(Link.CATEGORIES);
                HttpWebResponse httpWebResponse = this.yahooHttp.GetPost(xmlUri, xmldata);
                XmlDocument xmldoc = this.yahooHttp.GetResponseToXML(httpWebResponse);
                YahooXml yahooXml = new YahooXml(xmldoc);

                if (yahooXml == null)
                    goto end;
                if (!yahooXml.IsRootName(Fields.CATEGORY))
                    goto end;

                this.SetLastInfo(yahooXml.RootElement.Attributes);
                PhoneBookGroupItem groupItem = this.targetGroup2kies(yahooXml.RootElement);
                groupCustomItem.GroupItem = groupItem;
                // Add throws if the URI is already cached; the exception is caught below and the
                // insert reports failure.
                _groupList.Add(lastAction.Uri, groupCustomItem);
                DebugLog(string.Format("insert group.Name='{0}' succeed. yahoo:uri={1}", groupItem.GroupName, lastAction.Uri));
                return groupItem;

            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
            end:
            DebugLog(string.Format("insert group.Name='{0}' failed.", item.GroupName));
            return null;
        }

        /// <summary>
        /// Deletes a server category by its record id through CommonAction and drops it from the
        /// cache; a URI missing from the cache counts as already deleted and returns true.
        /// </summary>
        private bool DeleteGroup(string suid)
        {
            if (string.IsNullOrEmpty(suid))
                return false;
            try
            {
                DebugLog(string.Format("delete group='{0}' start.", suid));
                PhoneBookGroupItem item = FindGroup(suid);
                if (item != null)
                {

                    string categoryAction = string.Format("<categories><op>remove</op><id>{0}</id></categories>", item.RecordID);
                    string xmldata = string.Format(XmlMarkup.CONTACT_SYNC, lastAction.RevisionNumber, categoryAction);
                    string xpath = string.Format("results/categories[id={0}]", item.RecordID);
                    if (this.CommonAction(xmldata, xpath))
                    {
                        _groupList.Remove(suid);
                        DebugLog(string.Format("delete group='{0}' succeed.", suid));
                        return true;
                    }
                }
                else
                {
                    _groupList.Remove(suid);
                    DebugLog(string.Format("delete group='{0}' succeed. - already deleted item in yahoo site.", suid));
                    return true;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
            DebugLog(string.Format("delete group='{0}' failed.", suid));
            return false;
        }
        /// <summary>
        /// Returns the text after the last slash, so a contact URI ending in "/contact/57" gives
        /// "57"; a string without a slash is returned whole.
        /// </summary>
        private string GetIDFromSuid(string suid)
        {
            string id = suid;
            int nIndex = suid.LastIndexOf('/');
            if (nIndex >= 0)
            {
                id = suid.Substring(nIndex + 1, suid.Length - (nIndex + 1));
            }
            return id;
        }
        /// <summary>
        /// Rewrites a server contact: reads its current copy, collects remove operations for its
        /// existing fields with RemoveAllFields, and builds an update action where
        /// evvinorContact2target appends the new fields after those removals. The action is sent
        /// through CommonAction with the current revision. On success the input item is returned as
        /// is, not a fresh server copy; failures give null.
        /// </summary>
        private PhonebookItem ModifyContact(string suid, PhonebookItem item)
        {
            if (item == null)
                return null;
            if (string.IsNullOrEmpty(suid))
                return null;
            string name = item.LastName + item.FirstName;
            try
            {
                DebugLog(string.Format("update contact='{0}' start.", name));

                YahooXml yahooXml = this.FindContactXml(suid);
                if (yahooXml == null)
                    goto end;

                if (!yahooXml.IsRootName(Fields.CONTACT))
                    goto end;
                string removeFields = "";
                if (!this.RemoveAllFields(yahooXml, item, ref removeFields))
                    goto end;
                string id = GetIDFromSuid(suid);
                // Removals come before additions inside the same update action, so old field ids
                // are gone before the new fields are added.
                string xmlAction = string.Format("<contacts><op>update</op><id>{0}</id>{1}</contacts>", id, removeFields);

                if (!this.evvinorContact2target(item, xmlAction))
                {
                    goto end;
                }
                xmlAction = _xmlActionBody;
                string xmldata = string.Format(XmlMarkup.CONTACT_SYNC, lastAction.RevisionNumber, xmlAction);
                string xpath = string.Format("results/contacts[id='{0}']", id);

                if (this.CommonAction(xmldata, xpath))
                {
                    PhonebookItem contact = item;
                    DebugLog(string.Format("update contact='{0}' succeed. yahoo:uri={1}", name, lastAction.Uri));
                    return contact;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
        end:
            DebugLog(string.Format("update contact='{0}' failed.", name));
            return null;
        }

        /// <summary>
        /// In sync mode delegates to InsertContactBySync; otherwise POSTs a bare contact, parses
        /// the reply and confirms it with CheckAddItem before returning the parsed copy.
        /// </summary>
        private PhonebookItem InsertContact(PhonebookItem item)
        {
            if (usingSync)
            {
                return InsertContactBySync(item);
            }
            if (item == null)
                return null;

            string name = item.LastName + item.FirstName;
            try
            {
                DebugLog(string.Format("insert contact='{0}' start.", name));

                string xmldata = "";
                if (!this.evvinorContact2target(item, xmldata))
                {
                    goto end;
                }
                xmldata = _xmlActionBody;
                string xmlUri = this.preparePost(Link.CONTACTS);
                HttpWebResponse httpWebResponse = this.yahooHttp.GetPost(xmlUri, xmldata);
                XmlDocument xmldoc = this.yahooHttp.GetResponseToXML(httpWebResponse);
                YahooXml yahooXml = new YahooXml(xmldoc);
                if (yahooXml == null)
                    goto end;
                if (!yahooXml.IsRootName(Fields.CONTACT))
                    goto end;

                this.SetLastInfo(yahooXml.RootElement.Attributes);
                PhonebookItem contact = targetContact2kies(yahooXml.RootElement);
                if (contact != null && this.CheckAddItem())
                {
                    DebugLog(string.Format("insert contact='{0}' succeed. yahoo:uri={1}", name, lastAction.Uri));
                    return contact;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
        end:
            DebugLog(string.Format("insert contact='{0}' failed.", name));
            return null;
        }

        /// <summary>
        /// Asks for changes since the current revision and looks at the first add and then the
        /// first update entry: when its URI equals lastAction.Uri the revision advances and true is
        /// returned. Any other contactsync reply also returns true; false only for a reply with
        /// another root. Network errors propagate to the caller.
        /// </summary>
        private bool CheckAddItem()
        {
            string xmlUri = string.Format(Link.CONTACTS, Consumer.AuthInfo.UserGuid);
            Hashtable tbDefaultParams = new Hashtable();
            tbDefaultParams.Add("view", "sync");
            tbDefaultParams.Add("rev", lastAction.RevisionNumber);
            this.yahooHttp.GetUriWithDefaultParams(xmlUri, ref xmlUri, ref tbDefaultParams);
            this.yahooHttp.setAuthorization_header = this.getAuthorizationHeader("GET", xmlUri);
            HttpWebResponse httpWebResponse = this.yahooHttp.GetRequest(xmlUri);
            XmlDocument xmldoc = this.yahooHttp.GetResponseToXML(httpWebResponse);
            YahooXml yahooXml = new YahooXml(xmldoc);
            if (yahooXml != null && yahooXml.IsRootName("contactsync"))
            {
                XmlNodeList list = yahooXml.GetSelectNodes("contacts[op='add']");
                if (list != null && list.Count > 0)
                {
                    foreach (XmlNode node in list)
                    {
                        string uri = yahooXml.GetAttributeValue(node, ATTR_URI);
                        if (lastAction.Uri != uri)
                            break;
                        lastAction.RevisionNumber = yahooXml.GetAttributeValue("yahoo:rev");
                        return true;
                    }
                }
                list = yahooXml.GetSelectNodes("contacts[op='update']");
                if (list != null && list.Count > 0)
                {
                    foreach (XmlNode node in list)
                    {
                        string uri = yahooXml.GetAttributeValue(node, ATTR_URI);
                        if (lastAction.Uri != uri)
                            break;
                        lastAction.RevisionNumber = yahooXml.GetAttributeValue("yahoo:rev");
                        return true;
                    }
                }
                list = yahooXml.GetSelectNodes("contacts[op='remove']");
                if (list != null && list.Count > 0)
                {
                    DebugLog(string.Format("checkAddItem - there is something to delete. count='{0}'", list.Count));
                }
                return true;
            }
            else
            {
                DebugLog("get checkAddItem error!!!!");
            }
            return false;
        }

        /// <summary>
        /// Adds a contact through a contactsync action tagged with a fresh GUID as refid, so the
        /// matching result entry can be selected by that refid. The server may report op add or
        /// merge, which the caller reads from lastAction.Operate. On success the input item is
        /// returned; failures give null.
        /// </summary>
        private PhonebookItem InsertContactBySync(PhonebookItem item)
        {
            if (item == null)
                return null;

            string name = item.LastName + item.FirstName;
            try
            {
                DebugLog(string.Format("insert contact='{0}' start.", name));
                Guid gid = Guid.NewGuid();
                string strRefid = string.Format("<contacts><op>add</op><refid>{0}</refid></contacts>", gid.ToString());
                if (!this.evvinorContact2target(item, strRefid))
                {
                    goto end;
                }
                strRefid = _xmlActionBody;
                string xmldata = string.Format(XmlMarkup.CONTACT_SYNC, lastAction.RevisionNumber, strRefid);
                string xpath = string.Format("results/contacts[refid='{0}']", gid.ToString());
                if (this.CommonAction(xmldata, xpath))
                {
                    PhonebookItem contact = item;
                    DebugLog(string.Format("insert contact='{0}' succeed. yahoo:uri={1}{2}", name, lastAction.Uri, lastAction.Operate == "merge" ? " <==MERGE" : ""));
                    return contact;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
        end:
            DebugLog(string.Format("insert contact='{0}' failed.", name));
            return null;
        }

        /// <summary>
        /// Removes a server contact by the id taken from its URI; a contact the server no longer
        /// has counts as deleted and returns true. A Yahoo_HttpWebException thrown by FindContact
        /// is caught here and gives false.
        /// </summary>
        private bool DeleteContact(string suid)
        {
            if (string.IsNullOrEmpty(suid))
                return false;
            string name = suid;
            try
            {
                DebugLog(string.Format("delete contact='{0}' start.", name));
                PhonebookItem item = FindContact(suid);
                if (item == null)
                {
                    DebugLog(string.Format("delete contact='{0}' succeed. - already deleted item in yahoo site.", name));
                    return true;
                }
                string id = GetIDFromSuid(suid);
                string contactAction = string.Format("<contacts><op>remove</op><id>{0}</id></contacts>", id);
                string xmldata = string.Format(XmlMarkup.CONTACT_SYNC, lastAction.RevisionNumber, contactAction);
                string xpath = string.Format("results/contacts[id={0}]", id);
                if (this.CommonAction(xmldata, xpath))
                {
                    DebugLog(string.Format("delete contact='{0}' succeed.", name));
                    return true;
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
            DebugLog(string.Format("delete contact='{0}' failed.", name));
            return false;
        }

		/// <summary>
		/// Signature shared by FindLocalChange_forContact and FindLocalChangesManualMerge so
		/// FindLocalChanges can choose one by sequence number and call it the same way.
		/// </summary>
		private delegate void findLocalChange(int seq);
    }
}
