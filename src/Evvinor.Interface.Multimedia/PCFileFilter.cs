/*
 * Six static extension arrays, one per kind of file sync, with no logic of their own; the lists
 * overlap, so a match in one list does not rule out another.
 */
namespace Evvinor.Interface.Multimedia
{
    /// <summary>
    /// The file extensions (lower case, with the dot) each file sync takes.
    /// </summary>
    public static class PCFileFilter
    {
        public static readonly string[] Music = { ".mp3", ".aac", ".m4a", ".wma", ".ogg", ".wav", ".flac", ".amr" };
        public static readonly string[] Photo = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };
        public static readonly string[] Video = { ".mp4", ".m4v", ".3gp", ".avi", ".wmv", ".asf", ".mkv", ".mov", ".mpg", ".mpeg", ".flv" };
        /// <summary>
        /// Podcast and Ringtone reuse Music and Video extensions: ".mp3" is in Music, Podcast and
        /// Ringtone, and ".mp4" in Video and Podcast, so one file can fit several syncs.
        /// </summary>
        public static readonly string[] Podcast = { ".mp3", ".m4a", ".aac", ".mp4", ".m4v", ".mov" };
        public static readonly string[] Ebook = { ".epub", ".pdf", ".txt" };
        public static readonly string[] Ringtone = { ".mp3", ".m4a", ".ogg", ".wav", ".mid", ".amr" };
    }
}
