/*
 * Base for helpers that carry out contact and group sub-syncs on behalf of a PhoneProvider_Contact
 * parent. The constructor casts the parent and copies its connection string, account, two-phone
 * settings, last-modified field, unchanged timestamp and unknown Uri into local properties. Those
 * are read once, while the support flags and item counters are read and written straight through
 * the parent. Protected helpers pass metadata, progress, logging, hashing and table-name calls on
 * to the parent. The virtual sync hooks do nothing by default; the loaders return null and
 * saveGroupMembers returns -1.
 */
namespace Evvinor.Plugin.SyncProviderLib
{
    using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
    using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
    using System;
    using System.Collections.Generic;
    using System.Data.OleDb;
    using Microsoft.Synchronization;
    using Evvinor.Common.Util;
    using Evvinor.Locale;
    using Evvinor.Common.DeviceServiceLib.DeviceDataService;
    using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
    using Evvinor.Plugin.SyncProviderLib.SQLBuilder;

    public class PhoneProvider_Contact_Common
    {
        /// <summary>
        /// Owning provider; every forwarding helper and pass-through property depends on it being
        /// set by the constructor.
        /// </summary>
        protected PhoneProvider_Contact _parent;
        protected ActionResultHandler _actionResultHandler;

        #region Parent value get/set interface ( read / write )
        /// <summary>
        /// Copied from the parent at construction; later changes on the parent are not seen here.
        /// </summary>
        protected string _connectionString
        {
            get;
            set;
        }

        protected string _currentAccount
        {
            get;
            set;
        }

        protected bool _supportTwoPhone
        {
            get;
            set;
        }

        protected string _currentTwoPhoneMode
        {
            get;
            set;
        }

        /// <summary>
        /// Read live from the parent on each access, unlike the copied values above.
        /// </summary>
        protected bool _supportGroup
        {
            get { return _parent.SupportGroup; }
        }

        protected bool _supportSyncHistory
        {
            get { return _parent.SupportSyncHistory; }
        }

        protected bool _firstSyncHistory
        {
            get { return _parent.IsFirstSyncHistory; }
        }

        /// <summary>
        /// Writes go back to the parent, so a change made by one helper is seen by the parent and
        /// its other helpers.
        /// </summary>
        protected bool _supportLastModified
        {
            get { return _parent.SupportLastModificationTime; }
            set { _parent.SupportLastModificationTime = value; }
        }

        protected string _lastModifiedFieldName
        {
            get;
            set;
        }

        protected DateTime _lastModifiedUnchange
        {
            get;
            set;
        }

        protected string _unknownUri
        {
            get;
            set;
        }

        protected bool _supportDirectSendAction
        {
            get { return _parent.SupportDirectSendAction; }
        }

        /// <summary>
        /// The phone item counters are stored on the parent. They are shared with the parent's own
        /// add-limit check, which compares previous count plus added count against the maximum.
        /// </summary>
        protected int _phonePrevItemCount
        {
            get { return _parent.getsetPhonePrevItemCount; }
            set { _parent.getsetPhonePrevItemCount = value; }
        }      

        protected int _phoneRealAddedCount
        {
            get { return _parent.getsetPhoneRealAddedCount; }
            set { _parent.getsetPhoneRealAddedCount = value; }
        }
        
        protected int _phoneMaxItemCount
        {
            get { return _parent.getsetPhoneMaxItemCount; }
            set { _parent.getsetPhoneMaxItemCount = value; }
        }

        protected int _requestCount
        {
            get { return _parent.getsetRequestCount; }
            set { _parent.getsetRequestCount = value; }
        }
        #endregion

        // constructor
        public PhoneProvider_Contact_Common(Object parent, ActionResultHandler handler)
        {
            // A parent of any other type makes the cast throw InvalidCastException before any
            // field is copied.
            _parent = (PhoneProvider_Contact)parent;
            _actionResultHandler = handler;

            _connectionString = _parent.getConnectionString;
            _currentAccount = _parent.getCurrentAccount;
            _supportTwoPhone = _parent.getSupportTwoPhoneMode;
            _currentTwoPhoneMode = _parent.getCurrentTwoPhoneMode;

            _lastModifiedFieldName = _parent.LastModificationField;            
            _lastModifiedUnchange = _parent.getLastModifiedUnchange;
            _unknownUri = _parent.getUnknownUri;
        }

        /// <summary>
        /// Finalizer with an empty body.
        /// </summary>
        ~PhoneProvider_Contact_Common()
        {
            
        }

        // function for property
        protected PhoneProvider_Contact getParent()
        {
            return _parent;
        }

        protected DeviceDataProvider getProvider()
        {
            return _parent.getDataProvider;
        }

        protected MetadataStore getMeta()
        {
            return _parent.getMetadataStore;
        }

        protected GroupInfo getGroupInfo()
        {
            return _parent._groupInfo;
        }

        protected bool getSyncCancel()
        {
            return _parent.IsSyncCancel;
        }

        protected bool GetbToPhoneSyncFirst()
        {
            return _parent._bToPhoneSyncFirst;
        }

        protected List<string> GetlstFirstCustomSyncSuid()
        {
            return _parent.lstFirstCustomSyncSuid;
        }

        protected SQLBuilderBase getSqlBuilder()
        {
            return _parent.getSqlBuilder;
        }

        // define function prototype.
        protected void callProgressEvent(int current, int total, int seq)
        {
            // Progress is raised through the parent's find-local-change event with the given
            // current, total and sequence values.
            ProgressEventArgs args = new ProgressEventArgs(current, total, seq);
            _parent.CallFindLocalChangeEvent(args);
        }

        protected void DebugPrint(string msg)
        {
            _parent.DebugPrint(msg, SYNC_TYPE.common);
            return;
        }

        protected int GetLocalItemCountAtMemDB(string sDBTableName)
        {
            return _parent.GetLocalItemCountAtMemDB(sDBTableName);
        }

        protected int GetLocalItemCount(string sDBTableName)
        {
            return _parent.GetLocalItemCount(sDBTableName);
        }

        protected string GetHashString(OleDbDataReader value)
        {
            return _parent.GetHashString(value);
        }

        protected string GetHashString(MemDBRecord value)
        {
            return _parent.GetHashString(value);
        }

        protected string GetHashString_withGroup(object value, string recordID)
        {
            return _parent.GetHashString_withGroup(value, recordID);
        }

        protected string getTableName(SYNC_TABLES table)
        {
            return _parent.getTableName(table);
        }
        
        /* child of this class who is mediator for contact sub-syncs interface */
        public virtual void FindLocalChanges(int iSequence, int iTicketCount)
        { 
        }

        /// <summary>
        /// Default loaders return null, meaning no data for the item.
        /// </summary>
        public virtual Object LoadChangeData_forContact(ItemMetadata item, uint suid)
        {
            return null;
        }

        public virtual void ApplyChangeDataMerge_forContact(ItemMetadata item, PhonebookItem updatedData)
        {
        }

        public virtual void ApplyChangeDataCU_forContact(SaveChangeAction saveAction, ItemMetadata item, object tm, object updatedData)
        {
        }

        public virtual void ApplyChangeDataDelete_forContact(ItemMetadata item)
        {
        }

        /* child of this class who is mediator for group sub-syncs interface */
        public virtual Object LoadChangeData_forGroup(ItemMetadata item, uint suid)
        {
            return null;
        }

        /// <summary>
        /// Default group-member hooks do nothing.
        /// </summary>
        public virtual void FindLocalChange_forGroupMembers()
        {
        }

        public virtual void ApplyChangeDataCU_forGroup(SaveChangeAction saveAction, ItemMetadata item, object tm, object updatedData)
        {
        }

        public virtual void ApplyChangeDataDelete_forGroup(ItemMetadata item)
        {
        }

        public virtual void initGroupMemebers()
        {
        }

        /// <summary>
        /// Returns -1 by default, with no members saved.
        /// </summary>
        public virtual int saveGroupMembers(GroupMacthItem match)
        {
            return -1;
        }
    }
}
