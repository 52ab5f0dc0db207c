/*
 * Pairs a sync item's identifier with the conflict resolution action for it; the constructor sets
 * both, and both stay writable afterwards.
 */
using System;
using Microsoft.Synchronization;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class ConflictData
    {

        public ConflictData(SyncId itemId,  ConflictResolutionAction action)
        {
            ItemId = itemId;
            Action = action;
        }

        public SyncId ItemId { get; set; }

        public ConflictResolutionAction Action { get; set; }
    }
}
