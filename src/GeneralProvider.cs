/*
 * Implements the shared part of a two-way Sync Framework provider that keeps item metadata, a tick
 * counter and sync knowledge in files, and leaves device-specific work to subclasses. The
 * constructor loads or creates the metadata store, the tick file and the knowledge file, in that
 * order, then reads limits for the chosen datastore from the device profile. As a source,
 * GetChangeBatch calls DetectChanges, which runs the FindLocalChanges hook and lists the versions
 * the destination does not know. As a destination, ProcessChangeBatch hands the changes to a
 * NotifyingChangeApplier, which calls back into SaveItemChange for duplicate and conflict
 * handling. Flags set from outside, such as IsSyncStart, IsSyncCancel and _bToPhoneSyncFirst,
 * decide which of these paths run.
 */
using System;
using System.Collections.Generic;
using Microsoft.Synchronization;
using System.IO; // Used to work on local files
using System.Runtime.Serialization.Formatters.Binary;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using System.Globalization;
using System.Diagnostics;
using Microsoft.Win32;
using Evvinor.Interface.Device;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// The same instance acts as the change applier target and as its own data retriever, so one
    /// object serves both roles in a session. Subclasses must implement CheckDuplicate. The base
    /// versions of GetMetadataItem, ApplyChangeData, FindLocalChanges and LoadChangeData do nothing
    /// or return null, so a working provider overrides them.
    /// </summary>
    public abstract class GeneralProvider : KnowledgeSyncProvider, INotifyingChangeApplierTarget, IChangeDataRetriever
    {
    #region Enum & Variable...

        /// <summary>
        /// provider conflicing hundling event
        /// </summary>
        public delegate void ProviderEventHandler(object sourceItem, object targetItem);
        /// <summary>
        /// Raised from SaveItemChange only when CheckDuplicate reports SameButConflict. The
        /// incoming data comes first for a non-phone provider when _bToPhoneSyncFirst is false. The
        /// stored item comes first for a phone provider when it is true. In the other two
        /// combinations the event is not raised.
        /// </summary>
        public event ProviderEventHandler CustomConflicting;
        /// <summary>
        /// Read by SaveItemChange in two places: when a SameButConflict item is resolved, and when
        /// a delete arrives for the sync types it checks. DestinationWins, SkipChange and
        /// SourceWins are the only values tested. Any other value leaves the incoming save action
        /// unchanged.
        /// </summary>
        public ConflictResolutionAction CustomConflictMethod { get; set; }

        /// <summary>
        /// provider findlocalchange event
        /// </summary>
        public delegate void ProgressEventHandler(GeneralProvider provider, ProgressEventArgs eventArgs);
        /// <summary>
        /// Raised only through CallFindLocalChangeEvent, which subclasses can call while scanning
        /// for local changes.
        /// </summary>
        public event ProgressEventHandler FindLocalChangeProgress; 
        private const string DEVICEPROFILE_EVENT_CATEGORY = "Calendar";

        public int AddedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int DeletedCount { get; set; }
        /// <summary>
        /// The constructor sets this to NONE. GetChangeBatch sets it to OTHERERROR on an unexpected
        /// exception, but only while it is still NONE, so the first recorded reason is kept.
        /// </summary>
        public Error_Reason ErrorReason { get; set; }

        protected string _sCurrentTwoPhoneMode = TwoPhoneMode.CLEAN.ToString().ToLower();
        protected DeviceDataProvider _dataProvider;
        protected DateTime _lastSyncedDate;
        /// <summary>
        /// Starts at 1 when no tick file exists. GetNextTickCount pre-increments it, so the first
        /// tick handed out is 2. SaveTickCountFile stores it together with _lastSyncedDate after
        /// every advance in this class.
        /// </summary>
        protected ulong _tickCount = 1;
        /// <summary>
        /// The constructor loads these from the knowledge file or creates them. SaveItemChange
        /// replaces both with the framework's updated copies. StoreKnowledgeForScope replaces them
        /// and also writes them to disk.
        /// </summary>
        protected SyncKnowledge myKnowledge;
        protected ForgottenKnowledge myForgottenKnowledge;

        /// <summary>
        /// Defaults to 1. Unless RequestedBatchSize is set, each batch from GetChangeBatch carries
        /// at most one change.
        /// </summary>
        protected uint requestedBatchSize = 1;

        protected SyncId replicaId;
        protected string folderPath;
        protected string metadataFilePath;
        protected string tickCountFilePath;
        protected string knowledgeFilePath;

        /// <summary>
        /// Keyed by SyncId and holds tombstones as well as live items. DetectChanges,
        /// ProcessChangeBatch, SaveItemChange and the counting helpers all read the same store.
        /// </summary>
        protected MetadataStore metadataStore;
        /// <summary>
        /// SaveItemChange looks only at the head of this list. A SourceWins entry whose ItemId
        /// matches the item being saved is removed and stops that save, so each entry suppresses at
        /// most one save.
        /// </summary>
        public List<ConflictData> ConflictDataList = new List<ConflictData>();
        /// <summary>
        /// Collects the Suid of items that SaveItemChange routed through the first-sync duplicate
        /// logic on the receiving side, whether the item was kept, merged or left as it was.
        /// </summary>
        public List<string> lstFirstCustomSyncSuid = new List<string>();

        /// <summary>
        /// Set by BeginSession and passed unchanged to the change applier, so BeginSession has to
        /// run before ProcessChangeBatch.
        /// </summary>
        protected SyncSessionContext currentSessionContext;

        //Providers id
        protected string providerName;

        //Device connection information
        protected IDeviceConnection _deviceConnection;

        //skipped item
        protected List<string> skippedItems = new List<string>();
        /// <summary>
        /// Returns the field's own list rather than a copy, so callers that add to it change the
        /// provider's list.
        /// </summary>
        public virtual List<string> SkippedItems
        {
            get { return skippedItems; }
        }



        protected SyncId ReplicaId
        {
            get
            {
                return replicaId;
            }
            set
            {
                replicaId = value;
            }
        }

        protected string FolderPath
        {
            get
            {
                return folderPath;
            }
            set
            {
                // A null path throws ArgumentNullException and an empty string throws
                // ArgumentOutOfRangeException. A whitespace-only path is accepted. The other three
                // path properties use the same two checks.
                if (value == null)
                    throw new ArgumentNullException("value", "FolderPath cannot be null.");
                if (value == String.Empty)
                    throw new ArgumentOutOfRangeException("value", "FolderPath cannot be the empty String.");

                folderPath = value;
            }
        }

        protected string MetadataFilePath
        {
            get
            {
                return metadataFilePath;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value", "MetadataFilePath cannot be null.");
                if (value == String.Empty)
                    throw new ArgumentOutOfRangeException("value", "MetadataFilePath cannot be the empty String.");

                metadataFilePath = value;
            }
        }

        protected string TickCountFilePath
        {
            get
            {
                return tickCountFilePath;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value", "TickCountFilePath cannot be null.");
                if (value == String.Empty)
                    throw new ArgumentOutOfRangeException("value", "TickCountFilePath cannot be the empty String.");

                tickCountFilePath = value;
            }
        }

        protected string KnowledgeFilePath
        {
            get
            {
                return knowledgeFilePath;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value", "KnowledgeFilePath cannot be null.");
                if (value == String.Empty)
                    throw new ArgumentOutOfRangeException("value", "KnowledgeFilePath cannot be the empty String.");

                knowledgeFilePath = value;
            }
        }

        protected string ProviderName
        {
            get { return providerName; }

            set { providerName = value; }
        }

        /// <summary>
        /// Appends "-" and the runtime type name, so messages from different subclasses that go
        /// through the shared helper can be told apart.
        /// </summary>
        public void DebugPrint(string msg, SYNC_TYPE type)
        {
            SyncHelper.DebugPrint(msg + "-" + this.GetType().ToString(), type);
        }

        public void CallFindLocalChangeEvent(ProgressEventArgs args)
        {
            // The null test makes raising the event a no-op when nobody has subscribed.
            if (FindLocalChangeProgress != null)
            {
                FindLocalChangeProgress(this, args);
            }
        }

        protected SyncIdFormatGroup idFormats;
        /// <summary>
        /// Built once, on first read, with fixed-length ids: change units of 1 byte, replicas of 16
        /// bytes and items of 24 bytes. The 16-byte replica id matches the SyncId that the
        /// constructor builds from a Guid. Every ChangeBatch, ItemChange and knowledge object in
        /// this class uses this group, so stored item ids have to be 24 bytes long.
        /// </summary>
        public override SyncIdFormatGroup IdFormats
        {
            get
            {
                if (idFormats == null)
                {
                    idFormats = new SyncIdFormatGroup();
                    idFormats.ChangeUnitIdFormat.IsVariableLength = false;
                    idFormats.ChangeUnitIdFormat.Length = 1;

                    idFormats.ReplicaIdFormat.IsVariableLength = false;
                    idFormats.ReplicaIdFormat.Length = 16;

                    idFormats.ItemIdFormat.IsVariableLength = false;
                    idFormats.ItemIdFormat.Length = 24;
                }
                return idFormats;
            }
        }

        /// <summary>
        /// such as the records of PhoneBook
        /// </summary>
        /// <param name="batchSize"></param>
        /// <param name="destinationKnowledge"></param>
        /// <param name="dataRetriever"></param>
        /// <returns></returns>
        public override ChangeBatch GetChangeBatch(uint batchSize, SyncKnowledge destinationKnowledge, out object dataRetriever)
        {
            // Builds the next outgoing batch. It advances the tick, collects up to batchSize
            // changes through DetectChanges, stamps the knowledge with the new tick and saves the
            // counter, then packages the list as one unordered group. It returns null on
            // cancellation. On an unexpected exception it logs, records an error reason and also
            // returns null. A CustomAPILoadingException is rethrown as a new instance that carries
            // only the message.
            SetLastProcessMethodInfo("Begin : GetChangeBatch");
                try
                {
                    // GetNextTickCount already writes the new value into _tickCount, so the later
                    // code reads the field directly. Changes detected now and the knowledge sent
                    // with them share a tick newer than any earlier batch.
                    ulong currentTick = GetNextTickCount();

                    List<ItemChange> Changelist = DetectChanges(destinationKnowledge, batchSize);

                    // EndSession, or code outside this class, sets IsSyncCancel. Checking it after
                    // DetectChanges lets a long FindLocalChanges scan stop the batch before the
                    // knowledge is stamped or saved.
                    if (IsSyncCancel)
                    {
                        dataRetriever = this;
                        return null;
                    }

                    // The knowledge has to carry the current tick before EndUnorderedGroup, which
                    // attaches myKnowledge to the batch as the knowledge the changes were made
                    // with.
                    myKnowledge.SetLocalTickCount(_tickCount);

                    // Update timestamp
                    SaveTickCountFile();

                    // Create changeBatch
                    ChangeBatch changeBatch = new ChangeBatch(this.IdFormats, destinationKnowledge, myForgottenKnowledge);

                    // Add unordered ItemChanges to changeBatch
                    changeBatch.BeginUnorderedGroup();
                    changeBatch.AddChanges(Changelist);
                    // Both estimates are simply the number of changes. The WorkEstimate of 2 that
                    // DetectChanges gives group items is not summed here. For example, three
                    // changes give 3 for both values.
                    changeBatch.BatchWorkEstimate = (uint)Changelist.Count;
                    changeBatch.RemainingSessionWorkEstimate = (uint)Changelist.Count;
                    bool bIsLastBatch = false;
                    // Close unordered ItemChanges group
                    if (Changelist.Count < batchSize || Changelist.Count == 0)
                    {
                        changeBatch.SetLastBatch();
                        bIsLastBatch = true;
                    }

                    // The flag tells the framework whether this group completes the item range, so
                    // it matches the last-batch decision made just above.
                    changeBatch.EndUnorderedGroup(myKnowledge, bIsLastBatch);

                    dataRetriever = this;
                    SetLastProcessMethodInfo("End : GetChangeBatch");
                    return changeBatch;
                }
                catch (CustomAPILoadingException ecs)
                {
                    throw new CustomAPILoadingException(ecs.Message);
                }
                catch (Exception ee)
                {
                    DebugPrint(ee.ToString(), SYNC_TYPE.common);
                    if (ErrorReason == Error_Reason.NONE)
                    {
                        ErrorReason = Error_Reason.OTHERERROR;
                    }
                }
                finally
                {
                    // The out parameter has to be definitely assigned on every path. The general
                    // catch falls through to the final return without assigning it, so the finally
                    // block does it.
                    dataRetriever = this;
                }
                SetLastProcessMethodInfo("End : GetChangeBatch");
                return null;
        }

        /// <summary>
        /// Sets the batch size and destination knowledge for the sync session. 
        /// The destination vector should be set to the local destination knowledge 
        /// because only one sync session was initiated and, correspondingly, only 
        /// destination knowledge is tracked.
        /// </summary>
        /// <param name="batchSize">Batch size</param>
        /// <param name="destinationKnowledge">Destination knowledge</param>
        public override void GetSyncBatchParameters(out uint batchSize, out SyncKnowledge destinationKnowledge)
        {
            // Knowledge is loaded or created in the constructor, so this only fires for an
            // instance built with the parameterless constructor that never set it.
            if (myKnowledge == null)
                throw new InvalidOperationException("Knowledge not yet loaded.");

            // The tick is stamped first so the knowledge handed to the source reflects every
            // version this replica has issued so far.
            myKnowledge.SetLocalTickCount(_tickCount);

            batchSize = RequestedBatchSize;
            // A clone is returned so the framework can change its copy without touching
            // myKnowledge.
            destinationKnowledge = myKnowledge.Clone();
        }

        /// <summary>
        /// The default does nothing, and nothing in this class calls it.
        /// </summary>
        public virtual void SaveConflict(
                                ItemChange conflictingChange,                                /* Change that incurs a conflict */
                                object data,                                                 /* Data retriever of the change */
                                SyncKnowledge knowledge                                 /* myknowledge */
                                ) { }

        /// <summary>
        /// The default reports that no destination version exists for any source change.
        /// </summary>
        public virtual bool TryGetDestinationVersion(ItemChange sourceChange, out ItemChange destinationVersion) { destinationVersion = null; return false; }

        /// <summary> 
        /// Processes a change batch that contains changes from the source 
        /// NotifyingChangeApplier object is used to process the changes from different numerous vendors as a same method.
        /// And it provides the conflict resolution function if couple of conflicted changes were occuried.
        /// </summary>
        /// <param name="conflictResolutionPolicy">Conflict resolution policy</param>
        /// <param name="sourceChanges">Source changes</param>
        /// <param name="dataRetriever">Data retriever object</param>
        /// <param name="callbackProxy">Callbacks</param>
        /// <param name="syncSessionStatistics">Sync session statistics</param>
        public override void ProcessChangeBatch(
                                ConflictResolutionPolicy resolutionPolicy,                          /* the policy which is specified by the user */
                                ChangeBatch sourceChanges,                                          /* Batch of ItemChanges from the source replica */
                                object dataRetriever,                                               /* Data retriever object */
                                SyncCallbacks callbackProxy,                                        /* Callbacks */
                                SyncSessionStatistics syncSessionStatistics                         /* Sync session statistics */
                                )
        {
            // Applies one incoming batch. It advances and saves the tick first, so versions
            // created while the batch is applied are newer than anything sent earlier. It then
            // builds one destination version per source change, in the same order, and passes both
            // lists to the framework's change applier.
            SetLastProcessMethodInfo("Begin : ProcessChangeBatch");
            ulong currentTick = GetNextTickCount();
            myKnowledge.SetLocalTickCount(currentTick);

            // Update timestamp
            SaveTickCountFile();

            // get conflicting change list - about ordinary delete
            List<ItemChange> lstDestinationConflictingChanges = new List<ItemChange>();
            ItemMetadata item;
            foreach (ItemChange sourceChange in sourceChanges)
            {
                ItemChange destinationVersion;

                // A known item is reported with its stored versions, as Deleted when it is a
                // tombstone and as Update otherwise. An item absent from the store is reported as
                // UnknownItem with UnknownVersion, which the applier treats as new to this
                // replica.
                if (metadataStore.TryGetItem(sourceChange.ItemId, out item))
                {
                    destinationVersion = new ItemChange(
                        this.IdFormats,
                        this.ReplicaId,
                        item.ItemId,
                        item.IsTombstone ? ChangeKind.Deleted : ChangeKind.Update,
                        item.CreationVersion,
                        item.ChangeVersion);
                }
                else
                {
                    destinationVersion = new ItemChange(
                    this.IdFormats,
                    this.replicaId,
                    sourceChange.ItemId,
                    ChangeKind.UnknownItem,
                    SyncVersion.UnknownVersion,
                    SyncVersion.UnknownVersion);
                }

                lstDestinationConflictingChanges.Add(destinationVersion);
            }

            //---------------------------------------------
            // Pass sourceChanges to the NotifyingChangeApplier object
            //---------------------------------------------
            {
                // The forgotten knowledge for this batch is built fresh from the current knowledge
                // instead of using myForgottenKnowledge.
                ForgottenKnowledge targetForgottenKnowledge = new ForgottenKnowledge(this.IdFormats, myKnowledge);
                {
                    NotifyingChangeApplier changeApplier = new NotifyingChangeApplier(this.IdFormats);

                    // The applier compares each source change with its destination version,
                    // resolves conflicts under resolutionPolicy and calls back into SaveItemChange
                    // on this object. The retriever is cast with "as", so one of another type
                    // arrives as null. Knowledge goes in as a clone, and the updated copy comes
                    // back through SaveChangeContext inside SaveItemChange.
                    changeApplier.ApplyChanges(
                        resolutionPolicy,
                        sourceChanges,
                        dataRetriever as IChangeDataRetriever,
                        lstDestinationConflictingChanges, /* detected in code above. */
                        myKnowledge.Clone(),
                        targetForgottenKnowledge,
                        this,
                        currentSessionContext,

                        //The following turns on/off NotifyingChangeApplierTarget callback functions
                        //Parameter is the object that implements IChangeDataRetriever.
                        callbackProxy
                    );
                    SetLastProcessMethodInfo("End : ProcessChangeBatch");
                }
            }
        }


        /// <summary>
        /// Returns an instance of a structure that implements IChangeDataRetriever.The provider always returns an instance of itself.
        /// This method can be overriden to return a more specialized IChangeDataRetriever interface.
        /// </summary>
        /// <returns>A data retriever to get information of the actual item.</returns>
        public virtual IChangeDataRetriever GetDataRetriever()
        {
            // Because the provider is its own retriever, LoadChangeData on this instance supplies
            // the data sent to the other side.
            return this;
        }

        /// <summary>
        /// This is the central function for this kind of auxilliary data
        /// It is called by framework itself.
        /// According to SyncMetaData as the incoming parameter, In this 
        /// function, various information which will be called in much of other
        /// functions are set for each item of the below items.
        /// 
        /// Storage        : Memory
        /// 
        /// </summary>
        /// <param name="saveAction"></param>
        /// <param name="change"></param>
        /// <param name="saveChangeContext"></param>
        public virtual void SaveItemChange(SaveChangeAction saveAction, ItemChange change, SaveChangeContext saveChangeContext)//ItemChange->changed Information
        {
            // Called by the change applier for each change it accepts. It resolves the local
            // metadata through GetMetadataItem and marks deletes as tombstones. It then runs
            // CheckDuplicate and the custom conflict rules, which may end the call early, and
            // finally calls ApplyChangeData, stores the metadata and takes the updated knowledge.
            // An early return skips the knowledge update for that change.
            SetLastProcessMethodInfo("Begin : SaveItemChange");
            DebugPrint("Enter SaveItemChange Function...", SYNC_TYPE.common);

            // ChangeData holds whatever LoadChangeData on the source's retriever returned.
            // Anything that is not a TransferMechanism becomes null here, and then the whole
            // duplicate and conflict block below is skipped.
            TransferMechanism data = saveChangeContext.ChangeData as TransferMechanism;

            ItemMetadata item = null;
            GetMetadataItem(ref item, data, change);

            // A subclass that leaves item null from GetMetadataItem makes the change a no-op:
            // nothing is applied, stored or added to the knowledge.
            if (item == null)
            {
                DebugPrint("GetMetadataItem(ref item, data, change) is null", SYNC_TYPE.common);
                SetLastProcessMethodInfo("End : SaveItemChange");
                return;
            }

            // ChangeKind is tested as a flag, so any kind that includes Deleted follows the
            // tombstone path.
            if ((change.ChangeKind & ChangeKind.Deleted) == ChangeKind.Deleted)
            {
                // For the sync types tested here, a delete reaching a non-phone provider while
                // _bToPhoneSyncFirst is false and DestinationWins is chosen is dropped. No
                // tombstone is written and the knowledge is not updated.
                if ((_enSyncType == SYNC_TYPE.Google) || (_enSyncType == SYNC_TYPE.Yahoo))
                {
                    if (!(this is PhoneProvider) && (!_bToPhoneSyncFirst) && CustomConflictMethod == ConflictResolutionAction.DestinationWins)
                    {
                        SetLastProcessMethodInfo("End : SaveItemChange");
                        return;
                    }
                }

                // The tombstone stays in the store, so DetectChanges later sends this item onward
                // as Deleted instead of forgetting it.
                item.IsTombstone = true;
                        
            }

            // The incoming versions are copied so that DetectChanges compares these values against
            // other replicas' knowledge later on.
            item.CreationVersion = change.CreationVersion;
            item.ChangeVersion = change.ChangeVersion;       //Changed version number for metadata file of this buddy 
            
            object targetItem = null;                         //checkduplicate에서 DB에서 찾아낸 item

            if (data != null)
            {
                // CheckDuplicate may replace item through ref and returns the matching stored
                // object in targetItem, which is later handed to the CustomConflicting event.
                FirstSyncDuplicateState currentConflictState = CheckDuplicate(ref item, data.ItemData, out targetItem); 
                
                // The applier can ask to update an item this store has never seen, for example
                // after a duplicate match gave it a new id. Switching to Create lets
                // ApplyChangeData insert the item instead of updating it.
                if (saveAction == SaveChangeAction.UpdateVersionAndData
                    && !metadataStore.Has(item.ItemId))
                {
                    saveAction = SaveChangeAction.Create;
                }
                ItemMetadata itemInListTemp = null;

                // The existing entry is marked as mapped and written back at once, before the
                // outcome below is known, so even the early returns keep the mark.
                if (metadataStore.TryGetItem(item.ItemId, out itemInListTemp))
                {
                    itemInListTemp.MappedItem = true;
                        metadataStore.SetItemInfo(itemInListTemp);
                }

                DebugPrint(string.Format("CheckDuplicate:[{0}]",currentConflictState.ToString()), SYNC_TYPE.common);

                // TotallySame and NoItemMerge end the call the same way, without applying data,
                // storing metadata or updating knowledge. They differ only in the logged state.
                if (currentConflictState == FirstSyncDuplicateState.TotallySame)
                {
                    // This direction test is true when _bToPhoneSyncFirst equals "this is
                    // PhoneProvider". For example, a non-phone provider with the flag false
                    // passes, and a phone provider with the flag false does not. Only the passing
                    // side records the Suid.
                    if (((!_bToPhoneSyncFirst) && (this is PhoneProvider == false))|| (_bToPhoneSyncFirst && (this is PhoneProvider)))
                    {
                        lstFirstCustomSyncSuid.Add(item.Suid);
                    }
                    SetLastProcessMethodInfo("End : SaveItemChange");
                    return;
                }
                else if (currentConflictState == FirstSyncDuplicateState.NoItemMerge)
                {
                    if (((!_bToPhoneSyncFirst) && (this is PhoneProvider == false)) || (_bToPhoneSyncFirst && (this is PhoneProvider)))
                    {
                        lstFirstCustomSyncSuid.Add(item.Suid);
                    }
                    SetLastProcessMethodInfo("End : SaveItemChange");
                    return;
                }
                else if (currentConflictState == FirstSyncDuplicateState.SameCanMerge)
                {
                    // SameCanMerge does not return early. It changes the action to a merge and
                    // falls through to ApplyChangeData and the metadata store.
                    saveAction = SaveChangeAction.UpdateVersionAndMergeData;

                    if (((!_bToPhoneSyncFirst) && (this is PhoneProvider == false)) || (_bToPhoneSyncFirst && (this is PhoneProvider)))
                    {
                        lstFirstCustomSyncSuid.Add(item.Suid);
                    }
                }
                else if (currentConflictState == FirstSyncDuplicateState.SameButConflict)
                {
                    // The event fires only on the two direction combinations tested, with the
                    // argument order reversed between them.
                    if (CustomConflicting != null)
                    {
                        if (((!_bToPhoneSyncFirst) && (this is PhoneProvider == false)))
                        {
                            CustomConflicting(data.ItemData, targetItem);
                        }
                        else if (_bToPhoneSyncFirst && (this is PhoneProvider))
                        {
                            CustomConflicting(targetItem, data.ItemData);
                        }
                    }

                    // Under DestinationWins, the side that passes the direction test keeps its
                    // local item, records the Suid and stops. The other side turns the change into
                    // a full overwrite.
                    if (CustomConflictMethod == ConflictResolutionAction.DestinationWins)
                    {
                        if (((!_bToPhoneSyncFirst) && (this is PhoneProvider == false)) || (_bToPhoneSyncFirst && (this is PhoneProvider)))
                        {
                            lstFirstCustomSyncSuid.Add(item.Suid);
                            SetLastProcessMethodInfo("End : SaveItemChange");
                            return;
                        }
                        else
                        {
                            saveAction = SaveChangeAction.UpdateVersionAndData;
                        }
                    }
                    else if (CustomConflictMethod == ConflictResolutionAction.SkipChange)
                    {
                        // SkipChange ignores the incoming data and, like the other early returns,
                        // leaves the knowledge unchanged for this item.
                        SetLastProcessMethodInfo("End : SaveItemChange");
                        return;
                    }
                    else if (CustomConflictMethod == ConflictResolutionAction.SourceWins)
                    {
                        // SourceWins always overwrites, on either side.
                        saveAction = SaveChangeAction.UpdateVersionAndData;
                    }
                }
            }
                //Upload
                //  PhoneProvider -> SaveItemChange

                if (ConflictDataList.Count > 0)
                {
                    // Only the head entry is compared. When it is SourceWins for this same item
                    // id, it is consumed and the save is skipped, even after the duplicate logic
                    // above chose an action.
                    ConflictData conflictData = ConflictDataList[0];
                    if ((conflictData.Action == ConflictResolutionAction.SourceWins) && (item.ItemId == conflictData.ItemId))
                    {
                        SetLastProcessMethodInfo("End : SaveItemChange");
                        DebugPrint("Leave SaveItemChange Function...", SYNC_TYPE.common);
                        ConflictDataList.Remove(conflictData);
                        return;
                    }
                }

            // The subclass writes the data to its own store here. The metadata and the knowledge
            // are updated only afterwards.
            ApplyChangeData(saveAction, change, item, saveChangeContext);
            // Metadata is stored for every action except a Create that arrived without change
            // data, so such a create leaves the store as it was.
            if (saveAction != SaveChangeAction.Create || saveChangeContext.ChangeData != null) // 중복되거나 .. 머지contact
            {
                metadataStore.SetItemInfo(item);
            }

            // Replaces both knowledge fields with the framework's updated copies. They reach the
            // knowledge file only when StoreKnowledgeForScope runs.
            saveChangeContext.GetUpdatedDestinationKnowledge(out myKnowledge, out myForgottenKnowledge);
            SetLastProcessMethodInfo("End : SaveItemChange");
            DebugPrint("Leave SaveItemChange Function...", SYNC_TYPE.common);
        }

        /// <summary>
        /// The default writes nothing, so a provider that does not override this only updates
        /// metadata.
        /// </summary>
        public virtual void ApplyChangeData(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
        {
        }     
 
        /// <summary>
        /// The override must set item. Leaving it null makes SaveItemChange return without doing
        /// anything.
        /// </summary>
        public virtual void GetMetadataItem(ref ItemMetadata item, TransferMechanism data, ItemChange change)
        {
        }
        
        /// <summary>
        /// Compares the incoming item with the local data and returns the duplicate state that
        /// drives SaveItemChange. It may swap item through ref and must return the matched local
        /// object through targetItem.
        /// </summary>
        public abstract FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, Object sourceItem, out Object targetItem);


        // This signature is used when a Full Sync (aka slow sync) is occuring.  Items not previously seen are first sent to 
        // the local provider via this call before being processed as if they were items seen by the call 
        // GetChangeBatch() \ ProcessChangeBatch()    
        public virtual void SaveChangeWithChangeUnits(
                                ItemChange changeToSave,                                            /* Item change */
                                SaveChangeWithChangeUnitsContext changeContext                      /* Has information about the change context */
                                ) { }

        /// <summary>
        /// Replaces the in-memory knowledge and immediately writes both objects to the knowledge
        /// file.
        /// </summary>
        public virtual void StoreKnowledgeForScope(SyncKnowledge knowledge, ForgottenKnowledge forgottenKnowledge)
        {
            myKnowledge = knowledge;
            myForgottenKnowledge = forgottenKnowledge;

            SaveKnowledgeFile();
        }


        /// <summary>
        /// This function is called in the early stage of the synchronization when using Sync Framework.Abouth ISyncSession.Start()
        /// </summary>
        /// <param name="position"> This object contains the information sending and receiving.</param>
        /// <param name="syncSessionContext"></param>
        public override void BeginSession(SyncProviderPosition position, SyncSessionContext syncSessionContext)
        {
            DebugPrint("BeginSession ", SYNC_TYPE.common);
            // This stored context is what ProcessChangeBatch later hands to the change applier.
            currentSessionContext = syncSessionContext;
        }

        /// <summary>
        /// This function is called in the last stage of the synchronization.
        /// If the syncSessionContext has some error information(ex, canceling), the sync finishes immediately
        /// by setting the event (<see cref="IsSyncCancel">IsSyncCancel</see>) to true.
        /// </summary>
        /// <param name="syncSessionContext"></param>
        public override void EndSession(SyncSessionContext syncSessionContext)
        {
            // Any non-null session status sets IsSyncCancel, not only a cancellation. Nothing in
            // this class resets it, so it stays set until code outside this class clears it.
            if (syncSessionContext.SyncSessionStatus != null)
            {
                IsSyncCancel = true;
            }

            string syncStatus =  syncSessionContext.SyncSessionStatus != null ? syncSessionContext.SyncSessionStatus.ToString() : string.Empty;
            DebugPrint("EndSession" + syncStatus, SYNC_TYPE.common);
        }

        public ulong GetNextTickCount()
        {
            // Pre-increments the counter, so a value of 1 returns 2 and leaves 2 in _tickCount.
            // Callers save the file themselves.
            return ++_tickCount;
        }

        /// <summary>
        /// While IsSyncStart is false, DetectChanges always runs FindLocalChanges(1). Once it is
        /// true, only the side matching _bToPhoneSyncFirst scans. Both flags are set from outside
        /// this class.
        /// </summary>
        public bool IsSyncCancel = false;
        public bool IsSyncStart = false;

        // SaveChangeActuallyMade Callback의 걸린 Item 개수를 판단한다.
        public int MemoPhoneinfoVersion = 0;
        /// <summary>
        /// GetMaxItemCount fills this. Int32.MaxValue stands for no usable limit from the profile.
        /// </summary>
        public int PhoneMaxItemCount = 0;
        public int MaxCallingTextCount = 0;
        public int PhonePrevItemCount = 0;
        protected int PhoneRealAddedCount = 0;
        /// <summary>
        /// GetMaxItemCount sets this for memo datastores only.
        /// </summary>
        public bool ManageTextMemoIntegrated = false;

        protected SYNC_DATASTORE _eSyncDatastore;

        protected IDeviceProfile _deviceProfile;
        protected IDeviceProfile _deviceProfileForDevice;

        /// <summary>
        /// Character limits derived from profile byte limits, halved for code page 1200.
        /// GetScheduleMaxLength sets them for schedule and to-do, and GetMemoMaxLength sets
        /// _iMaxLengthDetail for memo.
        /// </summary>
        protected int _iMaxLengthSubject;
        protected int _iMaxLengthDetail;
        protected int _iMaxLengthLocation;
        protected int _iMaxLengthTaskSubject;
        protected int _iMaxLengthTaskDetail;


        /// <summary>
        /// Keyed by the integer value of PROFILECATEGORY_SCHEDULE entries and filled by
        /// GetScheduleMaxLengthInfo. GetScheduleMaxLength reads it, so the fill has to happen
        /// first.
        /// </summary>
        protected Dictionary<int, DataFieldInfo> _dicItemMaxLengthInfo = new Dictionary<int, DataFieldInfo>();
        protected bool _isSupportSubjectField = false;
        /// <summary>
        /// CheckContactSupportOnlyAddrExt sets this for phonebook datastores.
        /// </summary>
        protected bool _bSupportOnlyAddrExt = false;

        protected SettingInfo _pbSettingInfo;

        public SettingInfo PbSettingInfo
        {
            get { return _pbSettingInfo; }
            set { _pbSettingInfo = value; }
        }


        // 컨택의 마이그레이션 판단을 위함
        protected bool _bIsTwoPhoneModeService = false;

        /// <summary>
        /// Used by SaveItemChange to pick the delete rule and by SetLastProcessMethodInfo as the
        /// first part of the trace text.
        /// </summary>
        public SYNC_TYPE _enSyncType;

        // Target -> Phone : True
        // Phone -> Target : False 
        public bool _bToPhoneSyncFirst;

        public bool SupportLastModificationTime { get; set; }
        public string LastModificationField { get; set; }

        public bool SupportSyncHistory { get; set; }
        public bool IsFirstSyncHistory { get; set; }
        public bool SupportRecurrenceException { get; set; }

        public bool SupportGroup { get; set; }
        
        /// <summary>
        /// The constructor reads this from the registry. The value 1 turns on tracing in
        /// SetLastProcessMethodInfo, and any other value leaves it off.
        /// </summary>
        public int bPrintLastProcessMethod = 0;

        public bool GroupSyncOptionChanged
        {
            get { return _bGroupSyncOptionChanged; }
            set { _bGroupSyncOptionChanged = value; }
        }
        /// <summary>
        /// Both dictionaries are created empty at the end of the full constructor and stay null
        /// with the parameterless one.
        /// </summary>
        protected Dictionary<string, string> _dicChangedGroupNameForOutlook;
        public Dictionary<string, string> _dicChangedGroupNameForPhone;
        /// <summary>
        /// Stays null except for schedule and to-do datastores. GetScheduleAlarmType treats null as
        /// OnEventDay.
        /// </summary>
        protected Dictionary<string, EnumProfileAlarmTimeType> _dicAlarmProfile = null;
        private bool _bGroupSyncOptionChanged = false;

        public string _sLastProcessMethodName = string.Empty;
        private string _sProviderType = string.Empty;
        #endregion

        /// <summary>
        /// Leaves the store, knowledge, paths and profiles unset. The subclass must set them before
        /// syncing, or GetSyncBatchParameters throws.
        /// </summary>
        public GeneralProvider()
        {
        }

        public GeneralProvider(
            SYNC_DATASTORE datastore,
            Guid replicaId,                                                     // replica unique identifier
            string folderPath,                                                  // file system path to replica's conflicts folder
            string knowledgeFilePath,                                           // full path to file where knowledge is saved
            string metadataFilePath,                                            // full path to file where all metadata live
            string tickCountFilePath,                                           // full path to file where tick count is saved
            IDeviceConnection connection)                                       // additional device connection information
        {
            // The order here matters. The store, tick file and knowledge file are opened first,
            // because CreateKnowledgeBlob seeds new knowledge with the tick loaded just before it.
            // The device profile is then read, and the datastore-specific limits are filled last.
            _eSyncDatastore = datastore;

            // A SyncId built from a Guid is 16 bytes, which matches the replica length fixed in
            // IdFormats.
            ReplicaId = new SyncId(replicaId);
            FolderPath = folderPath;
            KnowledgeFilePath = knowledgeFilePath;
            MetadataFilePath = metadataFilePath;
            TickCountFilePath = tickCountFilePath;
            ProviderName = providerName;
            _deviceConnection = connection;
            ErrorReason = Error_Reason.NONE;

            metadataStore = new MetadataStore();

            // If the existing file cannot be loaded, the code falls back to Create, so a file that
            // fails to load does not stop construction.
            if (File.Exists(metadataFilePath))
            {
                if (!metadataStore.Load(MetadataFilePath))
                {
                    metadataStore.Create(MetadataFilePath);
                }
            }
            else
            {
                metadataStore.Create(MetadataFilePath);
            }

            // Load the tickCount file, if it doesn't exist then save the current file
            if (File.Exists(tickCountFilePath))
            {
                // Without a tick file, the starting value 1 and the default date are written out,
                // so later loads find a file.
                LoadTickCountFile();
            }
            else
            {
                SaveTickCountFile();
            }

            // Load the knowledge file, if it doesn't exist then create knowledge and save it to file
            if (File.Exists(knowledgeFilePath))
            {
                // LoadKnowledgeFile throws when the stored replica id differs from the one passed
                // in, which makes construction fail.
                LoadKnowledgeFile();
            }
            else
            {
                CreateKnowledgeBlob();
            }

            string sCategory=string.Empty;

            // Any other datastore leaves the category empty, and that empty string is passed to
            // GetDeviceProfile unchanged.
            if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK)
            {
            	sCategory = "Phonebook";
            }
            else if ((_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_SCHEDULE)  ||  (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_TODO))
            {
            	sCategory = DEVICEPROFILE_EVENT_CATEGORY;
            }
            else if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_MEMO)
            {
            	sCategory = "Memo";
            }

            // The connection and its Parent must not be null. Besides the category profile, the
            // "Device" profile is fetched as well.
            _deviceProfile = connection.Parent.GetDeviceProfile(sCategory);
            _deviceProfileForDevice = connection.Parent.GetDeviceProfile("Device");

            // GetMaxItemCount reuses the profile fetched just above and only fetches one itself
            // when that profile is null.
            GetMaxItemCount();

            //ScheduleAlarm 생성
            if ((_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_SCHEDULE) ||  (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_TODO))
            {
                // The dictionary has to exist before GetAlarmType, which begins by clearing it.
                // GetScheduleMaxLengthInfo has to run before GetScheduleMaxLength, which only
                // reads the entries it added.
                _dicAlarmProfile = new Dictionary<string, EnumProfileAlarmTimeType>();
                GetAlarmType();
                GetScheduleMaxLengthInfo();

                if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_SCHEDULE)
                {
                    GetScheduleMaxLength(CalendarEnumType.SCHEDULEEVENT);
                }
                else if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_TODO)
                {
                    GetScheduleMaxLength(CalendarEnumType.TASKEVENT);
                }
            }
            else if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK)
            {
                CheckContactSupportOnlyAddrExt();
            }
            else if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_MEMO)
            {
                GetMemoMaxLength();
            }
            // Registry.GetValue returns the default 0 when the value is absent and null when the
            // key is absent. The "as int?" cast turns a non-integer value into null too, and "??
            // 0" maps all of these to 0.
            bPrintLastProcessMethod = (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Quavilor\Evvinor2.0\", "PrintLastMethod", 0) as int?) ?? 0;
            _dicChangedGroupNameForOutlook = new Dictionary<string, string>();
            _dicChangedGroupNameForPhone = new Dictionary<string, string>();
        }

        public uint RequestedBatchSize
        {
            get
            {
                return requestedBatchSize;
            }

            set
            {
                requestedBatchSize = value;
            }
        }

        #region File Control functions

        /// <summary>
        /// Writes the tick count and then the last-synced date. LoadTickCountFile reads them back
        /// in that order. The stream is closed in finally even when serialization throws.
        /// </summary>
        protected void SaveTickCountFile()
        {
            FileStream fs = new FileStream(TickCountFilePath, FileMode.OpenOrCreate);
            BinaryFormatter bformatter = new BinaryFormatter();

            try
            {
                bformatter.Serialize(fs, _tickCount);
                bformatter.Serialize(fs, _lastSyncedDate);
            }
            finally
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Records the sync time in the field before saving, so the file and _lastSyncedDate agree.
        /// </summary>
        public void SaveTickCountFile(System.DateTime dtLastSynced)
        {
            _lastSyncedDate = dtLastSynced;
            SaveTickCountFile();
        }

        protected void LoadTickCountFile()
        {
            // Expects two serialized values. If deserialization throws, for example on a file that
            // holds only a bare 8-byte count, the stream is rewound and the first eight bytes are
            // read as a raw UInt64.
            FileStream fs = new FileStream(TickCountFilePath, FileMode.OpenOrCreate);
            BinaryFormatter bformatter = new BinaryFormatter();
            bool bLoadSuccess = false;

#pragma warning disable 0168
            try
            {
                _tickCount = (ulong)bformatter.Deserialize(fs);
                _lastSyncedDate = (DateTime)bformatter.Deserialize(fs);
                bLoadSuccess = true;
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString(), SYNC_TYPE.Outlook_Memo);
                DebugPrint("error LoadTickCountFile. maybe there is no _lastSyncedDate..", SYNC_TYPE.Outlook_Memo);
            }
#pragma warning restore 0168

            if (bLoadSuccess == false)
            {
                // Closing the BinaryReader also closes fs, and the later fs.Close is then
                // harmless.
                fs.Position = 0;
                BinaryReader reader = new BinaryReader(fs);
                try
                {
                    _tickCount = reader.ReadUInt64();
                }
                finally
                {
                    reader.Close();
                }
            }

            fs.Close();
        }

        protected void CreateKnowledgeBlob()
        {
            // New knowledge starts at the current tick, and the forgotten knowledge is derived
            // from it. Both are saved at once, so the next start finds a knowledge file.
            myKnowledge = new SyncKnowledge(this.IdFormats, ReplicaId, _tickCount);
            myForgottenKnowledge = new ForgottenKnowledge(this.IdFormats, myKnowledge);
            SaveKnowledgeFile();
        }

        protected void SaveKnowledgeFile()
        {
            // Knowledge is written before forgotten knowledge, the same order LoadKnowledgeFile
            // reads.
            FileStream fs = new FileStream(KnowledgeFilePath, FileMode.OpenOrCreate);
            BinaryFormatter bformatter = new BinaryFormatter();

            try
            {
                bformatter.Serialize(fs, myKnowledge);
                bformatter.Serialize(fs, myForgottenKnowledge);
            }
            finally
            {
                fs.Close();
            }
        }

        protected void LoadKnowledgeFile()
        {
            // FileMode.Open throws if the file is absent. The constructor only calls this after
            // File.Exists returned true.
            FileStream fs = new FileStream(KnowledgeFilePath, FileMode.Open);
            BinaryFormatter bformatter = new BinaryFormatter();

            try
            {
                myKnowledge = (SyncKnowledge)bformatter.Deserialize(fs);
                // Each loaded object is checked against the constructor's replica id. A file
                // written for another replica throws instead of being used.
                if (myKnowledge.ReplicaId != ReplicaId)
                    throw new Exception("Replica id of loaded knowledge doesn't match replica id provided in constructor.");

                myForgottenKnowledge = (ForgottenKnowledge)bformatter.Deserialize(fs);
                if (myForgottenKnowledge.ReplicaId != ReplicaId)
                    throw new Exception("Replica id of loaded forgotten knowledge doesn't match replica id provided in constructor.");
            }
            finally
            {
                fs.Close();
            }
        }
        #endregion

        /// <summary>
        /// The override scans the local data and updates the metadata store before DetectChanges
        /// reads it. iSequence is 1 before the sync has started and 2 afterwards.
        /// </summary>
        protected virtual void FindLocalChanges(int iSequence)
        {
        }

        // Loads all new, changed, or deleted items, up to batchSize.  
        protected List<ItemChange> DetectChanges(SyncKnowledge destinationKnowledge, uint batchSize)
        {
            // Returns the changes the destination lacks, in create, update, delete order. It first
            // lets FindLocalChanges refresh the store, stamps the knowledge with the tick, and
            // maps destinationKnowledge onto local terms. It then walks the store, emitting an
            // ItemChange for each version outside the mapped knowledge, up to batchSize.
            SetLastProcessMethodInfo("Begin : DetectChanges");
            List<ItemChange> Changelist = new List<ItemChange>();

            // sanity check params
            if (destinationKnowledge == null)
                throw new ArgumentNullException("destinationKnowledge");
            if (batchSize < 0)
                throw new ArgumentOutOfRangeException("batchSize");

            // The tick is read before FindLocalChanges and stamped after it, so versions created
            // during the scan get the same snapshot value.
            ulong currentTick = _tickCount;

            //SYNC가 처음이랑 이전에 상태는 GetChangeDetialedInfo가 한번만 실행되는 상태어야 한다. (문제ts)
            //해당 원인을 못찾아내서 2009년6월3일에 상태임시 조치. SyncStatas Enum 값을 추가해, GP UeryC건에 대해서만 FindLocalchange 호출
            
            if (IsSyncStart == false)
            {
                // Before IsSyncStart, every provider scans with sequence 1. Afterwards only the
                // phone provider when _bToPhoneSyncFirst is true, or a non-phone provider when it
                // is false, scans with sequence 2. The other side sends what is already in its
                // store.
                FindLocalChanges(1);
            }
            // pc to phone
            else if (this is PhoneProvider)
            {
                if (_bToPhoneSyncFirst)
                {
                    FindLocalChanges(2);
                }
            }
            else if (!_bToPhoneSyncFirst)
            {
                FindLocalChanges(2);
            }


            // if this isn't set then the knowledge being sent may not be up to date.
            myKnowledge.SetLocalTickCount(currentTick);

            // get the part of this knowledge not known by destination
            //해당 결과를 가지고 Destinationknowledge와 현재 단말의 knowledge에 차이점을 가지고 온다.
            //Ex)메일 송수신테스트의 경우 상대방하고 무조건 내가 가지고 있는 knowledge가 많다고 생각하면 된다. 
            //Phone -> 변경이 있을 경우 touch한 discrpency(불일치점) ,원인은 강제적으로 increaseversion를 한번더 실행했기때문
            //Target-> 변경이 없을 경우 incretask를 한번만 실행하므로 discrpency가 일어나지 않음.
            //결론 -> syncknowledge는 touch관련 변경시 조정필요하단 이야기이다.
            SyncKnowledge unknownToDestinationKnowledge = myKnowledge.MapRemoteKnowledgeToLocal(destinationKnowledge);

            {
                // A null store yields null instead of an empty list.
                if (metadataStore == null)
                {
                    SetLastProcessMethodInfo("End : DetectChanges");
                    return null;
                }

                DebugPrint("Change List Begin", SYNC_TYPE.common);

                // get unknown metadata from store
                //결과값을 이용해 Changelist를 구한다.
                //====> 변경의 itemchange list를 조립하면 끝 (= )

                #region Changelist 조립

                foreach (ItemMetadata item in metadataStore)
                {
                    // check if destination knows this item
                    if (!unknownToDestinationKnowledge.Contains(replicaId, item.ItemId, item.ChangeVersion))
                    {
                        // doesn't know this version yet so send it
                        
                        ItemChange itemchange = new ItemChange(
                            this.IdFormats,
                            replicaId,
                            item.ItemId,
                            (item.IsTombstone)
                                ? ChangeKind.Deleted
                                : ChangeKind.Update, // use Update just in case, maybe it doesn't exist in dest.
                            item.CreationVersion,
                            item.ChangeVersion);

                        // Group metadata is weighted 2 and other items 1.
                        // SortChangeInfoByChangeType depends on exactly these two values to put
                        // groups first.
                        if ((item is ItemGroupMetadata) == true)
                        {
                            itemchange.WorkEstimate = 2;
                        }
                        else
                        {
                            itemchange.WorkEstimate = 1;
                        }

                        // The count is checked after every item, so the list stops at batchSize.
                        // For example, batchSize 2 with five unknown items returns the first two
                        // in store order, and the rest go out in later batches.
                        Changelist.Add(itemchange);
                    }

                    // make sure we don't return more than batchSize ItemChanges 
                    if (Changelist.Count == batchSize)
                        break;
                }
                #endregion
                DebugPrint("Change List End", SYNC_TYPE.common);
            }

            // Sorting happens after the cap, so it orders only the items already picked for this
            // batch.
            Changelist = SortChangeInfoByChangeType(Changelist);
            SetLastProcessMethodInfo("End : DetectChanges");
            return Changelist;
        }

        /// <summary>
        /// Retrieves the key attribute of an item change.
        /// </summary>
        /// <param name="context">Load change context</param>
        public virtual object LoadChangeData(LoadChangeContext context)
        {
            // The base returns null, which SaveItemChange on the other side treats as having no
            // data to compare or merge.
            return null;
        }


        /// <summary>
        /// 전체 모델의 전체 스키마에서 previtem 개수를 산출한다.
        /// 모델정의
        /// </summary>
        /// <returns></returns>
        public int GetPrevSyncItemCount()
        {
            // Counts live entries and skips tombstones. For example, five entries with two
            // tombstones give 3.
            int PhoneprevItemCount = 0;

            for (int i = 0; i < metadataStore.NumEntries; i++)
            {
                ItemMetadata item = metadataStore.GetItem(i);

                if (!item.IsTombstone)
                {
                    PhoneprevItemCount++;
                }
            }
            return PhoneprevItemCount;
        }

        /// <summary>
        /// 위의 함수를 각 데이터 테이블의 타입에 따르도록 변경
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public int GetPrevSyncItemCount(SYNC_TABLES type)
        {
            // For PHONEBOOK only contact metadata counts, and for GROUP only group metadata. Any
            // other table type counts every live entry.
            int PhoneprevItemCount = 0;

            for (int i = 0; i < metadataStore.NumEntries; i++)
            {
                ItemMetadata item = metadataStore.GetItem(i);

                if (!item.IsTombstone)
                {
                    if (type == SYNC_TABLES.SYNC_TABLE_PHONEBOOK && item is ItemContactMetadata == false)
                    {
                        continue;
                    }
                    else if (type == SYNC_TABLES.SYNC_TABLE_GROUP && item is ItemGroupMetadata == false)
                    {
                        continue;
                    }
                    PhoneprevItemCount++;
                }
            }
            return PhoneprevItemCount;
        }

        public bool SameMetadataType(SyncId itemId, SYNC_TABLES type)
        {
            // True only when the item exists and its metadata class matches one of the four table
            // types listed. An absent item or any other table type gives false.
            ItemMetadata item = null;
            if (metadataStore.TryGetItem(itemId, out item))
            {
                if (type == SYNC_TABLES.SYNC_TABLE_PHONEBOOK && item is ItemContactMetadata)
                {
                    return true;
                }
                else if (type == SYNC_TABLES.SYNC_TABLE_GROUP && item is ItemGroupMetadata)
                {
                    return true;
                }
                else if (type == SYNC_TABLES.SYNC_TABLE_SCHEDULE && item is ItemScheduleMetadata)
                {
                    return true;
                }
                else if (type == SYNC_TABLES.SYNC_TABLE_MEMO && item is ItemMemoMetadata)
                {
                    return true;
                }
            }

            return false;
        }

        //ScheduleAlarm
        protected EnumProfileAlarmTimeType GetScheduleAlarmType(string sCategoryEnum)
        {
            // The numeric category is turned into a name first. It then tries an exact key, then
            // any stored entry, then OnEventDay.
            string category = ConvertCategoryEnum2String(sCategoryEnum);

            if (_dicAlarmProfile == null)
            {
                return EnumProfileAlarmTimeType.OnEventDay;
            }

            if (_dicAlarmProfile.ContainsKey(category))
            {
                return _dicAlarmProfile[category];
            }

            // The loop returns the first entry enumeration yields, so an unmatched category,
            // including an unparsable one, gets some configured alarm type whenever the dictionary
            // is not empty.
            foreach (KeyValuePair<string, EnumProfileAlarmTimeType> kvpItem in _dicAlarmProfile)
            {
                return kvpItem.Value;
            }

            return EnumProfileAlarmTimeType.OnEventDay;
        }

        private string ConvertCategoryEnum2String(string sCategoryEnum)
        {
            int iCategoryEnum = 0;
            // Text that is not an integer gives an empty string, which is never a key here.
            if (int.TryParse(sCategoryEnum, out iCategoryEnum) == false)
            {
                return string.Empty;
            }

            ScheduleEnumType scheduleEnum = (ScheduleEnumType)iCategoryEnum;
            string sScheduleEnum = scheduleEnum.ToString().ToUpper();
            // Keeps the upper-cased enum name after its first underscore, so PREFIX_NAME becomes
            // NAME. With no underscore, IndexOf gives -1, and adding 1 keeps the whole name.
            return sScheduleEnum.Substring((sScheduleEnum.IndexOf("_") + 1));
        }

        void GetAlarmType()
        {
            // Clearing first keeps the Add calls in GetAlarmTypeDictionary from throwing on a key
            // already present.
            _dicAlarmProfile.Clear();

            // A null profile falls back to fetching the calendar category profile.
            IDeviceProfile profileEvent = _deviceProfile;
            if (profileEvent == null)
                profileEvent = _deviceConnection.Parent.GetDeviceProfile(DEVICEPROFILE_EVENT_CATEGORY);

            // Each category is probed separately. Only those whose profile field exists and parses
            // are added, under the upper-cased name.
            GetAlarmTypeDictionary(_dicAlarmProfile, "Schedule", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Appointment", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Miscellaneous", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Anniversary", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Business", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "BussinessTrip", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Birthday", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Crammer", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Circle", profileEvent);

            GetAlarmTypeDictionary(_dicAlarmProfile, "Club", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Drive", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Dinner", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Education", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Examination", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Feast", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Famble", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Holiday", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Hobby", profileEvent);
          
            GetAlarmTypeDictionary(_dicAlarmProfile, "HairSalon", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Important", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Karaoke", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Lesson", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Meeting", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Personal", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Private", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "SpecialOccasion", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "SideJob", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Sports", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Shopping", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "SickDay", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Travel", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Training", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Viewing", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Wedding", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Event", profileEvent);
            GetAlarmTypeDictionary(_dicAlarmProfile, "Memo", profileEvent);
        }

        private void GetAlarmTypeDictionary(Dictionary<string, EnumProfileAlarmTimeType> dicResult, string sCategory, IDeviceProfile profileEvent)
        {
            DataFieldInfo dataFieldInfo = new DataFieldInfo();

            EnumProfileAlarmTimeType enumAlarmTimeType = EnumProfileAlarmTimeType.OnEventDay;

            // Tries one profile field and then the other for this category. If neither exists, the
            // category is left out.
            dataFieldInfo = profileEvent.GetFieldInfo(589853, sCategory);
            if (dataFieldInfo == null)
            {
                dataFieldInfo = profileEvent.GetFieldInfo(589852, sCategory);
                if (dataFieldInfo == null)
                {
                    return;
                }
            }

            try
            {
                // Enum.Parse matches the field's dataType text against the alarm enum names.
                // Unparsable text makes the method return without adding the category.
                enumAlarmTimeType = (EnumProfileAlarmTimeType)Enum.Parse(typeof(EnumProfileAlarmTimeType), dataFieldInfo.dataType);
            }
            catch
            {
                //오류가 발생될 경우 Return 한다.
                return;
            }

            // Keys are upper-cased, so "Birthday" is stored as "BIRTHDAY", matching the
            // upper-cased names that ConvertCategoryEnum2String produces.
            dicResult.Add(sCategory.ToUpper(), enumAlarmTimeType);
        }

        protected void GetMaxItemCount()
        {
            // Reads the datastore's item limit from the profile and falls back to fetching a
            // profile when none was loaded. Memo datastores also read the text limit and the
            // version that decide ManageTextMemoIntegrated.
            IDeviceProfile deviceProfile = _deviceProfile;

            if (deviceProfile == null)
            {
                string sCategory = string.Empty;

                if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK)
                {
                    sCategory = "Phonebook";
                }
                else if ((_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_SCHEDULE) ||
                    (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_TODO))
                {
                    sCategory = DEVICEPROFILE_EVENT_CATEGORY;
                }
                else if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_MEMO)
                {
                    sCategory = "Memo";
                }

                deviceProfile = _deviceConnection.Parent.GetDeviceProfile(sCategory);
            }

            int profilecategory = 0;
            if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK)
            {
                profilecategory = (int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_MAXLIMIT;
            }
            else if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_SCHEDULE)
            {
                profilecategory = (int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_MAXLIMIT;
            }
            else if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_TODO)
            {
                profilecategory = (int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_MAXLIMIT;
            }
            else if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_MEMO)
            {
                profilecategory = (int)PROFILECATEGORY_MEMO.MEMO_MAXLIMIT;
            }

            DataFieldInfo info;
            info = deviceProfile.GetFieldInfo(profilecategory);
            if (_eSyncDatastore == SYNC_DATASTORE.SYNC_DATASTORE_MEMO)
            {
                // For memo, Int32.Parse throws on a non-numeric value, unlike the TryParse path
                // used for other datastores. When the first limit is empty, the row-count field is
                // tried next.
                if (info != null && info.value.Length > 0)
                    PhoneMaxItemCount = Int32.Parse(info.value);
                else
                {
                    //				<Data type="PIMMAXROWCOUNT" require="1" value="20000" category="1048578" log_display="0x11" />
                    info = deviceProfile.GetFieldInfo((int)PROFILECATEGORY_MEMO.MEMO_PIMMAXROWCOUNT);
                    if (info != null && info.value.Length > 0)
                        PhoneMaxItemCount = Int32.Parse(info.value);
                }

                info = deviceProfile.GetFieldInfo((int)PROFILECATEGORY_MEMO.MEMO_TEXT_MAXLIMIT);
                if (info != null && info.value.Length > 0)
                    MaxCallingTextCount = Int32.Parse(info.value);

                info = deviceProfile.GetFieldInfo((int)PROFILECATEGORY_MEMO.MEMO_MEMOPHONEINFO_VERSION);
                if (info != null && info.value.Length > 0)
                    MemoPhoneinfoVersion = Int32.Parse(info.value);

                // Version 2 always counts as integrated, and version 1 only with a text limit of
                // -1. For example, version 1 with text limit 500 gives false.
                if (MemoPhoneinfoVersion == 2 || (MemoPhoneinfoVersion == 1 && MaxCallingTextCount == -1))
                    ManageTextMemoIntegrated = true;
                else
                    ManageTextMemoIntegrated = false;
            }
            else
            {
                // TryParse writes 0 into PhoneMaxItemCount on failure, and the else branch then
                // replaces it with Int32.MaxValue.
                if (info != null && Int32.TryParse(info.value, out PhoneMaxItemCount) == true)
                {
                }
                else
                {
                    PhoneMaxItemCount = Int32.MaxValue;
                }
            }

            // A profile value of 0 or below means no limit, so "0" ends as Int32.MaxValue, while
            // "500" stays 500.
            if (PhoneMaxItemCount <= 0)
            {
                PhoneMaxItemCount = Int32.MaxValue;
            }
        }

        protected string GetLastModificationFieldName(SYNC_DATASTORE datastore)
        {
            // Returns the schema field used as a change marker for the datastore, or an empty
            // string. To-do and other datastores leave the key path empty and never match one of
            // the names.
            string lastModificationField = string.Empty;
            string schema = null;
            string sKeyPath = string.Empty;
            string[] fieldDefinitions = null;

            if (datastore == SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK)
            {
                sKeyPath = "PhoneBook.schema.PHONEBOOK.createTable";
            }
            else if (datastore == SYNC_DATASTORE.SYNC_DATASTORE_SCHEDULE)
            {
                sKeyPath = "Schedule.schema.CALENDAR_EVENT.createTable";
            }
            else if (datastore == SYNC_DATASTORE.SYNC_DATASTORE_MEMO)
            {
                sKeyPath = "Memo.schema.MEMOS.createTable";
            }

            // The schema text is split by SyncHelper.MakeSchemaArray. A null result returns the
            // empty string at once.
            schema = _deviceConnection.Parent.GetModelDBProperty(sKeyPath);
            fieldDefinitions = SyncHelper.MakeSchemaArray(schema);
            if (fieldDefinitions == null)
                return lastModificationField;

            foreach (string field in fieldDefinitions)
            {
                if (datastore == SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK)
                {
                    //////======Contact Last modification Field=LAST_REVISION========////
                    if (field == "LAST_REVISION")
                    {
                        lastModificationField = field;
                        break;
                    }
                }
                else if (datastore == SYNC_DATASTORE.SYNC_DATASTORE_SCHEDULE)
                {
                    if (field == "LAST_MODIFIED")
                    {
                        // For schedules the field is used only on the two platform types listed
                        // here, and other platforms get an empty string.
                        if ((_dataProvider.DevicePlatformType == PlatformType.DCP_1level_INDIRECT_LINUX) ||
                            (_dataProvider.DevicePlatformType == PlatformType.DCP_1level_INDIRECT_ANDROID))
                        {
                            lastModificationField = field; // tick count
                            break;
                        }
                    }
                }
                else if (datastore == SYNC_DATASTORE.SYNC_DATASTORE_MEMO)
                {
                    if (field == "CREATE_DATE")
                    {
                        lastModificationField = field; // tick count
                        break;
                    }
                }
            }
            return lastModificationField;
        }

        protected bool GetScheduleMaxLengthInfo()
        {
            // Fills _dicItemMaxLengthInfo with the schedule length fields the profile has. Event
            // fields are looked up under the chosen sub-category, and task fields without one.
            // Dictionary.Add throws on a repeated key, so this runs once per instance, as the
            // constructor does.
            string sSubCategory = "Schedule";
            if (_deviceProfile.CheckItem(589861))
            {
                sSubCategory = "Schedule";
            }
            else if (_deviceProfile.CheckItem(589865))
            {
                sSubCategory = "Appointment";
            }

            DataFieldInfo dataFieldInfo = null;

            dataFieldInfo = _deviceProfile.GetFieldInfo((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_SUBJECT_MAXLIMIT, sSubCategory);
            if (dataFieldInfo != null)
            {
                _dicItemMaxLengthInfo.Add((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_SUBJECT_MAXLIMIT, dataFieldInfo);
                // The flag records that the profile has an event subject limit.
                _isSupportSubjectField = true;
            }

            dataFieldInfo = _deviceProfile.GetFieldInfo((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_LOCATION_MAXLIMIT, sSubCategory);
            if (dataFieldInfo != null)
            {
                _dicItemMaxLengthInfo.Add((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_LOCATION_MAXLIMIT, dataFieldInfo);
            }

            dataFieldInfo = _deviceProfile.GetFieldInfo((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_NOTE_MAXLIMIT, sSubCategory);
            if (dataFieldInfo != null)
            {
                _dicItemMaxLengthInfo.Add((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_NOTE_MAXLIMIT, dataFieldInfo);
            }

            dataFieldInfo = _deviceProfile.GetFieldInfo((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_SUBJECT_MAXLIMIT);
            if (dataFieldInfo != null)
            {
                _dicItemMaxLengthInfo.Add((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_SUBJECT_MAXLIMIT, dataFieldInfo);
            }

            dataFieldInfo = _deviceProfile.GetFieldInfo((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_NOTE_MAXLIMIT);
            if (dataFieldInfo != null)
            {
                _dicItemMaxLengthInfo.Add((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_NOTE_MAXLIMIT, dataFieldInfo);
            }
            return true;
        }

        protected void GetScheduleMaxLength(CalendarEnumType calType)
        {
            // Turns the stored profile entries into character limits for events or tasks. The code
            // page comes from the subject field and falls back to the note field when the subject
            // gave 0.
            Dictionary<int, DataFieldInfo> dicItemMaxLengthInfo = _dicItemMaxLengthInfo;

            int iCodePage = 0;
            int iSubjectMaxlength = 0;
            int iDetailMaxlength = 0;
            int iLocationMaxlength = 0;
            int iProfileCategory = 0;
            bool bCheckCalTypeEvent = false;

            bCheckCalTypeEvent = calType == CalendarEnumType.TASKEVENT ? false : true;
            iProfileCategory = bCheckCalTypeEvent ? (int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_SUBJECT_MAXLIMIT : (int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_SUBJECT_MAXLIMIT;
            if (dicItemMaxLengthInfo.ContainsKey(iProfileCategory))
            {
                DataFieldInfo dataFieldInfo = dicItemMaxLengthInfo[iProfileCategory];
                if (dataFieldInfo != null)
                {
                    iSubjectMaxlength = dataFieldInfo.maxLength;
                    iCodePage = ImportPrePIMSData.Charset2CodePage(dataFieldInfo.charset);
                }
            }

            iProfileCategory = bCheckCalTypeEvent ? (int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_NOTE_MAXLIMIT : (int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_NOTE_MAXLIMIT;
            if (dicItemMaxLengthInfo.ContainsKey(iProfileCategory))
            {
                DataFieldInfo dataFieldInfo = dicItemMaxLengthInfo[iProfileCategory];
                if (dataFieldInfo != null)
                {
                    iDetailMaxlength = dataFieldInfo.maxLength;
                    if (iCodePage == 0)
                    {
                        iCodePage = ImportPrePIMSData.Charset2CodePage(dataFieldInfo.charset);
                    }
                }
            }

            // The double negation is true for events only, so task limits never include a
            // location.
            if ((!bCheckCalTypeEvent) == false)
            {
                if (dicItemMaxLengthInfo.ContainsKey((int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_LOCATION_MAXLIMIT))
                {
                    DataFieldInfo dataFieldInfo = dicItemMaxLengthInfo[(int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_LOCATION_MAXLIMIT];
                    if (dataFieldInfo != null)
                    {
                        iLocationMaxlength = dataFieldInfo.maxLength;
                    }
                }
            }

            // With code page 1200 each byte limit is halved, so a subject limit of 80 becomes 40.
            // Odd values round down, so 81 also becomes 40.
            iSubjectMaxlength = iCodePage == 1200 ? iSubjectMaxlength / 2 : iSubjectMaxlength;
            iDetailMaxlength = iCodePage == 1200 ? iDetailMaxlength / 2 : iDetailMaxlength;
            iLocationMaxlength = iCodePage == 1200 ? iLocationMaxlength / 2 : iLocationMaxlength;

            // Event results go to the schedule fields and task results to the task fields. Any
            // other calendar type computes them and discards them.
            if (calType == CalendarEnumType.SCHEDULEEVENT)
            {
                _iMaxLengthSubject = iSubjectMaxlength;
                _iMaxLengthDetail = iDetailMaxlength;
                _iMaxLengthLocation = iLocationMaxlength;
            }
            else if (calType == CalendarEnumType.TASKEVENT)
            {
                _iMaxLengthTaskSubject = iSubjectMaxlength;
                _iMaxLengthTaskDetail = iDetailMaxlength;
            }
        }

        private void GetMemoMaxLength()
        {
            // Reads the memo note limit from the profile and halves it for code page 1200, the
            // same way schedules are handled. Without a profile field the limit stays 0.
            string sSubCategory = "Memo";
            int iCodePage = 0;
            int iDetailMaxlength = 0;

            DataFieldInfo dataFieldInfo = _deviceProfile.GetFieldInfo((int)PROFILECATEGORY_MEMO.MEMO_DETAIL_MAXLIMT, sSubCategory);
            if (dataFieldInfo != null)
            {
                iDetailMaxlength = dataFieldInfo.maxLength;
            }

            if (iCodePage == 0)
            {
                if (dataFieldInfo != null)
                    iCodePage = ImportPrePIMSData.Charset2CodePage(dataFieldInfo.charset);
            }

            iDetailMaxlength = iCodePage == 1200 ? iDetailMaxlength / 2 : iDetailMaxlength;

            _iMaxLengthDetail = iDetailMaxlength;
        }

        private List<Microsoft.Synchronization.ItemChange> SortChangeInfoByChangeType(List<Microsoft.Synchronization.ItemChange> changeInfo)
        {
            // Returns a new list with group changes (WorkEstimate 2) before all others. Within
            // each weight, creates come first, then updates, then deletes. For example, [contact
            // update, group create, contact delete] becomes [group create, contact update, contact
            // delete]. Items with any other weight or kind would be dropped, but DetectChanges
            // produces only these.
            Trace.WriteLine("[sync] Start SortChangeInfoByChangeType");
            int iCount_ItemCreate = 0;
            int iCount_ItemUpdate = 0;
            int iCount_ItemDelete = 0;
            
            List<Microsoft.Synchronization.ItemChange> sortedChanges = new List<Microsoft.Synchronization.ItemChange>();

            //1st workestimate == 2, itemcreate
            foreach (Microsoft.Synchronization.ItemChange item in changeInfo)
            {
                // An Update whose creation and change versions are equal counts as a create,
                // because the item has not changed since it was created.
                if ((item.WorkEstimate == 2) && (item.CreationVersion == item.ChangeVersion) && (item.ChangeKind == ChangeKind.Update))
                {
                    sortedChanges.Add(item);
                    iCount_ItemCreate++;
                }
            }

            //2nd workestimate == 2, itemUpdate
            foreach (Microsoft.Synchronization.ItemChange item in changeInfo)
            {
                if ((item.WorkEstimate == 2) && (item.CreationVersion != item.ChangeVersion) && (item.ChangeKind == ChangeKind.Update))
                {
                    sortedChanges.Add(item);
                    iCount_ItemUpdate++;
                }
            }

            //3rd workestimate == 2, itemDelete
            foreach (Microsoft.Synchronization.ItemChange item in changeInfo)
            {
                if ((item.WorkEstimate == 2) && (item.ChangeKind == ChangeKind.Deleted))
                {
                    sortedChanges.Add(item);
                    iCount_ItemDelete++;
                }
            }

            //5th workestimate == 1, itemcreate
            foreach (Microsoft.Synchronization.ItemChange item in changeInfo)
            {
                if ((item.WorkEstimate == 1) && (item.CreationVersion == item.ChangeVersion) && (item.ChangeKind == ChangeKind.Update))
                {
                    sortedChanges.Add(item);
                    iCount_ItemCreate++;
                }
            }

            //6th workestimate == 1, itemUpdate
            foreach (Microsoft.Synchronization.ItemChange item in changeInfo)
            {
                if ((item.WorkEstimate == 1) && (item.CreationVersion != item.ChangeVersion) && (item.ChangeKind == ChangeKind.Update))
                {
                    sortedChanges.Add(item);
                    iCount_ItemUpdate++;
                }
            }

            //7th workestimate == 1, itemDelete
            foreach (Microsoft.Synchronization.ItemChange item in changeInfo)
            {
                if ((item.WorkEstimate == 1) && (item.ChangeKind == ChangeKind.Deleted))
                {
                    sortedChanges.Add(item);
                    iCount_ItemDelete++;
                }
            }

            Trace.WriteLine(string.Format("[sync] End SortChangeInfoByChangeType : {0},{1},{2}", iCount_ItemCreate, iCount_ItemUpdate, iCount_ItemDelete));
            return sortedChanges;
        }

        /// <summary>
        /// Gives the recurrence end used when comparing items. Expire type "2" maps to a fixed
        /// far-future date. An empty or "0" recurrence type, or no expire date, gives
        /// DateTime.MinValue. Otherwise the stored expire date is returned.
        /// </summary>
        protected DateTime GetAlterEndTime(CalendarItem calItem)
        {
            DateTime dtResult = DateTime.MinValue;
            if (calItem.RecurrenceExpireType == "2")
            {
                dtResult = new DateTime(4501, 1, 1);
            }
            else if ((String.IsNullOrEmpty(calItem.RecurrenceType) == true) || (calItem.RecurrenceType == "0") || (calItem.RecurrenceExpireDate == DateTime.MinValue))
            {
                dtResult = DateTime.MinValue;
            }
            else
            {
                dtResult = calItem.RecurrenceExpireDate;
            }

            return dtResult;
        }

        protected DateTime GetAlterEndTime(String RecurrenceType, DateTime RecurrenceExpireDate)
        {
            DateTime dtResult = DateTime.MinValue;
            // In this form the recurrence type is text such as "False". Empty or "False", or a
            // MinValue date, gives MinValue, and anything else returns the expire date unchanged.
            if ((String.IsNullOrEmpty(RecurrenceType) == true) || (RecurrenceType == "False") || (RecurrenceExpireDate == DateTime.MinValue))
            {
                dtResult = DateTime.MinValue;
            }
            else
            {
                dtResult = RecurrenceExpireDate;
            }

            return dtResult;
        }

        #region AddrExt

        private void CheckContactSupportOnlyAddrExt()
        {
            // Only the extended address field is treated as supported when its limit is positive
            // and all six other address limits add up to 0. For example, 0 for each part with an
            // extended limit of 100 sets the flag.
            if ((AddressCountryMaxByte + AddressRegionMaxByte + AddressLocalityMaxByte +
                AddressStreetMaxByte + AddressZipMaxByte + AddressPostalCodeMaxByte == 0) &&
                (AddressExtendedMaxByte > 0))
            {
                _bSupportOnlyAddrExt = true;
            }
        }

        private int AddressExtendedMaxByte
        {
            get { return GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_EXTENDED_MAXLIMIT); }
        }

        private int AddressCountryMaxByte
        {
            get { return GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_COUNTRY_MAXLIMIT); }
        }

        private int AddressRegionMaxByte
        {
            get { return GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_REGION_MAXLIMIT); }
        }

        private int AddressLocalityMaxByte
        {
            get { return GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_LOCALITY_MAXLIMIT); }
        }

        private int AddressStreetMaxByte
        {
            get { return GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_STREET_MAXLIMIT); }
        }

        private int AddressZipMaxByte
        {
            get { return GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_ZIP_MAXLIMIT); }
        }

        private int AddressPostalCodeMaxByte
        {
            get { return GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_POSTALCODE_MAXLIMIT); }
        }

        private Dictionary<int, DataFieldInfo> _infoCaches = new Dictionary<int, DataFieldInfo>();
        /// <summary>
        /// Returns the cached profile maxLength, or 0 when the profile has no such field.
        /// </summary>
        protected int GetProfileMaxLength(int enumPath)
        {
            DataFieldInfo profileInfo = null;
            profileInfo = GetFieldInfoFromDeviceProfileCache(enumPath);
            if (profileInfo != null)
            {
                return profileInfo.maxLength;
            }

            return 0;
        }

        /// <summary>
        /// Returns the field's count instead of its maxLength, also 0 when absent.
        /// </summary>
        protected int GetProfileCountInfo(int enumPath)
        {
            DataFieldInfo profileInfo = null;
            profileInfo = GetFieldInfoFromDeviceProfileCache(enumPath);
            if (profileInfo != null)
            {
                return profileInfo.count;
            }
            return 0;
        }

        private DataFieldInfo GetFieldInfoFromDeviceProfileCache(int enumPath)
        {
            // Null results are cached as well, so a field the profile lacks is asked for only
            // once.
            if(_infoCaches.ContainsKey(enumPath))
            {
                return _infoCaches[enumPath];
            }

            try
            {
                // When GetFieldInfo throws, nothing is stored, so the next call for the same path
                // asks the profile again.
                _infoCaches[enumPath] = _deviceProfile.GetFieldInfo(enumPath);
                return _infoCaches[enumPath];
            }
            catch
            { 
                return null;
            }
        }
        #endregion
        #region SupportProfile
        protected List<string> _sSupportField = new List<string>();

        protected void GetPhoneSupportField()
        {
            // Rebuilds the list from scratch, adding the enum name of each phonebook field whose
            // profile length or count is positive.
            _sSupportField.Clear();

            if (GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_COMPANY_MAXLIMIT) > 0)
            {
                _sSupportField.Add(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_COMPANY_MAXLIMIT.ToString());
            }

            if (GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_DEPARTMENT_MAXLIMIT) > 0)
            {
                _sSupportField.Add(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_DEPARTMENT_MAXLIMIT.ToString());
            }

            if (GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_TITLE_MAXLIMIT) > 0)
            {
                _sSupportField.Add(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_TITLE_MAXLIMIT.ToString());
            }

            if (GetProfileMaxLength((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_MEMO_MAXLIMIT) > 0)
            {
                _sSupportField.Add(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_MEMO_MAXLIMIT.ToString());
            }

            if (GetProfileCountInfo((int)PROFILECATEGORY_PHONEBOOK.PHONEBOOK_MEMBER_MEMU_MAXLIMIT) > 0)
            {
                _sSupportField.Add(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_MEMBER_MEMU_MAXLIMIT.ToString());
            }
        }

        protected bool IsPhoneBookFieldSupport(string sFieldName)
        {
            // Compares exact strings, so callers must pass the same enum ToString name that
            // GetPhoneSupportField stored.
            string stmp = _sSupportField.Find(delegate(string listItem) { return (listItem == sFieldName); });
            if (stmp != null)
            {
                return true;
            }
            return false;
        }

        protected void SetLastProcessMethodInfo(string sMethodInfo)
        {
            // The provider kind is worked out once and cached, because it cannot change for an
            // instance.
            if( string.IsNullOrEmpty(_sProviderType) == true )
            {
                if( this is PhoneProvider == true )
                {
                    _sProviderType = "Phone";
                }
                else
                {
                    _sProviderType = "Target";
                }
            }
            // The text combines the sync type, the provider kind, the step name and a constant
            // tag. It is always kept in _sLastProcessMethodName and traced only when the registry
            // flag is 1.
            _sLastProcessMethodName = string.Format("{0} - {1} - {2} - 20110805", _enSyncType.ToString(), _sProviderType, sMethodInfo);
            if( bPrintLastProcessMethod == 1 )
            {
                Trace.WriteLine("[SYNC_LastProcessMethod] " + _sLastProcessMethodName);
            }
        }
        #endregion
    }
}
