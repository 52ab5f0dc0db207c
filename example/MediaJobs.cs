/*
 * Runs the media jobs by copying files from workdir/pc to simulated phone volumes under
 * workdir/phone. First the sync state is redirected into workdir, the phone volumes are built, and
 * a provider is chosen by job name. The provider is then given a host, a progress task, a volume
 * map and the job's PC file list, and PCStoreSync runs the copy. Afterwards every file on every
 * volume is listed, including the contents of any .m3u playlists. ConsoleTask and ConsoleHost are
 * the minimal host objects the providers need.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Interface.Device;
using Evvinor.Interface.Framework;
using Evvinor.Interface.MainUI;
using Evvinor.Interface.Multimedia;
using Evvinor.Interface.Sync;
using Evvinor.Plugin.SyncProviderLib;

namespace SyncExample
{
    internal static partial class Program
    {
        /// <summary>
        /// Jobs music, photo, video, podcast, ebook and ringtone: the job's files of workdir/pc (podcast: the
        /// episodes in its channel folders; music: with the playlists pc/*.m3u) copied to the phone, whose
        /// volumes are workdir/phone/Internal (and workdir/phone/External when that folder exists).
        /// "photo ... --backup" first copies the phone's photos to workdir/backup.
        /// </summary>
        private static int RunMedia(string job, string workdir, string[] args)
        {
            // The host keeps the sync state in the user's application data folder: here workdir/config.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(workdir, "config"));
            string pc = Path.Combine(workdir, "pc");
            Directory.CreateDirectory(pc);
            // Internal always exists after this call, because ConnectPhoneFiles creates it;
            // External is present only if its folder was already there.
            DeviceHelper phone = ConnectPhoneFiles(workdir);
            // Podcast channels are read from pc itself, so each subfolder of pc acts as one
            // channel.
            phone.PodcastFolder = pc;
            phone.ChannelFileFolder = Path.Combine(workdir, "channels");
            Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> volumes = new Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo>();
            // Volumes[0] is always Internal because ConnectPhoneFiles adds it first.
            volumes.Add(FileSyncConnectionOrder.Internal, phone.Volumes[0]);
            if (phone.Volumes.Count > 1)
            {
                volumes.Add(FileSyncConnectionOrder.External, phone.Volumes[1]);
            }

            // The backup folder becomes the host's DefaultPhotoFolder, which the photo provider
            // receives.
            ConsoleHost host = new ConsoleHost(Path.Combine(workdir, "backup"));
            // The console task prints each new title; cancellation is only read back through
            // IsCanceled at the end.
            SyncJob syncJob = new SyncJob { provider = new ConsoleTask() };
            syncJob.JobEnded += delegate (DeviceJob j, JobInfo info) { Console.WriteLine("job ended: {0}, {1}", info.State, info.Error); };
            // Every provider is given the same device id.
            const int deviceId = 1;

            PCFileProvider provider;
            List<FileObject> files;
            // Any job name not matched below, ringtone included, gets the ringtone provider and
            // its filter.
            switch (job)
            {
                case "music":
                    files = PcFiles(pc, EContentsType.MUSIC, PCFileFilter.Music);
                    provider = new MusicProvider(phone, host, volumes, syncJob, ReadPlaylists(pc, files), deviceId);
                    break;
                case "photo":
                    files = PcFiles(pc, EContentsType.CONTENTS_PHOTO, PCFileFilter.Photo);
                    // --backup is recognised anywhere in args.
                    provider = new PhotoProvider(phone, host, volumes, syncJob, Array.IndexOf(args, "--backup") >= 0, deviceId);
                    break;
                case "video":
                    files = PcFiles(pc, EContentsType.CONTENTS_VIDEO, PCFileFilter.Video);
                    provider = new VideoProvider(phone, host, volumes, syncJob, deviceId, false);
                    break;
                case "podcast":
                    files = new List<FileObject>();
                    // Only subfolders of pc are scanned, in ordinal order; files lying directly in
                    // pc are not podcast episodes.
                    foreach (string channel in Directory.GetDirectories(pc).OrderBy(d => d, StringComparer.Ordinal))
                    {
                        foreach (FileObject episode in PcFiles(channel, EContentsType.Podcast, PCFileFilter.Podcast))
                        {
                            // the suite's podcast list gives each episode its channel and its post's guid
                            episode.DeviceFilePath = Path.GetFileName(channel);
                            // For example, pc/News/ep1.mp3 gets DeviceFilePath "News" and Tag
                            // "ep1".
                            episode.Tag = Path.GetFileNameWithoutExtension(episode.FileName);
                            files.Add(episode);
                        }
                    }
                    provider = new PodcastProvider(phone, host, volumes, syncJob, deviceId);
                    break;
                case "ebook":
                    files = PcFiles(pc, EContentsType.INAPPORTABLE, PCFileFilter.Ebook);
                    provider = new EbookProvider(phone, host, volumes, syncJob, deviceId);
                    break;
                default:
                    files = PcFiles(pc, EContentsType.RINGTONE, PCFileFilter.Ringtone);
                    provider = new RingtoneProvider(phone, host, volumes, syncJob, deviceId);
                    break;
            }

            // The sent list is printed by file name only, and the part is omitted when nothing was
            // sent.
            provider.Completed += delegate (SYNC_TYPE type, bool flag, List<string> sent)
            {
                Console.WriteLine("Completed: {0}{1}", type, sent.Count > 0 ? ", sent " + string.Join(", ", sent.Select(Path.GetFileName)) : "");
            };
            // Only the keys of notSent are printed; its values are not shown.
            provider.FileSyncState += delegate (Dictionary<string, long> notSent, string syncName)
            {
                Console.WriteLine("The phone is full ({0}); not sent: {1}", syncName, string.Join(", ", notSent.Keys));
            };
            Console.WriteLine("PC ({0} files): {1}", files.Count, string.Join(", ", files.Select(f => f.FileName)));
            // Everything printed after this call reflects the volumes as the copy left them.
            provider.PCStoreSync(files);

            foreach (PhoneVolume volume in phone.Volumes)
            {
                Console.WriteLine("Phone {0} ({1}):", Path.GetFileName(volume.Folder), volume.Drive);
                // The path is made relative by cutting off the volume folder and one separator;
                // for example, <folder>/Music/a.mp3 is printed as Music/a.mp3.
                foreach (string file in Directory.GetFiles(volume.Folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    Console.WriteLine("  {0} ({1} bytes)", file.Substring(volume.Folder.Length + 1), new FileInfo(file).Length);
                    // The match is ordinal and case-sensitive, so a file ending in .M3U is listed
                    // but its lines are not printed.
                    if (file.EndsWith(".m3u", StringComparison.Ordinal))
                    {
                        foreach (string line in File.ReadAllLines(file))
                        {
                            Console.WriteLine("    " + line);
                        }
                    }
                }
            }
            // Exit code 1 means the job was canceled; otherwise the code is 0.
            return syncJob.IsCanceled ? 1 : 0;
        }

        /// <summary>The phone's volumes: workdir/phone/Internal (drive D:\), and workdir/phone/External (E:\) when it exists.</summary>
        private static DeviceHelper ConnectPhoneFiles(string workdir)
        {
            // Both volumes share one PhoneModel instance.
            PhoneModel model = new PhoneModel();
            string folder = Path.Combine(workdir, "phone");
            List<PhoneVolume> volumes = new List<PhoneVolume>();
            volumes.Add(new PhoneVolume(model, VolumeInfo.Internal, 0, @"D:\", Path.Combine(folder, "Internal")));
            // Creating Internal means a run always has at least one volume; External must be
            // created by hand to get a second one.
            Directory.CreateDirectory(volumes[0].Folder);
            if (Directory.Exists(Path.Combine(folder, "External")))
            {
                volumes.Add(new PhoneVolume(model, VolumeInfo.External, 1, @"E:\", Path.Combine(folder, "External")));
            }
            return new DeviceHelper(model, volumes.ToArray());
        }

        /// <summary>The files of a PC folder with one of the extensions, as the host describes them.</summary>
        private static List<FileObject> PcFiles(string folder, EContentsType type, string[] extensions)
        {
            List<FileObject> files = new List<FileObject>();
            // Only the folder's top level is read, in ordinal order.
            foreach (string path in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                FileInfo info = new FileInfo(path);
                // The extension includes its dot and is lowered first, so for example "Song.MP3"
                // is matched as ".mp3" and the filter arrays need lower-case dotted entries.
                if (extensions.Contains(info.Extension.ToLowerInvariant()))
                {
                    // Date and size are stored as strings; the date uses the current culture's
                    // format.
                    files.Add(new FileObject
                    {
                        FilePath = folder,
                        FileName = info.Name,
                        FileDate = info.LastWriteTime.ToString(),
                        FileSize = info.Length.ToString(),
                        FileType = type,
                    });
                }
            }
            return files;
        }

        /// <summary>The playlists pc/*.m3u: one file name of pc per line.</summary>
        private static List<PlayListObject> ReadPlaylists(string pc, List<FileObject> files)
        {
            List<PlayListObject> playlists = new List<PlayListObject>();
            // Only .m3u files directly in pc are read.
            foreach (string path in Directory.GetFiles(pc, "*.m3u").OrderBy(f => f, StringComparer.Ordinal))
            {
                PlayListObject playlist = new PlayListObject { PlayListName = Path.GetFileNameWithoutExtension(path) };
                foreach (string line in File.ReadAllLines(path))
                {
                    // Each trimmed line must equal a FileName exactly, case included. Lines naming
                    // unknown files, blank lines and header lines add nothing, and a repeated line
                    // adds the file again.
                    playlist.PlayListItem.AddRange(files.Where(f => f.FileName == line.Trim()));
                }
                // A playlist is kept even when none of its lines matched a file.
                playlists.Add(playlist);
            }
            return playlists;
        }

        /// <summary>The host's progress task: it prints its title.</summary>
        private class ConsoleTask : ITaskProvider
        {
            /// <summary>
            /// The last title is stored so that only a change gets printed.
            /// </summary>
            private string _title;

            /// <summary>The console has no cancel button.</summary>
            public event TaskAbortedHandler Aborted
            {
                // Handlers are discarded, so Aborted can never be raised.
                add { }
                remove { }
            }

            public string Title
            {
                set
                {
                    if (value != _title)
                    {
                        _title = value;
                        Console.WriteLine("[task] " + value);
                    }
                }
            }

            /// <summary>
            /// Progress values are accepted and ignored.
            /// </summary>
            public int Max { set { } }

            public int Current { set { } }

            public void Complete()
            {
            }
        }

        /// <summary>The host: no progress list, its file format table, the photo folder and no convert notice.</summary>
        private class ConsoleHost : IPluginHost, IProgressManager, IFileFormatManager, IEnvironVar
        {
            /// <summary>
            /// The one object serves as the plugin host, the progress manager, the file format
            /// manager and the environment variables, since the three properties below return it.
            /// </summary>
            public ConsoleHost(string photoFolder)
            {
                DefaultPhotoFolder = photoFolder;
            }

            public IProgressManager ProgressManager { get { return this; } }

            public IFileFormatManager FileFormatManager { get { return this; } }

            public IEnvironVar EnvironVar { get { return this; } }

            public string DefaultPhotoFolder { get; private set; }

            public bool IsNotAskConvertDelay { get { return true; } }

            public void DeRegisterTask(ITaskProvider task)
            {
            }

            /// <summary>
            /// An extension gets one flag for each filter that lists it, so one listed by both
            /// Music and Video gets both flags; an unknown extension returns 0.
            /// </summary>
            public EMediaType RetrieveFileMediaType(string path)
            {
                string extension = Path.GetExtension(path).ToLowerInvariant();
                EMediaType type = 0;
                type |= PCFileFilter.Music.Contains(extension) ? EMediaType.MUSIC : 0;
                type |= PCFileFilter.Photo.Contains(extension) ? EMediaType.CATEGORY_PHOTO : 0;
                type |= PCFileFilter.Video.Contains(extension) ? EMediaType.CATEGORY_VIDEO : 0;
                return type;
            }
        }
    }
}
