/*
 * Syncs the book files selected by the Ebook filter from the PC to a device through the
 * PCFileProvider base. It supplies the settings the base needs: the target folder on each
 * connection, the metadata file name, progress texts, and how device files are listed and deleted.
 * CheckUpdateList splits the base's candidate files in two. Files still to copy form the returned
 * list, with PDFs dropped for models flagged as not supporting them. Files already on the device
 * have their device entries kept in RemoveUpdateList. MetaDataMerge then copies those device-side
 * details onto the matching local entries, so CheckUpdateList must run first in the same sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvinor.Interface.MainUI;
using Evvinor.Interface.Sync;
using Evvinor.Interface.Device;
using Evvinor.Interface.Framework;
using Evvinor.Interface.Multimedia;
using System.IO;
using Evvinor.Common.Util;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class EbookProvider : PCFileProvider
    {
        /// <summary>
        /// Device-list entries for files found already on the device. Each CheckUpdateList call
        /// rebuilds it and MetaDataMerge reads it, so it is null until CheckUpdateList has run.
        /// </summary>
        List<FileObject> RemoveUpdateList;

        /// <summary>
        /// Records the job and its provider in m_SyncInfo and tags all later debug output with the
        /// ebook log type.
        /// </summary>
        public EbookProvider(IDeviceHelper device, IPluginHost pluginhost, Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfo, SyncJob job, int deviceID)
            : base(device, pluginhost, connInfo, deviceID)
        {
            LogType = SYNC_TYPE.Multimedia_Ebook;
            SyncHelper.DebugPrint(" =====> Sync Start", LogType);
            m_SyncInfo.SyncJob = job;
            m_SyncInfo.TaskProvider = job.provider;
        }

        /// <summary>
        /// Builds one target folder per connection from the first ';'-separated entry the device
        /// reports, adds a trailing backslash, turns '/' into '\' and collapses doubled
        /// backslashes; e.g. "Media/Books/;Other" gives "Media/Books/\", then "Media\Books\\", then
        /// "Media\Books\".
        /// </summary>
        protected override Dictionary<FileSyncConnectionOrder, string> GetDeviceDefualtPath()
        {
            Dictionary<FileSyncConnectionOrder, string> DevicePathDic = new Dictionary<FileSyncConnectionOrder, string>();
            string[] names;
            string temp;

            foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfoPair in m_ConnInfoDict)
            {
                SyncHelper.DebugPrint(" =====> Before GetDefaultFolderFromMediaType", LogType);
                names = m_DeviceHelper.GetDefaultFolderFromMediaType(connInfoPair.Value, EMediaType.AB_FILE, connInfoPair.Value.VolumeInfo).Split(';');
                SyncHelper.DebugPrint(" =====> After GetDefaultFolderFromMediaType", LogType);
                if ((names == null) || (names.Length == 0))
                    continue;
                temp = names[0] + "\\";
                DevicePathDic.Add(connInfoPair.Key, temp.Replace('/', '\\').Replace("\\\\", "\\"));
            }
            return DevicePathDic;
        }

        /// <summary>
        /// Settings the base uses for this sync; DefaultPath is computed at the time of this call,
        /// from the connections present then.
        /// </summary>
        protected override PCFileBaseInfo.FileSyncBaseInfo SetFileSyncInfo()
        {
            return new PCFileBaseInfo.FileSyncBaseInfo() { Filter = PCFileFilter.Ebook, ContentsType = EContentsType.INAPPORTABLE, MetaDataPath = m_MetaDataPath + "Ebook.xml", DefaultPath = GetDeviceDefualtPath(), };
        }

        /// <summary>
        /// Unknown flags yield an empty string; only the ready message names the media kind.
        /// </summary>
        protected override string GetProgressMessage(FileSyncProgressMessage flag)
        {
            switch (flag)
            {
                case FileSyncProgressMessage.ready:
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_SyncReady, m_DeviceHelper.DeviceName, Evvinor.Locale.Resources.Res.MNU_EBOOK);
                case FileSyncProgressMessage.sync:
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_SyncEbookDevice, m_DeviceHelper.DeviceName);
                case FileSyncProgressMessage.complete:
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_CompleteSyncEbookDevice, m_DeviceHelper.DeviceName);
                case FileSyncProgressMessage.cancelled:
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_CancelSyncEbookDevice, m_DeviceHelper.DeviceName);
            }
            return string.Empty;
        }

        /// <summary>
        /// Lists every file of this contents type on each connection; the results arrive through
        /// DeviceFileListCallback rather than as a return value.
        /// </summary>
        protected override void GetDeviceFileList()
        {
            SyncHelper.DebugPrint(" =====> Device ListAllFiles", LogType);
            foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> deviceInfoPair in m_ConnInfoDict)
            {
                SyncHelper.DebugPrint(" =====> Before ListFile", LogType);
                m_DeviceHelper.ListAllFiles(deviceInfoPair.Value, EContentsType.INAPPORTABLE, DeviceFileListCallback);
                SyncHelper.DebugPrint(" =====> After ListFile", LogType);
            }
        }

        /// <summary>
        /// Returns the files to copy. Files the comparer finds on the device are not copied, and
        /// their device entries go to RemoveUpdateList for MetaDataMerge.
        /// </summary>
        protected override List<FileObject> CheckUpdateList()
        {
            List<FileObject> list = base.CheckUpdateList();
            // Reset on every call, so entries from an earlier check never reach the merge.
            RemoveUpdateList = new List<FileObject>();

            if (list.Count > 0)
            {
                DeviceFileComparer_Ebook comparer = new DeviceFileComparer_Ebook();
                List<FileObject> updateList = new List<FileObject>();

                bool IsRemovePDF = false;
                string tempString;

                if (m_DeviceHelper != null && m_DeviceHelper.Device != null && !string.IsNullOrEmpty(m_DeviceHelper.DeviceName))
                {
                    // Any value containing "true", in any case, turns on PDF filtering; a missing
                    // or empty value leaves it off.
                    tempString = m_DeviceHelper.Device.GetModelDBProperty(m_DeviceHelper.DeviceName, "NotSupportEbookPDF");
                    if (!string.IsNullOrEmpty(tempString))
                        if (tempString.ToLower().Contains("true"))
                            IsRemovePDF = true;
                }

                foreach (FileObject fileInfo in list)
                {
                    // Enumerable.Contains with a comparer calls Equals(deviceEntry, fileInfo), so
                    // the device-list entry is always the first argument, as the comparer expects.
                    if (!m_FileSyncBaseData.DeviceFileList.Contains(fileInfo, comparer))
                    {
                        if (!IsRemovePDF)
                        {
                            updateList.Add(fileInfo);
                        }
                        else
                        {
                            // The extension test is a case-insensitive substring match: "Book.PDF"
                            // gives ".pdf" and is skipped.
                            if (!(Path.GetExtension(fileInfo.FileName).ToLower().Contains("pdf")))
                            {
                                updateList.Add(fileInfo);
                            }
                        }
                    }
                    else
                    {
                        // Matches by case-insensitive name, device size against this file's
                        // recorded DeviceFileSize, and same volume; if nothing matches, the file
                        // is neither copied nor recorded.
                        FileObject deviceFileInfo = m_FileSyncBaseData.DeviceFileList.Find(p => ((p.FileName.ToLower() == fileInfo.FileName.ToLower()) && (p.FileSize == fileInfo.DeviceFileSize) && (p.DeviceFileInfo == fileInfo.DeviceFileInfo)));

                        if (!object.ReferenceEquals(deviceFileInfo, null))
                        {
                            RemoveUpdateList.Add(deviceFileInfo);
                        }
                    }
                }
                return updateList;
            }
            return list;
        }

        /// <summary>
        /// After the base merge, local entries for files already on the device take that device
        /// entry's location, name, size, tag and PUOID.
        /// </summary>
        protected override void MetaDataMerge()
        {
            base.MetaDataMerge();

            if (RemoveUpdateList.Count > 0)
            {
                FileObject fileInfo;

                foreach (FileObject deviceFileInfo in RemoveUpdateList)
                {
                    // Name match here is case-sensitive; the first local entry with the same name,
                    // a FileSize equal to the device size and the same volume is the one updated.
                    fileInfo = m_FileSyncBaseData.LocalFileList.Find(p => ((p.FileName == deviceFileInfo.FileName) && (p.FileSize == deviceFileInfo.DeviceFileSize) && (p.DeviceFileInfo == deviceFileInfo.DeviceFileInfo)));

                    if (!object.ReferenceEquals(fileInfo, null))
                    {
                        fileInfo.DeviceFileInfo = deviceFileInfo.DeviceFileInfo;
                        fileInfo.DeviceFilePath = deviceFileInfo.DeviceFilePath;
                        fileInfo.DeviceFileName = deviceFileInfo.DeviceFileName;
                        fileInfo.DeviceFileSize = deviceFileInfo.DeviceFileSize;
                        fileInfo.Tag = deviceFileInfo.Tag;
                        fileInfo.DevicePUOID = deviceFileInfo.DevicePUOID;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every device entry with the same device name, size and volume as fileInfo,
        /// sending each to the connection whose volume holds it. The First connection must be in
        /// m_ConnInfoDict or the indexer throws.
        /// </summary>
        protected override void DeviceDelete(FileObject fileInfo)
        {
            foreach (FileObject deleteFileInfo in m_FileSyncBaseData.DeviceFileList.FindAll(p => ((p.DeviceFileName == fileInfo.DeviceFileName) && (p.DeviceFileSize == fileInfo.DeviceFileSize) && (p.DeviceFileInfo == fileInfo.DeviceFileInfo))))
            {
                // Entries without a device path cannot be addressed on the device, so they are
                // only logged and skipped, and no callback is raised for them.
                if (string.IsNullOrEmpty(deleteFileInfo.DeviceFilePath))
                {
                    THNRLogger.Log("FileSync  =================> DELETE !!IsNullOrEmpty!! " + deleteFileInfo.DeviceFileName + "   " + deleteFileInfo.DeviceFileInfo.ToString() + "   " + deleteFileInfo.DeviceFilePath);
                    continue;
                }

                if (m_ConnInfoDict[FileSyncConnectionOrder.First].VolumeInfo == deleteFileInfo.DeviceFileInfo)
                {
                    SyncHelper.DebugPrint(" =====> Before DeviceDelete", LogType); 
                    m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.First], deleteFileInfo.DeviceFilePath, null, DeleteSyncCallback);
                    SyncHelper.DebugPrint(" =====> After DeviceDelete", LogType);
                }
                else if (m_ConnInfoDict.Keys.Contains(FileSyncConnectionOrder.Second) && m_ConnInfoDict[FileSyncConnectionOrder.Second].VolumeInfo == deleteFileInfo.DeviceFileInfo)
                {
                    SyncHelper.DebugPrint(" =====> Before DeviceDelete", LogType); 
                    m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.Second], deleteFileInfo.DeviceFilePath, null, DeleteSyncCallback);
                    SyncHelper.DebugPrint(" =====> After DeviceDelete", LogType);
                }
                else
                {
                    //no connection holds the file's volume: end this job as a failed delete, so the queue goes on
                    DeleteSyncCallback(new CallbackInfo() { Status = CallStatus.ED, Error = CallError.FAIL });
                }
                THNRLogger.Log("FileSync  =================> DELETE " + deleteFileInfo.DeviceFileInfo.ToString() + "   " + deleteFileInfo.DeviceFilePath);
            }
        }

        /// <summary>
        /// Hands over the full PC paths of the files in UPDATE before the base completion runs;
        /// e.g. FilePath "C:\Books" and FileName "a.epub" give "C:\Books\a.epub".
        /// </summary>
        protected override void FileSyncCompleted()
        {
            callBackList = m_FileSyncTransferData.UPDATE.Select(p => { return p.FilePath + "\\" + p.FileName; }).ToList();
            base.FileSyncCompleted();
        }
        
        
        /// <summary>
        /// Equality used by CheckUpdateList: x is a device-list entry and y a local file. They
        /// match when x's device name equals y's name ignoring case, x's device size equals y's
        /// size, and both are on the same volume. Swapping the arguments compares different fields.
        /// </summary>
        class DeviceFileComparer_Ebook : IEqualityComparer<FileObject>
        {
            public bool Equals(FileObject x, FileObject y)
            {
                if ((x == null) || (y == null))
                    return false;

                return (((x.DeviceFileName.ToLower() == y.FileName.ToLower()) && (x.DeviceFileSize == y.FileSize) && (x.DeviceFileInfo == y.DeviceFileInfo)));
            }

            public int GetHashCode(FileObject obj)
            {
                return obj.FileName.GetHashCode();
            }
        }
    }
}
