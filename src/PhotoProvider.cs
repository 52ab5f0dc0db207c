/*
 * Synchronizes photos between the PC and a device and, when backup is enabled, first copies every
 * photo found on the device into a new time-stamped folder on the PC. While backup is on, the
 * device listing collects photo paths per connection. The transfer step then hands each
 * connection's list to TransferToPC. The completion callback counts down one finish per
 * connection; when the count reaches zero it clears the flag and runs the transfer step again,
 * which now takes the ordinary sync path. The backup flag, the collected list and the countdown
 * are the state shared across these steps.
 */
using Evvinor.Interface.Device;
using Evvinor.Interface.Framework;
using Evvinor.Interface.Multimedia;
using Evvinor.Interface.Sync;
using Evvinor.Locale.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using Evvinor.Interface.DataStore;

using Microsoft.Win32;
using Evvinor.Common.Util;


namespace Evvinor.Plugin.SyncProviderLib
{
    public class PhotoProvider : PCFileProvider
    {
        /// <summary>
        /// Set from the constructor and cleared once the PC backup finishes or is skipped. It
        /// selects the listing, the progress wording and the transfer behaviour, so it must stay
        /// true until the backup callback has seen every connection complete.
        /// </summary>
        private bool PhotoBackupIsUse;
        /// <summary>
        /// Number of connections whose TransferToPC has not yet reported Complete, set to the
        /// connection count before the transfers start. With two connections it goes 2, 1, 0, and
        /// only the last completion resumes the sync.
        /// </summary>
        private int PhotoBackupWaitCount;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device">Device Information</param>
        /// <param name="pluginhost">PluginHost</param>
        /// <param name="connInfo">Device Connection Information</param>
        /// <param name="job">Sync Status Information</param>
        /// <param name="photoBackupIsUse">Back up device photos to the PC</param>
        /// <param name="deviceID">Device ID</param>
        public PhotoProvider(IDeviceHelper device, IPluginHost pluginhost, Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfo, SyncJob job, bool photoBackupIsUse, int deviceID)
            : base(device, pluginhost, connInfo, deviceID)
        {
            LogType = SYNC_TYPE.Multimedia_Photo;
            SyncHelper.DebugPrint(" =====> Sync Start", LogType);
            this.m_SyncInfo.SyncJob = job;
            this.m_SyncInfo.TaskProvider = job.provider;
            this.PhotoBackupIsUse = photoBackupIsUse;
        }
        /// <summary>
        /// Device photo paths gathered during listing, grouped by connection so each group can go
        /// to TransferToPC with its own connection. It is cleared after the backup transfers are
        /// issued.
        /// </summary>
        private Dictionary<IDeviceConnectionInfo, List<string>> DevicePhotoAllList = new Dictionary<IDeviceConnectionInfo, List<string>>();

        protected override PCFileBaseInfo.FileSyncBaseInfo SetFileSyncInfo()
        {
            if (PhotoBackupIsUse)
            {
                // Starts each run with an empty collection so paths from an earlier listing are
                // not backed up again.
                DevicePhotoAllList = new Dictionary<IDeviceConnectionInfo, List<string>>();
            }

            return new PCFileBaseInfo.FileSyncBaseInfo
            {
                Filter = PCFileFilter.Photo,
                ContentsType = EContentsType.CONTENTS_PHOTO,
                MetaDataPath = m_MetaDataPath + "Photo.xml",
                DefaultPath = GetDeviceDefualtPath()
            };

        }

        protected override Dictionary<FileSyncConnectionOrder, string> GetDeviceDefualtPath()
        {
            Dictionary<FileSyncConnectionOrder, string> DefaultPathDict = new Dictionary<FileSyncConnectionOrder, string>();
            foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> info in this.m_ConnInfoDict)
            {
                string DefaultDirectory = this.GetDefaultFolder(info.Value, EMediaType.CATEGORY_PHOTO) + @"\";
                if (string.IsNullOrEmpty(DefaultDirectory) == false)
                {
                    // Normalizes separators. A folder reported as "DCIM/Camera/" becomes
                    // "DCIM/Camera/\", then "DCIM\Camera\\", then "DCIM\Camera\".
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
                    return string.Format(Res.MSG_SyncReady, this.m_DeviceHelper.DeviceName, Res.MNU_Photo);
                case FileSyncProgressMessage.Sync:
                    // While backup is pending, the Sync, Complete and Cancel messages use the
                    // PC-backup wording; otherwise they use the device-sync wording.
                    if (!PhotoBackupIsUse)
                    {
                        return string.Format(Res.MSG_SyncPhotoDevice, this.m_DeviceHelper.DeviceName);
                    }
                    else
                    {
                        return string.Format(Res.MSG_SendToPC, this.m_DeviceHelper.DeviceName);
                    }
                case FileSyncProgressMessage.Complete:
                    if (!PhotoBackupIsUse)
                    {
                        return string.Format(Res.MSG_CompleteSyncPhotoDevice, this.m_DeviceHelper.DeviceName);
                    }
                    else
                    {
                        return string.Format(Res.MSG_CompletePhoto, this.m_DeviceHelper.DeviceName);
                    }
                case FileSyncProgressMessage.Cancel:
                    if (!PhotoBackupIsUse)
                    {
                        return string.Format(Res.MSG_CancelSyncPhotoDevice, this.m_DeviceHelper.DeviceName);
                    }
                    else
                    {
                        return string.Format(Res.MSG_CancelPhoto, this.m_DeviceHelper.DeviceName);
                    }
                default:
                    return string.Empty;
            }
        }

        protected override void GetDeviceFileList()
        {
            // In backup mode every connection is listed in full here, in place of the base
            // listing, so that SetDeviceFileList receives all device files.
            if (PhotoBackupIsUse)
            {
                foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfo in this.m_ConnInfoDict)
                {
                    SyncHelper.DebugPrint(" =====> Before ListFile", LogType);
                    this.m_DeviceHelper.ListAllFiles(connInfo.Value, this.m_SyncInfo.ContentsType, this.DeviceFileListCallback);
                    SyncHelper.DebugPrint(" =====> After ListFile", LogType);
                }

            }
            else
            {
                base.GetDeviceFileList();
            }
        }

        protected override void SetDeviceFileList(CallbackInfo info)
        {
            if (PhotoBackupIsUse)
            {
                // Only paths whose media type includes the photo category bit are collected; other
                // files still pass to the base handler below.
                EMediaType mediaType = this.m_PluginHost.FileFormatManager.RetrieveFileMediaType(info.FileInfo.Path);
                if ((mediaType & EMediaType.CATEGORY_PHOTO) == EMediaType.CATEGORY_PHOTO)
                {
                    if (!DevicePhotoAllList.ContainsKey(info.FileInfo.ConInfo))
                    {
                        DevicePhotoAllList.Add(info.FileInfo.ConInfo, new List<string>());
                    }
                    DevicePhotoAllList[info.FileInfo.ConInfo].Add(info.FileInfo.Path);
                }
            }
            // Runs in both modes so the base provider still builds its own device file list.
            base.SetDeviceFileList(info);

        }

        protected override void FileSyncDeviceToTransfer()
        {
            // Backup runs only when at least one photo was found. An empty collection falls
            // through to the normal sync and clears the flag so later messages use the device-sync
            // wording.
            if (PhotoBackupIsUse && DevicePhotoAllList.Count > 0)
            {
                this.m_SyncInfo.TaskProvider.Title = GetProgressMessage(FileSyncProgressMessage.Sync);
                DevicePhotoPCBackup();
            }
            else
            {
                PhotoBackupIsUse = false;
                base.FileSyncDeviceToTransfer();
            }
        }

        private void DevicePhotoPCBackup()
        {
            DateTime now = DateTime.Now;
            // Each backup gets its own folder under the PC's default photo folder, named by a
            // 14-digit year-to-second stamp, so separate runs do not mix files.
            string BackupPath = string.Format(this.m_PluginHost.EnvironVar.DefaultPhotoFolder + "\\" + now.ToString("yyyyMMddHHmmss"));
            if (!Directory.Exists(BackupPath))
            {
                Directory.CreateDirectory(BackupPath);
            }

            string[] pcFiles;
            // The counter must be set before any transfer starts, since the callback decrements it
            // on each completion.
            PhotoBackupWaitCount = DevicePhotoAllList.Count;
            foreach (KeyValuePair<IDeviceConnectionInfo, List<string>> connPhotos in DevicePhotoAllList)
            {
                pcFiles = ListToStringArry(connPhotos.Value);
                SyncHelper.DebugPrint(" =====> Before TransferToPC", LogType);
                this.m_DeviceHelper.TransferToPC(connPhotos.Key, pcFiles, 0, BackupPath, this.PhotoPCBackupCallBack, false);
                SyncHelper.DebugPrint(" =====> After TransferToPC", LogType);
            }

            // Clearing the collection keeps a later call of the transfer step from treating these
            // photos as still pending.
            DevicePhotoAllList.Clear();
        }
        protected bool PhotoPCBackupCallBack(CallbackInfo callInfo)
        {
            switch (callInfo.Status)
            {
                case CallStatus.Progress:
                    // Progress is forwarded to the shared progress handler, and CallBackFlag is
                    // passed back to the transfer as the reply.
                    CallBackProgress((int)callInfo.Current);
                    return this.CallBackFlag;
                case CallStatus.Complete:
                    //the device sync starts once, after the backup of every connection
                    if (--PhotoBackupWaitCount > 0)
                    {
                        return this.CallBackFlag;
                    }
                    // Clearing the flag before re-entering FileSyncDeviceToTransfer makes that
                    // call take the base transfer branch instead of starting another backup.
                    PhotoBackupIsUse = false;
                    this.m_SyncInfo.TaskProvider.Title = GetProgressMessage(FileSyncProgressMessage.Complete);
                    FileSyncDeviceToTransfer();
                    return this.CallBackFlag;
                default:
                    return this.CallBackFlag;
            }
        }
    }


}
