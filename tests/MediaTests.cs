/*
 * Tests the PC-to-phone file jobs (music, photo, video, podcast, e-book, ringtone) against a phone
 * whose volumes are local folders under a per-test temporary directory. Sync lists every PC file
 * except .smi subtitles and wraps each in a FileObject. It then builds the job's provider with a
 * Host and the volume map and calls PCStoreSync. The Completed and FileSyncState events land in
 * fields that tests check afterwards. AssertMirrors is the shared two-sync check: files added,
 * then one removed. XDG_CONFIG_HOME points into the temporary directory for the test's lifetime
 * and is restored in Dispose.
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
using Xunit;

namespace SyncProviderLib.Tests
{
    /// <summary>
    /// Jobs music, photo, video, podcast, ebook and ringtone: the files of a PC folder copied to the stand-in
    /// phone (one volume, a local folder) by the providers, as the host starts them.
    /// </summary>
    public class MediaTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance per test, so each test gets its own directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mediatest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can put the variable back.
        /// </summary>
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly DeviceHelper _phone;
        private readonly PhoneVolume _volume;
        /// <summary>
        /// Null while only the phone memory is connected; tests set it before a Sync that should
        /// see a card and clear it afterwards.
        /// </summary>
        private PhoneVolume _card;
        /// <summary>
        /// Reset by each Sync, so it counts only the Completed events of the latest sync.
        /// </summary>
        private int _completed;
        /// <summary>
        /// The last not-sent map from FileSyncState: file name to size.
        /// </summary>
        private Dictionary<string, long> _notSent;

        public MediaTests()
        {
            // Set first, so anything reading configuration during construction already sees the
            // test directory.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
            Directory.CreateDirectory(Pc);
            PhoneModel model = new PhoneModel();
            // The phone's D:\ maps onto the local folder "phone"; phone paths in playlists use
            // this drive.
            _volume = new PhoneVolume(model, VolumeInfo.Internal, 0, @"D:\", Path.Combine(_dir, "phone"));
            // The podcast folder starts as the PC folder, so its subfolders are the channels.
            _phone = new DeviceHelper(model, _volume) { PodcastFolder = Pc, ChannelFileFolder = Path.Combine(_dir, "channels") };
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            // Recursive, so the PC, phone, card and backup folders go with it.
            Directory.Delete(_dir, true);
        }

        private string Pc
        {
            get { return Path.Combine(_dir, "pc"); }
        }

        private void WritePc(string name, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Pc, name)));
            // The file holds size ASCII characters, so its length in bytes equals size; the
            // capacity tests count on this.
            File.WriteAllText(Path.Combine(Pc, name), new string('x', size));
        }

        /// <summary>The memory card (E:\, the folder card) that Sync connects as the second volume.</summary>
        private PhoneVolume Card()
        {
            // Index 1 at E:\. Each call gives a new volume over the same folder, so files put on
            // the card stay when it is taken out and put back.
            return new PhoneVolume(_volume.Parent, VolumeInfo.External, 1, @"E:\", Path.Combine(_dir, "card"));
        }

        private string[] PhoneFiles(string folder, PhoneVolume volume = null)
        {
            string path = Path.Combine((volume ?? _volume).Folder, folder);
            // A folder not yet created reads as empty rather than throwing.
            return Directory.Exists(path) ? Directory.GetFiles(path).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        }

        /// <summary>One sync of the job over the PC folder's files (podcast: the episodes of its channel folders), as the host runs it, with the memory card when there is one.</summary>
        private SyncJob Sync(string job, ProgressTask task = null, bool photoBackup = false)
        {
            // Any job name not matched falls through to RINGTONE; the e-book job uses
            // INAPPORTABLE.
            EContentsType type = job == "music" ? EContentsType.MUSIC : job == "photo" ? EContentsType.CONTENTS_PHOTO : job == "video" ? EContentsType.CONTENTS_VIDEO
                : job == "podcast" ? EContentsType.Podcast : job == "ebook" ? EContentsType.INAPPORTABLE : EContentsType.RINGTONE;
            List<FileObject> files = new List<FileObject>();
            // Subtitles (.smi) are left out of the list, and sorted paths keep the file order
            // steady.
            foreach (string path in Directory.GetFiles(Pc, "*", SearchOption.AllDirectories).Where(p => !p.EndsWith(".smi")).OrderBy(p => p))
            {
                FileInfo info = new FileInfo(path);
                // For podcasts the parent folder's name, the channel, becomes the device path. Tag
                // is the name without extension, e.g. "e2" for e2.mp3, which the podcast test
                // finds as the post guid.
                files.Add(new FileObject
                {
                    FilePath = info.DirectoryName, FileName = info.Name, FileDate = info.LastWriteTime.ToString(), FileSize = info.Length.ToString(), FileType = type,
                    DeviceFilePath = type == EContentsType.Podcast ? info.Directory.Name : null, Tag = Path.GetFileNameWithoutExtension(info.Name),
                });
            }

            // The job's provider is the progress task, so a ProgressTask with CancelWhileSending
            // can abort the job.
            SyncJob syncJob = new SyncJob { provider = task ?? new ProgressTask() };
            Host host = new Host { DefaultPhotoFolder = Path.Combine(_dir, "backup") };
            // The phone memory is always the internal connection; the card joins as the external
            // one only when _card is set.
            Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> volumes = new Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> { { FileSyncConnectionOrder.Internal, _volume } };
            if (_card != null)
            {
                volumes.Add(FileSyncConnectionOrder.External, _card);
            }
            // All files form one playlist, "Mix", which only the music provider receives.
            PlayListObject mix = new PlayListObject { PlayListName = "Mix" };
            mix.PlayListItem.AddRange(files);
            PCFileProvider provider = job == "music" ? new MusicProvider(_phone, host, volumes, syncJob, new List<PlayListObject> { mix }, 1)
                : job == "photo" ? new PhotoProvider(_phone, host, volumes, syncJob, photoBackup, 1)
                : job == "video" ? new VideoProvider(_phone, host, volumes, syncJob, 1, false)
                : job == "podcast" ? new PodcastProvider(_phone, host, volumes, syncJob, 1)
                : job == "ebook" ? (PCFileProvider)new EbookProvider(_phone, host, volumes, syncJob, 1)
                : new RingtoneProvider(_phone, host, volumes, syncJob, 1);
            // The counter is reset and the handlers attached on the new provider before
            // PCStoreSync, so only this sync's events count.
            _completed = 0;
            provider.Completed += delegate { _completed++; };
            provider.FileSyncState += delegate (Dictionary<string, long> notSent, string name) { _notSent = notSent; };
            provider.PCStoreSync(files);
            // Returned so tests can check IsCanceled.
            return syncJob;
        }

        /// <summary>Two PC files go to the phone folder; after the first is removed from the PC, the next sync removes it from the phone.</summary>
        private void AssertMirrors(string job, string folder, string first, string second)
        {
            WritePc(first, 3);
            WritePc(second, 5);
            Assert.False(Sync(job).IsCanceled);
            // The phone folder's own extras are ignored: a channel file named after the folder's
            // last part (Talk.xml for Podcasts/Talk) and subtitles.
            Assert.Equal(new[] { Path.GetFileName(first), Path.GetFileName(second) }, PhoneFiles(folder).Where(n => n != Path.GetFileName(folder) + ".xml" && !n.EndsWith(".smi")));

            File.Delete(Path.Combine(Pc, first));
            Assert.False(Sync(job).IsCanceled);
            // The removal sync must raise Completed exactly once.
            Assert.Equal(1, _completed);
            Assert.DoesNotContain(Path.GetFileName(first), PhoneFiles(folder));
            Assert.Contains(Path.GetFileName(second), PhoneFiles(folder));
        }

        [Fact]
        public void Music_MirrorsFilesAndRebuildsThePlaylist()
        {
            AssertMirrors("music", "Music", "a.mp3", "b.mp3");
            // The playlist is rewritten with only the remaining file, under its D:\ phone path.
            Assert.Equal(new[] { @"D:\Music\b.mp3" }, File.ReadAllLines(_phone.GetPlaylistPath("Mix")));
        }

        [Fact]
        public void Photo_MirrorsFilesAfterBackingUpThePhonesPhotos()
        {
            // Camera photos already sit on both volumes; the backup must collect them.
            Directory.CreateDirectory(Path.Combine(_volume.Folder, "DCIM"));
            File.WriteAllText(Path.Combine(_volume.Folder, "DCIM", "cam.jpg"), "camera");
            _card = Card();
            Directory.CreateDirectory(Path.Combine(_card.Folder, "DCIM"));
            File.WriteAllText(Path.Combine(_card.Folder, "DCIM", "card.jpg"), "card");
            WritePc("c.jpg", 4);
            ProgressTask task = new ProgressTask();
            // photoBackup true turns on the backup of the phone's photos.
            Assert.False(Sync("photo", task, true).IsCanceled);
            // Searched through all subfolders, so only the names count, not where the backup put
            // them.
            Assert.Equal(new[] { "cam.jpg", "card.jpg" }, Directory.GetFiles(Path.Combine(_dir, "backup"), "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains("c.jpg", PhoneFiles("Pictures"));
            // the phone sync runs once, after the photos of both volumes are backed up
            Assert.Equal(1, _completed);
            Assert.Equal("Photo sync with Evvinor stand-in phone is complete.", task.Title);
            // The card comes out again before the mirror check.
            _card = null;

            // Removing the earlier PC photo lets AssertMirrors expect only its two files in
            // Pictures.
            File.Delete(Path.Combine(Pc, "c.jpg"));
            AssertMirrors("photo", "Pictures", "a.jpg", "b.png");
        }

        [Fact]
        public void Video_MirrorsFilesWithTheirSubtitles()
        {
            // The subtitle shares the second video's base name. Sync leaves .smi files out of the
            // list, so it reaches the phone only if the provider carries it along with the video.
            WritePc("b.smi", 2);
            AssertMirrors("video", "Movies", "a.mp4", "b.3gp");
            Assert.Contains("b.smi", PhoneFiles("Movies"));
        }

        [Fact]
        public void Podcast_MirrorsEpisodesAndTheChannelFile()
        {
            // Episodes sit in the channel folder Talk on the PC and end up in Podcasts/Talk on the
            // phone.
            AssertMirrors("podcast", @"Podcasts/Talk", "Talk/e1.mp3", "Talk/e2.mp3");
            string channel = File.ReadAllText(Path.Combine(_volume.Folder, "Podcasts", "Talk", "Talk.xml"));
            Assert.Contains("<PostGuid>e2</PostGuid>", channel);
            // The removed episode is gone from the channel file too.
            Assert.DoesNotContain("e1", channel);

            Assert.False(Sync("podcast").IsCanceled); // nothing to change
            Assert.Equal(1, _completed);

            // a new episode of a channel whose posts do not name it keeps the post guid the host gave it
            Directory.CreateDirectory(Path.Combine(_dir, "feeds", "Talk"));
            // The podcast folder now points at a folder holding an empty Talk channel folder.
            _phone.PodcastFolder = Path.Combine(_dir, "feeds");
            WritePc("Talk/e3.mp3", 4);
            Assert.False(Sync("podcast").IsCanceled);
            Assert.Contains("e3.mp3", PhoneFiles(@"Podcasts/Talk"));
            Assert.Contains("<PostGuid>e3</PostGuid>", File.ReadAllText(Path.Combine(_volume.Folder, "Podcasts", "Talk", "Talk.xml")));
        }

        [Fact]
        public void Ebook_MirrorsFiles()
        {
            AssertMirrors("ebook", "Ebook", "a.epub", "b.pdf");

            // the phone memory is full: the new e-book goes to the memory card's own e-book folder
            _card = Card();
            // 10 bytes leave no room on the phone memory for the 20-byte file.
            _volume.Capacity = 10;
            WritePc("c.txt", 20);
            Assert.False(Sync("ebook").IsCanceled);
            // The e-book lands in the card's Ebook folder at its root, whereas music goes under
            // External Memory/Music (see FullPhone).
            Assert.Equal(new[] { "c.txt" }, PhoneFiles("Ebook", _card));
        }

        [Fact]
        public void Ringtone_MirrorsFiles()
        {
            AssertMirrors("ringtone", "Ringtones", "a.mp3", "b.ogg");
        }

        [Fact]
        public void DuplicateDeviceFileName_IsRenamed_AndTheSameFileIsKept()
        {
            Directory.CreateDirectory(Path.Combine(_volume.Folder, "Music"));
            // The phone already holds an a.mp3 with other content and a b.mp3 with the same five
            // bytes as the PC's.
            File.WriteAllText(Path.Combine(_volume.Folder, "Music", "a.mp3"), "the phone's own");
            File.WriteAllText(Path.Combine(_volume.Folder, "Music", "b.mp3"), "xxxxx");
            WritePc("a.mp3", 3);
            WritePc("b.mp3", 5);
            Assert.False(Sync("music").IsCanceled);
            Assert.Equal("the phone's own", File.ReadAllText(Path.Combine(_volume.Folder, "Music", "a.mp3")));
            // The PC file goes in under a numbered name, and the phone's own file stays as it was.
            Assert.Equal("xxx", File.ReadAllText(Path.Combine(_volume.Folder, "Music", "a_001.mp3")));
            // the same file already on the phone is kept under its own phone path
            Assert.Equal(new[] { @"D:\Music\a_001.mp3", @"D:\Music\b.mp3" }, File.ReadAllLines(_phone.GetPlaylistPath("Mix")));
        }

        [Fact]
        public void FileComparers_HashTheFilesTheyFindEqualAlike()
        {
            // one file whose names differ in case only, and the phone's entry of it, which has no PC name
            FileObject file = new FileObject { FileName = "a.mp3", FileDate = "12/1/2026 10:00:00 AM", FileSize = "3", DeviceFileName = "a.mp3", DeviceFileSize = "3", DeviceFileDate = "0" };
            FileObject again = new FileObject { FileName = "A.MP3", FileDate = "12/1/2026 10:00:00 am", FileSize = "3", DeviceFileName = "A.MP3", DeviceFileSize = "3", DeviceFileDate = "0" };
            FileObject onPhone = new FileObject { DeviceFileName = "a.mp3", DeviceFileSize = "3", DeviceFileDate = "0" };
            // Distinct groups items by GetHashCode before calling Equals. A single result
            // therefore shows that each comparer's hash agrees with its equality for names
            // differing in case and dates differing in the case of am/pm.
            foreach (IEqualityComparer<FileObject> comparer in FileComparers.All)
            {
                Assert.True(comparer.Equals(file, again));
                Assert.Single(new[] { file, again }.Distinct(comparer));
            }
            // Indexes 3 and 4 are the two device comparers; they also fold in the entry that has
            // only device fields.
            Assert.Single(new[] { onPhone, file, again }.Distinct(FileComparers.All[3]));
            Assert.Single(new[] { onPhone, file, again }.Distinct(FileComparers.All[4]));
        }

        [Fact]
        public void UnsupportedFormats_AreNotSent()
        {
            WritePc("a.mp3", 3);
            // The flac and mov files are expected to stay on the PC.
            WritePc("b.flac", 3);
            WritePc("c.mp4", 3);
            WritePc("d.mov", 3);
            Assert.False(Sync("music").IsCanceled);
            Assert.False(Sync("music").IsCanceled); // the unsent file is in the sync state without a phone copy
            Assert.Equal(new[] { "a.mp3" }, PhoneFiles("Music"));
            // The video job reads the same PC folder, so the audio files are in its list too, and
            // only the mp4 may arrive.
            Assert.False(Sync("video").IsCanceled);
            Assert.Equal(new[] { "c.mp4" }, PhoneFiles("Movies"));
        }

        [Fact]
        public void FullPhone_IsReportedThroughFileSyncState()
        {
            // With 10 bytes, the 4-byte file fits and the 20-byte one does not.
            _volume.Capacity = 10;
            WritePc("a.mp3", 4);
            WritePc("b.mp3", 20);
            // A file that does not fit ends the job as cancelled.
            Assert.True(Sync("music").IsCanceled);
            Assert.Equal(new Dictionary<string, long> { { "b.mp3", 20 } }, _notSent);
            Assert.Equal(new[] { "a.mp3" }, PhoneFiles("Music"));

            // with a memory card the file goes there; with the card out again, removing the music from the PC
            // removes it from the phone memory and the sync ends
            _card = Card();
            Assert.False(Sync("music").IsCanceled);
            // On the card, music goes under External Memory/Music.
            Assert.Equal(new[] { "b.mp3" }, PhoneFiles(@"External Memory/Music", _card));
            _card = null;
            File.Delete(Path.Combine(Pc, "a.mp3"));
            File.Delete(Path.Combine(Pc, "b.mp3"));
            Assert.False(Sync("music").IsCanceled);
            Assert.Equal(1, _completed);
            Assert.Empty(PhoneFiles("Music"));
        }

        [Fact]
        public void Cancel_StopsTheTransfersAndEndsTheJobOnce()
        {
            WritePc("a.mp3", 3);
            WritePc("b.mp3", 4);
            // CancelWhileSending aborts on the first progress step during sending.
            ProgressTask task = new ProgressTask { CancelWhileSending = true };
            SyncJob job = Sync("music", task);
            Assert.True(job.IsCanceled);
            // A cancelled job still raises Completed once.
            Assert.Equal(1, _completed);
            Assert.Equal("Music sync with Evvinor stand-in phone was cancelled.", task.Title);
            // The abort comes before any file is stored.
            Assert.Empty(PhoneFiles("Music"));
        }

        /// <summary>The host's progress task; CancelWhileSending: the user cancels once a file is being sent.</summary>
        private sealed class ProgressTask : ITaskProvider
        {
            public event TaskAbortedHandler Aborted;

            public bool CancelWhileSending;

            public string Title { get; set; }

            public int Max { get; set; }

            /// <summary>
            /// Setter only, so progress values are not kept. The abort fires on the first positive
            /// value while Title begins with "Syncing", that is, while files are being sent.
            /// </summary>
            public int Current
            {
                set
                {
                    if (CancelWhileSending && value > 0 && Title != null && Title.StartsWith("Syncing"))
                    {
                        // Cleared before Aborted is raised, so the abort happens once even if a
                        // handler sets Current again.
                        CancelWhileSending = false;
                        Aborted(this);
                    }
                }
            }

            public void Complete()
            {
            }
        }

        /// <summary>The file comparers of the providers: duplicates, PC files, PC files (Windows Mobile), phone files, phone files (Windows Mobile).</summary>
        private sealed class FileComparers : PCFileBaseInfo
        {
            /// <summary>
            /// Order matters: the tests take indexes 3 and 4 as the device comparers.
            /// </summary>
            public static readonly IEqualityComparer<FileObject>[] All =
            {
                new DuplicationFileComparer(), new PCFileComparer(), new PCFileComparer_VM(), new DeviceFileComparer(), new DeviceFileComparer_VM(),
            };
        }

        private sealed class Host : IPluginHost, IProgressManager, IFileFormatManager, IEnvironVar
        {
            /// <summary>
            /// Each manager the providers ask for is the host itself.
            /// </summary>
            public IProgressManager ProgressManager { get { return this; } }

            public IFileFormatManager FileFormatManager { get { return this; } }

            public IEnvironVar EnvironVar { get { return this; } }

            /// <summary>
            /// Target folder of the photo backup.
            /// </summary>
            public string DefaultPhotoFolder { get; set; }

            /// <summary>
            /// True, so the providers do not ask about conversion delays.
            /// </summary>
            public bool IsNotAskConvertDelay { get { return true; } }

            public void DeRegisterTask(ITaskProvider task)
            {
            }

            public EMediaType RetrieveFileMediaType(string path)
            {
                // The extension is lowercased before the lookup in the photo list; any other file
                // gets no media type (0).
                return PCFileFilter.Photo.Contains(Path.GetExtension(path).ToLowerInvariant()) ? EMediaType.CATEGORY_PHOTO : 0;
            }
        }
    }
}
