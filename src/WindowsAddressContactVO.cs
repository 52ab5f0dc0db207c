/*
 * Holds a folder's index and entry id, a contact's index and entry id, and a UTC modification
 * time, which is the only value that can change after construction.
 */
using System;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class WindowsAddressContactVO
    {
        readonly int folderIndex;
        readonly string folderEntryId;
        readonly int contactIndex;
        readonly string contactEntryId;
        /// <summary>
        /// Not readonly, unlike the identifier fields, so the setter below can replace it.
        /// </summary>
        DateTime lastModifyTime_UTC;
        /// <summary>
        /// Stores each argument as given, with no null or range checks and no conversion of the
        /// time to UTC.
        /// </summary>
        public WindowsAddressContactVO(int folderIndex, string folderEntryId, int contactIndex, string contactEntryId, DateTime lastModifyTime_UTC)
        {
            this.folderIndex = folderIndex;
            this.folderEntryId = folderEntryId;
            this.contactIndex = contactIndex;
            this.contactEntryId = contactEntryId;
            this.lastModifyTime_UTC = lastModifyTime_UTC;
        }

        public int FolderIndex
        {
            get { return this.folderIndex; }
        }
        public string FolderEntryId
        {
            get { return this.folderEntryId; }
        }
        public int ContactIndex
        {
            get { return this.contactIndex; }
        }
        public string ContactEntryId
        {
            get { return this.contactEntryId; }
        }
        public DateTime LastModifyTime_UTC
        {
            get { return this.lastModifyTime_UTC; }
            // The identifiers stay fixed for the object's lifetime.
            set { this.lastModifyTime_UTC = value; }
        }
    }
}
