/*
 * Lists the two-phone modes CLEAN, Home and Business as 0, 1 and 2.
 */
namespace Evvinor.Interface.Device
{
    public enum TwoPhoneMode
    {
        CLEAN = 0,
        Home = 1,
        Business = 2,
    }
}
