// Stand-in for Microsoft Sync Framework 2.1 (Microsoft.Synchronization), written for this project:
// the change applier that a destination provider runs over each change batch.
using System;
using System.Collections.Generic;

namespace Microsoft.Synchronization
{
    public class NotifyingChangeApplier
    {
        private readonly SyncIdFormatGroup idFormats;

        public NotifyingChangeApplier(SyncIdFormatGroup idFormats)
        {
            this.idFormats = idFormats;
        }

        /// <summary>
        /// For each source change: map its versions into the destination key map, skip it when the
        /// destination already knows it, detect a concurrent change (destination version unknown to the
        /// source), pick the save action and call SaveItemChange. At the end store the learned knowledge.
        /// </summary>
        public void ApplyChanges(ConflictResolutionPolicy resolutionPolicy, ChangeBatch sourceChanges,
            IChangeDataRetriever changeDataRetriever, IEnumerable<ItemChange> destinationVersions,
            SyncKnowledge destinationKnowledge, ForgottenKnowledge destinationForgottenKnowledge,
            INotifyingChangeApplierTarget changeApplierTarget, SyncSessionContext syncSessionContext,
            SyncCallbacks syncCallbacks)
        {
            SyncKnowledge madeWith = sourceChanges.MadeWithKnowledge;
            if (madeWith == null)
                throw new InvalidOperationException("The change batch has no made-with knowledge (EndUnorderedGroup not called).");

            ForgottenKnowledge forgotten = destinationForgottenKnowledge
                ?? new ForgottenKnowledge(idFormats, destinationKnowledge);
            // destination knowledge plus every change learned so far, in the destination key map
            SyncKnowledge learned = destinationKnowledge.Clone();
            SyncKnowledge sourceKnows = learned.MapRemoteKnowledgeToLocal(madeWith);
            HashSet<SyncId> skipped = syncSessionContext != null ? syncSessionContext.SkippedItems : new HashSet<SyncId>();
            Dictionary<SyncId, ItemChange> destinationById = new Dictionary<SyncId, ItemChange>();
            foreach (ItemChange version in destinationVersions)
                destinationById[version.ItemId] = version;

            bool complete = true;
            foreach (ItemChange sourceChange in sourceChanges)
            {
                if (syncSessionContext != null && syncSessionContext.IsCanceling)
                {
                    complete = false;
                    break;
                }

                ItemChange change = new ItemChange(idFormats, learned.ReplicaId, sourceChange.ItemId, sourceChange.ChangeKind,
                    learned.MapVersion(sourceChange.CreationVersion, madeWith),
                    learned.MapVersion(sourceChange.ChangeVersion, madeWith));
                change.WorkEstimate = sourceChange.WorkEstimate;
                if (learned.Contains(learned.ReplicaId, change.ItemId, change.ChangeVersion))
                    continue; // obsolete: the destination has it already

                ItemChange destination;
                destinationById.TryGetValue(change.ItemId, out destination);
                bool destinationKnowsItem = destination != null && (destination.ChangeKind & ChangeKind.UnknownItem) == 0;
                bool conflict = destinationKnowsItem
                    && !sourceKnows.Contains(learned.ReplicaId, change.ItemId, destination.ChangeVersion);
                if (conflict && resolutionPolicy == ConflictResolutionPolicy.DestinationWins)
                {
                    learned.AddItemVersion(change.ItemId, change.ChangeVersion); // keep the data, learn the version
                    continue;
                }
                if (conflict && resolutionPolicy != ConflictResolutionPolicy.SourceWins)
                {
                    skipped.Add(change.ItemId); // ApplicationDefined with no handler: skip, comes again next time
                    continue;
                }

                SaveChangeAction action;
                if ((change.ChangeKind & ChangeKind.Deleted) != 0)
                    action = SaveChangeAction.DeleteAndStoreTombstone;
                else if (!destinationKnowsItem || (destination.ChangeKind & ChangeKind.Deleted) != 0)
                    action = SaveChangeAction.Create;
                else
                    action = SaveChangeAction.UpdateVersionAndData;

                SaveChangeContext context = new SaveChangeContext(sourceChange, changeDataRetriever, () =>
                    {
                        SyncKnowledge updated = learned.Clone();
                        updated.AddItemVersion(change.ItemId, change.ChangeVersion);
                        return updated;
                    }, forgotten);
                changeApplierTarget.SaveItemChange(action, change, context);
                learned.AddItemVersion(change.ItemId, change.ChangeVersion);
                skipped.Remove(change.ItemId);
            }

            if (complete && sourceChanges.IsLastBatch)
                learned.Merge(sourceKnows, skipped);
            changeApplierTarget.StoreKnowledgeForScope(learned, (ForgottenKnowledge)forgotten.Clone());
        }
    }
}
