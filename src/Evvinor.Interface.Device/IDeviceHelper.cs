using System.Collections.Generic;
using Evvinor.Interface.Multimedia;

namespace Evvinor.Interface.Device
{
    /// <summary>
    /// The host's access to the phone's files, playlists and podcast data, and the dialogs that go with it.
    /// Phone paths are "drive\folder\name". An operation that takes an ExecCallback answers through it
    /// (a null callback: no answers) and stops when the callback returns false:
    ///  - a listing: one DIR_DATA per entry, then one ED;
    ///  - a transfer to the phone: CR (the created file), PRGS (0..100), ED; or instead one answer whose
    ///    Error says why it failed (FAIL, NOT_ENOUGH_MEMORY, DUPLICATE, NOT_INSTALLED_CODEC);
    ///  - a delete: one ED, with Error FAIL when it failed;
    ///  - a transfer to the PC: Progress (0..100), then Complete.
    /// </summary>
    public interface IDeviceHelper
    {
        /// <summary>The phone's name (a valid file name).</summary>
        string DeviceName { get; }

        /// <summary>The phone model.</summary>
        IDeviceInfo Device { get; }

        /// <summary>Lists the files and folders directly in a folder.</summary>
        void ListFile(IDeviceConnectionInfo conn, string path, ExecCallback callback);

        /// <summary>Lists every file of a content type on the volume.</summary>
        void ListAllFiles(IDeviceConnectionInfo conn, EContentsType type, ExecCallback callback);

        /// <summary>Lists the files and folders in a folder and all its sub-folders.</summary>
        void ListAllFiles(IDeviceConnectionInfo conn, string path, ExecCallback callback);

        /// <summary>Deletes a file or a folder with what it holds. option: not used by the callers (null).</summary>
        void Delete(IDeviceConnectionInfo conn, string path, object option, ExecCallback callback);

        /// <summary>
        /// Copies PC files into a phone folder. overwrite false: a name the folder has answers DUPLICATE.
        /// convert: the phone converts the format on the way. option2, option4: their meaning is not known
        /// from the callers.
        /// </summary>
        void TransferToDevice(IDeviceConnectionInfo conn, string[] sourcePaths, string destFolder, bool overwrite, bool option2, bool convert, bool option4, ExecCallback callback);

        /// <summary>As above, the file taking the name destName on the phone.</summary>
        void TransferToDevice(IDeviceConnectionInfo conn, string[] sourcePaths, string destFolder, string destName, bool overwrite, bool option2, bool convert, bool option4, ExecCallback callback);

        /// <summary>Copies phone files into a PC folder. option, option2: not used by the callers (0, false).</summary>
        void TransferToPC(IDeviceConnectionInfo conn, string[] devicePaths, int option, string pcFolder, ExecCallback callback, bool option2);

        /// <summary>The subtitle file (.smi) beside a PC video, or null.</summary>
        string GetSubTitlePath(string videoPath);

        /// <summary>The size and the free space of a volume, in bytes.</summary>
        void GetMemorySize(IDeviceConnectionInfo conn, ref long totalSize, ref long freeSize);

        /// <summary>Whether the suite's helper app for the service is on the phone.</summary>
        bool CheckSupportApp(DeviceServiceEnum service);

        /// <summary>The text without the characters of trimChars.</summary>
        string GetMakeTrimString(string trimChars, string text);

        /// <summary>Creates a playlist on the phone (an existing one of that name is emptied).</summary>
        void CreatePlaylist(EContentsType type, string name, ExecCallback callback);

        /// <summary>Adds a phone file to a playlist of the phone.</summary>
        void InsertPlaylistItem(EContentsType type, string name, string item, ExecCallback callback);

        /// <summary>Deletes a playlist of the phone.</summary>
        void DeletePlaylist(EContentsType type, string name, ExecCallback callback);

        /// <summary>Tells the user that converting videos makes the transfer slow.</summary>
        void ShowTransDelayAlertDialog();

        /// <summary>Asks the user whether the files of the message may be converted.</summary>
        bool ShowConvertNoticeDialog(string message);

        /// <summary>
        /// The name a PC file gets on the phone after conversion, or empty when the phone plays its format
        /// (conn null: the phone's first volume).
        /// </summary>
        string CheckAfterTransferName(IDeviceConnectionInfo conn, EMediaType type, string pcPath, bool option);

        /// <summary>The phone folder(s) of a media type on the volume, separated by ';'.</summary>
        string GetDefaultFolderFromMediaType(IDeviceConnectionInfo conn, EMediaType type, VolumeInfo volume);

        /// <summary>The podcast channels the suite holds, with their posts.</summary>
        List<ChannelObject> GetPodcastChannelData();

        /// <summary>
        /// Writes, for each channel of the changes, the channel file the phone is to hold (the phone's
        /// channel file with the posts added and removed) on the PC, named "channel.xml"; returns the paths.
        /// </summary>
        List<string> GetPodcastXmlFileList(IDeviceConnectionInfo conn, Dictionary<string, List<PostItemInfo>> changes);

        /// <summary>A PC path that holds the phone's file (folder\name), or empty when the phone has none.</summary>
        string IsExistFileInDevice(IDeviceConnectionInfo conn, string folder, string name, bool option, bool option2);
    }
}
