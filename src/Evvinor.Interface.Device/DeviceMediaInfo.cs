using System.Collections.Generic;
using Evvinor.Interface.Multimedia;

namespace Evvinor.Interface.Device
{
    /// <summary>
    /// The phone's file system as its model describes it: the default folder of each media type.
    /// </summary>
    public class DevFileSystemInfo
    {
        public DevFileSystemInfo()
        {
            DefaultFolders = new List<DefaultFolder>();
        }

        public List<DefaultFolder> DefaultFolders { get; private set; }
    }

    /// <summary>
    /// Where the phone keeps one media type, on the internal memory and on a memory card (relative to the
    /// volume's root; null: none).
    /// </summary>
    public class DefaultFolder
    {
        public EMediaType MediaType { get; set; }
        public string InternalDefaultFolder { get; set; }
        public string ExternalDefaultFolder { get; set; }
    }

    /// <summary>
    /// The music formats the phone plays.
    /// </summary>
    public class MusicInfo
    {
        public MusicInfo()
        {
            FormatInfos = new List<MusicFormatInfo>();
        }

        public List<MusicFormatInfo> FormatInfos { get; private set; }
    }

    /// <summary>
    /// A music format, by its name (e.g. "MP3"; a leading '_' is ignored).
    /// </summary>
    public class MusicFormatInfo
    {
        public string formatType;
    }

    /// <summary>
    /// The video formats the phone plays, and whether it converts every video it is sent.
    /// </summary>
    public class VideoInfo
    {
        public VideoInfo()
        {
            FormatInfos = new List<VideoFormatInfo>();
        }

        public List<VideoFormatInfo> FormatInfos { get; private set; }
        public bool isForceConvert;
    }

    /// <summary>
    /// A video format, by its name (e.g. "MP4"; a leading '_' is ignored).
    /// </summary>
    public class VideoFormatInfo
    {
        public string formatType;
    }
}
