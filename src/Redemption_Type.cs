/*
 * Tells contact items (0) apart from schedule items (1).
 */
namespace Evvinor.Plugin.SyncProviderLib
{
    public enum Redemption_Type
    {
        Contact = 0,
        Schedule = 1,
    }
}
