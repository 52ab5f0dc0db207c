/*
 * Holds three integer counters, current, total and sequence, as public fields that the constructor
 * assigns and callers may change later.
 */
using Microsoft.Synchronization;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class ProgressEventArgs
    {
        public int iCurrent;
        public int iTotal;
        public int iSequence;

        public ProgressEventArgs(int iCurrent, int iTotal, int iSequence)
        {
            this.iCurrent = iCurrent;
            this.iTotal = iTotal;
            this.iSequence = iSequence;

        }
    }
}
