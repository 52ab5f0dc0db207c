// Stand-in for Microsoft Sync Framework 2.1 (Microsoft.Synchronization), written for this project:
// knowledge. A knowledge is a replica key map (key 0 = own replica), a clock vector that says "knows
// every change of replica k up to tick n", and per-item clock vectors that replace it for single items.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Synchronization
{
    [Serializable]
    public class SyncKnowledge
    {
        private List<SyncId> replicaKeys = new List<SyncId>();
        private ClockVector range = new ClockVector();
        private Dictionary<SyncId, ClockVector> itemExceptions = new Dictionary<SyncId, ClockVector>();

        public SyncKnowledge(SyncIdFormatGroup idFormats, SyncId replicaId, ulong tickCount)
        {
            if (replicaId == null)
                throw new ArgumentNullException(nameof(replicaId));
            replicaKeys.Add(replicaId);
            range.Set(0, tickCount);
        }

        /// <summary>An empty knowledge with the key map of <paramref name="keySpace"/>.</summary>
        protected SyncKnowledge(SyncKnowledge keySpace)
        {
            if (keySpace == null)
                throw new ArgumentNullException(nameof(keySpace));
            replicaKeys.AddRange(keySpace.replicaKeys);
        }

        public SyncId ReplicaId
        {
            get { return replicaKeys[0]; }
        }

        public void SetLocalTickCount(ulong tickCount)
        {
            range.Set(0, tickCount);
            foreach (ClockVector vector in itemExceptions.Values)
                vector.Set(0, tickCount);
        }

        /// <summary>True if this knowledge holds <paramref name="version"/> (in this key map) of the item.</summary>
        public bool Contains(SyncId replicaId, SyncId itemId, SyncVersion version)
        {
            if (version == null)
                throw new ArgumentNullException(nameof(version));
            return VectorFor(itemId).Get(version.ReplicaKey) >= version.TickCount;
        }

        public SyncKnowledge Clone()
        {
            SyncKnowledge copy = (SyncKnowledge)MemberwiseClone();
            copy.replicaKeys = new List<SyncId>(replicaKeys);
            copy.range = range.Clone();
            copy.itemExceptions = itemExceptions.ToDictionary(pair => pair.Key, pair => pair.Value.Clone());
            return copy;
        }

        /// <summary>The remote knowledge re-keyed into this knowledge's key map.</summary>
        public SyncKnowledge MapRemoteKnowledgeToLocal(SyncKnowledge remoteKnowledge)
        {
            if (remoteKnowledge == null)
                throw new ArgumentNullException(nameof(remoteKnowledge));
            SyncKnowledge mapped = new SyncKnowledge(this);
            mapped.Merge(remoteKnowledge, null);
            return mapped;
        }

        /// <summary>Key of a replica in this key map; an unknown replica gets the next key.</summary>
        internal uint KeyOf(SyncId replicaId)
        {
            int key = replicaKeys.IndexOf(replicaId);
            if (key < 0)
            {
                replicaKeys.Add(replicaId);
                key = replicaKeys.Count - 1;
            }
            return (uint)key;
        }

        /// <summary>A version of <paramref name="keySpace"/>'s key map moved into this key map.</summary>
        internal SyncVersion MapVersion(SyncVersion version, SyncKnowledge keySpace)
        {
            if (version.ReplicaKey >= keySpace.replicaKeys.Count)
                throw new ArgumentException("Replica key " + version.ReplicaKey + " is not in the knowledge's key map.");
            return new SyncVersion(KeyOf(keySpace.replicaKeys[(int)version.ReplicaKey]), version.TickCount);
        }

        /// <summary>Learns one version (in this key map) of one item.</summary>
        internal void AddItemVersion(SyncId itemId, SyncVersion version)
        {
            if (VectorFor(itemId).Get(version.ReplicaKey) >= version.TickCount)
                return;
            ExceptionFor(itemId).Set(version.ReplicaKey, version.TickCount);
        }

        /// <summary>
        /// Union with <paramref name="other"/> (any key map). Items in <paramref name="keepItems"/> keep
        /// exactly what this knowledge knew of them.
        /// </summary>
        internal void Merge(SyncKnowledge other, ICollection<SyncId> keepItems)
        {
            uint[] keys = other.replicaKeys.Select(KeyOf).ToArray();
            Func<SyncId, bool> kept = id => keepItems != null && keepItems.Contains(id);
            if (keepItems != null)
            {
                foreach (SyncId itemId in keepItems)
                    ExceptionFor(itemId);
            }
            foreach (KeyValuePair<SyncId, ClockVector> pair in other.itemExceptions.Where(p => !kept(p.Key)))
                ExceptionFor(pair.Key).Merge(pair.Value, keys);
            foreach (KeyValuePair<SyncId, ClockVector> pair in itemExceptions)
            {
                if (!kept(pair.Key) && !other.itemExceptions.ContainsKey(pair.Key))
                    pair.Value.Merge(other.range, keys);
            }
            range.Merge(other.range, keys);
            foreach (SyncId itemId in itemExceptions.Where(p => p.Value.SameAs(range)).Select(p => p.Key).ToList())
                itemExceptions.Remove(itemId);
        }

        private ClockVector VectorFor(SyncId itemId)
        {
            ClockVector vector;
            return itemId != null && itemExceptions.TryGetValue(itemId, out vector) ? vector : range;
        }

        private ClockVector ExceptionFor(SyncId itemId)
        {
            ClockVector vector;
            if (!itemExceptions.TryGetValue(itemId, out vector))
            {
                vector = range.Clone();
                itemExceptions.Add(itemId, vector);
            }
            return vector;
        }
    }

    /// <summary>Knowledge of deleted tombstones. Nothing in the project forgets, so it stays empty.</summary>
    [Serializable]
    public class ForgottenKnowledge : SyncKnowledge
    {
        public ForgottenKnowledge(SyncIdFormatGroup idFormats, SyncKnowledge syncKnowledge)
            : base(syncKnowledge)
        {
        }
    }

    /// <summary>Highest known tick per replica key.</summary>
    [Serializable]
    internal sealed class ClockVector
    {
        private ulong[] ticks = new ulong[0];

        public ulong Get(uint key)
        {
            return key < ticks.Length ? ticks[key] : 0;
        }

        public void Set(uint key, ulong tick)
        {
            if (key >= ticks.Length)
                Array.Resize(ref ticks, (int)key + 1);
            ticks[key] = tick;
        }

        /// <summary>Per-key maximum with <paramref name="other"/>, whose key i is this vector's keys[i].</summary>
        public void Merge(ClockVector other, uint[] keys)
        {
            for (int i = 0; i < other.ticks.Length; i++)
            {
                if (other.ticks[i] > Get(keys[i]))
                    Set(keys[i], other.ticks[i]);
            }
        }

        public bool SameAs(ClockVector other)
        {
            int length = Math.Max(ticks.Length, other.ticks.Length);
            for (uint key = 0; key < length; key++)
            {
                if (Get(key) != other.Get(key))
                    return false;
            }
            return true;
        }

        public ClockVector Clone()
        {
            return new ClockVector { ticks = (ulong[])ticks.Clone() };
        }
    }
}
