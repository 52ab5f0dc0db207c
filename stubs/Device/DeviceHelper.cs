// Stand-in for the phone, written for this project: the suite's device helper (IDeviceHelper), the host's
// access to the phone's files. There is no phone: each volume of the phone is a local folder (PhoneVolume),
// its playlists are .m3u files in the first volume's Playlists folder, and the podcast channels are the
// sub-folders of a PC folder. Every operation is carried out at once, on the caller's thread, and answered
// through its callback before the call returns. See README.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Evvinor.Interface.Device;
using Evvinor.Interface.Multimedia;

namespace Evvinor.Common.DeviceServiceLib.DeviceManagement
{
    /// <summary>
    /// The device helper of the stand-in phone.
    ///
    /// Answers (see IDeviceHelper):
    ///   ListFile / ListAllFiles -> DIR_DATA per entry (sorted by name), then ED; a folder that does not
    ///                              exist lists nothing; ListAllFiles by content type lists the files of
    ///                              the volume whose extension is in that type's PCFileFilter list;
    ///   TransferToDevice        -> CR (the phone file), PRGS 100, ED; instead FAIL (no such PC file; Path is
    ///                              the PC path), DUPLICATE (the name is taken and overwrite is false),
    ///                              NOT_ENOUGH_MEMORY (the file is larger than the free space),
    ///                              NOT_INSTALLED_CODEC (convert asked for a format the phone does not play:
    ///                              the stand-in cannot convert); a callback that returns false after CR
    ///                              cancels the transfer and the file is removed;
    ///   Delete                  -> ED, Error FAIL when there was no such file or folder;
    ///   TransferToPC            -> Progress per file (Error FAIL when it is missing), then Complete.
    /// </summary>
    public class DeviceHelper : IDeviceHelper
    {
        public const string PlaylistFolderName = "Playlists";

        private readonly PhoneModel _model;
        private readonly List<PhoneVolume> _volumes;

        public DeviceHelper(PhoneModel model, params PhoneVolume[] volumes)
        {
            _model = model;
            _volumes = new List<PhoneVolume>(volumes);
            InstalledApps = new HashSet<DeviceServiceEnum>();
            InstalledApps.Add(DeviceServiceEnum.DeviceMultimediaHelper);
            ChannelFileFolder = Path.Combine(Path.GetTempPath(), "EvvinorChannelFiles");
        }

        #region Phone

        /// <summary>The model's name.</summary>
        public string DeviceName
        {
            get { return _model.ModelName; }
        }

        public IDeviceInfo Device
        {
            get { return _model; }
        }

        public IList<PhoneVolume> Volumes
        {
            get { return _volumes; }
        }

        /// <summary>The suite's helper apps on the phone (the multimedia helper unless changed).</summary>
        public HashSet<DeviceServiceEnum> InstalledApps { get; private set; }

        /// <summary>The PC folder of the suite's podcasts: a sub-folder per channel holding its episodes.</summary>
        public string PodcastFolder { get; set; }

        /// <summary>The PC folder GetPodcastXmlFileList writes the channel files into.</summary>
        public string ChannelFileFolder { get; set; }

        public bool CheckSupportApp(DeviceServiceEnum service)
        {
            return InstalledApps.Contains(service);
        }

        public void GetMemorySize(IDeviceConnectionInfo conn, ref long totalSize, ref long freeSize)
        {
            PhoneVolume volume = (PhoneVolume)conn;
            totalSize = volume.Capacity;
            freeSize = FreeSpace(volume);
        }

        public string GetDefaultFolderFromMediaType(IDeviceConnectionInfo conn, EMediaType type, VolumeInfo volume)
        {
            foreach (DefaultFolder folder in conn.Parent.DevFileSystemInfo.DefaultFolders)
            {
                if (folder.MediaType == type)
                {
                    string path = volume == VolumeInfo.Internal ? folder.InternalDefaultFolder : folder.ExternalDefaultFolder;
                    return path == null ? string.Empty : conn.Drive + path;
                }
            }

            return string.Empty;
        }

        /// <summary>Empty when the model lists the extension among its formats of the type (or lists none), else the name with its first format's extension.</summary>
        public string CheckAfterTransferName(IDeviceConnectionInfo conn, EMediaType type, string pcPath, bool option)
        {
            IDeviceInfo model = conn != null ? conn.Parent : Device;
            List<string> formats = new List<string>();
            if (type == EMediaType.MUSIC)
            {
                formats.AddRange(model.MusicInfo.FormatInfos.Select(f => f.formatType));
            }
            else if (type == EMediaType.CATEGORY_VIDEO)
            {
                formats.AddRange(model.VideoInfo.FormatInfos.Select(f => f.formatType));
            }

            formats = formats.Select(f => f.ToLowerInvariant().TrimStart('_')).ToList();
            string extension = Path.GetExtension(pcPath).TrimStart('.').ToLowerInvariant();
            if (formats.Count == 0 || formats.Contains(extension))
            {
                return string.Empty;
            }

            return Path.GetFileNameWithoutExtension(pcPath) + "." + formats[0];
        }

        #endregion

        #region Files

        public void ListFile(IDeviceConnectionInfo conn, string path, ExecCallback callback)
        {
            List(conn, path, false, null, callback);
        }

        public void ListAllFiles(IDeviceConnectionInfo conn, string path, ExecCallback callback)
        {
            List(conn, path, true, null, callback);
        }

        public void ListAllFiles(IDeviceConnectionInfo conn, EContentsType type, ExecCallback callback)
        {
            List(conn, conn.Drive, true, ExtensionsOf(type), callback);
        }

        private void List(IDeviceConnectionInfo conn, string path, bool allFolders, string[] extensions, ExecCallback callback)
        {
            PhoneVolume volume = (PhoneVolume)conn;
            string local = LocalPath(volume, path);
            if (local != null && Directory.Exists(local))
            {
                IEnumerable<string> entries = allFolders
                    ? Directory.GetFileSystemEntries(local, "*", SearchOption.AllDirectories)
                    : Directory.GetFileSystemEntries(local);
                foreach (string entry in entries.OrderBy(e => e, StringComparer.Ordinal))
                {
                    bool isFile = File.Exists(entry);
                    if (extensions != null && (!isFile || !extensions.Contains(Path.GetExtension(entry).ToLowerInvariant())))
                    {
                        continue;
                    }

                    if (!Answer(callback, CallStatus.DIR_DATA, CallError.NONE, 0, Describe(volume, entry)))
                    {
                        return;
                    }
                }
            }

            Answer(callback, CallStatus.ED, local == null ? CallError.FAIL : CallError.NONE, 100, null);
        }

        private static string[] ExtensionsOf(EContentsType type)
        {
            switch (type)
            {
                case EContentsType.MUSIC:
                    return PCFileFilter.Music;
                case EContentsType.CONTENTS_PHOTO:
                    return PCFileFilter.Photo;
                case EContentsType.CONTENTS_VIDEO:
                    return PCFileFilter.Video;
                case EContentsType.Podcast:
                    return PCFileFilter.Podcast;
                case EContentsType.INAPPORTABLE:
                    return PCFileFilter.Ebook;
                case EContentsType.RINGTONE:
                    return PCFileFilter.Ringtone;
                default:
                    return new string[0];
            }
        }

        public void TransferToDevice(IDeviceConnectionInfo conn, string[] sourcePaths, string destFolder, bool overwrite, bool option2, bool convert, bool option4, ExecCallback callback)
        {
            TransferToDevice(conn, sourcePaths, destFolder, null, overwrite, option2, convert, option4, callback);
        }

        public void TransferToDevice(IDeviceConnectionInfo conn, string[] sourcePaths, string destFolder, string destName, bool overwrite, bool option2, bool convert, bool option4, ExecCallback callback)
        {
            PhoneVolume volume = (PhoneVolume)conn;
            string folder = LocalPath(volume, destFolder);
            foreach (string source in sourcePaths)
            {
                if (folder == null || !File.Exists(source))
                {
                    Answer(callback, CallStatus.ED, CallError.FAIL, 0, new CallbackFileInfo { Path = source, ConInfo = conn });
                    return;
                }

                string name = destName ?? Path.GetFileName(source);
                string target = Path.Combine(folder, name);
                if (File.Exists(target) && !overwrite)
                {
                    Answer(callback, CallStatus.ED, CallError.DUPLICATE, 0, Describe(volume, target));
                    return;
                }

                if (convert && CheckAfterTransferName(conn, EMediaType.CATEGORY_VIDEO, source, true).Length > 0)
                {
                    Answer(callback, CallStatus.ED, CallError.NOT_INSTALLED_CODEC, 0, new CallbackFileInfo { Path = source, ConInfo = conn });
                    return;
                }

                long size = new FileInfo(source).Length;
                if (size > FreeSpace(volume))
                {
                    Answer(callback, CallStatus.ED, CallError.NOT_ENOUGH_MEMORY, 0, new CallbackFileInfo { Path = source, Size = size, ConInfo = conn });
                    return;
                }

                CallbackFileInfo created = new CallbackFileInfo
                {
                    Path = DevicePath(volume, target),
                    Size = size,
                    ModifiedTime = DateTime.Now,
                    ConInfo = conn,
                    PUOID = DevicePath(volume, target).Substring(volume.Drive.Length),
                };
                if (!Answer(callback, CallStatus.CR, CallError.NONE, 0, created))
                {
                    return;
                }

                Directory.CreateDirectory(folder);
                File.Copy(source, target, true);
                if (!Answer(callback, CallStatus.PRGS, CallError.NONE, 100, created))
                {
                    File.Delete(target);
                    return;
                }
            }

            Answer(callback, CallStatus.ED, CallError.NONE, 100, null);
        }

        public void TransferToPC(IDeviceConnectionInfo conn, string[] devicePaths, int option, string pcFolder, ExecCallback callback, bool option2)
        {
            PhoneVolume volume = (PhoneVolume)conn;
            Directory.CreateDirectory(pcFolder);
            for (int i = 0; i < devicePaths.Length; i++)
            {
                string local = LocalPath(volume, devicePaths[i]);
                bool exists = local != null && File.Exists(local);
                if (exists)
                {
                    File.Copy(local, Path.Combine(pcFolder, Path.GetFileName(local)), true);
                }

                CallbackFileInfo file = new CallbackFileInfo { Path = devicePaths[i], ConInfo = conn };
                if (!Answer(callback, CallStatus.Progress, exists ? CallError.NONE : CallError.FAIL, (i + 1) * 100 / devicePaths.Length, file))
                {
                    return;
                }
            }

            Answer(callback, CallStatus.Complete, CallError.NONE, 100, null);
        }

        public void Delete(IDeviceConnectionInfo conn, string path, object option, ExecCallback callback)
        {
            PhoneVolume volume = (PhoneVolume)conn;
            string local = LocalPath(volume, path);
            bool deleted = false;
            if (local != null && File.Exists(local))
            {
                File.Delete(local);
                deleted = true;
            }
            else if (local != null && Directory.Exists(local) && !IsVolumeRoot(volume, local))
            {
                Directory.Delete(local, true);
                deleted = true;
            }

            Answer(callback, CallStatus.ED, deleted ? CallError.NONE : CallError.FAIL, 100, new CallbackFileInfo { Path = path, ConInfo = conn });
        }

        /// <summary>The local file that holds the phone's folder\name, or empty.</summary>
        public string IsExistFileInDevice(IDeviceConnectionInfo conn, string folder, string name, bool option, bool option2)
        {
            string local = LocalPath((PhoneVolume)conn, folder + "\\" + name);
            return local != null && File.Exists(local) ? local : string.Empty;
        }

        /// <summary>The .smi file of the same name beside the PC video, or null.</summary>
        public string GetSubTitlePath(string videoPath)
        {
            string subtitle = Path.ChangeExtension(videoPath, ".smi");
            return File.Exists(subtitle) ? subtitle : null;
        }

        #endregion

        #region Playlists

        /// <summary>The playlists of the phone: first volume, Playlists\{name}.m3u, one phone path per line.</summary>
        public string GetPlaylistPath(string name)
        {
            return Path.Combine(_volumes[0].Folder, PlaylistFolderName, name + ".m3u");
        }

        public void CreatePlaylist(EContentsType type, string name, ExecCallback callback)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GetPlaylistPath(name)));
            File.WriteAllText(GetPlaylistPath(name), string.Empty);
            Answer(callback, CallStatus.ED, CallError.NONE, 100, null);
        }

        public void InsertPlaylistItem(EContentsType type, string name, string item, ExecCallback callback)
        {
            bool exists = File.Exists(GetPlaylistPath(name));
            if (exists)
            {
                File.AppendAllText(GetPlaylistPath(name), item + "\n");
            }

            Answer(callback, CallStatus.ED, exists ? CallError.NONE : CallError.FAIL, 100, null);
        }

        public void DeletePlaylist(EContentsType type, string name, ExecCallback callback)
        {
            bool exists = File.Exists(GetPlaylistPath(name));
            if (exists)
            {
                File.Delete(GetPlaylistPath(name));
            }

            Answer(callback, CallStatus.ED, exists ? CallError.NONE : CallError.FAIL, 100, null);
        }

        #endregion

        #region Podcast

        /// <summary>
        /// A channel per sub-folder of PodcastFolder (Title: the folder's name, NID: its place, from 1); a post
        /// per episode in it (FilePath: the PC file, PostGuid: its name without extension, NID: channel.place).
        /// </summary>
        public List<ChannelObject> GetPodcastChannelData()
        {
            List<ChannelObject> channels = new List<ChannelObject>();
            if (string.IsNullOrEmpty(PodcastFolder) || !Directory.Exists(PodcastFolder))
            {
                return channels;
            }

            foreach (string folder in Directory.GetDirectories(PodcastFolder).OrderBy(f => f, StringComparer.Ordinal))
            {
                ChannelObject channel = new ChannelObject { Title = Path.GetFileName(folder), NID = (channels.Count + 1).ToString() };
                foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (PCFileFilter.Podcast.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    {
                        channel.Post.Add(new PostObject
                        {
                            FilePath = file,
                            PostGuid = Path.GetFileNameWithoutExtension(file),
                            NID = channel.NID + "." + (channel.Post.Count + 1),
                        });
                    }
                }

                channels.Add(channel);
            }

            return channels;
        }

        /// <summary>
        /// For each channel: the phone's channel file (Podcast folder\channel\channel.xml; a new
        /// &lt;channel&gt;&lt;Title/&gt; when none) with the DELETE posts removed and the UPDATE posts added
        /// (&lt;Post&gt;&lt;FilePath&gt;episode file name&lt;/FilePath&gt;&lt;PostGuid/&gt;&lt;/Post&gt;), written to
        /// ChannelFileFolder\channel.xml.
        /// </summary>
        public List<string> GetPodcastXmlFileList(IDeviceConnectionInfo conn, Dictionary<string, List<PostItemInfo>> changes)
        {
            List<string> paths = new List<string>();
            List<PostObject> posts = GetPodcastChannelData().SelectMany(c => c.Post).ToList();
            string podcastFolder = GetDefaultFolderFromMediaType(conn, EMediaType.Podcast, conn.VolumeInfo);
            Directory.CreateDirectory(ChannelFileFolder);
            foreach (KeyValuePair<string, List<PostItemInfo>> channel in changes)
            {
                XmlDocument document = new XmlDocument();
                string phoneFile = LocalPath((PhoneVolume)conn, podcastFolder + "\\" + channel.Key + "\\" + channel.Key + ".xml");
                if (phoneFile != null && File.Exists(phoneFile))
                {
                    document.Load(phoneFile);
                }
                else
                {
                    document.LoadXml("<channel><Title></Title></channel>");
                    document.DocumentElement["Title"].InnerText = channel.Key;
                }

                foreach (PostItemInfo change in channel.Value)
                {
                    XmlElement existing = FindPost(document, change.PostGuid);
                    if (change.Flag == MergeFlag.DELETE && existing != null)
                    {
                        document.DocumentElement.RemoveChild(existing);
                    }
                    else if (change.Flag == MergeFlag.UPDATE && existing == null)
                    {
                        PostObject post = posts.Find(p => string.Equals(p.PostGuid, change.PostGuid, StringComparison.OrdinalIgnoreCase));
                        XmlElement element = document.CreateElement("Post");
                        element.AppendChild(document.CreateElement("FilePath")).InnerText = post == null ? string.Empty : Path.GetFileName(post.FilePath);
                        element.AppendChild(document.CreateElement("PostGuid")).InnerText = change.PostGuid;
                        document.DocumentElement.AppendChild(element);
                    }
                }

                string path = Path.Combine(ChannelFileFolder, channel.Key + ".xml");
                document.Save(path);
                paths.Add(path);
            }

            return paths;
        }

        private static XmlElement FindPost(XmlDocument document, string postGuid)
        {
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                XmlElement post = node as XmlElement;
                if (post != null && post.Name == "Post" && post["PostGuid"] != null
                    && string.Equals(post["PostGuid"].InnerText, postGuid, StringComparison.OrdinalIgnoreCase))
                {
                    return post;
                }
            }

            return null;
        }

        #endregion

        #region Dialogs and text

        /// <summary>There is no one to tell: the notice goes to the trace.</summary>
        public void ShowTransDelayAlertDialog()
        {
            Trace.WriteLine("[phone] converting videos makes the transfer slow");
        }

        /// <summary>There is no one to ask: the message goes to the trace and the answer is no.</summary>
        public bool ShowConvertNoticeDialog(string message)
        {
            Trace.WriteLine("[phone] " + message);
            return false;
        }

        public string GetMakeTrimString(string trimChars, string text)
        {
            return text == null ? null : new string(text.Where(c => trimChars.IndexOf(c) < 0).ToArray());
        }

        #endregion

        #region Paths

        /// <summary>The local path of a phone path of the volume (either separator), or null when it is not on the volume.</summary>
        private static string LocalPath(PhoneVolume volume, string devicePath)
        {
            string root = volume.Drive.TrimEnd('\\', '/');
            string path = devicePath.Replace('/', '\\');
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || (path.Length > root.Length && path[root.Length] != '\\'))
            {
                return null;
            }

            string[] parts = path.Substring(root.Length).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? volume.Folder : Path.Combine(volume.Folder, Path.Combine(parts));
        }

        private static string DevicePath(PhoneVolume volume, string localPath)
        {
            string relative = localPath.Substring(volume.Folder.TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar);
            return volume.Drive + relative.Replace(Path.DirectorySeparatorChar, '\\');
        }

        private static bool IsVolumeRoot(PhoneVolume volume, string localPath)
        {
            return Path.GetFullPath(localPath).TrimEnd(Path.DirectorySeparatorChar) == Path.GetFullPath(volume.Folder).TrimEnd(Path.DirectorySeparatorChar);
        }

        private static CallbackFileInfo Describe(PhoneVolume volume, string localPath)
        {
            bool isDirectory = Directory.Exists(localPath);
            string path = DevicePath(volume, localPath);
            return new CallbackFileInfo
            {
                Path = path,
                IsDirectory = isDirectory,
                Size = isDirectory ? 0 : new FileInfo(localPath).Length,
                ModifiedTime = isDirectory ? Directory.GetLastWriteTime(localPath) : File.GetLastWriteTime(localPath),
                ConInfo = volume,
                PUOID = path.Substring(volume.Drive.Length),
            };
        }

        private static long FreeSpace(PhoneVolume volume)
        {
            long used = Directory.Exists(volume.Folder)
                ? Directory.GetFiles(volume.Folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
                : 0;
            return volume.Capacity - used;
        }

        private static bool Answer(ExecCallback callback, CallStatus status, CallError error, long current, CallbackFileInfo file)
        {
            return callback == null || callback(new CallbackInfo { Status = status, Error = error, Current = current, FileInfo = file });
        }

        #endregion
    }
}
