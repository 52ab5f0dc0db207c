/*
 * Integer codes for each source or media category a sync provider can target, plus whether
 * processing runs item by item in real time or in batch.
 */
namespace Evvinor.Plugin.SyncProviderLib
{
    public enum SYNC_TYPE
    {
        /// <summary>
        /// None is zero, so a SYNC_TYPE field left at its default value reads as None.
        /// </summary>
        None = 0,
        Google = 1,
        Yahoo = 2,
        Outlook_Contact = 3,
        Outlook_Schedule = 4,
        Outlook_Todo = 5,
        Outlook_Memo = 6,
        WindowContacts = 7,
        WindowAddress = 8,
        Multimedia_Music = 9,
        Multimedia_Photo = 10,
        Multimedia_Video = 11,
        Multimedia_PodCast = 12,
        Multimedia_Ebook = 13,
        Multimedia_Ringtone = 14,
        Multimedia_PCFile = 15,
        common = 16,
        VM = 17,
    };

    public enum PROCESS_TYPE
    {
        REALTIME = 0,
        BATCH = 1,
    };
}
