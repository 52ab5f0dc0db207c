/*
 * Synchronizes videos from the PC to the device and handles files the device cannot play as they
 * are. CheckUpdateList marks such files for conversion. It then keeps them when the device forces
 * conversion or the user agrees in a dialog, and drops them otherwise. The user's answer is stored
 * in VideoForceToConvertByDialog, which DeviceUpdate later reads to choose between the base
 * transfer and a direct transfer that may add a subtitle file. CheckDeleteList picks metadata
 * entries whose PC file is gone but whose device copy remains, using separate comparers for
 * Windows Mobile devices.
 */
using Evvinor.Interface.Device;
using Evvinor.Interface.Framework;
using Evvinor.Interface.Multimedia;
using Evvinor.Interface.Sync;
using Evvinor.Locale.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class VideoProvider : PCFileProvider
    {
        /// <summary>
        /// Set once from the constructor. In test mode no dialog is shown and, unless the device
        /// forces conversion, unsupported files are dropped from the update list.
        /// </summary>
        private bool _isBAT_TestMode;
        private bool IsBAT_TestMode
        {
            get { return _isBAT_TestMode; }
            set { _isBAT_TestMode = value; }
        }
        /// <summary>
        /// True only when the user accepted conversion in the notice dialog during the latest
        /// CheckUpdateList. DeviceUpdate relies on it, so CheckUpdateList must run before the
        /// updates.
        /// </summary>
        private bool VideoForceToConvertByDialog {  get; set; }
        public VideoProvider(IDeviceHelper device, IPluginHost pluginhost, Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfo, SyncJob job, int deviceID, bool isBAT_TestMode)
            : base(device, pluginhost, connInfo, deviceID)
        {
            LogType = SYNC_TYPE.Multimedia_Video;
            SyncHelper.DebugPrint(" =====> Sync Start", LogType);
            this.m_SyncInfo.SyncJob = job;
            this.m_SyncInfo.TaskProvider = job.provider;
            this.IsBAT_TestMode = isBAT_TestMode;
        }
        protected override PCFileBaseInfo.FileSyncBaseInfo SetFileSyncInfo()
        {
            return new PCFileBaseInfo.FileSyncBaseInfo
            {
                Filter = PCFileFilter.Video,
                ContentsType = EContentsType.CONTENTS_VIDEO,
                MetaDataPath = m_MetaDataPath + "Video.xml",
                DefaultPath = GetDeviceDefualtPath()
            };
        }

        protected override Dictionary<FileSyncConnectionOrder, string> GetDeviceDefualtPath()
        {
            Dictionary<FileSyncConnectionOrder, string> DefaultPathDict = new Dictionary<FileSyncConnectionOrder, string>();
            foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> info in this.m_ConnInfoDict)
            {
                string DefaultDirectory = this.GetDefaultFolder(info.Value, EMediaType.CATEGORY_VIDEO) + @"\";
                if (string.IsNullOrEmpty(DefaultDirectory) == false)
                {
                    DefaultPathDict.Add(info.Key, DefaultDirectory.Replace('/', '\\').Replace(@"\\", @"\"));
                }
            }
            return DefaultPathDict;
        }
        protected override string GetProgressMessage(FileSyncProgressMessage flag)
        {
            switch (flag)
            {
                case FileSyncProgressMessage.Start:
                    return string.Format(Res.MSG_SyncReady, this.m_DeviceHelper.DeviceName, Res.MNU_Video);
                case FileSyncProgressMessage.Sync:
                    return string.Format(Res.MSG_SyncVideoDevice, this.m_DeviceHelper.DeviceName);
                case FileSyncProgressMessage.Complete:
                    return string.Format(Res.MSG_CompleteSyncVideoDevice, this.m_DeviceHelper.DeviceName);
                case FileSyncProgressMessage.Cancel:
                    return string.Format(Res.MSG_CancelSyncVideoDevice, this.m_DeviceHelper.DeviceName);
                default:
                    return string.Empty;
            }
        }

        protected override List<FileObject> CheckUpdateList()
        {
            // Reset first so an answer from an earlier run does not carry into this one.
            VideoForceToConvertByDialog = false;
            List<FileObject> UpdateList = base.CheckUpdateList();
            if(UpdateList.Count == 0 )
            {
                return UpdateList;
            }

            // Counts the unsupported files and keeps the first one's name for the dialog message.
            int toBeConvertFileCnt = 0;
            string toBeConvertFileName = string.Empty;
            foreach (FileObject info in UpdateList)
            {
                if (!this.IsSupportedMultimediaFormat(info))
                {
                    // NeedConvert is the mark the filtering step below uses to drop these files.
                    info.NeedConvert = true;
                    toBeConvertFileCnt++;
                    if ( string.IsNullOrEmpty(toBeConvertFileName) )
                    {
                        toBeConvertFileName = info.FileName;
                    }
                }
            }

            if(toBeConvertFileCnt == 0)
            {
                return UpdateList;
            }

            // Without device information no decision can be made, so the list is returned with the
            // marked files still in it.
            if (m_DeviceHelper == null || m_DeviceHelper.Device == null)
            {
                return UpdateList;
            }

            // When the device forces conversion, all files are kept without asking, and the delay
            // alert is shown outside test mode. VideoForceToConvertByDialog stays false here, so
            // DeviceUpdate sends these files through the base transfer.
            if (m_DeviceHelper.Device.VideoInfo.isForceConvert)
            {
                if(! IsBAT_TestMode)
                {
                    ShowTransDelayAlertDialog();
                }

                return UpdateList;
            }

            // Material-0421-It is not allowed to sync files of unsupported formats.(Common)
            if(! IsBAT_TestMode)
            {
                // Accepting keeps every file, marked ones included, and shows the delay alert;
                // declining falls through to the filter.
                VideoForceToConvertByDialog = ShowConvertNoticeDialog(toBeConvertFileCnt, toBeConvertFileName, m_DeviceHelper.DeviceName);
                if (VideoForceToConvertByDialog)
                {
                    ShowTransDelayAlertDialog();
                    return UpdateList;
                }
            }

            // Reached when the user declined or in test mode, and only files not marked
            // NeedConvert are returned. With five updates of which two are marked, three are kept.
            List<FileObject> SupportedUpdateList = new List<FileObject>();
            foreach (FileObject info in UpdateList)
            {
                if (!info.NeedConvert)
                {
                    SupportedUpdateList.Add(info);
                }
            }
            return SupportedUpdateList;
        }
        /// <summary>
        /// Returns false without showing anything when a required reference is missing or the user
        /// chose not to be asked about conversion delays. Otherwise it shows the device alert and
        /// returns true.
        /// </summary>
        private bool ShowTransDelayAlertDialog()
        {
            if (m_PluginHost == null || m_PluginHost.EnvironVar == null || m_DeviceHelper == null)
            {
                SyncHelper.DebugPrint("Null reference is found", LogType);
                return false;
            }

            if (m_PluginHost.EnvironVar.IsNotAskConvertDelay)
            {
                return false;
            }

            SyncHelper.DebugPrint("Before Show TransDelayAlertDialog", LogType);
            m_DeviceHelper.ShowTransDelayAlertDialog();            
            SyncHelper.DebugPrint("After Show TransDelayAlertDialog", LogType);
            return true;
        }
        private bool ShowConvertNoticeDialog(int toBeConvertFileCount, string toBeConvertFileName, string modelName)
        {
            string message = string.Empty;
            // One file uses the single-file message. Otherwise the message names the first file
            // plus the count of the rest, so three files give the first name and 2.
            if (toBeConvertFileCount == 1)
            {
                message = string.Format(Res.MSG_NotSupportedFilePormat2, toBeConvertFileName, modelName);
            }
            else
            {
                message = string.Format(Res.MSG_NotSupportedFilePormat1, toBeConvertFileName, toBeConvertFileCount-1, modelName);
            }

            SyncHelper.DebugPrint("Before Show ConvertNoticeDialog", LogType);
            // The device helper's dialog result is returned as is; true makes the caller keep the
            // files for conversion.
            bool result = m_DeviceHelper.ShowConvertNoticeDialog(message);
            SyncHelper.DebugPrint("After Show ConvertNoticeDialog", LogType);
            return result;
        }
        protected override List<FileObject> CheckDeleteList()
        {
            SyncHelper.DebugPrint(" =====> ChkDelLst", LogType);
            List<FileObject> DeleteList = new List<FileObject>();
            int i = 0;
            int Count = this.m_FileSyncBaseData.MetaFileList.Count;
            // An empty device list yields nothing to delete. An empty PC list, or missing device
            // or connection information, returns the whole metadata list instead.
            if (this.m_FileSyncBaseData.DeviceFileList.Count == 0)
            {
                return DeleteList;
            }
            if (this.m_FileSyncBaseData.LocalFileList.Count == 0)
            {
                return this.m_FileSyncBaseData.MetaFileList;
            }

            if (m_DeviceHelper == null)
            {
                return this.m_FileSyncBaseData.MetaFileList;
            }

            if (m_DeviceHelper.Device == null)
            {
                return this.m_FileSyncBaseData.MetaFileList;
            }
            
            if ( m_ConnInfoDict == null)
            {
                return this.m_FileSyncBaseData.MetaFileList;
            }


            // The platform name is lowercased with spaces turned into underscores, so "Windows
            // Mobile" matches the enum name windows_mobile. Such devices use the _VM comparers.
            if (m_DeviceHelper.Device.Platform.ToLower().Replace(" ", "_") == PCFileBaseInfo.FileSyncDevicePlatform.windows_mobile.ToString())
            {
                PCFileBaseInfo.DeviceFileComparer_VM DeviceComparerVM = new PCFileBaseInfo.DeviceFileComparer_VM();
                PCFileBaseInfo.PCFileComparer_VM PCComparerVM = new PCFileBaseInfo.PCFileComparer_VM();

                foreach (FileObject info in this.m_FileSyncBaseData.MetaFileList)
                {
                    // A metadata entry is queued for deletion when the PC list no longer contains
                    // it but the device list still does.
                    if (!this.m_FileSyncBaseData.LocalFileList.Contains(info, PCComparerVM) && this.m_FileSyncBaseData.DeviceFileList.Contains(info, DeviceComparerVM))
                    {
                        DeleteList.Add(info);
                    }
                    // Progress moves from 20 to 29 across the loop; with Count 4 the values are
                    // 20, 22, 25 and 27. An empty metadata list never enters the loop, so it never
                    // divides by zero. A false result stops the check and returns the entries
                    // found so far.
                    if (!this.PreProgress(20 + (int)(10.0 * ((double)i++ / (double)Count))))
                    {
                        return DeleteList;
                    }
                }
            }
            else
            {
                PCFileBaseInfo.DeviceFileComparer DeviceComparer = new PCFileBaseInfo.DeviceFileComparer();
                PCFileBaseInfo.PCFileComparer PCComparer = new PCFileBaseInfo.PCFileComparer();

                foreach (FileObject info in this.m_FileSyncBaseData.MetaFileList)
                {
                    if (!this.m_FileSyncBaseData.LocalFileList.Contains(info, PCComparer) && this.m_FileSyncBaseData.DeviceFileList.Contains(info, DeviceComparer))
                    {
                        DeleteList.Add(info);
                    }
                    if (!this.PreProgress(20 + (int)(10.0 * ((double)i++ / (double)Count))))
                    {
                        return DeleteList;
                    }
                }
            }
            return DeleteList;
        }

        private string GetSupportedMultimediaFormatList(FileObject fileInfo)
        {
            // select info from device_capability
            IDeviceConnectionInfo DeviceConnInfo = null;

            // Picks the connection whose volume matches the file's device location. If several
            // match, the last one wins; if none matches, it stays null.
            foreach(KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfo in m_ConnInfoDict)
            {
                if ( connInfo.Value.VolumeInfo == fileInfo.DeviceFileInfo)
                {
                    DeviceConnInfo = connInfo.Value;
                }
            }

            // Fallback list of extensions, each with a leading dot and a trailing pipe, returned
            // when no connection or device format data is available.
            string format = string.Format(".mpg|.mpeg|.avi|.svi|.wmv|.asf|.mp4|.m4v|.3gp|.rm|.rmvb|.mov|.mkv|.skm|.k3g|.flv|.swf|.pyv|");

            if ( DeviceConnInfo == null )
            {
                return format;
            }
            if (DeviceConnInfo.Parent == null)
            {
                return format;
            }

            if(DeviceConnInfo.Parent.VideoInfo.FormatInfos.Count == 0)
            {
                return format;
            }

            string additional = string.Empty;
            // Device-reported formats replace the fallback rather than extend it; a formatType of
            // "_MP4" becomes ".mp4|".
            foreach (VideoFormatInfo info in DeviceConnInfo.Parent.VideoInfo.FormatInfos)
            {
                string fileFormat = info.formatType.ToLower().TrimStart('_');
                additional = additional + ("." + fileFormat + "|");
            }

            if (string.IsNullOrEmpty(additional))
            {
                return format;
            }

            return additional;
        }
        private bool IsSupportedMultimediaFormat(FileObject fileInfo)
        {

            // select info from device_capability
            IDeviceConnectionInfo DeviceConnInfo = null;

            // Same connection lookup as in GetSupportedMultimediaFormatList; DeviceConnInfo may
            // stay null and is passed on as is.
            foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfo in m_ConnInfoDict)
            {
                if (connInfo.Value.VolumeInfo == fileInfo.DeviceFileInfo)
                {
                    DeviceConnInfo = connInfo.Value;
                }
            }

            string result = string.Empty;
            bool isTranscoding = false;

            // A non-empty name from CheckAfterTransferName marks the file as needing transcoding,
            // which makes this method return false.
            result = m_DeviceHelper.CheckAfterTransferName(DeviceConnInfo, EMediaType.CATEGORY_VIDEO, fileInfo.FilePath+"\\" + fileInfo.FileName, true);
            if (string.IsNullOrEmpty(result) == false)
            {
                isTranscoding = true;
            }
            
            return !isTranscoding; 
        }

        protected override void DeviceUpdate(FileObject fileInfo)
        {
            // Supported files, and every file when the user did not accept conversion, go through
            // the base update. Only unsupported files after an accepted dialog take the direct
            // transfers below.
            if (IsSupportedMultimediaFormat(fileInfo) || VideoForceToConvertByDialog == false)
            {
                base.DeviceUpdate(fileInfo);
                return;
            }

            // Passed to TransferToDevice as the supported-file argument; test mode sends false.
            bool IsSupportedFile = true;
            if (IsBAT_TestMode)
            {
                IsSupportedFile = false;
            }
            
            // Without a device file name the file keeps its PC name; otherwise the other branch
            // transfers it under DeviceFileName.
            if (string.IsNullOrEmpty(fileInfo.DeviceFileName))
            {
                SyncHelper.DebugPrint(" =====> Before TransferToDevice", LogType);
                m_DeviceHelper.TransferToDevice(this.TransferConnInfo.ConnInfo, new string[] { fileInfo.FilePath + "\\" + fileInfo.FileName }, this.TransferConnInfo.DefaultPath, false, false, true, IsSupportedFile, this.UpdateSyncCallback);
                SyncHelper.DebugPrint(" =====> After TransferToDevice", LogType);
                SyncHelper.DebugPrint(" =====> UPDATE [" + this.TransferConnInfo.ConnInfo.VolumeInfo + "][" + this.TransferConnInfo.DefaultPath + "] Local Path: " + fileInfo.FilePath + "\\" + fileInfo.FileName, LogType);
                if (fileInfo.FileType == EContentsType.CONTENTS_VIDEO)
                {
                    // for subtitle file transfer
                    if (this.TransferConnInfo.ConnInfo.Parent.Platform.ToLower() == "bada" || this.TransferConnInfo.ConnInfo.Parent.Platform.ToLower() == "android")
                    {
                        // Only videos sent to bada or Android devices look for a matching subtitle
                        // file. An empty path means none was found, and nothing extra is sent.
                        string SubTitlePath = m_DeviceHelper.GetSubTitlePath(fileInfo.FilePath + "\\" + fileInfo.FileName);
                        if (!string.IsNullOrEmpty(SubTitlePath))
                        {
                            SyncHelper.DebugPrint(" =====> Before TransferToDevice .smi file", LogType);
                            // The subtitle transfer passes no callback, so its progress and
                            // completion are not reported through UpdateSyncCallback.
                            m_DeviceHelper.TransferToDevice(this.TransferConnInfo.ConnInfo, new string[] { SubTitlePath }, this.TransferConnInfo.DefaultPath, false, false, false, true, null);
                            SyncHelper.DebugPrint(" =====> After TransferToDevice .smi file name is " + SubTitlePath, LogType);
                        }
                    }
                }
            }
            else
            {
                SyncHelper.DebugPrint(" =====> Before TransferToDevice_", LogType);
                m_DeviceHelper.TransferToDevice(this.TransferConnInfo.ConnInfo, new string[] { fileInfo.FilePath + "\\" + fileInfo.FileName }, this.TransferConnInfo.DefaultPath, fileInfo.DeviceFileName, false, false, true, IsSupportedFile, this.UpdateSyncCallback);
                SyncHelper.DebugPrint(" =====> After TransferToDevice_", LogType);
                SyncHelper.DebugPrint(" =====> UPDATE [" + this.TransferConnInfo.ConnInfo.VolumeInfo + "][" + this.TransferConnInfo.DefaultPath + "] Local Path: " + fileInfo.FilePath + "\\" + fileInfo.FileName + " Rename: " + fileInfo.DeviceFileName, LogType);
                if (fileInfo.FileType == EContentsType.CONTENTS_VIDEO)
                {
                    if ((this.TransferConnInfo.ConnInfo.Parent.Platform.ToLower() == "bada" || this.TransferConnInfo.ConnInfo.Parent.Platform.ToLower() == "android"))
                    {
                        string SubTitlePath = m_DeviceHelper.GetSubTitlePath(fileInfo.FilePath + "\\" + fileInfo.FileName);
                        if (!string.IsNullOrEmpty(SubTitlePath))
                        {
                            SyncHelper.DebugPrint(" =====> Before TransferToDevice .smi file", LogType);
                            // The subtitle is renamed to match the renamed video, so a
                            // DeviceFileName of "clip.avi" gives "clip.smi".
                            m_DeviceHelper.TransferToDevice(this.TransferConnInfo.ConnInfo, new string[] { SubTitlePath }, this.TransferConnInfo.DefaultPath, Path.GetFileNameWithoutExtension(fileInfo.DeviceFileName) + ".smi", false, false, false, true, null);
                            SyncHelper.DebugPrint(" =====> After TransferToDevice .smi file name is " + Path.GetFileNameWithoutExtension(fileInfo.DeviceFileName) + ".smi", LogType);
                        }
                    }
                }
            }
        }
    }
}
