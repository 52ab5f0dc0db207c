/*
 * Fixed English UI strings, each a static getter that returns a literal. The MNU_ entries have no
 * placeholders. Most MSG_ entries are composite format strings that must be filled through
 * string.Format, which throws FormatException when a placeholder index has no matching argument.
 */
namespace Evvinor.Locale.Resources
{
    /// <summary>
    /// The suite's UI strings (English).
    /// </summary>
    public static class Res
    {
        public static string MNU_EBOOK { get { return "E-book"; } }
        public static string MNU_Etc { get { return "Etc"; } }
        public static string MNU_Music { get { return "Music"; } }
        public static string MNU_Photo { get { return "Photo"; } }
        public static string MNU_SelectFolder { get { return "Select folder"; } }
        public static string MNU_Video { get { return "Video"; } }
        /// <summary>
        /// The placeholders are out of order, so the first argument lands at the end of the
        /// sentence: string.Format(MSG_SyncReady, "A", "B") gives "Ready to sync B with A."
        /// </summary>
        public static string MSG_SyncReady { get { return "Ready to sync {1} with {0}."; } }
        /// <summary>
        /// Each media kind has a Sync, CompleteSync and CancelSync message. Each of these takes
        /// exactly one argument, {0}, which is placed after "with".
        /// </summary>
        public static string MSG_SyncMusicDevice { get { return "Syncing music with {0}..."; } }
        public static string MSG_SyncPhotoDevice { get { return "Syncing photos with {0}..."; } }
        public static string MSG_SyncVideoDevice { get { return "Syncing videos with {0}..."; } }
        public static string MSG_SyncPodcastDevice { get { return "Syncing podcasts with {0}..."; } }
        public static string MSG_SyncEbookDevice { get { return "Syncing e-books with {0}..."; } }
        public static string MSG_CompleteSyncMusicDevice { get { return "Music sync with {0} is complete."; } }
        public static string MSG_CompleteSyncPhotoDevice { get { return "Photo sync with {0} is complete."; } }
        public static string MSG_CompleteSyncVideoDevice { get { return "Video sync with {0} is complete."; } }
        public static string MSG_CompleteSyncPodcastDevice { get { return "Podcast sync with {0} is complete."; } }
        public static string MSG_CompleteSyncEbookDevice { get { return "E-book sync with {0} is complete."; } }
        public static string MSG_CancelSyncMusicDevice { get { return "Music sync with {0} was cancelled."; } }
        public static string MSG_CancelSyncPhotoDevice { get { return "Photo sync with {0} was cancelled."; } }
        public static string MSG_CancelSyncVideoDevice { get { return "Video sync with {0} was cancelled."; } }
        public static string MSG_CancelSyncPodcastDevice { get { return "Podcast sync with {0} was cancelled."; } }
        public static string MSG_CancelSyncEbookDevice { get { return "E-book sync with {0} was cancelled."; } }
        public static string MNU_Ringtone { get { return "Ringtone"; } }
        public static string MSG_SyncRingtoneDevice { get { return "Syncing ringtones with {0}..."; } }
        public static string MSG_CompleteSyncRingtoneDevice { get { return "Ringtone sync with {0} is complete."; } }
        public static string MSG_CancelSyncRingtoneDevice { get { return "Ringtone sync with {0} was cancelled."; } }
        /// <summary>
        /// Each of the three photo-copy messages takes one argument, placed after "from".
        /// </summary>
        public static string MSG_SendToPC { get { return "Copying photos from {0} to the PC..."; } }
        public static string MSG_CompletePhoto { get { return "Photos from {0} are copied to the PC."; } }
        public static string MSG_CancelPhoto { get { return "Copying photos from {0} was cancelled."; } }
        /// <summary>
        /// This message takes three arguments: string.Format(MSG_NotSupportedFilePormat1, "a.flac",
        /// 3, "X") gives "a.flac and 3 other files are not supported by X and will be converted."
        /// The single-file form below takes two arguments.
        /// </summary>
        public static string MSG_NotSupportedFilePormat1 { get { return "{0} and {1} other files are not supported by {2} and will be converted."; } }
        public static string MSG_NotSupportedFilePormat2 { get { return "{0} is not supported by {1} and will be converted."; } }
        /// <summary>
        /// These four strings have no placeholders, so they can be shown as they are; any arguments
        /// passed to string.Format are ignored.
        /// </summary>
        public static string MSG_SyncOutlookFolderLoadFail { get { return "The selected Outlook folder could not be loaded."; } }
        public static string MSG_WebSyncLoginConnectFailRetry { get { return "Could not connect to the server. Please log in again."; } }
        public static string SYN_CannotConnectOutlook { get { return "Cannot connect to Outlook."; } }
        public static string SYN_ERR_CannotUse { get { return "This sync cannot be used now."; } }
    }
}
