// Stand-in for Microsoft Sync Framework 2.1 (Microsoft.Synchronization), written for this project:
// the provider base classes and the orchestrator that runs one sync session between two providers.
using System;

namespace Microsoft.Synchronization
{
    public abstract class SyncProvider
    {
    }

    public abstract class KnowledgeSyncProvider : SyncProvider
    {
        public SyncProviderConfiguration Configuration { get; } = new SyncProviderConfiguration();

        public abstract SyncIdFormatGroup IdFormats { get; }

        public abstract void BeginSession(SyncProviderPosition position, SyncSessionContext syncSessionContext);

        public abstract void EndSession(SyncSessionContext syncSessionContext);

        public abstract void GetSyncBatchParameters(out uint batchSize, out SyncKnowledge knowledge);

        public abstract ChangeBatch GetChangeBatch(uint batchSize, SyncKnowledge destinationKnowledge,
            out object changeDataRetriever);

        public abstract void ProcessChangeBatch(ConflictResolutionPolicy resolutionPolicy, ChangeBatch sourceChanges,
            object changeDataRetriever, SyncCallbacks syncCallbacks, SyncSessionStatistics sessionStatistics);
    }

    public class SyncProviderConfiguration
    {
        public ConflictResolutionPolicy ConflictResolutionPolicy { get; set; } = ConflictResolutionPolicy.ApplicationDefined;
    }

    public class SyncStagedProgressEventArgs : EventArgs
    {
        /// <summary>
        /// The real event arguments also tell which provider reported and at which stage; this stub
        /// carries only the completed and total work.
        /// </summary>
        internal SyncStagedProgressEventArgs(uint completedWork, uint totalWork)
        {
            CompletedWork = completedWork;
            TotalWork = totalWork;
        }

        public uint CompletedWork { get; }
        public uint TotalWork { get; }
    }

    public class SyncOrchestratorStateChangedEventArgs : EventArgs
    {
        internal SyncOrchestratorStateChangedEventArgs(SyncOrchestratorState oldState, SyncOrchestratorState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public SyncOrchestratorState OldState { get; }
        public SyncOrchestratorState NewState { get; }
    }

    public class SyncOrchestrator
    {
        private readonly object stateLock = new object();
        private volatile SyncOrchestratorState state = SyncOrchestratorState.Ready;
        private volatile bool cancelRequested;

        public SyncProvider LocalProvider { get; set; }
        public SyncProvider RemoteProvider { get; set; }
        public SyncDirectionOrder Direction { get; set; } = SyncDirectionOrder.Upload;

        public SyncOrchestratorState State
        {
            get { return state; }
        }

        public event EventHandler<SyncStagedProgressEventArgs> SessionProgress;
        public event EventHandler<SyncOrchestratorStateChangedEventArgs> StateChanged;

        /// <summary>Upload: sends the changes LocalProvider has and RemoteProvider lacks.</summary>
        public void Synchronize()
        {
            // Direction is never read: this stub always runs a one-way upload from LocalProvider
            // to RemoteProvider and returns nothing, whereas the real Synchronize also runs the
            // download and two-way orders and returns statistics for the operation.
            KnowledgeSyncProvider source = LocalProvider as KnowledgeSyncProvider;
            KnowledgeSyncProvider destination = RemoteProvider as KnowledgeSyncProvider;
            if (source == null || destination == null)
                throw new InvalidOperationException("LocalProvider and RemoteProvider must be KnowledgeSyncProviders.");

            cancelRequested = false;
            SyncSessionContext context = new SyncSessionContext(() => cancelRequested);
            SyncCallbacks callbacks = new SyncCallbacks();
            SyncSessionStatistics statistics = new SyncSessionStatistics();
            SetState(SyncOrchestratorState.Uploading);
            try
            {
                source.BeginSession(SyncProviderPosition.Local, context);
                destination.BeginSession(SyncProviderPosition.Remote, context);
                uint batchSize;
                SyncKnowledge destinationKnowledge;
                destination.GetSyncBatchParameters(out batchSize, out destinationKnowledge);
                destinationKnowledge = destinationKnowledge.Clone(); // grows below with what was sent
                uint completedWork = 0;
                while (!cancelRequested)
                {
                    object retriever;
                    ChangeBatch batch = source.GetChangeBatch(batchSize, destinationKnowledge, out retriever);
                    if (batch == null || cancelRequested)
                        break; // the source cancelled or failed
                    destination.ProcessChangeBatch(destination.Configuration.ConflictResolutionPolicy, batch, retriever,
                        callbacks, statistics);
                    completedWork += batch.BatchWorkEstimate;
                    uint remaining = Math.Max(batch.RemainingSessionWorkEstimate, batch.BatchWorkEstimate);
                    SessionProgress?.Invoke(this, new SyncStagedProgressEventArgs(completedWork,
                        completedWork - batch.BatchWorkEstimate + remaining));
                    if (batch.IsLastBatch)
                        break;
                    // count what was sent as known, so the source's next batch moves on
                    foreach (ItemChange change in batch)
                    {
                        destinationKnowledge.AddItemVersion(change.ItemId,
                            destinationKnowledge.MapVersion(change.ChangeVersion, batch.MadeWithKnowledge));
                    }
                }
                if (cancelRequested)
                    throw new OperationCanceledException("The synchronization was canceled.");
            }
            catch (Exception e)
            {
                context.SyncSessionStatus = e;
                throw;
            }
            finally
            {
                try
                {
                    source.EndSession(context);
                }
                finally
                {
                    destination.EndSession(context);
                    SetState(context.SyncSessionStatus is OperationCanceledException
                        ? SyncOrchestratorState.Canceled : SyncOrchestratorState.Ready);
                }
            }
        }

        /// <summary>Asks a running Synchronize (on another thread) to stop after the current change.</summary>
        public void Cancel()
        {
            cancelRequested = true;
            SetState(SyncOrchestratorState.Canceling, onlyWhileRunning: true);
        }

        private void SetState(SyncOrchestratorState newState, bool onlyWhileRunning = false)
        {
            SyncOrchestratorState oldState;
            lock (stateLock)
            {
                oldState = state;
                if (onlyWhileRunning && oldState != SyncOrchestratorState.Uploading
                    && oldState != SyncOrchestratorState.Downloading)
                {
                    return;
                }
                state = newState;
            }
            if (oldState != newState)
                StateChanged?.Invoke(this, new SyncOrchestratorStateChangedEventArgs(oldState, newState));
        }
    }
}
