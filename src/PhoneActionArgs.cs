/*
 * Carries a phone action type and an unsigned item ID as public mutable fields, both set by the
 * constructor.
 */
using Microsoft.Synchronization;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class PhoneActionArgs
    {
        public PhoneActionType actionType;
        public uint iID;

        public PhoneActionArgs(PhoneActionType actionType, uint iID)
        {
            this.actionType = actionType;
            this.iID = iID;
        }
    }
}
