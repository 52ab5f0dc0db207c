// Stand-in for the phone, written for this project: one storage volume of the phone (internal memory or
// memory card) as the host's file syncs connect to it. Its files are the files of a local folder.
using Evvinor.Interface.Device;

namespace Evvinor.Common.DeviceServiceLib.DeviceManagement
{
    /// <summary>
    /// A volume of the stand-in phone: phone paths under Drive (e.g. "D:\") are the files under Folder
    /// (Drive + "Music\a.mp3" is Folder/Music/a.mp3). Capacity is its size in bytes; the free space is the
    /// capacity less the files it holds.
    /// </summary>
    public class PhoneVolume : IDeviceConnectionInfo
    {
        public PhoneVolume(IDeviceInfo parent, VolumeInfo volume, int hardwareIndex, string drive, string folder)
        {
            Parent = parent;
            VolumeInfo = volume;
            HardwareIndex = hardwareIndex;
            Drive = drive;
            Folder = folder;
            ConnectionMode = ConnectionMode.MTP;
            Capacity = long.MaxValue;
        }

        public IDeviceInfo Parent { get; private set; }

        /// <summary>MTP unless set.</summary>
        public ConnectionMode ConnectionMode { get; set; }

        public VolumeInfo VolumeInfo { get; private set; }

        public int HardwareIndex { get; private set; }

        /// <summary>The root of the volume's phone paths, ending with '\'.</summary>
        public string Drive { get; private set; }

        /// <summary>The local folder that holds the volume's files.</summary>
        public string Folder { get; private set; }

        /// <summary>The size of the volume in bytes (unlimited unless set).</summary>
        public long Capacity { get; set; }
    }
}
