/*
 * Syncs podcast content between the PC and a device's podcast folders by extending the base PC
 * file provider. The base check fills the shared DELETE and UPDATE transfer lists, and
 * FileSyncCheck_Podcast then loads the device's channel data. It groups those changes per channel
 * and asks the device helper for the matching channel XML files, which go into DELETE and, when
 * they hold a Post, also into UPDATE. MetaDataSerialize takes those channel files back out of
 * UPDATE before base serialization. DeleteSyncEnQueue queues DeviceDelete jobs, and DeviceDelete
 * picks the connection whose volume holds the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

using Evvinor.Locale.Resources;
using Evvinor.Interface;
using Evvinor.Common.Util;
using Evvinor.Interface.Device;
using Evvinor.Interface.MainUI;
using Evvinor.Interface.Sync;
using Evvinor.Interface.Framework;
using Evvinor.Interface.Multimedia;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class PodcastProvider : PCFileProvider
    {
        /// <summary>
        /// Upper bound for PostItemInfo.PodcastTitle: a 60-character channel title is cut to its
        /// first 50 characters, while shorter titles are kept whole.
        /// </summary>
        public const int MaxPathNameLength = 50;
        /// <summary>
        /// Channel XML file objects built in GetChannelFileList; stays null when no channel changes
        /// were found, and MetaDataSerialize tests for that.
        /// </summary>
        private List<FileObject>    m_PodcastFileList;
        /// <summary>
        /// Channel and post data read from the device in FileSyncCheck_Podcast;
        /// FileObjectListToChannelList reads it to resolve post GUIDs, so it must be loaded first.
        /// </summary>
        private List<ChannelObject> m_ChannelData;

        public PodcastProvider(IDeviceHelper device, IPluginHost pluginhost, Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfo, SyncJob job, int deviceID)
            : base(device, pluginhost, connInfo, deviceID)
        {
            // The log type is set before the first DebugPrint so that message is tagged as a
            // podcast sync.
            LogType = SYNC_TYPE.Multimedia_PodCast;
            SyncHelper.DebugPrint(" =====> Sync Start", LogType);
            m_SyncInfo.SyncJob = job;
            m_SyncInfo.TaskProvider = job.provider;
        }

        protected override PCFileBaseInfo.FileSyncBaseInfo SetFileSyncInfo()
        {
            // The metadata file is Podcast.xml under m_MetaDataPath, and the default paths hold
            // one entry per connection from GetDeviceDefualtPath.
            return new PCFileBaseInfo.FileSyncBaseInfo()
            {
                Filter = PCFileFilter.Podcast,
                ContentsType = EContentsType.Podcast,
                MetaDataPath = m_MetaDataPath + "Podcast.xml",
                DefaultPath = GetDeviceDefualtPath()
            };
        }

        /// <summary>
        /// Builds one device podcast folder per connection, keyed by its connection order, each
        /// ending with a backslash.
        /// </summary>
        protected override Dictionary<FileSyncConnectionOrder, string> GetDeviceDefualtPath()
        {
            Dictionary<FileSyncConnectionOrder, string> dic = new Dictionary<FileSyncConnectionOrder, string>();
            string strDefaultPath;
            foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> iter in m_ConnInfoDict)
            {
                SyncHelper.DebugPrint(" =====> Before GetDefaultFolderFromMediaType", LogType);

                strDefaultPath = m_DeviceHelper.GetDefaultFolderFromMediaType(m_ConnInfoDict[iter.Key], EMediaType.Podcast, m_ConnInfoDict[iter.Key].VolumeInfo) + "\\";
                SyncHelper.DebugPrint(" =====> After GetDefaultFolderFromMediaType", LogType);

                if (!string.IsNullOrEmpty(strDefaultPath))
                {
                    // Normalizes separators: "Storage/Podcast/" plus "\" becomes
                    // "Storage\Podcast\\", and collapsing the doubled backslash gives
                    // "Storage\Podcast\".
                    dic.Add(iter.Key, strDefaultPath.Replace('/', '\\').Replace(@"\\", @"\"));                
                }                
            }
            return dic;
        }


        /// <summary>
        /// Maps a progress stage to a localized message with the device name; stages not listed
        /// return an empty string.
        /// </summary>
        protected override string GetProgressMessage(FileSyncProgressMessage flag)
        {
            switch (flag)
            {
                case FileSyncProgressMessage.MSG_CHECK_COMPLITED:
                    return String.Format(Res.MSG_SyncReady, m_DeviceHelper.DeviceName, "Podcast");
                case FileSyncProgressMessage.MSG_RUN_SYNC:
                    return String.Format(Res.MSG_SyncPodcastDevice, m_DeviceHelper.DeviceName);
                case FileSyncProgressMessage.MSG_COMPLETE_SYNC:
                    return String.Format(Res.MSG_CompleteSyncPodcastDevice, m_DeviceHelper.DeviceName);
                case FileSyncProgressMessage.MSG_CANCEL_SYNC:
                    return String.Format(Res.MSG_CancelSyncPodcastDevice, m_DeviceHelper.DeviceName);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Lists every file under each connection's podcast folder, with results delivered through
        /// DeviceFileListCallback; m_SyncInfo.DefaultPath needs an entry for each connection key.
        /// </summary>
        protected override void GetDeviceFileList()
        {
            SyncHelper.DebugPrint(" =====> Device ListAllFiles", LogType);
            foreach(KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> iter in m_ConnInfoDict)
            {
                SyncHelper.DebugPrint(" =====> Before ListFile", LogType);
                m_DeviceHelper.ListAllFiles(iter.Value, m_SyncInfo.DefaultPath[iter.Key], new ExecCallback(DeviceFileListCallback));
                SyncHelper.DebugPrint(" =====> After ListFile", LogType);
            }
        }

        protected override void FileSyncCheck()
        {
            // The base check must run first, because the podcast step reads the DELETE and UPDATE
            // lists it fills.
            base.FileSyncCheck();
            FileSyncCheck_Podcast();
        }

        private void FileSyncCheck_Podcast()
        {
            SyncHelper.DebugPrint(" =====> Before GetPodcastChannelData", LogType);
            // Loaded before GetChannelFileList, which reads m_ChannelData when it resolves post
            // GUIDs.
            m_ChannelData = m_DeviceHelper.GetPodcastChannelData();
            SyncHelper.DebugPrint(" =====> After GetPodcastChannelData", LogType);
            GetChannelFileList();
        }

        /// <summary>
        /// Collects posts and channel XMLs marked as subscribed from "handset" on the device, and
        /// keeps them and their UPDATE entries out of the sync. It then queues podcast files
        /// missing from the metadata for deletion, except those collected handset items.
        /// </summary>
        private void InitPostInfo()
        {
            PCFileBaseInfo.DeviceFileComparer comparer = new PCFileBaseInfo.DeviceFileComparer();
            XmlDocument xmlDoc = new XmlDocument();
            Dictionary<string, XmlNode> devicePostList = new Dictionary<string, XmlNode>();

            string filePath = string.Empty;
            XmlNode titleNode;

            // Only device files whose lower-cased extension is ".xml" are read as channel files.
            foreach (FileObject iterXml in m_FileSyncBaseData.DeviceFileList.FindAll(p => Path.GetExtension(p.DeviceFileName.ToLower()) == ".xml"))
            {
                // The path returned for the first connection is passed straight to
                // XmlDocument.Load, so it must be a path Load can open.
                filePath = m_DeviceHelper.IsExistFileInDevice(m_ConnInfoDict[FileSyncConnectionOrder.first], Path.GetDirectoryName(iterXml.DeviceFilePath), iterXml.DeviceFileName, true, true);
                xmlDoc.Load(filePath);
                // Expects the channel file's root element to be named "channel".
                XmlElement deviceChannel = xmlDoc["channel"];
                foreach (XmlNode iterNode in deviceChannel.ChildNodes)
                {
                    if (iterNode.Name == "Post")
                    {
                        titleNode = iterNode["subscribedFrom"];
                        // A post counts when it has a subscribedFrom child equal to "handset"
                        // ignoring case and its key, the XML folder plus "\" plus the post's
                        // FilePath text, is not already taken.
                        if (!object.ReferenceEquals(titleNode, null)
                            && !devicePostList.Keys.Contains(Path.GetDirectoryName(iterXml.DeviceFilePath) + "\\" + iterNode["FilePath"].InnerText)
                            && titleNode.InnerText.ToLower().Equals("handset"))
                        {
                            // The channel XML itself is registered once under its own
                            // folder-plus-name key, so the final filter also keeps that XML out of
                            // DELETE.
                            if (!devicePostList.Keys.Contains(Path.GetDirectoryName(iterXml.DeviceFilePath) + "\\" + Path.GetFileName(iterXml.DeviceFilePath)))
                            {
                                devicePostList.Add(Path.GetDirectoryName(iterXml.DeviceFilePath) + "\\" + Path.GetFileName(iterXml.DeviceFilePath), deviceChannel);
                            }
                            
                            devicePostList.Add(Path.GetDirectoryName(iterXml.DeviceFilePath) + "\\" + iterNode["FilePath"].InnerText, iterNode);
                            // Handset posts are dropped from UPDATE when the file name equals the
                            // post's FilePath and the device path equals the channel Title text.
                            m_FileSyncTransferData.UPDATE.RemoveAll(p => p.FileName == iterNode["FilePath"].InnerText && p.DeviceFilePath == deviceChannel["Title"].InnerText);
                        }
                    }
                    else if (iterNode.Name == "subscribedFrom"
                            && !devicePostList.Keys.Contains(Path.GetDirectoryName(iterXml.DeviceFilePath) + "\\" + Path.GetFileName(iterXml.DeviceFilePath))
                            && iterNode.InnerText.ToLower().Equals("handset"))
                    {
                        devicePostList.Add(Path.GetDirectoryName(iterXml.DeviceFilePath) + "\\" + Path.GetFileName(iterXml.DeviceFilePath), deviceChannel);
                    }
                }
                SyncHelper.DebugPrint(string.Format("HandSet Posts and xml Count is {0}", devicePostList.Count), LogType);
            }

            foreach (FileObject iterMedia in m_FileSyncBaseData.DeviceFileList.FindAll(p => p.DeviceFilePath.ToLower().Contains(@"\podcast\")))  //다운로드 목록에서 지워진 post는 컨텐츠만 삭제 한다.
            {
                // Only device files that have no matching metadata entry under DeviceFileComparer
                // are considered for deletion.
                if (!m_FileSyncBaseData.MetaFileList.Contains(iterMedia, comparer))
                {
                    if (Path.GetExtension(iterMedia.DeviceFileName).ToLower() == ".xml")
                    {
                        // A channel XML is skipped when SyncChannelIsCheck says it must stay.
                        if(SyncChannelIsCheck(iterMedia))
                            continue;
                    }
                    else
                    {
                        // A media file on any volume other than the first connection's is never
                        // queued here.
                        if (iterMedia.DeviceFileInfo != m_ConnInfoDict[FileSyncConnectionOrder.first].VolumeInfo)
                            continue;
                    }

                    // FilePath is replaced by the parent folder name: "X\Podcast\News\ep1.mp3"
                    // gives "News", which DeviceDelete later joins with the device file name.
                    iterMedia.FilePath = Path.GetFileName(Path.GetDirectoryName(iterMedia.DeviceFilePath));
                    m_FileSyncTransferData.DELETE.Add(iterMedia);
                }
            }

            // Keys are rebuilt as folder plus "\" plus device file name, the same shape as the
            // keys added above, so handset posts and their channel XMLs leave DELETE.
            m_FileSyncTransferData.DELETE.RemoveAll(p => devicePostList.Keys.Contains(Path.GetDirectoryName(p.DeviceFilePath) + "\\" + p.DeviceFileName));

            SyncHelper.DebugPrint(string.Format("Delete File Count is {0}", m_FileSyncTransferData.DELETE.Count), LogType);
        }

        /// <summary>
        /// Decides whether a channel XML missing from the metadata is kept, returning true, or may
        /// be deleted, returning false. It matches a metadata entry whose parent folder name equals
        /// the XML name without extension on the same volume, so "News.xml" matches entries in
        /// folder "News". Found on the first connection's volume keeps it, found elsewhere allows
        /// deletion, not found off the first volume keeps it, and not found on the first volume
        /// allows deletion.
        /// </summary>
        private bool SyncChannelIsCheck(FileObject fileInfo)
        {
            FileObject outInfo = m_FileSyncBaseData.MetaFileList.Find(p => Path.GetFileName(Path.GetDirectoryName(p.DeviceFilePath)) == Path.GetFileNameWithoutExtension(fileInfo.DeviceFileName) && p.DeviceFileInfo == fileInfo.DeviceFileInfo);
            if (outInfo != null)
            {
                if (outInfo.DeviceFileInfo != m_ConnInfoDict[FileSyncConnectionOrder.first].VolumeInfo)
                {
                    return false;
                }
                return true;
            }
            else if (fileInfo.DeviceFileInfo != m_ConnInfoDict[FileSyncConnectionOrder.first].VolumeInfo)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Loads the local file at FilePath plus "\" plus FileName and returns true only when the
        /// root "channel" element has at least one Post child. A missing root or any exception
        /// while loading, which is logged, gives false.
        /// </summary>
        private bool ChannelHasPost(FileObject fileInfo)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(fileInfo.FilePath + "\\" + fileInfo.FileName);
                XmlElement deviceChannel = xmlDoc["channel"];
                if (deviceChannel == null)
                {
                    return false;
                }

                foreach (XmlNode iter in deviceChannel.ChildNodes)
                {
                    if (iter.Name == "Post")
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                SyncHelper.DebugPrint("====> NotingPostCheck Error error Info " + e.Message , LogType);
            }          
            return false;
        }

        /// <summary>
        /// Turns the per-channel change set into channel XML file objects from the device helper.
        /// When there are no changes it returns early, leaving m_PodcastFileList as it was.
        /// </summary>
        private void GetChannelFileList()
        {
            List<FileObject> posts = new List<FileObject>();
            Dictionary<string, List<PostItemInfo>> dicChangePost = FileObjectListToChannelList();
            if (dicChangePost.Count == 0)
                return;

            List<string> xmlFilePathList = new List<string>();
            SyncHelper.DebugPrint(" =====> Before GetPodcastXmlFileList", LogType);
            xmlFilePathList = m_DeviceHelper.GetPodcastXmlFileList(m_ConnInfoDict[FileSyncConnectionOrder.first], dicChangePost);
            SyncHelper.DebugPrint(" =====> After GetPodcastXmlFileList", LogType);
            FileObject channelFile;
            foreach (string strPath in xmlFilePathList)
            {
                // Each XML path becomes a file object for the first connection; paths that convert
                // to null are dropped.
                channelFile = FileToFileObject(strPath, FileSyncConnectionOrder.first);
                if ( channelFile != null)
                    posts.Add(channelFile);

                // A second-connection copy is added only when DELETE holds a file on that volume
                // whose folder name equals the XML name, e.g. "News.xml" with "...\News\ep1.mp3".
                if (m_ConnInfoDict.Keys.Contains(FileSyncConnectionOrder.second) && m_FileSyncTransferData.DELETE.Find(p => p.DeviceFileInfo == m_ConnInfoDict[FileSyncConnectionOrder.second].VolumeInfo && Path.GetFileName(Path.GetDirectoryName(p.DeviceFilePath)) == Path.GetFileNameWithoutExtension(strPath)) != null)
                {
                    channelFile = FileToFileObject(strPath, FileSyncConnectionOrder.second);
                    if (channelFile != null)
                        posts.Add(channelFile);
                }
            }

            if (posts.Count > 0)
            {
                m_PodcastFileList = posts;
                // Every channel XML is queued for deletion, and those holding a Post are also
                // queued in UPDATE, so they are removed and written again. DeviceDelete checks
                // UPDATE to keep their folder.
                m_FileSyncTransferData.DELETE.AddRange(m_PodcastFileList);
                foreach (FileObject item in m_PodcastFileList)
                {
                    if (ChannelHasPost(item))
                    {
                        m_FileSyncTransferData.UPDATE.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Groups the pending DELETE and UPDATE files by channel title into PostItemInfo lists of
        /// flag, post GUID and title, ready for the device helper's channel XML lookup.
        /// </summary>
        private Dictionary<string, List<PostItemInfo>> FileObjectListToChannelList()
        {
            Dictionary<string, List<PostItemInfo>> dicChannel = new Dictionary<string, List<PostItemInfo>>();
            PostItemComparer postComparer = new PostItemComparer();
            PCFileBaseInfo.DeviceFileComparer comparer = new PCFileBaseInfo.DeviceFileComparer();

            string strPostGuid = string.Empty;
            PostItemInfo postInfo;
            if (m_FileSyncTransferData.DELETE.Count != 0)
            {
                foreach (FileObject item in m_FileSyncTransferData.DELETE)
                {
                    // Channel XMLs are skipped here, because only media files map to posts.
                    if (Path.GetExtension(item.DeviceFileName).ToLower() == ".xml")
                        continue;

                    // The channel title is the file's parent folder name, made file-name-safe;
                    // when that is empty the whole device path is used instead.
                    string channelTitle = ConvertAvailableFileName(Path.GetFileName(Path.GetDirectoryName(item.DeviceFilePath)));
                    if (string.IsNullOrEmpty(channelTitle))
                    {
                        channelTitle = ConvertAvailableFileName(item.DeviceFilePath);
                    }

                    strPostGuid = string.Empty;

                    // A file known to the metadata takes its GUID from the Tag of the metadata
                    // entry with the same file name.
                    if (m_FileSyncBaseData.MetaFileList.Contains(item, comparer))
                    {
                        strPostGuid = m_FileSyncBaseData.MetaFileList.Find(p => p.FileName == item.FileName).Tag;
                    }
                    else
                    {
                        try
                        {
                            // Otherwise the GUID comes from the channel with this title and the
                            // post whose file name, without extension, matches. Any lookup failure
                            // skips the file.
                            strPostGuid = m_ChannelData.Find(p => ConvertAvailableFileName(p.Title) == channelTitle).Post.Find(p => Path.GetFileNameWithoutExtension(p.FilePath) == Path.GetFileNameWithoutExtension(item.FileName)).PostGuid;
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }

                    if (!dicChannel.Keys.Contains(channelTitle))
                    {
                        dicChannel.Add(channelTitle, new List<PostItemInfo>());
                    }

                    postInfo = new PostItemInfo()
                    {
                        Flag = MergeFlag.DELETE,
                        PostGuid = strPostGuid,
                        PodcastTitle = channelTitle.Length > MaxPathNameLength ? channelTitle.Substring(0, MaxPathNameLength) : channelTitle
                    };
                    // Duplicates are dropped when the flag matches and the GUID is equal ignoring
                    // case, under PostItemComparer.
                    if(!dicChannel[channelTitle].Contains(postInfo, postComparer))
                    {
                        dicChannel[channelTitle].Add(postInfo);
                    }
                }
            }

            if (m_FileSyncTransferData.UPDATE.Count != 0)
            {
                foreach (FileObject item in m_FileSyncTransferData.UPDATE)
                {
                    //만약 채널XML이 새로US에 다운로드 됬는데 채널니 컨텐츠를 같이다운로드할경우에 체널정보를 찾아 첫번째 채널에 넣어줘야하는대 여기서 참조가 안되서 두번째 채널에 넣어주던 버그를 수정.
                    string channelTitle = ConvertAvailableFileName(Path.GetFileName(Path.GetDirectoryName(item.DeviceFilePath)));
                    if (string.IsNullOrEmpty(channelTitle))
                    {
                        channelTitle = ConvertAvailableFileName(item.DeviceFilePath);
                    }

                    // The file's Tag is the fallback GUID when no channel post matches.
                    strPostGuid = item.Tag;

                    if (m_ChannelData.Find(p => ConvertAvailableFileName(p.Title) == channelTitle) != null)
                    {
                        // When the exact channel title exists, the post matched by file name
                        // without extension supplies the GUID; with no match the Tag is kept.
                        strPostGuid = m_ChannelData.Find(p => ConvertAvailableFileName(p.Title) == channelTitle).Post.Find(p => Path.GetFileNameWithoutExtension(p.FilePath) == Path.GetFileNameWithoutExtension(item.FileName))?.PostGuid ?? strPostGuid;
                    }
                    else
                    {
                        // Otherwise the file is matched to the first channel whose converted title
                        // contains the folder name and has a post with the Tag as GUID. That
                        // channel's full converted title then becomes the key, so folder "Daily"
                        // can map to "Daily News".
                        List<ChannelObject> channelList = m_ChannelData.FindAll(p => ConvertAvailableFileName(p.Title).Contains(channelTitle));
                        foreach (var iterChannel in channelList)
                        {
                            if (iterChannel.Post.Find(p => p.PostGuid == item.Tag) != null)
                            {
                                channelTitle = ConvertAvailableFileName(iterChannel.Title);
                                break;
                            }
                        }
                    }

                    if (!dicChannel.Keys.Contains(channelTitle))
                    {
                        dicChannel.Add(channelTitle, new List<PostItemInfo>());
                    }

                    postInfo = new PostItemInfo()
                    {
                        Flag = MergeFlag.UPDATE,
                        PostGuid = strPostGuid,
                        PodcastTitle = channelTitle.Length > MaxPathNameLength ? channelTitle.Substring(0, MaxPathNameLength) : channelTitle
                    };
                    if(!dicChannel[channelTitle].Contains(postInfo, postComparer))
                    {
                        dicChannel[channelTitle].Add(postInfo);
                    }

                    // The resolved GUID is written back to the file's Tag.
                    item.Tag = strPostGuid;
                }
            }

            return dicChannel;
        }

        /// <summary>
        /// Reads channel data from the device again on every call and returns the NID of the first
        /// post whose FilePath equals the path exactly, or an empty string.
        /// </summary>
        private string MediaPathToPostNID(string path)
        {
            PostObject postInfo;
            foreach (ChannelObject iterChannel in m_DeviceHelper.GetPodcastChannelData())
            {
                postInfo = iterChannel.Post.Find(p => p.FilePath == path);
                if (postInfo != null)
                {
                    return postInfo.NID;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same search as MediaPathToPostNID, but returns the NID of the channel that holds the
        /// matching post.
        /// </summary>
        private string MediaPathToChannelNID(string path)
        {
            PostObject postInfo;
            foreach (ChannelObject iterChannel in m_DeviceHelper.GetPodcastChannelData())
            {
                postInfo = iterChannel.Post.Find(p => p.FilePath == path);
                if (postInfo != null)
                {
                    return iterChannel.NID;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Resolves the channel NID first; an empty NID gives an empty title. Otherwise the channel
        /// data is read again to find the channel with that NID.
        /// </summary>
        private string MediaPathToTitle(string path)
        {
            string channelNID = MediaPathToChannelNID(path);
            if (string.IsNullOrEmpty(channelNID))
            {
                return string.Empty;
            }

            SyncHelper.DebugPrint(" =====> Before GetPodcastChannelData", LogType);
            string retValue = m_DeviceHelper.GetPodcastChannelData().Find(p => p.NID == channelNID).Title;
            SyncHelper.DebugPrint(" =====> After GetPodcastChannelData", LogType);
            return retValue;
        }

        /// <summary>
        /// Without channel XML files it only runs the base serialization. Otherwise, for each
        /// channel XML, the first UPDATE entry with the same file name is removed, so base
        /// serialization runs on an UPDATE list without them.
        /// </summary>
        protected override void MetaDataSerialize()
        {
            if (m_PodcastFileList == null)
            {
                THNRLogger.Log("m_PodcastFileList  =================> Null ");
                base.MetaDataSerialize();
                return;
            }

            foreach (FileObject podcastFile in m_PodcastFileList)
            {
                FileObject tempFile = m_FileSyncTransferData.UPDATE.Find(p => p.FileName == podcastFile.FileName);
                if (!object.ReferenceEquals(tempFile, null))
                {
                    m_FileSyncTransferData.UPDATE.Remove(tempFile);
                }
            }

            base.MetaDataSerialize();
        }

        protected override void DeleteSyncEnQueue()
        {
            foreach (FileObject iterInfo in m_FileSyncTransferData.DELETE)
            {
                // An entry without a device path keeps going only when it is an .xml or .jpg file,
                // using its file name as the path; other files are logged and skipped.
                if (string.IsNullOrEmpty(iterInfo.DeviceFilePath))
                {
                    if (Path.GetExtension(iterInfo.FileName).ToLower() == ".xml" || Path.GetExtension(iterInfo.FileName).ToLower() == ".jpg")
                    {
                        iterInfo.DeviceFilePath = iterInfo.FileName;
                    }
                    else
                    {
                        SyncHelper.DebugPrint(" =====> DELETE Path !!IsNullOrEmpty!! " + iterInfo.DeviceFileName + " [" + iterInfo.DeviceFilePath + "]", LogType);
                        continue;
                    }
                }

                // Each remaining entry becomes a queued job that calls DeviceDelete with that
                // file.
                FileSyncJob job = new FileSyncJob();
                job.Func = new FileSyncFunc(DeviceDelete);
                job.FileInfo = iterInfo;
                FileSyncQueue.Enqueue(job);
            }
        }

        /// <summary>
        /// Sends the local file FilePath plus "\" plus FileName to the transfer connection's
        /// default path plus a subfolder. The subfolder is the name without extension for .xml and
        /// .jpg, so "News.xml" goes to "News", and the last segment of FilePath for media. The
        /// result is reported through UpdateSyncCallback.
        /// </summary>
        protected override void DeviceUpdate(FileObject fileInfo)
        {
            string strEditDevicePath = string.Empty;
            if (Path.GetExtension(fileInfo.FileName).ToLower() == ".xml" || Path.GetExtension(fileInfo.FileName).ToLower() == ".jpg")
            {
                strEditDevicePath = Path.GetFileNameWithoutExtension(fileInfo.FileName);
            }
            else
            {
                strEditDevicePath = Path.GetFileName(fileInfo.FilePath);
            }

            SyncHelper.DebugPrint(" =====> Before TransferToDevice", LogType);
            m_DeviceHelper.TransferToDevice(TransferConnInfo.ConnInfo, new string[1] { fileInfo.FilePath + "\\" + fileInfo.FileName }, TransferConnInfo.DefaultPath + strEditDevicePath, false, false, false, true, new ExecCallback(UpdateSyncCallback));
            SyncHelper.DebugPrint(" =====> After TransferToDevice", LogType);
            SyncHelper.DebugPrint(" =====> UPDATE [" + TransferConnInfo.ConnInfo.VolumeInfo.ToString() + "][" + TransferConnInfo.DefaultPath + strEditDevicePath + "] Local Path: " + fileInfo.FilePath, LogType);
        }

        protected override void DeviceDelete(FileObject fileInfo)
        {
            // The platform name is lower-cased with spaces turned into underscores, so "Windows
            // Mobile" becomes "windows_mobile" and uses DeviceDelete_VM.
            if (m_DeviceHelper.Device.Platform.ToLower().Replace(" ", "_") == PCFileBaseInfo.FileSyncDevicePlatform.windows_mobile.ToString())
            {
                DeviceDelete_VM(fileInfo);
            }
            else
            {
                string strDeleteDevicePath = string.Empty;
                string strDeleteDeviceFolder = string.Empty;

                if (Path.GetExtension(fileInfo.FileName).ToLower() == ".xml" || Path.GetExtension(fileInfo.FileName).ToLower() == ".jpg")
                {
                    // A channel file lives in a folder named after itself, so "News.xml" is
                    // deleted as "News\News.xml".
                    strDeleteDevicePath = Path.GetFileNameWithoutExtension(fileInfo.FileName) + "\\" + fileInfo.FileName;
                    // An XML not queued in UPDATE also has its folder removed; one in UPDATE will
                    // be written again, so its folder stays.
                    if (Path.GetExtension(fileInfo.FileName).ToLower() == ".xml" && !(m_FileSyncTransferData.UPDATE.Contains(fileInfo)))
                    {
                        strDeleteDeviceFolder = Path.GetFileNameWithoutExtension(fileInfo.FileName);
                        SyncHelper.DebugPrint(" =====> Delete Folder Exist", LogType);
                    }
                }
                else
                {
                    // Media files use the folder name set as FilePath, e.g. "News\ep1.mp3".
                    strDeleteDevicePath = Path.GetFileName(fileInfo.FilePath) + "\\" + fileInfo.DeviceFileName;
                }


                // The connection is chosen by matching the file's volume. The folder delete runs
                // after the file delete and passes no callback, so DeleteSyncCallback fires only
                // for the file.
                if (m_ConnInfoDict[FileSyncConnectionOrder.first].VolumeInfo == fileInfo.DeviceFileInfo)
                {
                    SyncHelper.DebugPrint(" =====> Before DeviceDelete", LogType);
                    m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.first], m_SyncInfo.DefaultPath[FileSyncConnectionOrder.first] + strDeleteDevicePath, null, new ExecCallback(DeleteSyncCallback));
                    SyncHelper.DebugPrint(" =====> After DeviceDelete", LogType);

                    if (!string.IsNullOrEmpty(strDeleteDeviceFolder))
                    {
                        m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.first], m_SyncInfo.DefaultPath[FileSyncConnectionOrder.first] + strDeleteDeviceFolder, null, null);
                    }
                }
                else if (m_ConnInfoDict.Keys.Contains(FileSyncConnectionOrder.second) && m_ConnInfoDict[FileSyncConnectionOrder.second].VolumeInfo == fileInfo.DeviceFileInfo)
                {

                    SyncHelper.DebugPrint(" =====> Before DeviceDelete", LogType);
                    m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.second], m_SyncInfo.DefaultPath[FileSyncConnectionOrder.second] + strDeleteDevicePath, null, new ExecCallback(DeleteSyncCallback));
                    SyncHelper.DebugPrint(" =====> After DeviceDelete", LogType);

                    if (!string.IsNullOrEmpty(strDeleteDeviceFolder))
                    {
                        m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.second], m_SyncInfo.DefaultPath[FileSyncConnectionOrder.second] + strDeleteDeviceFolder, null, null);
                    }
                }
                else
                {
                    //no connection holds the file's volume: end this job as a failed delete, so the queue goes on
                    DeleteSyncCallback(new CallbackInfo() { Status = CallStatus.ED, Error = CallError.FAIL });
                }
            }

            // Logged after every branch, including the Windows Mobile path and the failed-delete
            // case.
            SyncHelper.DebugPrint(" =====> DELETE [" + fileInfo.DeviceFileInfo.ToString() + "] Device Path" + fileInfo.DeviceFilePath, LogType);
        }

        /// <summary>
        /// Compares PostItemInfo entries for de-duplication within one channel list in
        /// FileObjectListToChannelList.
        /// </summary>
        class PostItemComparer : IEqualityComparer<PostItemInfo>
        {
            public bool Equals(PostItemInfo x, PostItemInfo y)
            {
                // A null on either side is unequal, including when both are null.
                if (x == null || y == null)
                {
                    return false;
                }

                // Two entries match only when the flags are equal and the GUIDs are equal ignoring
                // case, so an UPDATE and a DELETE of one post are both kept.
                return x.Flag == y.Flag && x.PostGuid.ToLower() == y.PostGuid.ToLower();
            }

            public int GetHashCode(PostItemInfo obj)
            {
                return obj.PostGuid.GetHashCode();
            }


        }
    }
}
