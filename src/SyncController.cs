/*
 * Runs a one-way upload synchronization between two knowledge providers, which must both be
 * GeneralProvider instances, with a shared batch size and application-defined conflict resolution.
 * The SyncOrchestrator is kept in a field, so Cancel, called from elsewhere during a run, can stop
 * the session in progress. The sync is repeated for as long as each pass leaves fewer skipped
 * items than the pass before it.
 */
using System;
using MSC.Thunder.Services.SecurityManager;

using Microsoft.Synchronization;
using System.Data.OleDb;
using MSC.Thunder.Services.DeviceDataServiceImpl;
using Microsoft.Win32;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class SyncController
    {
        /// <summary>
        /// Replaced on every Synchronize call, so Cancel acts only on the most recent session; it
        /// stays null until the first call.
        /// </summary>
        SyncOrchestrator syncAgent;
        public void Synchronize(KnowledgeSyncProvider localProvider, 
                        KnowledgeSyncProvider remoteProvider,
                        uint batchSize,
                        string scopeName)
        {
             // Passes null for both event handlers, so no progress or state notifications are
             // registered.
             Synchronize(localProvider,
                        remoteProvider,
                        batchSize,
                        scopeName,
                        null,null);
        }

        public void Cancel()
        {
            if (null != syncAgent)
            {
                // Cancellation is attempted only while the orchestrator is uploading or
                // downloading; in any other state the call does nothing.
                if (syncAgent.State == SyncOrchestratorState.Uploading || syncAgent.State == SyncOrchestratorState.Downloading)
                {
                    try
                    {
                        syncAgent.Cancel();
                    }
                    catch (Exception)
                    {
                        // Hide the exception which should not happen
                    }
                }
            }
        }

        public void Synchronize(KnowledgeSyncProvider localProvider, 
                                KnowledgeSyncProvider remoteProvider, 
                                uint batchSize, 
                                string scopeName, 
                                EventHandler<SyncStagedProgressEventArgs> sessionProgress,
                                EventHandler<SyncOrchestratorStateChangedEventArgs> stateChanged)
        {
            {
                // Setup the provider between PC and device depend on what it want
                GeneralProvider localProv = (GeneralProvider)localProvider;
                // Each cast throws InvalidCastException if its provider is not a GeneralProvider,
                // before any configuration is applied.
                GeneralProvider remoteProv = (GeneralProvider)remoteProvider;
                localProv.RequestedBatchSize = batchSize;
                remoteProv.RequestedBatchSize = batchSize;

                localProvider.Configuration.ConflictResolutionPolicy = ConflictResolutionPolicy.ApplicationDefined;
                remoteProvider.Configuration.ConflictResolutionPolicy = ConflictResolutionPolicy.ApplicationDefined;


                // Now setup the sync agent an start sync
                syncAgent = new SyncOrchestrator();
                syncAgent.LocalProvider = localProvider;
                syncAgent.RemoteProvider = remoteProvider;
                // Upload sends changes from the local provider to the remote one only.
                syncAgent.Direction = SyncDirectionOrder.Upload;

                // register for the SessionProgress event
                if (sessionProgress != null)
                {
                    syncAgent.SessionProgress += new System.EventHandler<Microsoft.Synchronization.SyncStagedProgressEventArgs>(sessionProgress);
                }

                if (stateChanged != null)
                {
                    syncAgent.StateChanged += new System.EventHandler<Microsoft.Synchronization.SyncOrchestratorStateChangedEventArgs>(stateChanged);
                }




                // Do multiple time sync in case the first sync result in unresolved conflict,
                // as long as each pass leaves fewer items skipped than the one before
                bool stop = false;
                int lastSkippedCount = int.MaxValue;
                while (stop == false)
                {
                    syncAgent.Synchronize();

                    // Skipped items from both providers are added together. For example, passes
                    // that skip 5, then 3, then 3 run three times: 5 and the first 3 are each
                    // below the previous total, the second 3 is not, so the loop stops. A first
                    // pass that skips 0 stops at once.
                    int skippedCount = localProv.SkippedItems.Count + remoteProv.SkippedItems.Count;
                    if (skippedCount == 0 || skippedCount >= lastSkippedCount)
                    {
                        stop = true;
                    }
                    else
                    {
                        lastSkippedCount = skippedCount;
                        // The lists are cleared only before another pass, so after the loop they
                        // still hold the items skipped in the final pass.
                        localProv.SkippedItems.Clear();
                        remoteProv.SkippedItems.Clear();
                    }
                }
            }
        }

    }
}
