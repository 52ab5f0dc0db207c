// Stand-in for Microsoft Sync Framework 2.1 (Microsoft.Synchronization), written for this project:
// item changes, change batches, the contexts handed to providers, and the provider-side interfaces.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Synchronization
{
    public class ItemChange
    {
        public ItemChange(SyncIdFormatGroup idFormats, SyncId replicaId, SyncId itemId, ChangeKind changeKind,
            SyncVersion creationVersion, SyncVersion changeVersion)
        {
            ItemId = itemId ?? throw new ArgumentNullException(nameof(itemId));
            ChangeKind = changeKind;
            CreationVersion = creationVersion;
            ChangeVersion = changeVersion;
        }

        public SyncId ItemId { get; }
        public ChangeKind ChangeKind { get; }
        public SyncVersion CreationVersion { get; }
        public SyncVersion ChangeVersion { get; }
        public uint WorkEstimate { get; set; }
    }

    /// <summary>Only named as a type by the project (metadata field); never filled.</summary>
    [Serializable]
    public class ChangeUnitChange
    {
    }

    public class ChangeBatch : IEnumerable<ItemChange>
    {
        private readonly List<ItemChange> changes = new List<ItemChange>();

        public ChangeBatch(SyncIdFormatGroup idFormats, SyncKnowledge destinationKnowledge,
            ForgottenKnowledge sourceForgottenKnowledge)
        {
        }

        public uint BatchWorkEstimate { get; set; }
        public uint RemainingSessionWorkEstimate { get; set; }
        public bool IsLastBatch { get; private set; }

        /// <summary>The source knowledge the batch was made with (its versions use this key map).</summary>
        internal SyncKnowledge MadeWithKnowledge { get; private set; }

        /// <summary>
        /// BeginUnorderedGroup does nothing in this stub, and AddChanges works without it, whereas
        /// the real ChangeBatch opens a group here that the following changes join and
        /// EndUnorderedGroup closes.
        /// </summary>
        public void BeginUnorderedGroup()
        {
        }

        public void AddChanges(IEnumerable<ItemChange> itemChanges)
        {
            changes.AddRange(itemChanges);
        }

        public void SetLastBatch()
        {
            IsLastBatch = true;
        }

        public void EndUnorderedGroup(SyncKnowledge madeWithKnowledge, bool isLastBatch)
        {
            MadeWithKnowledge = madeWithKnowledge.Clone();
        }

        public IEnumerator<ItemChange> GetEnumerator()
        {
            return changes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class LoadChangeContext
    {
        internal LoadChangeContext(ItemChange itemChange)
        {
            ItemChange = itemChange;
        }

        public ItemChange ItemChange { get; }
    }

    public class SaveChangeContext
    {
        private readonly ItemChange sourceChange;
        private readonly IChangeDataRetriever retriever;
        private readonly Func<SyncKnowledge> updatedKnowledge;
        private readonly ForgottenKnowledge forgottenKnowledge;
        private bool loaded;
        private object changeData;

        internal SaveChangeContext(ItemChange sourceChange, IChangeDataRetriever retriever,
            Func<SyncKnowledge> updatedKnowledge, ForgottenKnowledge forgottenKnowledge)
        {
            this.sourceChange = sourceChange;
            this.retriever = retriever;
            this.updatedKnowledge = updatedKnowledge;
            this.forgottenKnowledge = forgottenKnowledge;
        }

        /// <summary>Loaded from the source at the first read, then cached; always null for a delete.</summary>
        public object ChangeData
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    if (retriever != null && (sourceChange.ChangeKind & ChangeKind.Deleted) == 0)
                        changeData = retriever.LoadChangeData(new LoadChangeContext(sourceChange));
                }
                return changeData;
            }
        }

        /// <summary>Fresh copies of the destination knowledge including this change.</summary>
        public void GetUpdatedDestinationKnowledge(out SyncKnowledge knowledge, out ForgottenKnowledge forgotten)
        {
            knowledge = updatedKnowledge();
            forgotten = (ForgottenKnowledge)forgottenKnowledge.Clone();
        }
    }

    public class SaveChangeWithChangeUnitsContext
    {
        internal SaveChangeWithChangeUnitsContext()
        {
        }
    }

    public class SyncSessionContext
    {
        private readonly Func<bool> isCanceling;

        internal SyncSessionContext(Func<bool> isCanceling)
        {
            this.isCanceling = isCanceling;
        }

        /// <summary>Null while the session goes well; the cancel or error that ended it otherwise.</summary>
        public Exception SyncSessionStatus { get; internal set; }

        internal bool IsCanceling
        {
            get { return isCanceling(); }
        }

        /// <summary>Items whose change was skipped for a conflict in this session: never learned.</summary>
        internal HashSet<SyncId> SkippedItems { get; } = new HashSet<SyncId>();
    }

    /// <summary>
    /// This stub has no members, unlike the real SyncCallbacks, which raises events such as
    /// ItemConflicting; a handler has nothing to attach to here.
    /// </summary>
    public class SyncCallbacks
    {
        internal SyncCallbacks()
        {
        }
    }

    public class SyncSessionStatistics
    {
        internal SyncSessionStatistics()
        {
        }
    }

    public interface IChangeDataRetriever
    {
        SyncIdFormatGroup IdFormats { get; }

        object LoadChangeData(LoadChangeContext loadChangeContext);
    }

    public interface INotifyingChangeApplierTarget
    {
        SyncIdFormatGroup IdFormats { get; }

        IChangeDataRetriever GetDataRetriever();

        ulong GetNextTickCount();

        void SaveItemChange(SaveChangeAction saveChangeAction, ItemChange change, SaveChangeContext context);

        void SaveChangeWithChangeUnits(ItemChange change, SaveChangeWithChangeUnitsContext context);

        void SaveConflict(ItemChange conflictingChange, object conflictingChangeData, SyncKnowledge conflictingChangeKnowledge);

        void StoreKnowledgeForScope(SyncKnowledge knowledge, ForgottenKnowledge forgottenKnowledge);

        bool TryGetDestinationVersion(ItemChange sourceChange, out ItemChange destinationVersion);
    }
}
