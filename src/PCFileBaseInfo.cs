/*
 * Shared types for file synchronization between the PC and a device: a file-name sanitizer,
 * containers for local, device, meta and playlist file lists, the UPDATE, DELETE and CANCEL
 * transfer lists, and a settings struct. The equality comparers decide when two FileObject entries
 * count as the same file, so that hash-based collections or set operations can match them. Some
 * compare PC-side fields and others device-side fields, and each _VM variant also requires
 * matching DeviceFileDate.
 */
using System.Collections.Generic;
using Evvinor.Interface.Multimedia;
using Evvinor.Interface.MainUI;
using System.Collections;
using Evvinor.Interface.Sync;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Meant to be inherited: every member is protected, so only derived sync classes can use them.
    /// </summary>
    public class PCFileBaseInfo
    {
        /// <summary>
        /// Turns a string such as a URL into something usable as a file name by replacing reserved
        /// path characters and line breaks with underscores.
        /// </summary>
        protected string ConvertAvailableFileName(string orgFileName)
        {
            string retStr = orgFileName;
            
            retStr = retStr.Replace("http://", "");

            retStr = retStr.Replace('/', '_');
            retStr = retStr.Replace(':', '_');
            retStr = retStr.Replace('*', '_');
            retStr = retStr.Replace('?', '_');
            retStr = retStr.Replace('"', '_');
            retStr = retStr.Replace('\\', '_');
            retStr = retStr.Replace('<', '_');
            retStr = retStr.Replace('>', '_');
            retStr = retStr.Replace('|', '_');
            retStr = retStr.Replace('\r', '_');
            retStr = retStr.Replace('\n', '_');

            return retStr;
        }

        /// <summary>
        /// Event data that carries just one flag telling listeners whether the progress reported is
        /// the last one.
        /// </summary>
        protected class FileSyncEventArgs : System.EventArgs
        {
            public bool ProgressEnd { get; set; }
            public FileSyncEventArgs(bool isEnd)
            {
                ProgressEnd = isEnd;
            }
        }

        /// <summary>
        /// Local/Device/MetaFile clas for FileSync
        /// </summary>
        protected class FileSyncBaseData
        {
            /// <summary>
            /// Local file's list
            /// </summary>
            public List<FileObject> LocalFileList { get; set; }
            /// <summary>
            /// Playlist entries are kept apart from plain files because they use PlayListObject,
            /// not FileObject.
            /// </summary>
            public List<PlayListObject> PlayListFileList { get; set; }
            /// <summary>
            /// Device file's list
            /// </summary>
            public List<FileObject> DeviceFileList { get; set; }
            /// <summary>
            /// Meta file's list
            /// </summary>
            public List<FileObject> MetaFileList { get; set; }

            /// <summary>
            /// Every list starts empty instead of null, so callers can add to them or count them at
            /// once.
            /// </summary>
            public FileSyncBaseData()
            {
                LocalFileList = new List<FileObject>();
                DeviceFileList = new List<FileObject>();
                MetaFileList = new List<FileObject>();
                PlayListFileList = new List<PlayListObject>();
            }
        }

        /// <summary>
        /// File transfer list that PC is the master storage
        /// </summary>
        protected class FileSyncTransferData
        {
            /// <summary>
            /// Update file's list
            /// </summary>
            public List<FileObject> UPDATE { get; set; }
            /// <summary>
            /// Deleted file's list
            /// </summary>
            public List<FileObject> DELETE { get; set; }
            /// <summary>
            /// Cancelled file's list
            /// </summary>
            public List<FileObject> CANCEL { get; set; }

            /// <summary>
            /// As with FileSyncBaseData, all three transfer lists are created empty here.
            /// </summary>
            public FileSyncTransferData()
            {
                UPDATE = new List<FileObject>();
                DELETE = new List<FileObject>();
                CANCEL = new List<FileObject>();
            }
        }

        /// <summary>
        /// Matches files by PC-side identity only: name and date compared without regard to case,
        /// plus type and size.
        /// </summary>
        protected class DuplicationFileComparer : IEqualityComparer<FileObject>
        {
            #region IEqualityComparer<FileObject> 멤버

            public bool Equals(FileObject x, FileObject y)
            {
                // A null on either side never matches, even when both are null.
                if (x == null || y == null)
                    return false;

                // FileDate and FileName are compared after ToLower, so "Song.MP3" and "song.mp3"
                // with equal date, type and size count as the same file.
                return x.FileDate.ToLower() == y.FileDate.ToLower()
                    && x.FileName.ToLower() == y.FileName.ToLower()
                    && x.FileType == y.FileType
                    && x.FileSize == y.FileSize;
            }

            public int GetHashCode(FileObject obj)
            {
                // The hash uses the same lowercased values as Equals, so two files that Equals
                // treats as the same always get the same hash, which hash sets and dictionaries
                // depend on.
                return (obj.FileDate?.ToLower(), obj.FileName?.ToLower(), obj.FileType, obj.FileSize).GetHashCode();
            }

            #endregion IEqualityComparer<FileObject> 멤버
        }

        /// <summary>
        /// Like DuplicationFileComparer, but the device-side DeviceFileInfo must also be equal.
        /// </summary>
        protected class PCFileComparer : IEqualityComparer<FileObject>
        {
            #region IEqualityComparer<FileObject> 멤버

            public bool Equals(FileObject x, FileObject y)
            {
                if (x == null || y == null)
                    return false;
                
                // DeviceFileInfo is compared with ==, with no case folding, unlike the name and
                // date.
                return x.FileDate.ToLower() == y.FileDate.ToLower()
                    && x.FileName.ToLower() == y.FileName.ToLower()
                    && x.FileType == y.FileType
                    && x.FileSize == y.FileSize
                    && x.DeviceFileInfo == y.DeviceFileInfo;
            }

            public int GetHashCode(FileObject obj)
            {
                return (obj.FileDate?.ToLower(), obj.FileName?.ToLower(), obj.FileType, obj.FileSize, obj.DeviceFileInfo).GetHashCode();
            }

            #endregion IEqualityComparer<FileObject> 멤버
        }

        /// <summary>
        /// Strictest PC-side match: adds DeviceFileDate to the fields that PCFileComparer checks.
        /// </summary>
        protected class PCFileComparer_VM : IEqualityComparer<FileObject>
        {
            #region IEqualityComparer<FileObject> 멤버

            public bool Equals(FileObject x, FileObject y)
            {
                if (x == null || y == null)
                    return false;

                return x.FileDate.ToLower() == y.FileDate.ToLower()
                    && x.FileName.ToLower() == y.FileName.ToLower()
                    && x.FileType == y.FileType
                    && x.FileSize == y.FileSize
                    && x.DeviceFileDate == y.DeviceFileDate
                    && x.DeviceFileInfo == y.DeviceFileInfo;
            }

            public int GetHashCode(FileObject obj)
            {
                return (obj.FileDate?.ToLower(), obj.FileName?.ToLower(), obj.FileType, obj.FileSize, obj.DeviceFileDate, obj.DeviceFileInfo).GetHashCode();
            }

            #endregion IEqualityComparer<FileObject> 멤버
        }

        /// <summary>
        /// Matches files by device-side fields only: DeviceFileName without regard to case,
        /// DeviceFileSize and DeviceFileInfo.
        /// </summary>
        protected class DeviceFileComparer : IEqualityComparer<FileObject>
        {
            #region IEqualityComparer<FileObject> 멤버

            public bool Equals(FileObject x, FileObject y)
            {
                if (x == null || y == null)
                    return false;

                // The null-conditional calls let two entries with a null DeviceFileName match each
                // other.
                return x.DeviceFileName?.ToLower() == y.DeviceFileName?.ToLower()
                    && x.DeviceFileSize == y.DeviceFileSize
                    && x.DeviceFileInfo == y.DeviceFileInfo;
            }

            public int GetHashCode(FileObject obj)
            {
                return (obj.DeviceFileName?.ToLower(), obj.DeviceFileSize, obj.DeviceFileInfo).GetHashCode();
            }

            #endregion IEqualityComparer<FileObject> 멤버
        }

        /// <summary>
        /// Same as DeviceFileComparer, but DeviceFileDate must match too.
        /// </summary>
        protected class DeviceFileComparer_VM : IEqualityComparer<FileObject>
        {
            #region IEqualityComparer<FileObject> 멤버

            public bool Equals(FileObject x, FileObject y)
            {
                if (x == null || y == null)
                    return false;

                return x.DeviceFileName?.ToLower() == y.DeviceFileName?.ToLower()
                    && x.DeviceFileSize == y.DeviceFileSize
                    && x.DeviceFileDate == y.DeviceFileDate
                    && x.DeviceFileInfo == y.DeviceFileInfo;
            }

            public int GetHashCode(FileObject obj)
            {
                return (obj.DeviceFileName?.ToLower(), obj.DeviceFileSize, obj.DeviceFileDate, obj.DeviceFileInfo).GetHashCode();
            }

            #endregion IEqualityComparer<FileObject> 멤버
        }

        /// <summary>
        /// Structure for the FileSync
        /// </summary>
        protected struct FileSyncBaseInfo
        {
            public bool IsPCStore;
            public bool IsPlayList;
            public bool IsFolder;
            public string MetaDataPath;
            /// <summary>
            /// Default folder path for each FileSyncConnectionOrder value.
            /// </summary>
            public Dictionary<FileSyncConnectionOrder, string> DefaultPath;
            public string[] Filter;
            public SyncJob SyncJob;
            public ITaskProvider TaskProvider;
            public EContentsType ContentsType;
        }

        /// <summary>
        /// Device platform type
        /// </summary>
        protected enum FileSyncDevicePlatform
        {
            /// <summary>
            /// Android device type
            /// </summary>
            android,
            /// <summary>
            /// Windows mobile device type
            /// </summary>
            windows_mobile,
            /// <summary>
            /// No device platform
            /// </summary>
            None
        }
    }
}
