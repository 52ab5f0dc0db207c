// Stand-in for the phone, written for this project: what the phone model tells the file syncs (its platform,
// the default folder of each media type, the music and video formats it plays). There is no real phone.
using Evvinor.Interface.Device;
using Evvinor.Interface.Multimedia;

namespace Evvinor.Common.DeviceServiceLib.DeviceManagement
{
    /// <summary>
    /// The stand-in phone model's media side: an "android" phone; default folders (the same on the internal
    /// memory and on a card) Music, Pictures, Movies, Podcasts, Ebook, Ringtones; music formats MP3, AAC,
    /// M4A, OGG, WAV; video formats MP4, M4V, 3GP. All of it can be changed.
    /// </summary>
    public partial class PhoneModel
    {
        private readonly DevFileSystemInfo _devFileSystemInfo = CreateFileSystemInfo();
        private readonly MusicInfo _musicInfo = CreateMusicInfo();
        private readonly VideoInfo _videoInfo = CreateVideoInfo();

        /// <summary>"android" unless set.</summary>
        public string Platform { get; set; } = "android";

        public DevFileSystemInfo DevFileSystemInfo
        {
            get { return _devFileSystemInfo; }
        }

        public MusicInfo MusicInfo
        {
            get { return _musicInfo; }
        }

        public VideoInfo VideoInfo
        {
            get { return _videoInfo; }
        }

        /// <summary>What IsUsedPhoneinfo answers (false: the formats above are the phone's).</summary>
        public bool UsedPhoneinfo { get; set; }

        public bool IsUsedPhoneinfo()
        {
            return UsedPhoneinfo;
        }

        /// <summary>The value of the entry of the profile category, or null when the model has none.</summary>
        public string GetPropertyValueFromProfile(string category, int key)
        {
            IDeviceProfile profile = GetDeviceProfile(category);
            DataFieldInfo info = profile == null ? null : profile.GetFieldInfo(key);
            return info == null ? null : info.value;
        }

        /// <summary>The model DB property when model is this model's name (ModelName), else null.</summary>
        public string GetModelDBProperty(string model, string key)
        {
            return model == ModelName ? GetModelDBProperty(key) : null;
        }

        private static DevFileSystemInfo CreateFileSystemInfo()
        {
            DevFileSystemInfo info = new DevFileSystemInfo();
            info.DefaultFolders.Add(new DefaultFolder { MediaType = EMediaType.MUSIC, InternalDefaultFolder = "Music", ExternalDefaultFolder = "Music" });
            info.DefaultFolders.Add(new DefaultFolder { MediaType = EMediaType.CATEGORY_PHOTO, InternalDefaultFolder = "Pictures", ExternalDefaultFolder = "Pictures" });
            info.DefaultFolders.Add(new DefaultFolder { MediaType = EMediaType.CATEGORY_VIDEO, InternalDefaultFolder = "Movies", ExternalDefaultFolder = "Movies" });
            info.DefaultFolders.Add(new DefaultFolder { MediaType = EMediaType.Podcast, InternalDefaultFolder = "Podcasts", ExternalDefaultFolder = "Podcasts" });
            info.DefaultFolders.Add(new DefaultFolder { MediaType = EMediaType.AB_FILE, InternalDefaultFolder = "Ebook", ExternalDefaultFolder = "Ebook" });
            info.DefaultFolders.Add(new DefaultFolder { MediaType = EMediaType.RINGTONE, InternalDefaultFolder = "Ringtones", ExternalDefaultFolder = "Ringtones" });
            return info;
        }

        private static MusicInfo CreateMusicInfo()
        {
            MusicInfo info = new MusicInfo();
            foreach (string format in new string[] { "MP3", "AAC", "M4A", "OGG", "WAV" })
            {
                info.FormatInfos.Add(new MusicFormatInfo { formatType = format });
            }
            return info;
        }

        private static VideoInfo CreateVideoInfo()
        {
            VideoInfo info = new VideoInfo();
            foreach (string format in new string[] { "MP4", "M4V", "3GP" })
            {
                info.FormatInfos.Add(new VideoFormatInfo { formatType = format });
            }
            return info;
        }
    }
}
