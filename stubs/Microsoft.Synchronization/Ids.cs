// Stand-in for Microsoft Sync Framework 2.1 (Microsoft.Synchronization), written for this project:
// ids, versions, id formats and enums, with only the members the project calls.
using System;

namespace Microsoft.Synchronization
{
    /// <summary>A replica or item id; compares by value.</summary>
    [Serializable]
    public class SyncId : IEquatable<SyncId>
    {
        private readonly ulong prefix;
        private readonly Guid uniqueId;
        private readonly bool isGlobal; // true: 24-byte prefix+Guid item id, false: 16-byte Guid

        public SyncId(Guid id)
        {
            uniqueId = id;
        }

        public SyncId(SyncGlobalId globalId)
        {
            if (globalId == null)
                throw new ArgumentNullException(nameof(globalId));
            prefix = globalId.Prefix;
            uniqueId = globalId.UniqueId;
            isGlobal = true;
        }

        public bool Equals(SyncId other)
        {
            return !ReferenceEquals(other, null) && prefix == other.prefix
                && uniqueId == other.uniqueId && isGlobal == other.isGlobal;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SyncId);
        }

        public override int GetHashCode()
        {
            return uniqueId.GetHashCode() ^ prefix.GetHashCode() ^ (isGlobal ? 1 : 0);
        }

        public static bool operator ==(SyncId left, SyncId right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(SyncId left, SyncId right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return isGlobal ? prefix.ToString("X16") + uniqueId.ToString("N").ToUpperInvariant() : uniqueId.ToString("B");
        }
    }

    /// <summary>An item id made of a 64-bit prefix and a Guid.</summary>
    [Serializable]
    public class SyncGlobalId
    {
        public SyncGlobalId(ulong prefix, Guid uniqueId)
        {
            Prefix = prefix;
            UniqueId = uniqueId;
        }

        internal ulong Prefix { get; }
        internal Guid UniqueId { get; }
    }

    /// <summary>A version: (replica key in the knowledge's key map, tick count). Immutable; compares by value.</summary>
    [Serializable]
    public class SyncVersion : IEquatable<SyncVersion>
    {
        public static readonly SyncVersion UnknownVersion = new SyncVersion(0, 0);

        private readonly uint replicaKey;
        private readonly ulong tickCount;

        public SyncVersion(uint replicaKey, ulong tickCount)
        {
            this.replicaKey = replicaKey;
            this.tickCount = tickCount;
        }

        public uint ReplicaKey
        {
            get { return replicaKey; }
        }

        public ulong TickCount
        {
            get { return tickCount; }
        }

        public bool Equals(SyncVersion other)
        {
            return !ReferenceEquals(other, null) && replicaKey == other.replicaKey && tickCount == other.tickCount;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SyncVersion);
        }

        public override int GetHashCode()
        {
            return tickCount.GetHashCode() ^ (int)(replicaKey * 397);
        }

        public static bool operator ==(SyncVersion left, SyncVersion right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(SyncVersion left, SyncVersion right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return "(" + replicaKey + "," + tickCount + ")";
        }
    }

    [Serializable]
    public class SyncIdFormat
    {
        public bool IsVariableLength { get; set; }
        public ushort Length { get; set; }
    }

    [Serializable]
    public class SyncIdFormatGroup
    {
        public SyncIdFormat ChangeUnitIdFormat { get; } = new SyncIdFormat();
        public SyncIdFormat ReplicaIdFormat { get; } = new SyncIdFormat();
        public SyncIdFormat ItemIdFormat { get; } = new SyncIdFormat();
    }

    /// <summary>Tested as flags by the callers, so UnknownItem must not be 0.</summary>
    public enum ChangeKind
    {
        Update = 0,
        Deleted = 1,
        UnknownItem = 2,
        Ghost = 4
    }

    public enum SaveChangeAction
    {
        Create,
        UpdateVersionOnly,
        UpdateVersionAndData,
        UpdateVersionAndMergeData,
        DeleteAndStoreTombstone
    }

    public enum ConflictResolutionPolicy
    {
        ApplicationDefined,
        DestinationWins,
        SourceWins
    }

    public enum ConflictResolutionAction
    {
        SkipChange,
        DestinationWins,
        SourceWins,
        Merge,
        SaveConflict
    }

    public enum SyncProviderPosition
    {
        Unknown,
        Local,
        Remote
    }

    /// <summary>
    /// Only Upload is defined in this stub; the library's enum also has Download, UploadAndDownload
    /// and DownloadAndUpload.
    /// </summary>
    public enum SyncDirectionOrder
    {
        Upload
    }

    public enum SyncOrchestratorState
    {
        Ready,
        Uploading,
        Downloading,
        Canceling,
        Canceled
    }
}

// The project only names the next two namespaces in `using` lines. A namespace from another assembly
// resolves only if it holds a public type, so each gets one empty placeholder.
namespace Microsoft.Synchronization.Files
{
    /// <summary>Placeholder so that `using Microsoft.Synchronization.Files;` compiles; not used.</summary>
    public static class FilesNamespacePlaceholder
    {
    }
}

namespace Microsoft.Synchronization.MetadataStorage
{
    /// <summary>Placeholder so that `using Microsoft.Synchronization.MetadataStorage;` compiles; not used.</summary>
    public static class MetadataStorageNamespacePlaceholder
    {
    }
}
