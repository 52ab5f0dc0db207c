/*
 * Syncs music files from the PC to a device through the PCFileProvider base and then rebuilds the
 * device's user playlists. CheckUpdateList and CheckDeleteList narrow the base's copy and delete
 * candidates to the extensions the device reports for each file's volume, using
 * GetSupportedMultimediaFormatList. After the base merge, TransferToPlayList deletes on the device
 * the playlists that the previous sync saved in MusicPlayList.xml. It then creates the current
 * playlists, with item paths in the form the first connection's mode needs. Finally it saves the
 * current set to that file, so the next run knows which playlists to remove.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using Evvinor.Interface.MainUI;
using Evvinor.Interface.Sync;
using Evvinor.Interface.Device;
using Evvinor.Interface.Framework;
using Evvinor.Interface.Multimedia;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class MusicProvider : PCFileProvider
    {
        /// <summary>
        /// Saved in the directory of m_SyncInfo.MetaDataPath, beside the sync metadata.
        /// </summary>
        const string _MusicPlayList = "MusicPlayList.xml";
        
        /// <summary>
        /// Playlists to create and to save. The constructor sets them, playlist mode replaces them
        /// with the base's PlayListFileList, and folder mode clears them.
        /// </summary>
        private List<PlayListObject> m_LocalPlayList;
        /// <summary>
        /// Playlists read back from the saved file, that is, those created on the device by the
        /// previous sync.
        /// </summary>
        private List<PlayListObject> m_DevicePlayList;

        public MusicProvider(IDeviceHelper device, IPluginHost pluginhost, Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfo, SyncJob job, List<PlayListObject> playList, int deviceID)
            : base(device, pluginhost, connInfo, deviceID)
        {
            LogType = SYNC_TYPE.Multimedia_Music;
            SyncHelper.DebugPrint(" =====> Sync Start", LogType);

            m_SyncInfo.SyncJob = job;
            m_SyncInfo.TaskProvider = job.provider;
            // Kept by reference, so the name cleanup and the clear in folder mode change the
            // caller's list too.
            m_LocalPlayList = playList;
        }

        protected override PCFileBaseInfo.FileSyncBaseInfo SetFileSyncInfo()
        {
            return new PCFileBaseInfo.FileSyncBaseInfo() { Filter = PCFileFilter.Music, ContentsType = EContentsType.MUSIC, MetaDataPath = m_MetaDataPath + "Music.xml", DefaultPath = GetDeviceDefualtPath() };
        }

        /// <summary>
        /// Builds one folder per connection from GetDefaultFolder, adds a backslash, turns '/' into
        /// '\' and collapses doubled backslashes; e.g. "Music/" becomes "Music/\", then "Music\\",
        /// then "Music\".
        /// </summary>
        protected override Dictionary<FileSyncConnectionOrder, string> GetDeviceDefualtPath()
        {
            Dictionary<FileSyncConnectionOrder, string> DevicePathDic = new Dictionary<FileSyncConnectionOrder, string>();
            string temp;

            foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfoPair in m_ConnInfoDict)
            {
                temp = GetDefaultFolder(connInfoPair.Value, EMediaType.MUSIC) + "\\";
                if (!string.IsNullOrEmpty(temp))
                {
                    DevicePathDic.Add(connInfoPair.Key, temp.Replace('/', '\\').Replace("\\\\", "\\"));
                }
            }
            return DevicePathDic;
        }

        /// <summary>
        /// Unknown flags return an empty string; only the ready text names the media kind.
        /// </summary>
        protected override string GetProgressMessage(FileSyncProgressMessage flag)
        {
            switch (flag)
            {
                case FileSyncProgressMessage.ready:
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_SyncReady, m_DeviceHelper.DeviceName, Evvinor.Locale.Resources.Res.MNU_Music);
                case FileSyncProgressMessage.sync:
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_SyncMusicDevice, m_DeviceHelper.DeviceName);
                case FileSyncProgressMessage.complete:
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_CompleteSyncMusicDevice, m_DeviceHelper.DeviceName);
                case FileSyncProgressMessage.cancelled:
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_CancelSyncMusicDevice, m_DeviceHelper.DeviceName);
            }
            return string.Empty;
        }

        /// <summary>
        /// Playlists are touched only when CallBackFlag is set after the base merge and the device
        /// supports the multimedia helper service; otherwise the saved playlist file is left as it
        /// was.
        /// </summary>
        protected override void MetaDataMerge()
        {
            base.MetaDataMerge();

            if (!CallBackFlag)
                return;

            SyncHelper.DebugPrint(" =====> Before CheckSupportApp", LogType); 
            if (m_DeviceHelper.CheckSupportApp(DeviceServiceEnum.DeviceMultimediaHelper))
            {
                TransferToPlayList();
            }
            SyncHelper.DebugPrint(" =====> After CheckSupportApp", LogType); 
        }

        /// <summary>
        /// Order matters: the old set is removed before the current set is created, and the file is
        /// rewritten last, so the next sync deletes what this one made.
        /// </summary>
        private void TransferToPlayList()
        {
            m_DevicePlayList = PlayListDataDeserialize();

            // With no saved file, or one that failed to load, no device playlist is deleted.
            if (m_DevicePlayList.Count > 0)
                TransferToPlayList_Delete();

            // The sync mode decides the current set: the constructor's list in PC-store mode, the
            // base's playlist data in playlist mode, and none in folder mode. With none of these
            // flags, the current list is saved without being created on the device.
            if (m_SyncInfo.IsPCStore)
            {
                TransferToPlayList_Update(m_LocalPlayList);
            }
            else if (m_SyncInfo.IsPlayList)
            {
                m_LocalPlayList = m_FileSyncBaseData.PlayListFileList;
                TransferToPlayList_Update(m_LocalPlayList);
            }
            else if (m_SyncInfo.IsFolder)
            {
                m_LocalPlayList.Clear();
            }
            PlayListDataSerialize();
        }

        /// <summary>
        /// Creates each playlist and adds its tracks. The cleaned name is written back into the
        /// playlist object, so the device and the saved file carry the same name.
        /// </summary>
        private void TransferToPlayList_Update(List<PlayListObject> playListData)
        {
            FileObject fileInfo;
            string phoneFilePath;
            string supportVer;
            string setPath;
            int colonIndex;

            foreach (PlayListObject playList in playListData)
            {
                SyncHelper.DebugPrint(" =====> Before GetMakeTrimString", LogType);
                playList.PlayListName = m_DeviceHelper.GetMakeTrimString("\"\\/:*?<>|", playList.PlayListName);
                SyncHelper.DebugPrint(" =====> After GetMakeTrimString", LogType);
                // A name left empty skips the whole playlist, tracks included.
                if (!string.IsNullOrEmpty(playList.PlayListName))
                {
                    SyncHelper.DebugPrint(" =====> Before CreatePlaylist", LogType);
                    m_DeviceHelper.CreatePlaylist(EContentsType.USER_PLAYLIST, playList.PlayListName, null);
                    SyncHelper.DebugPrint(" =====> After CreatePlaylist", LogType);
                    foreach (FileObject file in playList.PlayListItem)
                    {
                        // Tracks are matched to synced local files by exact, case-sensitive name,
                        // taking the first match; tracks with no match are not added.
                        fileInfo = m_FileSyncBaseData.LocalFileList.Find(P => P.FileName == file.FileName);

                        if (!object.ReferenceEquals(fileInfo, null))
                        {
                            // Only the First connection's mode decides the path form, for tracks
                            // on either volume; modes other than the three handled add nothing.
                            if (m_ConnInfoDict[FileSyncConnectionOrder.First].ConnectionMode == ConnectionMode.ConnectionModeManual)
                            {
                                phoneFilePath = string.Empty;

                                // E.g. PUOID "42" and path "\Music\a.mp3" give
                                // "[PUOID]42\Music\a.mp3"; with no path, the PUOID alone is sent.
                                if (!string.IsNullOrEmpty(fileInfo.DeviceFilePath))
                                    phoneFilePath = "[PUOID]" + fileInfo.DevicePUOID + fileInfo.DeviceFilePath;
                                else
                                    phoneFilePath = fileInfo.DevicePUOID;

                                SyncHelper.DebugPrint(" =====> Before InsertPlaylistItem", LogType);
                                m_DeviceHelper.InsertPlaylistItem(EContentsType.USER_PLAYLIST, playList.PlayListName, phoneFilePath, null);
                                SyncHelper.DebugPrint(" =====> After InsertPlaylistItem", LogType);
                            }
                            else if (m_ConnInfoDict[FileSyncConnectionOrder.First].ConnectionMode == ConnectionMode.ConnectionModeMassStorage || m_ConnInfoDict[FileSyncConnectionOrder.First].ConnectionMode == ConnectionMode.ConnectionModeMTP)
                            {
                                // Only a profile value of exactly "2.1" selects the
                                // volume-prefixed form; null or any other value sends the device
                                // path unchanged.
                                supportVer = m_DeviceHelper.Device.GetPropertyValueFromProfile("Contents", 131105);
                                if (supportVer != null && supportVer == "2.1")
                                {
                                    setPath = string.Empty;
                                    
                                    // The path from the first colon on is kept and prefixed by
                                    // volume; e.g. "X:\Music\a.mp3" on the phone volume gives
                                    // "internal:\Music\a.mp3". Any '/' is then removed before
                                    // sending.
                                    colonIndex = fileInfo.DeviceFilePath.IndexOf(":");

                                    if (fileInfo.DeviceFileInfo == VolumeInfo.volumPhone)
                                        setPath = "internal" + fileInfo.DeviceFilePath.Substring(colonIndex);
                                    else
                                        setPath = "external" + fileInfo.DeviceFilePath.Substring(colonIndex);

                                    SyncHelper.DebugPrint(" =====> Before InsertPlaylistItem", LogType);
                                    m_DeviceHelper.InsertPlaylistItem(EContentsType.USER_PLAYLIST, playList.PlayListName, setPath.Replace("/", string.Empty), null);
                                    SyncHelper.DebugPrint(" =====> After InsertPlaylistItem", LogType);
                                }
                                else
                                {
                                    SyncHelper.DebugPrint(" =====> Before InsertPlaylistItem", LogType);
                                    m_DeviceHelper.InsertPlaylistItem(EContentsType.USER_PLAYLIST, playList.PlayListName, fileInfo.DeviceFilePath, null);
                                    SyncHelper.DebugPrint(" =====> After InsertPlaylistItem", LogType);
                                }
                            }
                        }
                    }
                    SyncHelper.DebugPrint(" =====> [Playlist]  - " + playList.PlayListName, LogType);
                }
            }
        }

        /// <summary>
        /// Deletes by name each playlist saved by the previous sync; the saved list itself is not
        /// changed.
        /// </summary>
        private void TransferToPlayList_Delete()
        {
            foreach (PlayListObject playList in m_DevicePlayList)
            {
                SyncHelper.DebugPrint(" =====> Before DeletePlaylist", LogType);
                m_DeviceHelper.DeletePlaylist(EContentsType.USER_PLAYLIST, playList.PlayListName, null);
                SyncHelper.DebugPrint(" =====> After DeletePlaylist", LogType);
            }
        }

        /// <summary>
        /// Writes m_LocalPlayList, overwriting any earlier file and creating the metadata directory
        /// if it is missing. Any failure is logged and aborts the sync task instead of propagating.
        /// </summary>
        private void PlayListDataSerialize()
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(m_SyncInfo.MetaDataPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(m_SyncInfo.MetaDataPath));
                }
                XmlSerializer Serializer = new XmlSerializer(typeof(List<PlayListObject>));
                using (StreamWriter writer = new StreamWriter(Path.GetDirectoryName(m_SyncInfo.MetaDataPath) + "\\" + _MusicPlayList))
                {
                    Serializer.Serialize(writer, m_LocalPlayList);
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                SyncHelper.DebugPrint(" =====> " + ex.ToString(), LogType);
                FileSyncProvider_Aborted(m_SyncInfo.TaskProvider);
            }
        }

        /// <summary>
        /// Returns the saved playlists, or an empty list when the file is absent. On a read or
        /// parse error it logs, aborts the task and still returns an empty list.
        /// </summary>
        private List<PlayListObject> PlayListDataDeserialize()
        {
            List<PlayListObject> dataLoad = new List<PlayListObject>();
            try
            {
                if (File.Exists(Path.GetDirectoryName(m_SyncInfo.MetaDataPath) + "\\" + _MusicPlayList))
                {
                    XmlSerializer Serializer = new XmlSerializer(typeof(List<PlayListObject>));
                    using (FileStream fs = new FileStream(Path.GetDirectoryName(m_SyncInfo.MetaDataPath) + "\\" + _MusicPlayList, FileMode.Open))
                    {
                        dataLoad = (List<PlayListObject>)Serializer.Deserialize(fs);
                    }
                }
                else
                    return dataLoad;
                return dataLoad;
            }
            catch (Exception ex)
            {
                SyncHelper.DebugPrint(" =====> " + ex.ToString(), LogType);
                FileSyncProvider_Aborted(m_SyncInfo.TaskProvider);
                return dataLoad;
            }
        }
        
        /// <summary>
        /// Keeps only files whose lower-cased extension exactly equals one listed for the file's
        /// volume; e.g. ".mp3|.wma|" splits to .mp3 and .wma, so "Song.MP3" stays and "a.flac" is
        /// dropped. With no files, helper, device or connections, the base list is returned
        /// unfiltered.
        /// </summary>
        protected override List<FileObject> CheckUpdateList()
        {//Check for supported
            List<FileObject> list = base.CheckUpdateList();
            List<FileObject> resultList = new List<FileObject>();

            string musicExtension;

            if (list.Count == 0)
                return list;

            if (m_DeviceHelper == null)
                return list;

            if (m_DeviceHelper.Device == null)
                return list;

            if (m_ConnInfoDict == null)
                return list;

            if (m_ConnInfoDict.Count == 0)
                return list;

            foreach (FileObject fileInfo in list)
            {
                musicExtension = GetSupportedMultimediaFormatList(fileInfo);
                if (musicExtension.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Contains(Path.GetExtension(fileInfo.FileName).ToLower()))
                {
                    resultList.Add(fileInfo);
                }
            }
            return resultList;
        }

        /// <summary>
        /// Returns metadata entries whose file is gone from the PC but still on the device. Local
        /// files count only if their extension is supported on that entry's volume.
        /// </summary>
        protected override List<FileObject> CheckDeleteList()
        {
            SyncHelper.DebugPrint(" =====> ChkDelLst", LogType);

            List<FileObject> list = new List<FileObject>();

            int cnt = 0;
            int cntMetaFileList = m_FileSyncBaseData.MetaFileList.Count;

            // Nothing on the device means nothing to delete.
            if (m_FileSyncBaseData.DeviceFileList.Count == 0)
                return list;

            // With no local files, or no helper, device or connections, every metadata entry is
            // returned, and it is the MetaFileList instance itself, not a copy.
            if (m_FileSyncBaseData.LocalFileList.Count == 0)
                return m_FileSyncBaseData.MetaFileList;

            if (m_DeviceHelper == null)
                return m_FileSyncBaseData.MetaFileList;

            if (m_DeviceHelper.Device == null)
                return m_FileSyncBaseData.MetaFileList;

            if (m_ConnInfoDict == null)
                return m_FileSyncBaseData.MetaFileList;

            // The platform text is lower-cased, with spaces turned to underscores, before it is
            // compared to the enum name, so "Windows Mobile" selects the _VM comparers.
            if (m_DeviceHelper.Device.Platform.ToLower().Replace(" ", "_") == PCFileBaseInfo.FileSyncDevicePlatform.windows_mobile.ToString())
            {
                PCFileBaseInfo.DeviceFileComparer_VM deviceComparer = new PCFileBaseInfo.DeviceFileComparer_VM();
                PCFileBaseInfo.PCFileComparer_VM comparer = new PCFileBaseInfo.PCFileComparer_VM();
                foreach (FileObject fileInfo in m_FileSyncBaseData.MetaFileList)
                {
                    string ext = GetSupportedMultimediaFormatList(fileInfo);
                    // Rebuilt for every metadata entry because the supported extensions depend on
                    // that entry's volume.
                    List<FileObject> tempLocalList = new List<FileObject>();
                    foreach (FileObject localInfo in m_FileSyncBaseData.LocalFileList)
                    {

                        // This is a substring test on the '|' list, so a file with no extension
                        // (an empty string) always passes.
                        if (ext.Contains(Path.GetExtension(localInfo.FileName).ToLower()))
                        {

                            tempLocalList.Add(localInfo);
                        }
                    }
                    if (!tempLocalList.Contains(fileInfo, comparer) && m_FileSyncBaseData.DeviceFileList.Contains(fileInfo, deviceComparer))
                    {
                        list.Add(fileInfo);
                    }
                    // Progress moves from 20 toward 30: with 5 entries, the fourth (cnt 3) reports
                    // 20 + (int)(10 * 0.6) = 26. A false return stops early with the entries found
                    // so far, and the division is never reached when the list is empty.
                    if (!PreProgress(20 + (int)(10 * ((double)cnt++ / (double)cntMetaFileList))))
                        return list;
                }
            }
            else
            {
                // Same test as the branch above, with the general comparers.
                PCFileBaseInfo.DeviceFileComparer deviceComparer = new PCFileBaseInfo.DeviceFileComparer();
                PCFileBaseInfo.PCFileComparer comparer = new PCFileBaseInfo.PCFileComparer();
                foreach (FileObject fileInfo in m_FileSyncBaseData.MetaFileList)
                {
                    string ext = GetSupportedMultimediaFormatList(fileInfo);
                    List<FileObject> tempLocalList = new List<FileObject>();
                    foreach (FileObject localInfo in m_FileSyncBaseData.LocalFileList)
                    {

                        if (ext.Contains(Path.GetExtension(localInfo.FileName).ToLower()))
                        {

                            tempLocalList.Add(localInfo);
                        }
                    }
                    if (!tempLocalList.Contains(fileInfo, comparer) && m_FileSyncBaseData.DeviceFileList.Contains(fileInfo, deviceComparer))
                    {
                        list.Add(fileInfo);
                    }

                    if (!PreProgress(20 + (int)(10 * ((double)cnt++ / (double)cntMetaFileList))))
                        return list;
                }
            }
            return list;
        }
        
        /// <summary>
        /// Builds a '|'-terminated list of supported extensions for the file's volume. It falls
        /// back to ".mp3" when no connection matches, the connection has no parent, the parent
        /// reports IsUsedPhoneinfo, or no formats are listed.
        /// </summary>
        private string GetSupportedMultimediaFormatList(FileObject fileInfo)
        {
            IDeviceConnectionInfo connectionInfo = null;
            // If more than one connection shares the volume, the last one wins.
            foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> musicInfoPair in m_ConnInfoDict)
            {
                if (musicInfoPair.Value.VolumeInfo == fileInfo.DeviceFileInfo)
                {
                    connectionInfo = musicInfoPair.Value;
                }
            }
            string defaultValue = string.Format(".mp3");

            if (connectionInfo == null)
                return defaultValue;

            if (connectionInfo.Parent == null)
                return defaultValue;

            if (connectionInfo.Parent.IsUsedPhoneinfo())
                return defaultValue;

            if (connectionInfo.Parent.MusicInfo.FormatInfos.Count == 0)
                return defaultValue;

            string supportedExt = string.Empty;
            string ext;

            foreach (MusicFormatInfo info in connectionInfo.Parent.MusicInfo.FormatInfos)
            {
                // Format names are lower-cased with leading underscores trimmed: "_MP3" then "WMA"
                // give ".mp3|.wma|".
                ext = info.formatType.ToLower().TrimStart('_');
                supportedExt = supportedExt + "." + ext + "|";
            }
            if (string.IsNullOrEmpty(supportedExt))
                return defaultValue;

            return supportedExt;
        }
    }
}
