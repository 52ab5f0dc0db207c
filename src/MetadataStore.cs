using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Reflection;

using Microsoft.Synchronization;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class MetadataStore : IEnumerable<ItemMetadata>
    {
        private string path;
        private List<ItemMetadata> data;

        /// <summary>
        /// Gets the path for the metadata store.
        /// </summary>
        public string Path {
            get {
                // Set only by Create or Load; until then every Path access throws.
                if (path == null) {
                    throw new InvalidOperationException(
                        "Path is not set until metadata store is created / loaded.");
                }

                return this.path;
            }
            private set {
                this.path = value;
            }
        }

        /// <summary>
        /// Gets the list of entries in the store.
        /// </summary>
        public List<ItemMetadata> Data {
            get {
                // Null before Create or Load and after CloseStore; every member that goes through
                // Data throws then.
                if (data == null) {
                    throw new InvalidOperationException(
                        "Metadata store contains no data (need to load or create).");
                }

                return this.data;
            }
            set {
                data = value;
            }
        }

        /// <summary>
        /// Creates and populates the data store with an empty list (after it sets the path
        /// where the store will be kept).
        /// </summary>
        /// <param name="path">Path for the metadata store.</param>
        public void Create(string path)
        {
            // Save opens with FileMode.Create, so any file already at path is overwritten with an
            // empty store.
            Path = path;
            Data = new List<ItemMetadata>();
            Save();
        }

        private static Assembly LoadComponentAssembly(object sender, ResolveEventArgs args)
        {
            //args.Name is the fully qualified assembly name, but is a string, so we split 
            //at comma and pick the first item to get just the "assembly-name" part of the 
            //fully-qualified assemlby name
            string assemblyShortName = args.Name.Substring(0,
                args.Name.IndexOf(','));

            string assemblyFileName = assemblyShortName + ".dll";

            //Load the assembly from the file -- we assume the file resides in the current 
            //directory and we always want to load it from there
            return Assembly.LoadFrom(assemblyFileName);
        }

        /// <summary>
        /// Loads a data store from a file.
        /// </summary>
        /// <param name="path">Path for the metadata store.</param>
        public bool Load(string path)
        {
            bool bResult = false;
            Path = path;

            // Opened before the try, so a missing or locked file throws out of Load instead of
            // returning false. Path already holds the new value even then.
            FileStream fs = new System.IO.FileStream(Path, System.IO.FileMode.Open);
            try
            {
                // BinaryFormatter looks types up by full assembly name. This handler lets them
                // bind to an already loaded assembly whose short name matches, whatever its
                // version, culture or key.
                AppDomain.CurrentDomain.AssemblyResolve += new
                ResolveEventHandler(resolveEventHandler);

                BinaryFormatter b = new BinaryFormatter();
                Data = b.Deserialize(fs) as List<ItemMetadata>;

                fs.Close();
                bResult = true;
            }
            catch (Exception)
            {
                // Any read or type-resolution failure ends here. Data is assigned only after
                // Deserialize returns, so it keeps its previous value in that case.
                bResult = false;
            }
            finally
            {
                // A new delegate over the same instance and method compares equal, so this removes
                // the handler added above and it does not stay hooked after the load.
                AppDomain.CurrentDomain.AssemblyResolve -= new
                    ResolveEventHandler(resolveEventHandler);
                fs.Close();
            }
            return bResult;
        }

        /// <summary>
        /// Resolves an assembly from those already loaded in the current domain.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="System.ResolveEventArgs"/> instance containing the event data.</param>
        /// <returns> Matching loaded assembly, or null. </returns>
        private Assembly resolveEventHandler(object sender, ResolveEventArgs args)
        {
            Assembly assembly = null;
            string fullName = args.Name.Split(',')[0];
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // The first match in GetAssemblies order wins; returning null leaves the request
            // unresolved by this handler.
            foreach (Assembly item in assemblies)
            {
                if (fullName == item.FullName.Split(',')[0])
                {
                    assembly = item;
                    break;
                }
            }
            return assembly;
        }

        /// <summary>
        /// Refreshes this instance.
        /// </summary>
        /// <returns>False when the store file could not be read again.</returns>
        public bool Refresh()
        {
            // Replaces Data with the file contents, discarding any change made since the last
            // Save.
            return Load(this.Path);
        }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        public void Save()
        {
            FileStream fs = null;
            try
            {
                // FileMode.Create truncates an existing file at once, before tombstones are
                // removed and the list is written.
                fs = new System.IO.FileStream(Path, System.IO.FileMode.Create);

                // Walks backwards so RemoveAt never shifts an entry not yet visited; with
                // tombstones at indexes 1 and 2 of four entries, removing 2 first leaves index 1
                // where it was.
                for (int i = data.Count - 1; i >= 0; i--)
                {
                    if (data[i].IsTombstone)
                    {
                        data.RemoveAt(i);
                    }
                }

                // Save rewrites the live list before writing it: contact snapshots are dropped and
                // every entry becomes mapped. After a save, Has therefore reports every entry, and
                // the duplicate searches, which skip mapped entries, find only entries added since
                // then. Schedule, group and memo entries keep their ItemOldData.
                foreach (ItemMetadata metadata in Data)
                {
                    if (metadata is ItemContactMetadata)
                        (metadata as ItemContactMetadata).ItemOldData = null;

                    metadata.MappedItem = true;
                }

                BinaryFormatter binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(fs, Data);
            }
            catch (Exception exception)
            {
                // Logs and rethrows, so callers still see the failure.
                SyncHelper.DebugPrint(exception.ToString(), SYNC_TYPE.common);
                throw;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        public Dictionary<string, object> GetTemporaryHashData()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (ItemMetadata itemMetadata in this.Data)
            {
                // The first non-tombstone entry per Suid wins, and the values are the stored
                // entries, not clones. A null Suid makes ContainsKey throw ArgumentNullException.
                if (!itemMetadata.IsTombstone && !result.ContainsKey(itemMetadata.Suid))
                    result.Add(itemMetadata.Suid, itemMetadata);
            }

            return result;
        }

        /// <summary>
        /// Tries the get item.
        /// </summary>
        /// <param name="suid">The suid.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool TryGetItem(string suid, out ItemMetadata item)
        {
            // Tombstones are skipped, and the first live entry with this Suid is returned as a
            // clone. Edits to it reach the store only through SetItemInfo, ChangeItemInfo or
            // ReplaceItem. The clone is shallow, so ItemOldData and UnitChange stay shared with
            // the stored entry.
            ItemMetadata result = Data.Find(compareItem =>
                                            compareItem.Suid == suid && !compareItem.IsTombstone);

            if (result == null)
            {
                item = null;
                return false;
            }

            item = result.Clone();
            return true;
        }

        public bool TryGetItem<T>(string suid, out T item) where T : ItemMetadata
        {
            ItemMetadata found;
            bool ret = TryGetItem(suid, out found);
            // Returns false both when nothing is found and when the entry has another type; item
            // is null in either case.
            item = found as T;
            return ret && item != null;
        }
        /// <summary>
        /// Tries the get item contact.
        /// </summary>
        /// <param name="suid">The suid.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool TryGetItemContact(string suid, out ItemMetadata item)
        {
            // Entries of different kinds can share a Suid, so the contact is picked from among all
            // live matches.
            List<ItemMetadata> results = Data.FindAll(compareItem =>
                                                       compareItem.Suid == suid && !compareItem.IsTombstone);

            foreach (ItemMetadata itemMetadata in results)
            {
                if (itemMetadata is ItemContactMetadata)
                {
                    item = itemMetadata.Clone();
                    return true;
                }
            }

            item = null;
            return false;
        }
        /// <summary>
        /// Tries the get item group.
        /// </summary>
        /// <param name="suid">The suid.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool TryGetItemGroup(string suid, out ItemMetadata item)
        {
            List<ItemMetadata> results = Data.FindAll(compareItem =>
                                                       compareItem.Suid == suid && !compareItem.IsTombstone);

            foreach (ItemMetadata itemMetadata in results)
            {
                if (itemMetadata is ItemGroupMetadata)
                {
                    item = itemMetadata.Clone();
                    return true;
                }
            }

            item = null;
            return false;
        }
        /// <summary>
        /// Tries the get item calendar.
        /// </summary>
        /// <param name="suid">The suid.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool TryGetItemCalendar(string suid, out ItemMetadata item)
        {
            ItemMetadata results = Data.Find(compareItem =>
                                             compareItem.Suid == suid && !compareItem.IsTombstone && compareItem is ItemScheduleMetadata);

            if (results == null)
            {
                item = null;
                return false;
            }

            item = results.Clone();
            return true;
        }

        /// <summary>
        /// Three-way result: 0 when either side is null or empty, 1 when equal as is or after
        /// phone-number normalization, -1 otherwise. So "" against "123" gives 0, not -1.
        /// </summary>
        private int SameOrEmpty(string source, string target)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target))
                return 0;

            if (source.Equals(target))
                return 1;

            if (IsEqualWithSpecial(source, target))
                return 1;

            return -1;
        }

        private bool IsEqualWithSpecial(string sSource, string sTarget)
        {
            string compareSource = SyncHelper.NormalizePhoneNumber(sSource, true);
            string compareTarget = SyncHelper.NormalizePhoneNumber(sTarget, true);

            if (compareSource == compareTarget)
                return true;
            return false;
        }
        /// <summary>
        /// Tries the get duplicate item.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="mobileNumberUri">The mobile number URI.</param>
        /// <param name="emailAddressUri">The email address URI.</param>
        /// <param name="item">The item.</param>
        /// <param name="settingInfo">The setting info.</param>
        /// <returns></returns>
        public bool TryGetDuplicateItem(string uri, string mobileNumberUri, string emailAddressUri, out ItemMetadata item, SettingInfo settingInfo)
        {
            foreach (ItemMetadata metadata in Data)
            {
                // Only live, unmapped, non-group entries are candidates, so entries written by an
                // earlier Save are never reported as duplicates.
                if ((!metadata.IsTombstone) && (!(metadata is ItemGroupMetadata)) && (!metadata.MappedItem))
                {
                    ItemContactMetadata itemContactMetadata = metadata as ItemContactMetadata;

                    // Spaces are dropped and null counts as empty, so "Ann Lee" matches "AnnLee"
                    // and null matches "".
                    bool isSameName = (itemContactMetadata.Uri == null ? string.Empty : itemContactMetadata.Uri.Replace(" ", "")) == (uri == null ? string.Empty : uri.Replace(" ", ""));
                    bool isSameMobileNumber = IsEqualWithSpecial(itemContactMetadata.MobileNumberUri == null ? string.Empty : itemContactMetadata.MobileNumberUri, mobileNumberUri == null ? string.Empty : mobileNumberUri);
                    bool isSameEmailAddress = (itemContactMetadata.EmailAddressUri == null ? string.Empty : itemContactMetadata.EmailAddressUri) == (emailAddressUri == null ? string.Empty : emailAddressUri);

                    // A criterion switched off in settingInfo counts as matched. With all three
                    // off, the first candidate is returned.
                    if (!settingInfo.Name)
                        isSameName = true;
                    if (!settingInfo.Tel)
                        isSameMobileNumber = true;
                    if (!settingInfo.Email)
                        isSameEmailAddress = true;

                    if (isSameName && isSameMobileNumber && isSameEmailAddress)
                    {
                        item = metadata.Clone();
                        return true;
                    }
                }
            }

            item = null;
            return false;
        }
        /// <summary>
        /// Tries the get duplicate item.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool TryGetDuplicateItem(string uri, out ItemMetadata item)
        {
            foreach (ItemMetadata metadata in Data)
            {
                // Group names compare exactly, without the space removal or null mapping used for
                // contacts.
                if ((!metadata.IsTombstone) && (!(metadata is ItemContactMetadata))
                    && (!metadata.MappedItem) && ((ItemGroupMetadata)metadata).Uri == uri)
                {
                    item = metadata.Clone();
                    return true;
                }
            }

            item = null;
            return false;
        }
        /// <summary>
        /// Tries the get duplicate item.
        /// </summary>
        /// <param name="sTitle">The s title.</param>
        /// <param name="dtStartTime">The dt start time.</param>
        /// <param name="dtEndTime">The dt end time.</param>
        /// <param name="IsAllDay">if set to <c>true</c> [is all day].</param>
        /// <param name="calType">Type of the cal.</param>
        /// <param name="iMaxLengthSubject">The i max length subject.</param>
        /// <param name="iMaxLengthDetail">The i max length detail.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool TryGetDuplicateItem(string sTitle, DateTime dtStartTime, DateTime dtEndTime, bool IsAllDay, CalendarEnumType calType, int iMaxLengthSubject, int iMaxLengthDetail, out ItemMetadata item)
        {
            ItemMetadata result = Data.Find(
                compareItem =>
                {
                    ItemScheduleMetadata compare = compareItem as ItemScheduleMetadata;
                    if (compare == null)
                        return false;

                    string newSubject = string.IsNullOrEmpty(sTitle) ? "" : sTitle;
                    string oldSubject = string.IsNullOrEmpty(compare.Subject) ? "" : compare.Subject;

                    // Subjects are cut to iMaxLengthSubject before simplification, so titles that
                    // differ only past that length match. With a limit of 5, "Meeting A" and
                    // "Meeting B" both become "Meeti". A negative limit makes Substring throw.
                    if (newSubject != null)
                        newSubject = newSubject.Substring(0, Math.Min(newSubject.Length, iMaxLengthSubject));
                    if (oldSubject != null)
                        oldSubject = oldSubject.Substring(0, Math.Min(oldSubject.Length, iMaxLengthSubject));

                    string sNewSubject = newSubject == null ? "" : CalendarItem.SimpleString(newSubject);
                    string sOldSubject = oldSubject == null ? "" : CalendarItem.SimpleString(oldSubject);
                    if (sNewSubject.Replace(" ", "") == sOldSubject.Replace(" ", ""))
                    {
                        // Tasks must match to the tick. Other calendar types match on the date
                        // alone, formatted with the current culture's short date pattern.
                        if ((calType == CalendarEnumType.PCS_CALENDAR_TYPE_TASK) ?
                            dtStartTime == compare.StartTime :
                            dtStartTime.ToString("d") == compare.StartTime.ToString("d"))
                        {
                            // For all-day entries the end time is not compared.
                            if (IsAllDay ||
                                ((calType == CalendarEnumType.PCS_CALENDAR_TYPE_TASK) ?
                                dtEndTime == compare.EndTime :
                                dtEndTime.ToString("d") == compare.EndTime.ToString("d")))
                            {
                                // Reads the stored CalendarItem, which Save keeps for schedule
                                // entries. Tombstoned or mapped entries never match.
                                if (calType == compare.ItemOldData.CalendarType && !compareItem.IsTombstone)
                                    return !compareItem.MappedItem;
                            }
                        }
                    }

                    return false;
                });

            if (result == null)
            {
                item = null;
                return false;
            }
            item = result.Clone();

            return true;
        }
        /// <summary>
        /// Tries the get duplicate item.
        /// </summary>
        /// <param name="Body">The body.</param>
        /// <param name="iMaxLengthDetail">The i max length detail.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool TryGetDuplicateItem(string Body, int iMaxLengthDetail, out ItemMetadata item)
        {
            ItemMetadata result = Data.Find(
                compareItem =>
                {
                    ItemMemoMetadata compare = compareItem as ItemMemoMetadata;
                    if (compare == null)
                        return false;

                    string newMemo = Body == null ? "" : SyncHelper.SimpleString(Body);
                    string oldMemo = compare.Body == null ? "" : SyncHelper.SimpleString(compare.Body);

                    // Here the cut comes after simplification and before space removal, so spaces
                    // count toward iMaxLengthDetail.
                    newMemo = newMemo.Substring(0, Math.Min(newMemo.Length, iMaxLengthDetail));
                    oldMemo = oldMemo.Substring(0, Math.Min(oldMemo.Length, iMaxLengthDetail));

                    newMemo = newMemo.Replace(" ", "");
                    oldMemo = oldMemo.Replace(" ", "");

                    if (newMemo == oldMemo && !compareItem.IsTombstone && !compareItem.MappedItem)
                        return true;

                    return false;
                });

            if (result == null)
            {
                item = null;
                return false;
            }
            item = result.Clone();

            return true;
        }
        /// <summary>
        /// Tries the get item.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool TryGetItem(SyncId itemId, out ItemMetadata item)
        {
            // Unlike the Suid lookups, this one also returns tombstones and unmapped entries.
            ItemMetadata result = Data.Find(compareItem => compareItem.ItemId == itemId);

            if (result == null)
            {
                item = null;
                return false;
            }

            item = result.Clone();
            return true;
        }

        public bool TryGetItem<T>(SyncId itemId, out T item) where T : ItemMetadata
        {
            ItemMetadata found;
            bool ret = TryGetItem(itemId, out found);
            item = found as T;
            return ret && item != null;
        }
        /// <summary>
        /// Gets the item.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public ItemMetadata GetItem(int index)
        {
            // Returns a shallow copy. GetItemDirect returns the stored instance itself, so changes
            // made through it are in the store at once.
            return Data[index].Clone();
        }
        /// <summary>
        /// Gets the item direct.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public ItemMetadata GetItemDirect(int index)
        {
            return Data[index];
        }
        /// <summary>
        /// Determines whether the specified item id has.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <returns>
        /// 	<c>true</c> if the specified item id has; otherwise, <c>false</c>.
        /// </returns>
        public bool Has(SyncId itemId)
        {
            // Only mapped entries count, so an entry added since the last Save reports false here.
            return Data.Exists(compareItem => compareItem.ItemId == itemId && compareItem.MappedItem);
        }

        /// <summary>
        /// Gets the num entries.
        /// </summary>
        /// <value>The num entries.</value>
        public int NumEntries
        {
            get
            {
                return Data.Count;
            }
        }

        /// <summary>
        /// Sets the item info.
        /// </summary>
        /// <param name="itemMetadata">The item metadata.</param>
        public void SetItemInfo(ItemMetadata itemMetadata)
        {
            // Keyed by ItemId: replaces the first entry with the same id, or appends. A clone is
            // stored, so later edits by the caller do not reach the store.
            int index = Data.FindIndex(compareItem => compareItem.ItemId == itemMetadata.ItemId);
            if (index >= 0)
            {
                // We found a metadata entry for this item, so just replace it.
                Data[index] = itemMetadata.Clone();
                return;
            }

            // There is no metadata for this item yet, so add new entry.
            Data.Add(itemMetadata.Clone());
        }

        /// <summary>
        /// Changes the item info.
        /// </summary>
        /// <param name="oldMetadata">The old item metadata.</param>
        /// <param name="newMetadata">The new item metadata.</param>
        public void ChangeItemInfo(ItemMetadata oldMetadata, ItemMetadata newMetadata)
        {
            // Does nothing when no entry has the old id, whereas ReplaceItem throws. The new
            // metadata may carry a different id.
            int index = Data.FindIndex(compareItem => compareItem.ItemId == oldMetadata.ItemId);
            if (index >= 0)
            {
                // We found a metadata entry for this item, so just replace it.
                Data[index] = newMetadata.Clone();
            }
        }

        /// <summary>
        /// Replaces the entry that has the old item id with the passed-in item.
        /// </summary>
        /// <param name="oldItemId">The old item id.</param>
        /// <param name="item">The item.</param>
        /// <exception cref="KeyNotFoundException">if no item with the passed-in itemId is 
        /// found (in which case no modification will take place)</exception>
        public void ReplaceItem(SyncId oldItemId, ItemMetadata item)
        {
            int index = Data.FindIndex(compareItem => compareItem.ItemId == oldItemId);
            // Checked before any change, so the store is left untouched when the id is missing.
            if (index < 0)
            {
                throw new KeyNotFoundException("Entry with ItemId == oldItemId not found.");
            }

            // This allows to modify the current entry of the metadata store.
            Data[index] = item.Clone();
        }

        public IEnumerator<ItemMetadata> GetEnumerator()
        {
            // Yields the stored instances, not clones. Adding or removing entries during
            // enumeration makes the List enumerator throw.
            return Data.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Data.GetEnumerator();
        }
        /// <summary>
        /// Deletes the item.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        public void DeleteItem(SyncId itemId)
        {
            // The entry must exist: FindIndex gives -1 otherwise and RemoveAt throws
            // ArgumentOutOfRangeException. Removal is immediate, unlike tombstones, which stay
            // until Save.
            int index = Data.FindIndex(compareItem => compareItem.ItemId == itemId);
            data.RemoveAt(index);
        }
        /// <summary>
        /// Closes the store.
        /// </summary>
        public void CloseStore()
        {
            if (data != null)
            {
                // Clearing first also empties the list for anyone holding it from Data. Path stays
                // set, so Refresh can reload the same file.
                data.Clear();
                data = null;
            }
        }
    }

    /// <summary>
    /// Represents a single entry in a metadata store.
    /// </summary>
    [Serializable]
    public abstract class ItemMetadata
    {
        /// <summary>
        /// BinaryFormatter stores these private fields by name, so renaming or retyping them stops
        /// existing store files from loading.
        /// </summary>
        private SyncId itemId;
        private SyncVersion creationVersion;
        private SyncVersion changeVersion;
        private bool isTombstone;
        private DateTime? lastWriteTimeUtc;
        /// <summary>
        /// Save sets this on every entry it writes. The duplicate searches skip mapped entries and
        /// Has requires it.
        /// </summary>
        private bool mappedItem;
        private string hash;
        private string insertID;
        private string suid;

        private List<ChangeUnitChange> unitChange;

        /// <summary>
        /// Gets or sets the unit change.
        /// </summary>
        /// <value>The unit change.</value>
        public List<ChangeUnitChange> UnitChange
        {
            get { return this.unitChange; }
            set { this.unitChange = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [mapped item].
        /// </summary>
        /// <value><c>true</c> if [mapped item]; otherwise, <c>false</c>.</value>
        public bool MappedItem
        {
            get { return this.mappedItem; }
            set { this.mappedItem = value; }
        }
        /// <summary>
        /// Gets or sets the insert ID.
        /// </summary>
        /// <value>The insert ID.</value>
        public string InsertID
        {
            get { return this.insertID; }
            set { this.insertID = value; }
        }

        /// <summary>
        /// Gets or sets the item id.
        /// </summary>
        /// <value>The item id.</value>
        public SyncId ItemId {
            get {
                // Throws until assigned; the setter rejects null, so once set it stays non-null.
                if (this.itemId == null) {
                    throw new InvalidOperationException("ItemId not yet set.");
                }

                return this.itemId;
            }
            set {
                if (value == null) {
                    throw new ArgumentNullException("value", "ItemId cannot be null.");
                }

                this.itemId = value;
            }
        }

        /// <summary>
        /// Gets or sets the creation version.
        /// </summary>
        /// <value>The creation version.</value>
        public SyncVersion CreationVersion {
            get {
                return this.creationVersion;
            }
            set {
                this.creationVersion = value;
            }
        }

        /// <summary>
        /// Gets or sets the change version.
        /// </summary>
        /// <value>The change version.</value>
        public SyncVersion ChangeVersion {
            get {
                return this.changeVersion;
            }
            set {
                this.changeVersion = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is tombstone.
        /// </summary>
        /// <value><c>true</c> if this instance is tombstone; otherwise, <c>false</c>.</value>
        public bool IsTombstone {
            get {
                return this.isTombstone;
            }
            set {
                this.isTombstone = value;
            }
        }

        /// <summary>
        /// Gets or sets the last write time UTC.
        /// </summary>
        /// <value>The last write time UTC.</value>
        public DateTime LastWriteTimeUtc {
            get {
                // The backing field is nullable, so reading before the first assignment throws
                // instead of returning DateTime.MinValue.
                if (!this.lastWriteTimeUtc.HasValue) {
                    throw new InvalidOperationException("LastWriteTimeUtc not yet set.");
                }

                return this.lastWriteTimeUtc.Value;
            }
            set {
                this.lastWriteTimeUtc = value;
            }
        }

        /// <summary>
        /// Gets or sets the hash.
        /// </summary>
        /// <value>The hash.</value>
        public string Hash
        {
            get
            {
                return this.hash;
            }
            set
            {
                this.hash = value;
            }
        }
        /// <summary>
        /// Gets or sets the suid.
        /// </summary>
        /// <value>The suid.</value>
        public string Suid {
            get {
                return this.suid;
            }
            set {
                this.suid = value;
            }
        }
        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public virtual ItemMetadata Clone()
        {
            // MemberwiseClone copies the runtime type and every field but not the objects they
            // point to, so lists, SyncId, SyncVersion and ItemOldData are shared between copies.
            return (ItemMetadata)this.MemberwiseClone();
        }
    }

    [Serializable]
    public class ItemContactMetadata : ItemMetadata
    {
        private string uri;
        private string mobileNumberUri;
        private string emailAddressUri;
        private PhonebookItem itemOldData;

        /// <summary>
        /// Gets or sets the mobile number URI.
        /// </summary>
        /// <value>The mobile number URI.</value>
        public string MobileNumberUri
        {
            get
            {
                return this.mobileNumberUri;
            }
            set
            {
                this.mobileNumberUri = value;
            }
        }

        /// <summary>
        /// Gets or sets the email address URI.
        /// </summary>
        /// <value>The email address URI.</value>
        public string EmailAddressUri
        {
            get
            {
                return this.emailAddressUri;
            }
            set
            {
                this.emailAddressUri = value;
            }
        }

        /// <summary>
        /// Gets or sets the URI.
        /// </summary>
        /// <value>The URI.</value>
        /// <exception cref="InvalidOperationException">if the Uri has not been set.</exception>
        /// <exception cref="ArgumentNullException">if attempts to set null for uri.</exception>
        public string Uri
        {
            get
            {
                // Throws until assigned, and the setter refuses null, so every stored contact
                // needs a Uri before it is read.
                if (uri == null)
                {
                    throw new InvalidOperationException("Uri not yet set.");
                }

                return this.uri;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Uri cannot be null.");
                }

                this.uri = value;
            }
        }

        /// <summary>
        /// Gets or sets the item old data.
        /// </summary>
        /// <value>The item old data.</value>
        public PhonebookItem ItemOldData {
            get
            {
                return this.itemOldData;
            }
            set
            {
                this.itemOldData = value;
            }
        }
        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public override ItemMetadata Clone()
        {
            return (ItemMetadata)this.MemberwiseClone();
        }
    }

    [Serializable]
    public class ItemGroupMetadata : ItemMetadata
    {
        private string uri;
        private PhoneBookGroupItem itemOldData;

        /// <summary>
        /// Gets or sets the URI.
        /// </summary>
        /// <value>The URI.</value>
        /// <exception cref="InvalidOperationException">if the Uri has not been set.</exception>
        /// <exception cref="ArgumentNullException">if attempting to set null for uri.</exception>
        public string Uri
        {
            get
            {
                if (uri == null)
                {
                    throw new InvalidOperationException("Uri not yet set.");
                }

                return this.uri;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Uri cannot be null.");
                }

                this.uri = value;
            }
        }

        /// <summary>
        /// Gets or sets the item old data.
        /// </summary>
        /// <value>The item old data.</value>
        public PhoneBookGroupItem ItemOldData
        {
            get
            {
                return this.itemOldData;
            }
            set
            {
                this.itemOldData = value;
            }
        }
        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public override ItemMetadata Clone()
        {
            return (ItemMetadata)this.MemberwiseClone();
        }
    }

    [Serializable]
    public class ItemScheduleMetadata : ItemMetadata
    {
        private string sSubject;
        private DateTime dtStartTime;
        private DateTime dtEndTime;
        private DateTime dtAlterEndTime;
        private CalendarItem itemOldData;

        /// <summary>
        /// Gets or sets the subject.
        /// </summary>
        /// <value>The subject.</value>
        public string Subject
        {
            get
            {
                return this.sSubject;
            }
            set
            {
                this.sSubject = value;
            }
        }
        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>The start time.</value>
        public DateTime StartTime
        {
            get
            {
                return this.dtStartTime;
            }
            set
            {
                this.dtStartTime = value;
            }
        }
        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        /// <value>The end time.</value>
        public DateTime EndTime
        {
            get
            {
                return this.dtEndTime;
            }
            set
            {
                this.dtEndTime = value;
            }
        }

        public DateTime AlterEndTime
        {
            get
            {
                return this.dtAlterEndTime;
            }
            set
            {
                this.dtAlterEndTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the item old data.
        /// </summary>
        /// <value>The item old data.</value>
        public CalendarItem ItemOldData
        {
            get
            {
                return this.itemOldData;
            }
            set
            {
                this.itemOldData = value;
            }
        }
        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public override ItemMetadata Clone()
        {
            return (ItemMetadata)this.MemberwiseClone();
        }
    }

    [Serializable]
    public class ItemMemoMetadata : ItemMetadata
    {
        private string body;
        private DateTime dCreateTime;
        private DateTime dLastTime;
        private MemoItem itemOldData;

        /// <summary>
        /// Gets or sets the body.
        /// </summary>
        /// <value>The body.</value>
        public string Body
        {
            get
            {
                return this.body;
            }
            set
            {
                this.body = value;
            }
        }
        /// <summary>
        /// Gets or sets the create time.
        /// </summary>
        /// <value>The create time.</value>
        public DateTime CreateTime
        {
            get
            {
                return this.dCreateTime;
            }
            set
            {
                this.dCreateTime = value;
            }
        }
        /// <summary>
        /// Gets or sets the last time.
        /// </summary>
        /// <value>The last time.</value>
        public DateTime LastTime
        {
            get
            {
                return this.dLastTime;
            }
            set
            {
                this.dLastTime = value;
            }
        }
        /// <summary>
        /// Gets or sets the item old data.
        /// </summary>
        /// <value>The item old data.</value>
        public MemoItem ItemOldData
        {
            get
            {
                return this.itemOldData;
            }
            set
            {
                this.itemOldData = value;
            }
        }
        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public override ItemMetadata Clone()
        {
            return (ItemMetadata)this.MemberwiseClone();
        }
    }
}
