using Evvinor.Interface.Device;
using Evvinor.Interface.Multimedia;

namespace Evvinor.Interface.Sync
{
    /// <summary>
    /// One file of a file sync: the PC file (directory, name, date, size, type) and, once it was sent, the
    /// phone's copy (volume, path, name, size, object id). Written to the sync's metadata XML as it is.
    /// </summary>
    public class FileObject
    {
        /// <summary>The PC directory of the file (a device path for entries listed from the phone).</summary>
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string FileDate { get; set; }
        public string FileSize { get; set; }
        public EContentsType FileType { get; set; }

        /// <summary>The phone volume the copy is on.</summary>
        public VolumeInfo DeviceFileInfo { get; set; }
        public string DeviceFilePath { get; set; }
        public string DeviceFileName { get; set; }
        public string DeviceFileSize { get; set; }

        /// <summary>The HardwareIndex of the volume's connection, as text.</summary>
        public string DeviceFileDate { get; set; }
        public string DevicePUOID { get; set; }

        /// <summary>Free use of the provider (the podcast provider keeps the post's guid here).</summary>
        public string Tag { get; set; }

        /// <summary>The phone cannot play the format: the file goes only if it is converted.</summary>
        public bool NeedConvert { get; set; }
    }
}
