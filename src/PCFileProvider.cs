/*
 * Synchronises a chosen set of PC files to a connected device and records the outcome, so the next
 * run can work out what changed. An entry point (PCStoreSync, PlayListSync or FolderSync) removes
 * duplicates from the input. It loads the file list saved by the last completed run and asks every
 * device connection to list its files. DeviceFileListCallback collects those entries, and once
 * every connection has ended its listing, SyncStart compares the three lists into DELETE and
 * UPDATE sets and turns them into a queue of delete and transfer jobs. Jobs run one at a time:
 * each device callback finishes its job through CallBackEnd, which starts the next, and the last
 * one writes the merged list back to disk and raises Completed. CallBackFlag is shared state: once
 * an abort clears it, every callback and step returns early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Windows.Threading;

using Evvinor.Interface.Device;
using Evvinor.Interface.Framework;
using Evvinor.Interface.MainUI;
using Evvinor.Interface.Multimedia;
using Evvinor.Interface.Sync;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// PCFileProvider
    /// </summary>
    public abstract class PCFileProvider : PCFileBaseInfo
    {
        /// <summary>
        /// Declaration of delegate
        /// </summary>
        protected delegate void FileSyncFunc(FileObject fileInfo);

        /// <summary>
        /// Declaration of delegate
        /// </summary>
        public delegate void FileSyncEventHandler(SYNC_TYPE SyncType, bool flag, List<string> callBackList);

        /// <summary>
        /// Declaration of delegate
        /// </summary>
        public delegate void FileSyncStateEventHandler(Dictionary<string, long> data, string syncName);

        /// <summary>
        /// Occures when FileSync event is completed
        /// </summary>
        public event FileSyncEventHandler Completed;

        /// <summary>
        /// Occures when FileSync event status is something like, device memory lack, etc
        /// </summary>
        public event FileSyncStateEventHandler FileSyncState;

        #region Local Members
        /// <summary>
        /// Queue for saving contents sync job information
        /// </summary>
        protected Queue<FileSyncJob> FileSyncQueue;

        /// <summary>
        /// Queue for saving device connected information
        /// </summary>
        protected Queue<FileSyncConnInfo> FileSyncConnInfoQueue;

        /// <summary>
        /// Declaration of interface for device protocol
        /// </summary>
        protected IDeviceHelper m_DeviceHelper;

        /// <summary>
        /// Declaration of interface for evvinor host
        /// </summary>
        protected IPluginHost m_PluginHost;

        /// <summary>
        /// Sync information for base info
        /// </summary>
        protected FileSyncBaseInfo m_SyncInfo;

        /// <summary>
        /// Sync data for file information
        /// </summary>
        protected FileSyncBaseData m_FileSyncBaseData;

        /// <summary>
        /// Sync information for transfer
        /// </summary>
        protected FileSyncTransferData m_FileSyncTransferData;

        /// <summary>
        /// Saving connection to device information 
        /// </summary>
        protected Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> m_ConnInfoDict;

        /// <summary>
        /// Connect information queue
        /// </summary>
        protected Dictionary<IDeviceConnectionInfo, string> ConnInfoQueue;

        /// <summary>
        /// Number of connected device  
        /// </summary>
        private int DeviceConnectionCount;

        /// <summary>
        /// The number of file updated
        /// </summary>
        protected int UpdateFileCount;

        /// <summary>
        /// The number of file deleted
        /// </summary>
        protected int DeleteFileCount;

        /// <summary>
        /// The number of file to update on device
        /// </summary>
        protected int TransDeleteFileCount;

        /// <summary>
        /// The total number of file to update on device
        /// </summary>
        protected int TransTotalCount;

        /// <summary>
        /// Declaration variable for progress bar max value 
        /// </summary>
        private double MaxTaskValue;

        /// <summary>
        /// Declaration variable for saving sync count
        /// </summary>
        private int SyncCount;

        /// <summary>
        /// Declaration variable for saving sync total count  
        /// </summary>
        private int SyncTotalCount;

        /// <summary>
        /// Connect information for transfer
        /// </summary>
        protected FileSyncConnInfo TransferConnInfo;

        /// <summary>
        /// Transjob information for transfer
        /// </summary>
        protected FileSyncJob TransferJob;

        /// <summary>
        /// Callback list
        /// </summary>
        protected List<string> callBackList;

        /// <summary>
        /// Path of the metadata file
        /// </summary>
        protected string m_MetaDataPath = string.Empty;

        /// <summary>
        /// Whether callbacks continue
        /// </summary>
        protected bool CallBackFlag = true;

        /// <summary>
        /// Sync type used for logging
        /// </summary>
        protected SYNC_TYPE LogType = SYNC_TYPE.Multimedia_PCFile;
        #endregion

        #region ContentsSyncHelper virtual Method

        /// <summary>
        /// Get progress message each filesync event
        /// </summary>
        protected abstract string GetProgressMessage(Evvinor.Interface.Sync.FileSyncProgressMessage flag);

        /// <summary>
        /// Save device sync default path
        /// </summary>
        protected abstract Dictionary<FileSyncConnectionOrder, string> GetDeviceDefualtPath();

        /// <summary>
        /// Define FileSync base information : It has to override in derived class
        /// </summary>
        protected abstract FileSyncBaseInfo SetFileSyncInfo();

        #endregion

        #region constructor

        /// <summary>
        /// Constructor of PCFileProvider
        /// </summary>
        /// <param name="device">A reference for Device Helper sessions</param>
        /// <param name="pluginhost">A reference for Evvinor PluginHost Helper sessions</param>
        /// <param name="connInfo">Device Connect Information</param>
        /// <param name="deviceID">Device Fixed ID</param>
        public PCFileProvider(IDeviceHelper device, IPluginHost pluginhost, Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfo, int deviceID)
        {
            // The base constructor calls the SetFileSyncInfo override below, so that override runs
            // before any derived-class constructor body. The device helper, plugin host and
            // connection dictionary are assigned before that call. The per-device folder built
            // next is kept in m_MetaDataPath. The load and save steps read m_SyncInfo.MetaDataPath
            // instead, so the override decides the file actually used.
            m_DeviceHelper = device;
            // The host's ProgressManager is used only when a run ends: FileSyncCompleted and
            // FileSyncProvider_Aborted deregister the task there.
            m_PluginHost = pluginhost;
            // Every key in this dictionary must also be a key of m_SyncInfo.DefaultPath.
            // GetDeviceFileList and DeviceConnInfoEnQueue index DefaultPath by these keys, and the
            // Dictionary indexer throws KeyNotFoundException on a missing key.
            m_ConnInfoDict = connInfo;
            //Set MetaData file path
            m_MetaDataPath = string.Format(@"{0}\Samsung\Evvinor\FileSync_{1}_{2}\",
                                           System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                           m_DeviceHelper.DeviceName, deviceID.ToString());
            //Setting FileSync base Info
            m_SyncInfo = SetFileSyncInfo();

            //Initializes FileSync queue, deviceConnection Info queue
            FileSyncQueue = new Queue<FileSyncJob>();
            // The queues and the callback list are created once per instance and kept across runs.
            // FileSyncQueue is emptied by running its jobs, by SyncNotEnoughMemory draining it, or
            // by an abort clearing it.
            FileSyncConnInfoQueue = new Queue<FileSyncConnInfo>();
            //Initializes callback list
            callBackList = new List<string>();
        }

        #endregion

        #region ContentsSyncHelper virtual Method (Protected)

        /// <summary>
        /// Using when Synchronizing computer data to device.
        /// check file saved in device and file saved in computer, each backup file recode.
        /// </summary>
        /// <param name="fileObjectList">FileObjectList</param>
        public virtual void PCStoreSync(List<FileObject> fileObjectList)
        {
            // Sets the PC-store mode on the shared sync info, then removes duplicates with
            // DuplicationCheck before the common pipeline starts. Any exception thrown while the
            // pipeline is set up synchronously is caught here and turned into an abort. An abort
            // marks the task failed and still raises Completed.
            try
            {
                SyncHelper.DebugPrint(" =====> PCStoreSync", LogType);
                m_SyncInfo.IsPCStore = true;
                // A null fileObjectList throws inside DuplicationCheck's Distinct call. The catch
                // below then turns that into an abort.
                PCFileSyncBase(DuplicationCheck(fileObjectList));
            }
            catch (Exception e)
            {
                SyncHelper.DebugPrint(" =====> " + e.ToString(), LogType);
                FileSyncProvider_Aborted(m_SyncInfo.TaskProvider);
            }
        }

        /// <summary>
        /// Using when Synchronizing playlist data
        /// </summary>
        /// <param name="fileObjectList">PlayListObjectList</param>
        public virtual void PlayListSync(List<PlayListObject> playList)
        {
            // The playlist objects are passed on as well as their flattened files, so
            // PCFileSyncBase stores them in PlayListFileList. A null playlist becomes an empty
            // file list rather than an error.
            try
            {
                SyncHelper.DebugPrint(" =====> PlayListSync", LogType);
                m_SyncInfo.IsPlayList = true;
                // PlayListToFileObject concatenates every playlist's items and removes duplicates.
                // A file that appears in two playlists is therefore queued only once.
                PCFileSyncBase(PlayListToFileObject(playList),playList);
            }
            catch (Exception e)
            {
                SyncHelper.DebugPrint(" =====> " + e.ToString(), LogType);
                FileSyncProvider_Aborted(m_SyncInfo.TaskProvider);
            }
        }

        /// <summary>
        /// Using when Synchronizing PC folder
        /// </summary>
        /// <param name="fileObjectList">PlayListObjectList</param>
        public virtual void FolderSync(List<PlayListObject> playList)
        {
            // Flattens the folder entries the same way as PlayListSync, but passes only the files.
            // PlayListFileList is left null for this mode.
            try
            {
                SyncHelper.DebugPrint(" =====> FolderSync", LogType);
                m_SyncInfo.IsFolder = true;
                PCFileSyncBase(PlayListToFileObject(playList));
            }
            catch (Exception e)
            {
                SyncHelper.DebugPrint(" =====> " + e.ToString(), LogType);
                FileSyncProvider_Aborted(m_SyncInfo.TaskProvider);
            }
        }

        /// <summary>
        /// Call when device file list revieved. This method implementation , every contents can have diffrent file structure.
        /// </summary>
        protected bool DeviceFileListCallback(CallbackInfo callInfo)
        {
            // The device helper calls this once for each listed entry (DIR_DATA) and once per
            // connection when that connection's listing ends (ED). The sync starts only after
            // every connection in m_ConnInfoDict has reported its end.
            SyncHelper.DebugPrint(" =====> DevFilLstCB", LogType);

            #region check callback is continue or stop

            // After an abort the flag is false, and returning it hands false back to the device
            // helper for every further entry.
            if (!CallBackFlag)
            {
                return CallBackFlag;
            }
            #endregion

            #region Device File information reivied and Transfer

            if (callInfo.Status == CallStatus.DIR_DATA)
            {
                // Entries are filtered and appended to DeviceFileList. Directories and files whose
                // extension is not in the filter are dropped there.
                SetDeviceFileList(callInfo);
            }
            else if (callInfo.Status == CallStatus.ED)
            {
                // Counts finished connection listings. For example, with Internal and External
                // connected, the first ED makes the count 1 and nothing happens; the second makes
                // it 2, which equals m_ConnInfoDict.Count, so SyncStart runs. The counter is not
                // reset in this method.
                DeviceConnectionCount++;

                // SyncStart runs on the thread that delivers the last end report. Comparison,
                // queue building and the first job therefore all start from inside this callback.
                if (m_ConnInfoDict.Count == DeviceConnectionCount)
                {
                    SyncStart();
                }
            }
            #endregion

            // Status values other than DIR_DATA and ED are ignored, and the listing is told to go
            // on.
            return true;
        }

        /// <summary>
        /// Preprogress ProgressBar until value
        /// </summary>
        /// <param name="value">TaskMax value</param>
        protected bool PreProgress(int value)
        {
            #region check callback is continue or stop
            // Every preparation step calls this between pieces of work. Its false return after an
            // abort is how those loops stop early.
            if (!CallBackFlag)
            {
                return false;
            }
            #endregion
            // Dispatcher.CurrentDispatcher is the dispatcher of whichever thread is calling. The
            // progress update is queued there at SystemIdle priority, and Invoke waits for it to
            // run.
            Dispatcher.CurrentDispatcher.Invoke(new Action(
            delegate
            {
                // Preparation progress is on the 0–100 scale set in PCFileSyncBase. The stages
                // are: 20 at start, 20–30 while building DELETE, 30–50 while building UPDATE,
                // 50–70 while queuing deletes, 70–100 while queuing transfers.
                m_SyncInfo.TaskProvider.Current = value;
            }), DispatcherPriority.SystemIdle);

            return true;
        }
        #endregion

        #region PCFileSync Method (Private)
        /// <summary>
        /// Start point of PCFileSync base actions
        /// </summary>
        /// <param name="fileObjectList">fileObjectList</param>
        private void PCFileSyncBase(List<FileObject> fileObjectList)
        { 
            // Overload for modes without playlists; PlayListFileList ends up null.
            PCFileSyncBase(fileObjectList, null);
        }

        /// <summary>
        /// Start point of PCFileSync base actions
        /// </summary>
        /// <param name="fileObjectList">fileObjectList</param>
        private void PCFileSyncBase(List<FileObject> fileObjectList, List<PlayListObject> PlayListObjectList)
        {
            // Hooks the task's Aborted event to the same handler used for internal failures. A
            // user cancel and an error therefore end the run the same way.
            SyncHelper.DebugPrint(" =====> PCFilSncBS", LogType);
            ///if task canceled, handling progress
            m_SyncInfo.TaskProvider.Aborted += FileSyncProvider_Aborted;
            // Max is fixed at 100, so every Current value written during preparation and transfer
            // is a percentage.
            m_SyncInfo.TaskProvider.Max = 100;
            
            // If CallBackFlag is false at this point, PreProgress returns false and the run stops
            // here. This happens before the flag is set to true at the next step.
            if (!PreProgress(20))//20
            {
                return;
            }

            // From here on every callback and step is allowed to run until an abort clears the
            // flag again.
            CallBackFlag = true;            

            //Initialize FileData for PC file structure
            m_FileSyncBaseData = new FileSyncBaseData();

            //Initialize FileData for transfer file structure
            m_FileSyncTransferData = new FileSyncTransferData();

            //Set PC Local DefaultPath
            m_FileSyncBaseData.LocalFileList = fileObjectList;
            // MetaFileList is the local file list saved by the last completed run, with the device
            // details it got. If the file is missing, the list is empty, and CheckUpdateList then
            // sends every local file.
            m_FileSyncBaseData.MetaFileList = MetaDataDeserialize(m_SyncInfo.MetaDataPath);
            // Null for PC-store and folder syncs.
            m_FileSyncBaseData.PlayListFileList = PlayListObjectList;
            
            //Get Device filelist
            GetDeviceFileList();
        }

        /// <summary>
        /// FileSync start here
        /// </summary>
        private void SyncStart()
        {
            try
            {
                // The three steps must run in this order. FileSyncCheck builds DELETE and UPDATE,
                // FileSyncReady turns them into queued jobs (or completes at once when both are
                // empty), and FileSyncDeviceToTransfer starts only the first job. The rest are
                // chained from device callbacks.
                SyncHelper.DebugPrint(" =====> SncStt", LogType);
                SyncHelper.DebugPrint(" =====> Device ListFile End", LogType);
                // Exceptions from these steps, such as a FileSize that is not a number in the
                // UPDATE sort, are caught below and abort the run.
                FileSyncCheck();
                FileSyncReady();
                FileSyncDeviceToTransfer();
            }
            catch (Exception e)
            {
                SyncHelper.DebugPrint(" =====> " + e.ToString(), LogType);
                FileSyncProvider_Aborted(m_SyncInfo.TaskProvider);
            }
        }
        #endregion

        #region ContentsSyncHelper virtual Method (Change a property of the PCFileProvider)

        /// <summary>
        /// Request Receive filelist from 'FileSyncDefualtPath' 
        /// </summary>
        protected virtual void GetDeviceFileList()
        {
            // Sends one listing request per connection, each rooted at that connection's default
            // path. All the results come back through DeviceFileListCallback.
            SyncHelper.DebugPrint(" =====> Device ListFile", LogType);
            // The number of requests sent here must match m_ConnInfoDict.Count, because the
            // callback waits for exactly that many end reports before it starts the sync.
            foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> pair in m_ConnInfoDict)
            {
                SyncHelper.DebugPrint(" =====> Before ListFile", LogType);
                // m_SyncInfo.DefaultPath[pair.Key] throws if the derived class gave no default
                // path for one of the connection orders.
                m_DeviceHelper.ListFile(pair.Value, m_SyncInfo.DefaultPath[pair.Key], DeviceFileListCallback);
                SyncHelper.DebugPrint(" =====> After ListFile", LogType);
            }
        }

        /// <summary>
        /// Sync.FileObject generator from CallbackInfo data
        /// </summary>
        protected virtual void SetDeviceFileList(CallbackInfo info)
        {
            // Only files take part in the sync, so directory entries reported by the listing are
            // skipped.
            if (info.FileInfo.IsDirectory)
            {
                return;
            }
            //Check extension format
            if (!m_SyncInfo.Filter.Contains(Path.GetExtension(info.FileInfo.Path).ToLower()))
            {
                return;
            }
            // The device entry is shaped like a local FileObject, so the same comparers can match
            // it against local and saved records. FileName is the device file name, and FilePath
            // is the full device path.
            FileObject file = new FileObject();
            file.FilePath = info.FileInfo.Path;
            file.FileDate = info.FileInfo.ModifiedTime.ToString();
            file.FileName = Path.GetFileName(info.FileInfo.Path);
            // DeviceFileInfo stores the volume the entry was found on. DeviceDelete later matches
            // it against each connection to pick the one to delete through.
            file.DeviceFileInfo = info.FileInfo.ConInfo.VolumeInfo;
            file.DeviceFilePath = info.FileInfo.Path;
            file.DeviceFileName = Path.GetFileName(info.FileInfo.Path);
            file.DeviceFileSize = info.FileInfo.Size.ToString();
            // DeviceFileDate holds the connection's HardwareIndex as a decimal string, not a date.
            // DeviceDelete_VM parses it back with int.Parse to tell connections on the same volume
            // apart.
            file.DeviceFileDate = info.FileInfo.ConInfo.HardwareIndex.ToString();
            file.DevicePUOID = info.FileInfo.PUOID.ToString();
            file.FileType = m_SyncInfo.ContentsType;

            // Entries from all connections go into one shared list, which is later read by the
            // comparisons, the renaming step and the duplicate handler.
            m_FileSyncBaseData.DeviceFileList.Add(file);
        }

        /// <summary>
        /// Compare device file list and pc file list and this assort.
        /// </summary>
        protected virtual void FileSyncCheck()
        {
            // Builds the two work lists from the local, saved and device lists. DELETE is built
            // first because CheckUpdateList excludes anything already in DELETE.
            SyncHelper.DebugPrint(" =====> FilSncChk", LogType);

            #region check callback is continue or stop
            // Checked first because a stop may come while the device was still listing.
            if (!CallBackFlag)
            {
                return;
            }
            #endregion
            // The records to delete are taken from the saved list and copied via
            // LocalToDeviceObject. Each DELETE entry is a separate object holding the saved device
            // path, name and volume needed to address the file on the device.
            m_FileSyncTransferData.DELETE = LocalToDeviceObject(CheckDeleteList());

            // Each check after a stage lets an abort that arrived during that stage end the
            // comparison before the next one starts.
            if (!PreProgress(30))
            {
                return;
            }
            // RenamingDuplicatedObject sets DeviceFileName on every item it keeps. It is empty for
            // a transfer under the file's own name and set to a new name like "name_001.ext" when
            // the name is already taken.
            m_FileSyncTransferData.UPDATE = RenamingDuplicatedObject(CheckUpdateList());
            
            if (!PreProgress(50))
            {
                return;
            }
            #region prioritize update file list for convert option ( if upper, must be check )
            // The order set here is the order in which transfer jobs are queued. CallBackCreate
            // and the duplicate handler both write into UPDATE[UpdateFileCount], which relies on
            // UPDATE matching the order in which jobs run.
            if (m_FileSyncTransferData.UPDATE.Count > 0)
            {
                /* if earlier b's NeedConvert value is lower than a's or if b's size is less than a's size, 
                 * then b comes before a. If b should come after a, a positive value must returned */

                m_FileSyncTransferData.UPDATE.Sort(delegate(FileObject n1, FileObject n2)
                {
                    // if n1 is false and n2 is true, n1 should come before n2
                    int result = n1.NeedConvert.CompareTo(n2.NeedConvert);
                    // bool.CompareTo puts false before true, so files that do not need conversion
                    // come first.
                    if (result != 0)
                    {
                        return result;
                    }

                    // here compare the file size
                    // sort from the lower size
                    ulong size1 = ulong.Parse(n1.FileSize);
                    // Sizes are parsed as ulong, so every UPDATE item must have a decimal
                    // FileSize. For example, (NeedConvert false, "500"), (true, "10") and (false,
                    // "20") sort to "20", "500", "10". List.Sort does not keep the order of equal
                    // items.
                    ulong size2 = ulong.Parse(n2.FileSize);
                    return size1.CompareTo(size2);
                });
            }
            #endregion
        }
        /// <summary>
        /// Turns the work lists into the job queue. When both lists are empty the run completes at
        /// once, and the saved list is still rewritten by FileSyncCompleted. Otherwise all delete
        /// jobs are queued before any transfer job, so every device deletion runs before the first
        /// transfer.
        /// </summary>
        protected void FileSyncReady()
        {
            SyncHelper.DebugPrint(" =====> FilSncRdy", LogType);
            // Checked first because an abort during FileSyncCheck leaves the lists half built.
            if (!CallBackFlag)
            {
                return;
            }
            if (m_FileSyncTransferData.DELETE.Count == 0 && m_FileSyncTransferData.UPDATE.Count == 0 && CallBackFlag == true)
            {
                FileSyncCompleted();//not tranfer
            }
            else
            {
                // The counters must be set before any job runs, because CallBackProgress divides
                // by MaxTaskValue.
                GetFileSyncCount();
                DeleteSyncEnQueue();
                if (!PreProgress(70))
                {
                    return;
                }
                // Also fills the connection queue and picks the first target connection. This
                // happens even when UPDATE is empty, because SyncDeQueue's free-memory check reads
                // TransferConnInfo for delete jobs as well.
                UpdateSyncEnQueue();
                PreProgress(100);
            }
        }

        /// <summary>
        /// Collect file count of the update, delete.
        /// </summary>
        protected virtual void GetFileSyncCount()
        {
            // Resets the per-run counters used by the transfer phase.
            SyncHelper.DebugPrint(" =====> GetFilSncCnt", LogType);
            #region check callback is continue or stop
            if (!CallBackFlag)
            {
                return;
            }
            #endregion
            // SyncCount counts finished jobs for progress, and UpdateFileCount indexes the UPDATE
            // item whose device details arrive next. Both must start at zero each run.
            SyncCount = 0;
            UpdateFileCount = 0;
            DeleteFileCount = m_FileSyncTransferData.DELETE.Count;
            SyncTotalCount = m_FileSyncTransferData.DELETE.Count + m_FileSyncTransferData.UPDATE.Count;
            // Each job is worth 100 units. For example, 2 deletes and 3 updates give
            // SyncTotalCount 5 and MaxTaskValue 500, which CallBackProgress scales back to 0–100.
            MaxTaskValue = SyncTotalCount * 100;
        }

        /// <summary>
        /// Transfer task is starting.
        /// </summary>
        protected virtual void FileSyncDeviceToTransfer()
        {
            // Switches the progress bar from preparation to transfer and starts the first queued
            // job.
            SyncHelper.DebugPrint(" =====> FilSncDvcToTrf", LogType);
            #region check callback is continue or stop
            if (!CallBackFlag)
            {
                return;
            }
            #endregion

            // Resets the bar to 0–100 for the transfer phase. CallBackProgress scales its values
            // to this range.
            m_SyncInfo.TaskProvider.Title = GetProgressMessage(FileSyncProgressMessage.Updating);//Synchronizing…
            m_SyncInfo.TaskProvider.Max = 100;
            m_SyncInfo.TaskProvider.Current = 0;
            // Only the first job is started here. Each later job is started by CallBackEnd when
            // the previous job's callback reports its end.
            if (FileSyncQueue.Count > 0)
            {
                SyncDeQueue();
            }
        }

        /// <summary>
        /// Delete file form the device.
        /// </summary>
        /// <param name="fileInfo"> File to delete</param>
        protected virtual void DeviceDelete(FileObject fileInfo)
        {
            // Platform names are lower-cased and spaces become underscores before they are
            // compared with the enum name. For example, "Windows Mobile" becomes "windows_mobile".
            // That platform needs the hardware index check done in DeviceDelete_VM.
            if (m_DeviceHelper.Device.Platform.ToLower().Replace(" ", "_") == FileSyncDevicePlatform.windows_mobile.ToString())
            {
                DeviceDelete_VM(fileInfo);
            }
            else
            {
                // The connection is chosen by the volume recorded for the file. The Internal key
                // must exist in m_ConnInfoDict or the indexer throws. External is looked up only
                // after checking that the key is present.
                if (m_ConnInfoDict[FileSyncConnectionOrder.Internal].VolumeInfo == fileInfo.DeviceFileInfo)
                {
                    SyncHelper.DebugPrint(" =====> Before DeviceDelete", LogType);
                    // The device path is the connection's default path and the device file name
                    // joined by plain string concatenation. The default path therefore has to end
                    // with a separator for the name to land inside it. The result arrives at
                    // DeleteSyncCallback.
                    m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.Internal],
                                          m_SyncInfo.DefaultPath[FileSyncConnectionOrder.Internal] + fileInfo.DeviceFileName
                                          , null, DeleteSyncCallback);
                    SyncHelper.DebugPrint(" =====> After DeviceDelete", LogType);
                }
                else if (m_ConnInfoDict.Keys.Contains(FileSyncConnectionOrder.External)
                    && m_ConnInfoDict[FileSyncConnectionOrder.External].VolumeInfo == fileInfo.DeviceFileInfo)
                {
                    SyncHelper.DebugPrint(" =====> Before DeviceDelete", LogType);
                    // Same request as for Internal, addressed through the External connection and
                    // its own default path.
                    m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.External],
                                          m_SyncInfo.DefaultPath[FileSyncConnectionOrder.External] + fileInfo.DeviceFileName
                                          , null, DeleteSyncCallback);
                    SyncHelper.DebugPrint(" =====> After DeviceDelete", LogType);
                }
                else
                {
                    //no connection holds the file's volume: end this job as a failed delete, so the queue goes on
                    DeleteSyncCallback(new CallbackInfo() { Status = CallStatus.ED, Error = CallError.FAIL });
                }
            }

            // Logged after the request in every branch, including the one where no connection
            // matched the file's volume.
            SyncHelper.DebugPrint(" =====> DELETE ["
                + fileInfo.DeviceFileInfo.ToString() + "] Device Path :"
                + fileInfo.DeviceFilePath, LogType);
        }

        /// <summary>
        /// Delete file form the device for Windows Mobile Device.
        /// </summary>
        /// <param name="item"> File to delete</param>
        protected virtual void DeviceDelete_VM(FileObject item)
        {
            // A file matches a connection only when both the volume and the hardware index agree.
            // The index is parsed from DeviceFileDate, where SetDeviceFileList and
            // FileToFileObject store it. A value that is not a number throws here.
            if (m_ConnInfoDict[FileSyncConnectionOrder.Internal].VolumeInfo == item.DeviceFileInfo &&
                m_ConnInfoDict[FileSyncConnectionOrder.Internal].HardwareIndex == int.Parse(item.DeviceFileDate))
            {
                SyncHelper.DebugPrint(" =====> Before DeviceDelete", LogType);
                m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.Internal],
                                      m_SyncInfo.DefaultPath[FileSyncConnectionOrder.Internal] + item.DeviceFileName
                                      , null, DeleteSyncCallback);
                SyncHelper.DebugPrint(" =====> After DeviceDelete", LogType);
            }
            else if (m_ConnInfoDict.Keys.Contains(FileSyncConnectionOrder.External) &&
                     m_ConnInfoDict[FileSyncConnectionOrder.External].VolumeInfo == item.DeviceFileInfo &&
                     m_ConnInfoDict[FileSyncConnectionOrder.External].HardwareIndex == int.Parse(item.DeviceFileDate))
            {
                SyncHelper.DebugPrint(" =====> Before DeviceDelete", LogType);
                // The path is built the same way as for Internal, but with the External
                // connection's own default path.
                m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.External],
                                      m_SyncInfo.DefaultPath[FileSyncConnectionOrder.External] + item.DeviceFileName
                                      , null, DeleteSyncCallback);
                SyncHelper.DebugPrint(" =====> After DeviceDelete", LogType);
            }
            else if (m_ConnInfoDict.Keys.Contains(FileSyncConnectionOrder.External_SD) &&
                     m_ConnInfoDict[FileSyncConnectionOrder.External_SD].VolumeInfo == item.DeviceFileInfo &&
                     m_ConnInfoDict[FileSyncConnectionOrder.External_SD].HardwareIndex == int.Parse(item.DeviceFileDate))
            {
                SyncHelper.DebugPrint(" =====> Before DeviceDelete", LogType);
                // For the SD card connection; the request and callback are the same as in the
                // other branches.
                m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.External_SD],
                                      m_SyncInfo.DefaultPath[FileSyncConnectionOrder.External_SD] + item.DeviceFileName
                                      , null, DeleteSyncCallback);
                SyncHelper.DebugPrint(" =====> After DeviceDelete", LogType);
            }
            else if (m_ConnInfoDict.Keys.Contains(FileSyncConnectionOrder.External_USB) &&
                         m_ConnInfoDict[FileSyncConnectionOrder.External_USB].VolumeInfo == item.DeviceFileInfo &&
                         m_ConnInfoDict[FileSyncConnectionOrder.External_USB].HardwareIndex == int.Parse(item.DeviceFileDate))
            {
                SyncHelper.DebugPrint(" =====> Before DeviceDelete", LogType);
                // Last candidate; if this does not match either, the fallback below ends the job
                // as a failed delete.
                m_DeviceHelper.Delete(m_ConnInfoDict[FileSyncConnectionOrder.External_USB],
                                      m_SyncInfo.DefaultPath[FileSyncConnectionOrder.External_USB] + item.DeviceFileName
                                      , null, DeleteSyncCallback);
                SyncHelper.DebugPrint(" =====> After DeviceDelete", LogType);
            }
            else
            {
                //no connection holds the file's volume: end this job as a failed delete, so the queue goes on
                DeleteSyncCallback(new CallbackInfo() { Status = CallStatus.ED, Error = CallError.FAIL });
            }
        }

        /// <summary>
        /// Transfer file to the device. 
        /// </summary>
        /// <param name="fileInfo"> File to transfer</param>
        protected virtual void DeviceUpdate(FileObject fileInfo)
        {
            // An empty DeviceFileName means RenamingDuplicatedObject found no name clash, or found
            // the same name and size already on the device, so the file is sent under its own
            // name. Otherwise the transfer overload with a target name is used.
            if (string.IsNullOrEmpty(fileInfo.DeviceFileName))
            {
                SyncHelper.DebugPrint(" =====> Before TransferToDevice", LogType);
                // The source is FilePath joined to FileName with a backslash. The target is the
                // current connection chosen by DeviceConnInfoEnQueue, and it may change after a
                // memory error. Progress, creation, errors and the job end all arrive at
                // UpdateSyncCallback.
                m_DeviceHelper.TransferToDevice(TransferConnInfo.ConnInfo,
                                                new string[1] { fileInfo.FilePath + "\\" + fileInfo.FileName },
                                                TransferConnInfo.DefaultPath,
                                                false, false, false, true,
                                                UpdateSyncCallback);
                SyncHelper.DebugPrint(" =====> After TransferToDevice", LogType);

                // For videos going to a device whose platform is "bada" or "android", a subtitle
                // file that GetSubTitlePath finds next to the video is sent as well.
                if (fileInfo.FileType == EContentsType.Video)
                {
                    if (TransferConnInfo.ConnInfo.Parent.Platform.ToLower() == "bada" || TransferConnInfo.ConnInfo.Parent.Platform.ToLower() == "android")
                    {
                        var subTitlePath = m_DeviceHelper.GetSubTitlePath(
                            fileInfo.FilePath + "\\" + fileInfo.FileName);
                        if (!String.IsNullOrEmpty(subTitlePath))
                        {

                            SyncHelper.DebugPrint(" =====> Before TransferToDevice .smi file", LogType);
                            // Sent with a null callback, so its completion does not count as a
                            // job, advance the queue, move the progress bar or touch
                            // UpdateFileCount.
                            m_DeviceHelper.TransferToDevice(TransferConnInfo.ConnInfo,
                                                        new string[1] { subTitlePath },
                                                        TransferConnInfo.DefaultPath,
                                                        false, false, false, true,
                                                        null);
                            SyncHelper.DebugPrint(" =====> After TransferToDevice .smi file name is " + subTitlePath, LogType);
                        }
                    }
                }

                // The log names the volume and default path of the connection the file was sent
                // to.
                SyncHelper.DebugPrint(" =====> UPDATE ["
                    + TransferConnInfo.ConnInfo.VolumeInfo.ToString() + "]["
                    + TransferConnInfo.DefaultPath + "] Local Path: "
                    + fileInfo.FilePath + "\\" + fileInfo.FileName, LogType);
            }
            else
            {
                SyncHelper.DebugPrint(" =====> Before TransferToDevice_", LogType);
                // Same transfer, but the device copy is given the name RenamingDuplicatedObject
                // picked, such as "clip_001.avi".
                m_DeviceHelper.TransferToDevice(TransferConnInfo.ConnInfo,
                                                new string[1] { fileInfo.FilePath + "\\" + fileInfo.FileName },
                                                TransferConnInfo.DefaultPath, fileInfo.DeviceFileName,
                                                false, false, false, true, UpdateSyncCallback);
                SyncHelper.DebugPrint(" =====> After TransferToDevice_", LogType);

                if (fileInfo.FileType == EContentsType.Video)
                {
                    // The platform check matches the one in the unrenamed branch, so subtitles are
                    // handled the same way in both.
                    if (TransferConnInfo.ConnInfo.Parent.Platform.ToLower() == "bada" || TransferConnInfo.ConnInfo.Parent.Platform.ToLower() == "android")
                    {
                        var subTitlePath = m_DeviceHelper.GetSubTitlePath(
                            fileInfo.FilePath + "\\" + fileInfo.FileName);
                        if (!String.IsNullOrEmpty(subTitlePath))
                        {
                            SyncHelper.DebugPrint(" =====> Before TransferToDevice .smi Source file name is" + subTitlePath, LogType);
                            // The subtitle is renamed to match the renamed video. For example, a
                            // video stored as "clip_001.avi" gets "clip_001.smi", whatever the
                            // source subtitle was called.
                            m_DeviceHelper.TransferToDevice(TransferConnInfo.ConnInfo,
                                                            new string[1] {subTitlePath},
                                                            TransferConnInfo.DefaultPath,
                                                            Path.GetFileNameWithoutExtension(fileInfo.DeviceFileName)+".smi",
                                                            false, false, false, true,
                                                            null);
                            SyncHelper.DebugPrint(" =====> After TransferToDevice .smi Transfered file name is " + Path.GetFileNameWithoutExtension(fileInfo.DeviceFileName) + ".smi", LogType);
                        }
                    }
                }

                // Logs the rename as well as the target connection, so the two transfer paths can
                // be told apart.
                SyncHelper.DebugPrint(" =====> UPDATE ["
                    + TransferConnInfo.ConnInfo.VolumeInfo.ToString() + "]["
                    + TransferConnInfo.DefaultPath + "] Local Path: "
                    + fileInfo.FilePath + "\\" + fileInfo.FileName
                    + " Rename: " + fileInfo.DeviceFileName, LogType);
            }
        }

        /// <summary>
        /// Gets default folder depending of the media type.
        /// </summary>
        /// <param name="connInfo"> Device information</param>
        /// <param name="type"> Media type </param>
        protected string GetDefaultFolder(IDeviceConnectionInfo connInfo, EMediaType type)
        {
            // Builds the folder for a media type from the connection's drive and the device's
            // default-folder table. If no entry has the type, or the matching entry has no folder
            // for this kind of memory, the result is just the drive.
            string strDefaultPath = connInfo.Drive;
            // Only the first entry with the matching media type is used; the break below ends the
            // search.
            foreach (DefaultFolder item in connInfo.Parent.DevFileSystemInfo.DefaultFolders)
            {
                if (item.MediaType == type)
                {
                    // Internal memory, and an SD card in MSC mode, use the internal folder, which
                    // is appended exactly as stored.
                    if (connInfo.VolumeInfo == VolumeInfo.Internal ||
                        (connInfo.VolumeInfo == VolumeInfo.External_SD && connInfo.ConnectionMode == ConnectionMode.MSC))
                    {
                        if (item.InternalDefaultFolder == null)
                        {
                            break;
                        }

                        // No separator is added between the drive and the folder, so their formats
                        // must already fit together.
                        strDefaultPath += item.InternalDefaultFolder.ToString();
                    }
                    else
                    {
                        if (item.ExternalDefaultFolder == null)
                        {
                            break;
                        }
                        // Only External memory over MTP gets the "External Memory\" level before
                        // the folder. External_SD and External_USB go straight to the folder.
                        if (connInfo.VolumeInfo == VolumeInfo.External && connInfo.ConnectionMode == ConnectionMode.MTP)
                        {
                            strDefaultPath += "External Memory\\";
                        }
                        // Forward slashes become backslashes and leading and trailing backslashes
                        // are removed. For example, a folder "/Music/" under drive D with External
                        // over MTP gives D + "External Memory\" + "Music", with no trailing
                        // separator.
                        String path = item.ExternalDefaultFolder.Replace('/', '\\').TrimStart('\\');
                        strDefaultPath += path.TrimEnd('\\');
                    }

                    // Leaving after the first match stops later entries of the same type from
                    // appending a second folder.
                    break;
                }
            }
            // Returns the drive, or the drive plus the chosen folder.
            return strDefaultPath;
        }

        /// <summary>
        /// Insert file to delete in queue.
        /// </summary>
        protected virtual void DeleteSyncEnQueue()
        {
            // Queues one DeviceDelete job per DELETE entry that has a device path.
            SyncHelper.DebugPrint(" =====> DelSnc EQ", LogType);

            #region check callback is continue or stop

            if (!CallBackFlag)
            {
                return;
            }
            #endregion

            // deletecnt counts every entry that is queued and only drives the progress value.
            // Skipped entries are still counted in SyncTotalCount.
            int deletecnt = 0;
            foreach (FileObject item in m_FileSyncTransferData.DELETE)
            {
                // An entry without a device path cannot be addressed on the device, so it is
                // logged and left out of the queue.
                if (string.IsNullOrEmpty(item.DeviceFilePath))
                {
                    SyncHelper.DebugPrint(" =====> DELETE Path !!IsNullOrEmpty!! " + item.DeviceFileName +" ["+ item.DeviceFilePath + "]", LogType);
                    continue;
                }
                FileSyncJob job = new FileSyncJob();
                // The job keeps the method and the file together, so SyncDeQueue can run it
                // without knowing its kind.
                job.Func = DeviceDelete;
                job.FileInfo = item;
                // Progress covers 50–70%. For example, with 4 deletes the values are 50, 55, 60
                // and 65, because (int)(20 × 1/4) adds 5 per job.
                FileSyncQueue.Enqueue(job);
                //preprogress from 50% to 70%
                if (!PreProgress(50 + (int)(20.0 * ((double)deletecnt++ / (double)m_FileSyncTransferData.DELETE.Count))))
                    return;
            }
        }

        /// <summary>
        /// Insert file to update in queue.
        /// </summary>
        private void UpdateSyncEnQueue()
        {
            // Queues one DeviceUpdate job per UPDATE item, in the sorted UPDATE order.
            SyncHelper.DebugPrint(" =====> UpdSnc EQ", LogType);

            // Must run before any job, because it fills the fallback connection queue and sets
            // TransferConnInfo, which DeviceUpdate and the free-memory check read.
            DeviceConnInfoEnQueue();
            #region check callback is continue or stop

            if (!CallBackFlag)
            {
                return;
            }
            #endregion

            // The jobs are queued in UPDATE order. That keeps UPDATE[UpdateFileCount] equal to the
            // file being transferred when CallBackCreate or the duplicate handler writes to it.
            int updatecnt = 0;
            foreach (FileObject item in m_FileSyncTransferData.UPDATE)
            {
                FileSyncJob job = new FileSyncJob();
                job.Func = DeviceUpdate;
                job.FileInfo = item;
                // Progress covers 70–100%. For example, with 3 transfers the values are 70, 80 and
                // 90, and FileSyncReady then sets 100.
                FileSyncQueue.Enqueue(job);
                //preprogress from 70% to 100%
                if (!PreProgress(70 + (int)(30.0 * ((double)updatecnt++ / (double)m_FileSyncTransferData.UPDATE.Count))))
                    return;
            }
        }

        /// <summary>
        /// Insert connect information of device in queue.
        /// </summary>
        private void DeviceConnInfoEnQueue()
        {
            // Lines up every connection as a possible transfer target and makes the first one
            // current.
            SyncHelper.DebugPrint(" =====> DvcConIn EQ", LogType);

            #region check callback is continue or stop

            if (!CallBackFlag)
            {
                return;
            }
            #endregion


            // Connections are queued in the dictionary's enumeration order, each with the default
            // path for its order key.
            foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> pair in m_ConnInfoDict)
            {
                FileSyncConnInfo connInfo = new FileSyncConnInfo();
                connInfo.ConnInfo = pair.Value;
                connInfo.DefaultPath = m_SyncInfo.DefaultPath[pair.Key];
                // The entries left in this queue after the dequeue below are fallbacks. The
                // memory-error handler and FreeMemoryCheck_VM each take the next one when the
                // current target is full.
                FileSyncConnInfoQueue.Enqueue(connInfo);
            }
            //Due to DeQueue device connect information each job iteration
            TransferConnInfo = FileSyncConnInfoQueue.Dequeue();
        }

        /// <summary>
        /// Dequeue sync job information
        /// </summary>
        private void SyncDeQueue()
        {
            #region check callback is continue or stop

            // Stops the chain when an abort happened while the previous job was running.
            if (!CallBackFlag)
            {
                SyncHelper.DebugPrint(" =====> DQ NULL(1)", LogType);
                return;
            }
            #endregion

            // Empty means nothing is left to start. CallBackEnd normally completes the run before
            // this is reached.
            if (FileSyncQueue.Count == 0)
            {
                SyncHelper.DebugPrint(" =====> DQ Empty", LogType);
                return;
            }
            // TransferJob stays the current job until the next dequeue. The memory handlers read
            // it to retry or report the same file.
            TransferJob = FileSyncQueue.Dequeue();

            // On the windows_mobile platform, free space on the current connection is checked
            // before every job, delete jobs included.
            if (m_DeviceHelper.Device.Platform.ToLower().Replace(" ", "_") == FileSyncDevicePlatform.windows_mobile.ToString())
            {
                #region Free Memory Check for Windows Mobile
                // The check may switch TransferConnInfo to the next connection. It fails only when
                // the file does not fit and no connection is left, and then the rest of the queue
                // is reported and the run aborted.
                if (!FreeMemoryCheck_VM())
                {
                    SyncNotEnoughMemory();
                    return;
                }
                #endregion
                #region check callback is continue or stop

                // Checked again because the memory query talks to the device and an abort may
                // arrive during it.
                if (!CallBackFlag)
                {
                    SyncHelper.DebugPrint(" =====> DQ NULL(VM)", LogType);
                    return;
                }
                #endregion
                SyncHelper.DebugPrint(" =====> DQ Before TransferJob(VM)", LogType);
                // Runs DeviceDelete or DeviceUpdate. The job's callback later calls CallBackEnd,
                // which dequeues the next job, so jobs never overlap.
                TransferJob.Func(TransferJob.FileInfo);
                SyncHelper.DebugPrint(" =====> DQ After TransferJob(VM)", LogType);
            }
            else
            {
                #region check callback is continue or stop

                if (!CallBackFlag)
                {
                    SyncHelper.DebugPrint(" =====> DQ NULL(normal)", LogType);
                    return;
                }
                #endregion
                SyncHelper.DebugPrint(" =====> DQ Before TransferJob(normal)", LogType);
                // Same dispatch as above, without the memory pre-check.
                TransferJob.Func(TransferJob.FileInfo);
                SyncHelper.DebugPrint(" =====> DQ After TransferJob(normal)", LogType);
            }
        }

        /// <summary>
        /// Free Memory Check for Windows Mobile
        /// </summary>
        /// <returns>True is Available memory</returns>
        protected bool FreeMemoryCheck_VM()
        {
            #region check callback is continue or stop

            // Returns true after an abort so the caller does not report a memory shortage. The
            // caller then stops at its own flag check.
            if (!CallBackFlag)
            {
                return true;
            }
            #endregion
            // The sizes are filled by the device helper through the ref parameters and are
            // compared in bytes against FileSize.
            long totalsize = 0L; long freesize = 0L;

            SyncHelper.DebugPrint(" =====> Before GetMemorySize", LogType);
            m_DeviceHelper.GetMemorySize(TransferConnInfo.ConnInfo, ref totalsize, ref freesize);
            SyncHelper.DebugPrint(" =====> After GetMemorySize", LogType);

            FileSyncJob job = TransferJob;
            // A missing size is written back into the file record as "0", so the parse below and
            // the later reports get a number.
            if (string.IsNullOrEmpty(job.FileInfo.FileSize))
            {
                job.FileInfo.FileSize = "0";
            }
            // A file needs more space than its own size: equal counts as not enough. For example,
            // 1000 bytes free and a 1000-byte file switches connection.
            if (freesize <= long.Parse(job.FileInfo.FileSize))
            {
                if (FileSyncConnInfoQueue.Count > 0)
                {
                    SyncHelper.DebugPrint(" =====> TransferCallback -  CallError.NotEnoughMemory", LogType);
                    // Moves to the next fallback connection and lets the job go ahead there
                    // without checking that connection's space. A device NOT_ENOUGH_MEMORY error
                    // would then move it on again.
                    TransferConnInfo = FileSyncConnInfoQueue.Dequeue();
                    return true;
                }
                // False only when the file does not fit and no connection is left.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Call when device reply successfully finish task.
        /// </summary>
        /// <param name="callInfo">Call result</param>
        protected bool DeleteSyncCallback(CallbackInfo callInfo)
        {
            // Success and failure both only log. A failed delete does not stop the sync.
            if (callInfo.Error == CallError.FAIL)
            {
                SyncHelper.DebugPrint(" =====> DELETE - Error", LogType);
            }
            else
            {
                SyncHelper.DebugPrint(" =====> DELETE - Success", LogType);
            }

            // Every end report, whether success or failure, counts the job as fully done and moves
            // on to the next one. DeviceDelete also calls this directly with a failure when no
            // connection holds the file's volume.
            if (callInfo.Status == CallStatus.ED && CallBackFlag)
            {
                CallBackProgress(100);
                CallBackEnd(callInfo);
            }
            // The return value carries the flag back to the device helper, so it sees false after
            // an abort.
            return this.CallBackFlag;
        }

        /// <summary>
        /// Call when lack memory on device.
        /// </summary>
        private void SyncNotEnoughMemory()
        {
            #region check callback is continue or stop

            if (!CallBackFlag)
            {
                return;
            }
            #endregion

            // Reports the current file and every file still queued as not fitting, keyed by file
            // name. The first entry wins for a repeated name. Queued delete jobs are included, so
            // FileSize must parse as a long for them too.
            Dictionary<string, long> lackFileList = new Dictionary<string, long>();
            lackFileList.Add(TransferJob.FileInfo.FileName, long.Parse(TransferJob.FileInfo.FileSize));
            // Draining the queue here stops CallBackEnd from starting further jobs after the abort
            // below.
            while (FileSyncQueue.Count > 0)
            {
                FileSyncJob job = FileSyncQueue.Dequeue();
                if (!lackFileList.Keys.Contains<string>(job.FileInfo.FileName))
                    lackFileList.Add(job.FileInfo.FileName, long.Parse(job.FileInfo.FileSize));
            }
            // The event is raised without a null check, so a handler must be attached before a run
            // can hit a memory shortage. The sync name is the contents type.
            FileSyncState(lackFileList, m_SyncInfo.ContentsType.ToString()); //not space on devices
            // Ends the run as failed after the report.
            FileSyncProvider_Aborted(m_SyncInfo.TaskProvider);
        }

        /// <summary>
        /// Call when device reply every step of task.
        /// </summary>
        /// <param name="callInfo">Call result Step</param>
        protected bool UpdateSyncCallback(CallbackInfo callInfo)
        {
            #region check callback is continue or stop
            // Once aborted, every further report from the device is ignored and false is returned.
            if (!CallBackFlag)
            {
                SyncHelper.DebugPrint(" =====> TransferCallback - NULL", LogType);
                return this.CallBackFlag;
            }
            #endregion
            #region handling when error

            // A missing codec ends the whole run, not just the current file.
            if (callInfo.Error == CallError.NOT_INSTALLED_CODEC)
            {
                SyncHelper.DebugPrint(" =====> TransferCallback - CallError.NotInstallCodec ", LogType);
                FileSyncProvider_Aborted(m_SyncInfo.TaskProvider);

                return this.CallBackFlag;
            }
            else if (callInfo.Error == CallError.FAIL)
            {
                SyncHelper.DebugPrint(" =====> TransferCallback -  CallError.Fail ", LogType);

                #region check exception handling
                // Both guards only log and return. The job is not ended, so the queue is not
                // advanced.
                if (m_FileSyncBaseData.LocalFileList == null)
                {
                    SyncHelper.DebugPrint(" =====> TransferCallback -  CallError.Fail(LocalFileList=NULL)", LogType);
                    return this.CallBackFlag;
                }
                if (callInfo.FileInfo == null)
                {
                    SyncHelper.DebugPrint(" =====> TransferCallback -  CallError.Fail(FileInfo=NULL)", LogType);
                    return this.CallBackFlag;
                }
                #endregion

                // The failed file is found by file name only, using the first local match.
                // Removing it from LocalFileList keeps it out of the saved list, so the next run
                // sees it as new and tries it again.
                FileObject fileObject = m_FileSyncBaseData.LocalFileList.Find(
                                            delegate(FileObject p)
                                            { return p.FileName == Path.GetFileName(callInfo.FileInfo.Path); });

                if (!ReferenceEquals(fileObject, null))
                {
                    m_FileSyncBaseData.LocalFileList.Remove(fileObject);
                    m_FileSyncTransferData.UPDATE.Remove(fileObject);
                }
                // A failed transfer still counts as a finished job, and the queue goes on with the
                // next file.
                if (CallBackFlag)
                {
                    CallBackProgress(100);
                    CallBackEnd(callInfo);
                }
                return this.CallBackFlag;
            }
            else if (callInfo.Error == CallError.NOT_ENOUGH_MEMORY)
            {
                SyncHelper.DebugPrint(" =====> TransferCallback -  CallError.NotEnoughMemory", LogType);
                //next connection info
                if (FileSyncConnInfoQueue.Count > 0)
                {
                    // Retries the same job on the next connection. The queue is not advanced, and
                    // progress for this job stays where it was.
                    TransferConnInfo = FileSyncConnInfoQueue.Dequeue();
                    TransferJob.Func(TransferJob.FileInfo);
                }
                else
                {
                    // No connection left: the remaining files are reported and the run is aborted.
                    SyncNotEnoughMemory();
                }
                return this.CallBackFlag;
            }
            else if (callInfo.Error == CallError.DUPLICATE)
            {
                SyncHelper.DebugPrint(" =====> TransferCallback - Duplicate", LogType);

                // The device already holds a file of the same name, ignoring case. Its device
                // details are copied onto the current UPDATE item, so the saved list points at the
                // existing copy.
                FileObject fileObject = m_FileSyncBaseData.DeviceFileList.Find(
                                            delegate(FileObject p)
                                            { return p.DeviceFileName.ToLower() == TransferJob.FileInfo.FileName.ToLower(); });

                m_FileSyncTransferData.UPDATE[UpdateFileCount].DeviceFileName = fileObject.DeviceFileName;
                m_FileSyncTransferData.UPDATE[UpdateFileCount].DeviceFilePath = fileObject.DeviceFilePath;
                m_FileSyncTransferData.UPDATE[UpdateFileCount].DeviceFileInfo = fileObject.DeviceFileInfo;
                m_FileSyncTransferData.UPDATE[UpdateFileCount].DeviceFileSize = fileObject.DeviceFileSize;
                m_FileSyncTransferData.UPDATE[UpdateFileCount].DeviceFileDate = fileObject.DeviceFileDate;
                m_FileSyncTransferData.UPDATE[UpdateFileCount].DevicePUOID = fileObject.DevicePUOID;
                // Advances to the next UPDATE item, just as CallBackCreate does for a newly
                // created file.
                UpdateFileCount++;

                if (CallBackFlag)
                {
                    CallBackProgress(100);
                    CallBackEnd(callInfo);
                }
                return this.CallBackFlag;
            }
            #endregion
            #region handling when callstatus

            switch (callInfo.Status)
            {
                #region CallStatus
                // A creation report for a file records where it was stored. A creation report for
                // a directory is ignored.
                case CallStatus.CR:
                    if (callInfo.FileInfo.IsDirectory)
                    {
                        SyncHelper.DebugPrint(" =====> TransferCallback - CR Dir", LogType);
                        return this.CallBackFlag;
                    }
                    SyncHelper.DebugPrint(" =====> TransferCallback - CR Fil", LogType);
                    // CallBackCreate fills in the device details of UPDATE[UpdateFileCount] and
                    // advances that index.
                    CallBackCreate(callInfo); return this.CallBackFlag;
                case CallStatus.PRGS:
                    // Only 0 and 100 are logged, to keep the log short; every value still moves
                    // the bar.
                    if (callInfo.Current == 0 || callInfo.Current == 100)
                    {
                        SyncHelper.DebugPrint(" =====> TransferCallback - PRGS(" + callInfo.Current + ")", LogType);
                    }
                    // Current is the job's own percentage, 0–100, which CallBackProgress places
                    // within the whole run.
                    CallBackProgress((int)callInfo.Current);
                    return this.CallBackFlag;
                case CallStatus.ED:
                    SyncHelper.DebugPrint(" =====> TransferCallback - ED", LogType);
                    // A normal end of a transfer starts the next job or completes the run.
                    CallBackEnd(callInfo); return this.CallBackFlag;
                case CallStatus.CNC:
                    SyncHelper.DebugPrint(" =====> TransferCallback - CNC", LogType);
                    /// Must be checked by requester. 
                    return this.CallBackFlag;
                default:
                    return this.CallBackFlag;
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Check the end of the task.
        /// </summary>
        /// <param name="callInfo"></param>
        protected virtual void CallBackEnd(CallbackInfo callInfo)
        {
            #region check callback is continue or stop

            // Nothing is chained after an abort, even if a device callback still arrives.
            if (!CallBackFlag)
            {
                return;
            }
            #endregion

            // SyncCount is raised before the next job starts, so the progress of that job is added
            // on top of all finished jobs. The last job's end goes to FileSyncCompleted instead.
            if (FileSyncQueue.Count > 0)
            {
                SyncCount++;
                SyncDeQueue();
            }
            else
            {
                // Runs on the thread of the last callback, and completion writes the saved list
                // from there.
                FileSyncCompleted();
            }
        }

        /// <summary>
        /// This is a callback if progress 100%.
        /// </summary>s
        /// <param name="callInfo"></param>
        protected virtual void CallBackProgress(int value)
        {
            // Overall percentage = (finished jobs × 100 + current job's percent) / MaxTaskValue ×
            // 100. For example, 2 of 5 jobs done and the third at 50% gives (200 + 50) / 500 × 100
            // = 50.
            double currentValue = ((SyncCount * 100) + value) / MaxTaskValue * 100;
            // The cast drops the fraction, so 49.8 is shown as 49.
            m_SyncInfo.TaskProvider.Current = (int)currentValue;
        }

        /// <summary>
        /// Call when reply when the destination is created on the device.
        /// </summary>
        /// <param name="callInfo">Call result</param>
        protected virtual void CallBackCreate(CallbackInfo callInfo)
        {
            // Each creation report belongs to UPDATE[UpdateFileCount], the file currently being
            // sent. The subtitle transfers have no callback, so they never move this index.
            m_FileSyncTransferData.UPDATE[UpdateFileCount].DeviceFileName = Path.GetFileName(callInfo.FileInfo.Path);
            m_FileSyncTransferData.UPDATE[UpdateFileCount].DeviceFilePath = callInfo.FileInfo.Path;
            m_FileSyncTransferData.UPDATE[UpdateFileCount].DeviceFileInfo = callInfo.FileInfo.ConInfo.VolumeInfo;
            m_FileSyncTransferData.UPDATE[UpdateFileCount].DeviceFileSize = callInfo.FileInfo.Size.ToString();
            // DeviceFileDate again stores the hardware index, as in SetDeviceFileList, so a later
            // delete can tell connections apart.
            m_FileSyncTransferData.UPDATE[UpdateFileCount].DeviceFileDate = callInfo.FileInfo.ConInfo.HardwareIndex.ToString();
            m_FileSyncTransferData.UPDATE[UpdateFileCount].DevicePUOID = callInfo.FileInfo.PUOID.ToString();
            // Moving the index here lines up the next creation report with the next UPDATE item.
            UpdateFileCount++;
        }

        /// <summary>
        /// Call when the file synchronization is cancelled.
        /// </summary>
        protected virtual void FileSyncProvider_Aborted(ITaskProvider taskProvider)
        {
            try
            {
                // The full shutdown runs only once per job. A second call, for example from the
                // task's Aborted event after an internal failure, finds the job already canceled
                // and skips it.
                if (!m_SyncInfo.SyncJob.IsCanceled)
                {
                    // The task is marked failed, removed from the host's progress list and
                    // completed before the job is canceled.
                    m_SyncInfo.TaskProvider.Title = GetProgressMessage(FileSyncProgressMessage.Fail);//Fail
                    m_PluginHost.ProgressManager.DeRegisterTask(m_SyncInfo.TaskProvider);
                    m_SyncInfo.TaskProvider.Complete();

                    m_SyncInfo.SyncJob.Cancel();
                    // Reports the job as Canceled with NotAllDone, then raises Completed. The flag
                    // passed to Completed is true here as well as on success, so it does not tell
                    // the two apart.
                    m_SyncInfo.SyncJob.SimulateJobEndEvent(new JobInfo(DeviceJobState.Canceled,
                                                                       DeviceJobError.NotAllDone, string.Empty, string.Empty, 0, ""));
                    Completed(this.LogType, true, this.callBackList);
                }

                // Cleared on every call, so all later callbacks, progress steps and dequeues
                // return early.
                CallBackFlag = false;

                // Dropping the pending jobs stops a callback that is still running from chaining
                // another job.
                if (!ReferenceEquals(FileSyncQueue, null) && FileSyncQueue.Count > 0)
                {
                    FileSyncQueue.Clear();
                }
            }
            catch (Exception e)
            {
                // Even when the shutdown above throws, the job is canceled and Completed is still
                // raised.
                SyncHelper.DebugPrint(" =====> " + e.ToString(), LogType);
                m_SyncInfo.SyncJob.Cancel();
                m_SyncInfo.SyncJob.SimulateJobEndEvent(new JobInfo(DeviceJobState.Canceled,
                                                                   DeviceJobError.NotAllDone, string.Empty, string.Empty, 0, ""));
                Completed(this.LogType, true, this.callBackList);
            }
        }

        /// <summary>
        /// Call when sync is completed
        /// </summary>
        protected virtual void FileSyncCompleted()
        {
            // Finishes the run: sets the bar to 100, completes and deregisters the task, saves the
            // merged list, reports the job Finished, then raises Completed.
            SyncHelper.DebugPrint(" =====> FilSnc Compl", LogType);
            try
            {
                m_SyncInfo.TaskProvider.Current = 100;
                m_SyncInfo.TaskProvider.Title = GetProgressMessage(FileSyncProgressMessage.Complete);//Completed
                m_SyncInfo.TaskProvider.Complete();
                m_PluginHost.ProgressManager.DeRegisterTask(m_SyncInfo.TaskProvider);

                // The saved list is rewritten before listeners hear of completion, so a listener
                // that starts another run reads the updated file. MetaDataSerialize catches its
                // own errors and aborts.
                MetaDataSerialize();

                m_SyncInfo.SyncJob.SimulateJobEndEvent(new JobInfo(DeviceJobState.Finished,
                                                                           DeviceJobError.None, string.Empty, string.Empty, 0, ""));

                // Raised without a null check, so a Completed handler must be attached.
                Completed(this.LogType, true, this.callBackList);
                SyncHelper.DebugPrint(" =====> " + m_SyncInfo.ContentsType.ToString() + " End", LogType);
            }

            catch (Exception e)
            {
                // Any failure while finishing turns into an abort, which reports the job canceled.
                SyncHelper.DebugPrint(" =====> " + e.ToString(), LogType);
                FileSyncProvider_Aborted(m_SyncInfo.TaskProvider);
            }
        }

        #endregion

        #region ContentsSyncHelper Method
        /// <summary>
        /// Convert from local file to device information.
        /// </summary>
        /// <param name="localObject">LocalFileObject</param>
        protected FileObject LocalToDeviceObject(FileObject localObject)
        {
            // Finds the saved record for a local file and returns a separate copy. The copy
            // carries the device path, name, volume, size, hardware index and PUOID needed to
            // delete it on the device.
            SyncHelper.DebugPrint(" =====> LocToDvcObj", LogType);
            // The first saved record with the same name, size and local path wins.
            FileObject file = m_FileSyncBaseData.MetaFileList.Find(
                delegate(FileObject p)
                {
                    return p.FileName == localObject.FileName &&
                           p.FileSize == localObject.FileSize &&
                           p.FilePath == localObject.FilePath;//required, it is compared as a condition, DeviceFilePath is None.
                });
            if (!ReferenceEquals(file, null))
            {
                // A new object is returned so that later changes to DELETE entries do not change
                // MetaFileList. Tag is not copied.
                return new FileObject()
                {
                    FileDate = file.FileDate,
                    FileName = file.FileName,
                    FilePath = file.FilePath,
                    FileSize = file.FileSize,

                    FileType = file.FileType,
                    DeviceFileInfo = file.DeviceFileInfo,
                    DeviceFilePath = file.DeviceFilePath,
                    DeviceFileName = file.DeviceFileName,
                    DeviceFileSize = file.DeviceFileSize,
                    DeviceFileDate = file.DeviceFileDate,
                    DevicePUOID = file.DevicePUOID
                };
            }
            else
            {
                // Null means the file was never synced. The list overload drops such entries.
                return null;
            }
        }

        /// <summary>
        /// Convert from LocalfileList to DeviceList information.
        /// </summary>
        /// <param name="fileList">LocalFileList</param>
        protected List<FileObject> LocalToDeviceObject(List<FileObject> fileList)
        {
            // Keeps input order and only the files that have a saved record.
            List<FileObject> list = new List<FileObject>();
            foreach (FileObject item in fileList)
            {
                FileObject file = LocalToDeviceObject(item);
                if (!ReferenceEquals(file, null))
                {
                    list.Add(file);
                }
            }
            return list;
        }

        /// <summary>
        /// Convert from playlist to filelist information.
        /// </summary>
        /// <param name="playList">PlaylistObject</param>
        protected List<FileObject> PlayListToFileObject(List<PlayListObject> playList)
        {
            // Flattens all playlists into one file list. A null playlist list gives an empty list.
            List<FileObject> fileObjectList = new List<FileObject>();
            if (ReferenceEquals(playList, null))
            {
                return fileObjectList;
            }
            foreach (PlayListObject item in playList)
            {               
                // Every playlist's items are appended in order, so a file in several playlists
                // appears several times until the next step.
                fileObjectList.AddRange(item.PlayListItem);
            }

            // Duplicates across playlists are removed here, keeping each file's first occurrence.
            fileObjectList = DuplicationCheck(fileObjectList);

            return fileObjectList;
        }

        /// <summary>
        /// Convert from file to FileObject, It use Playlist sync.
        /// </summary>
        protected FileObject FileToFileObject(string path, FileSyncConnectionOrder order)
        {
            // Builds a file record for a local path, already tagged with the volume and hardware
            // index of the given connection. It returns null when the file does not exist.
            if (!File.Exists(path))
            {
                return null;
            }

            FileObject fileObject = new FileObject();
            FileInfo fileInfo = new FileInfo(path);

            fileObject.FileType = m_SyncInfo.ContentsType;
            // The folder is kept only for the Internal order; any other order gets an empty
            // FilePath.
            fileObject.FilePath = (order == FileSyncConnectionOrder.Internal) ? Path.GetDirectoryName(path) : "";
            fileObject.FileName = fileInfo.Name;
            fileObject.FileDate = fileInfo.LastWriteTime.ToString();
            fileObject.FileSize = fileInfo.Length.ToString();
            // The order must be a key of m_ConnInfoDict, or the indexer throws.
            fileObject.DeviceFileInfo = m_ConnInfoDict[order].VolumeInfo;
            // The hardware index goes into DeviceFileDate, as elsewhere in this class, so
            // DeviceDelete_VM can parse it.
            fileObject.DeviceFileDate = m_ConnInfoDict[order].HardwareIndex.ToString();

            return fileObject;
        }

        /// <summary>
        /// ListToStringArry convert
        /// </summary>
        protected string[] ListToStringArry(List<string> list)
        {
            // Copies the list into a new array element by element, in the same order.
            string[] arr = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                arr[i] = list[i];
            }
            return arr;
        }

        /// <summary>
        /// Removes duplication for files with same keys:filename, filesize, last modified time.
        /// </summary>
        private List<FileObject> DuplicationCheck(List<FileObject> fileList)
        {
            SyncHelper.DebugPrint(" =====> DuplChk", LogType);
            List<FileObject> fileObjects = new List<FileObject>();

            // Distinct keeps the first of each group that DuplicationFileComparer treats as equal,
            // in the input's order. A new list is returned.
            fileObjects.AddRange(fileList.Distinct(new DuplicationFileComparer()));

            return fileObjects;
        }

        /// <summary>
        /// Collecting of the file to delete on device.
        /// </summary>
        protected virtual List<FileObject> CheckDeleteList()
        {
            // Picks saved records whose file is still on the device but is no longer among the
            // local files, so the device copy can be removed.
            SyncHelper.DebugPrint(" =====> ChkDelLst", LogType);
            List<FileObject> list = new List<FileObject>();
            int cur = 0;
            int max = m_FileSyncBaseData.MetaFileList.Count;
            // With no device files there is nothing to delete, and the progress step is skipped.
            if (m_FileSyncBaseData.DeviceFileList.Count == 0)
            {
                return list;
            }
            // With no local files at all, every saved record still found on the device is deleted.
            // The local comparison is skipped.
            if (m_FileSyncBaseData.LocalFileList.Count == 0)//all local file deleted
            {
                // The windows_mobile platform uses its own comparers for both device and local
                // matching.
                if (m_DeviceHelper.Device.Platform.ToLower().Replace(" ", "_") == FileSyncDevicePlatform.windows_mobile.ToString())
                {
                    DeviceFileComparer_VM DeviceComparer = new DeviceFileComparer_VM();
                    foreach (var item in m_FileSyncBaseData.MetaFileList)
                    {
                        if (m_FileSyncBaseData.DeviceFileList.Contains(item, DeviceComparer))
                        {
                            list.Add(item);
                        }
                    }
                }
                else
                {
                    DeviceFileComparer DeviceComparer = new DeviceFileComparer();
                    foreach (var item in m_FileSyncBaseData.MetaFileList)
                    {
                        if (m_FileSyncBaseData.DeviceFileList.Contains(item, DeviceComparer))
                        {
                            list.Add(item);
                        }
                    }
                }
                return list;
            }

            // Same platform test as in DeviceDelete, choosing the comparer pair.
            if (m_DeviceHelper.Device.Platform.ToLower().Replace(" ", "_") == FileSyncDevicePlatform.windows_mobile.ToString())
            {
                DeviceFileComparer_VM DeviceComparer = new DeviceFileComparer_VM();
                PCFileComparer_VM PCComparer = new PCFileComparer_VM();
                foreach (FileObject item in m_FileSyncBaseData.MetaFileList)
                {
                    // A saved record is deleted when no local file matches it by the PC comparer
                    // and the device still holds it by the device comparer.
                    if (!m_FileSyncBaseData.LocalFileList.Contains(item, PCComparer) &&
                        m_FileSyncBaseData.DeviceFileList.Contains(item, DeviceComparer))
                    {
                        list.Add(item);
                    }
                    // Progress covers 20–30% over the saved records. For example, with 10 records
                    // the fifth step shows 20 + (int)(10 × 4/10) = 24. An abort returns the
                    // partial list.
                    if (!PreProgress(20 + (int)(10.0 * ((double)cur++ / (double)max))))
                    {
                        return list;
                    }
                }
            }
            else
            {
                // Same rules as above with the comparers for other platforms.
                DeviceFileComparer DeviceComparer = new DeviceFileComparer();
                PCFileComparer PCComparer = new PCFileComparer();
                foreach (FileObject item in m_FileSyncBaseData.MetaFileList)
                {
                    if (!m_FileSyncBaseData.LocalFileList.Contains(item, PCComparer) &&
                        m_FileSyncBaseData.DeviceFileList.Contains(item, DeviceComparer))
                    {
                        list.Add(item);
                    }
                    if (!PreProgress(20 + (int)(10.0 * ((double)cur++ / (double)max))))
                    {
                        return list;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Collecting of the file to update on device.
        /// </summary>
        protected virtual List<FileObject> CheckUpdateList()
        {
            // Picks what must be sent. That is local files that do not match any saved record,
            // plus saved files missing from the device that are still local and not being deleted.
            SyncHelper.DebugPrint(" =====> ChkUpdLst", LogType);
            List<FileObject> list = new List<FileObject>();
            int cur = 0;
            // One progress step per local file and per saved record. For example, 6 local and 4
            // saved give 10 steps of 2% each, from 30 to 50.
            int max = m_FileSyncBaseData.LocalFileList.Count + m_FileSyncBaseData.MetaFileList.Count;

            // With no saved list this is a first sync, and every local file is sent. The local
            // list itself is returned, not a copy.
            if (m_FileSyncBaseData.MetaFileList.Count == 0)
                return m_FileSyncBaseData.LocalFileList;

            if (m_DeviceHelper.Device.Platform.ToLower().Replace(" ", "_") == FileSyncDevicePlatform.windows_mobile.ToString())
            {
                DeviceFileComparer_VM DeviceComparer = new DeviceFileComparer_VM();
                PCFileComparer_VM PCComparer = new PCFileComparer_VM();
                //local time check
                foreach (FileObject item in m_FileSyncBaseData.LocalFileList)
                {
                    // A local file with no matching saved record, by the PC comparer, is new or
                    // changed since the last run.
                    if (!m_FileSyncBaseData.MetaFileList.Contains(item, PCComparer))
                    {
                        list.Add(item);
                    }
                    // An abort returns the list collected so far.
                    if (!PreProgress(30 + (int)(20.0 * ((double)cur++ / (double)max))))
                    {
                        return list;
                    }
                }
                //device time check
                foreach (FileObject item in m_FileSyncBaseData.MetaFileList)
                {
                    // A saved file gone from the device is sent again if it is still local and not
                    // already scheduled for deletion. The saved record itself is added, not the
                    // local object.
                    if (!m_FileSyncBaseData.DeviceFileList.Contains(item, DeviceComparer) &&
                        !m_FileSyncTransferData.DELETE.Contains(item, PCComparer) &&
                        m_FileSyncBaseData.LocalFileList.Contains(item, PCComparer))
                    {
                        list.Add(item);
                    }
                    if (!PreProgress(30 + (int)(20.0 * ((double)cur++ / (double)max))))
                    {
                        return list;
                    }
                }
            }
            else
            {
                // Same two passes with the comparers for other platforms.
                DeviceFileComparer DeviceComparer = new DeviceFileComparer();
                PCFileComparer PCComparer = new PCFileComparer();
                //local time check
                foreach (FileObject item in m_FileSyncBaseData.LocalFileList)
                {
                    // New or changed local files, as above.
                    if (!m_FileSyncBaseData.MetaFileList.Contains(item, PCComparer))
                    {
                        list.Add(item);
                    }
                    if (!PreProgress(30 + (int)(20.0 * ((double)cur++ / (double)max))))
                    {
                        return list;
                    }
                }
                //device time check
                foreach (FileObject item in m_FileSyncBaseData.MetaFileList)
                {
                    // Saved files missing from the device, as above.
                    if (!m_FileSyncBaseData.DeviceFileList.Contains(item, DeviceComparer) &&
                        !m_FileSyncTransferData.DELETE.Contains(item, PCComparer) &&
                        m_FileSyncBaseData.LocalFileList.Contains(item, PCComparer))
                    {
                        list.Add(item);
                    }
                    if (!PreProgress(30 + (int)(20.0 * ((double)cur++ / (double)max))))
                    {
                        return list;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Fix duplication for rename each objects.
        /// </summary>
        protected List<FileObject> RenamingDuplicatedObject(List<FileObject> fileList)
        {
            // Gives each file to send a device name that clashes with no device file and no file
            // already chosen in this run. Every item kept gets a non-null DeviceFileName, which
            // the name lookups below depend on.
            List<FileObject> outValue = new List<FileObject>();

            foreach (FileObject objectItem in fileList)
            {
                // Same name, ignoring case, and the same size on the device counts as the same
                // file. It is sent under its own name, and the device may then report DUPLICATE.
                FileObject devFile = m_FileSyncBaseData.DeviceFileList.Find(delegate(FileObject p) { return p.FileName.ToLower() == objectItem.FileName.ToLower() && p.DeviceFileSize == objectItem.FileSize; });
                if (!ReferenceEquals(devFile, null))
                {
                    objectItem.DeviceFileName = string.Empty;
                    outValue.Add(objectItem);
                    continue;
                }

                // A same-named device file of a different size, or an earlier item in this run
                // using the name, forces a rename.
                devFile = m_FileSyncBaseData.DeviceFileList.Find(delegate(FileObject p) { return p.FileName.ToLower() == objectItem.FileName.ToLower(); });
                if (ReferenceEquals(devFile, null))
                {
                    // Checks both the original and the chosen names of items already kept, so two
                    // local files with the same name do not get the same device name.
                    devFile = outValue.Find(delegate(FileObject p) { return p.FileName.ToLower() == objectItem.FileName.ToLower() || p.DeviceFileName.ToLower() == objectItem.FileName.ToLower(); });
                }

                if (!ReferenceEquals(devFile, null))
                {
                    string strNewDeviceFileName = string.Empty;
                    string strRepeatNumber = string.Empty;

                    int intLoopNumber = 1;
                    // Tries suffixes in order until a name is free in both this run's items and
                    // the device list.
                    for (; intLoopNumber < int.MaxValue - 1; intLoopNumber++)
                    {
                        // Suffixes are padded to three digits up to 999 and plain after that. For
                        // example, "song.mp3" becomes "song_001.mp3", and the 1000th try gives
                        // "song_1000.mp3".
                        strRepeatNumber = (intLoopNumber <= 999) ? string.Format("_{0:D3}", intLoopNumber) : string.Format("_{0}", intLoopNumber);
                        // The suffix goes before the extension, so the file type on the device
                        // does not change.
                        strNewDeviceFileName = Path.GetFileNameWithoutExtension(objectItem.FileName) + strRepeatNumber + Path.GetExtension(objectItem.FileName);

                        FileObject newFile = outValue.Find(p => (p.FileName.ToLower() == strNewDeviceFileName.ToLower() || p.DeviceFileName.ToLower() == strNewDeviceFileName.ToLower()));
                        if (ReferenceEquals(newFile, null))
                        {
                            newFile = m_FileSyncBaseData.DeviceFileList.Find(p => p.FileName.ToLower() == strNewDeviceFileName.ToLower());
                            if (ReferenceEquals(newFile, null))
                            {
                                // The first free name wins. For example, with "song.mp3" and
                                // "song_001.mp3" already on the device, a different "song.mp3"
                                // becomes "song_002.mp3".
                                objectItem.DeviceFileName = strNewDeviceFileName;
                                outValue.Add(objectItem);

                                break;
                            }
                        }
                    }

                    // If every suffix is taken, the file is only logged and is not added to the
                    // output, so it is not sent.
                    if (intLoopNumber == int.MaxValue - 1)
                    {
                        SyncHelper.DebugPrint(" No more name for renaming is available.", LogType);
                    }
                }
                else
                {
                    // No clash: an empty name means DeviceUpdate sends the file under its own
                    // name.
                    objectItem.DeviceFileName = string.Empty;
                    outValue.Add(objectItem);
                }
            }

            // Output keeps input order, minus any file that could not be named.
            return outValue;
        }

        /// <summary>
        /// Update sync list information after operation of synchronization.
        /// </summary>
        protected virtual void MetaDataMerge()
        {
            // Copies device details onto the local file objects, because the local list is what
            // gets saved. UPDATE items come first, then saved records; any exception aborts the
            // run.
            try
            {
                #region fix device information about updade file 
                // For each sent file, the local object with the same name and device name gets the
                // device details collected during transfer.
                if (m_FileSyncTransferData.UPDATE.Count > 0)
                {
                    foreach (FileObject updateFile in m_FileSyncTransferData.UPDATE)
                    {
                        // When UPDATE came straight from LocalFileList, the match is usually the
                        // same object, and the copy changes nothing.
                        FileObject localFile = m_FileSyncBaseData.LocalFileList.Find(
                            delegate (FileObject p) { return p.FileName == updateFile.FileName && p.DeviceFileName == updateFile.DeviceFileName; });
                        if (!ReferenceEquals(localFile, null))
                        {
                            localFile.DeviceFileInfo = updateFile.DeviceFileInfo;
                            localFile.DeviceFilePath = updateFile.DeviceFilePath;
                            localFile.DeviceFileName = updateFile.DeviceFileName;
                            localFile.DeviceFileSize = updateFile.DeviceFileSize;
                            localFile.Tag = updateFile.Tag;
                            localFile.DevicePUOID = updateFile.DevicePUOID;
                        }
                    }
                }
                #endregion
                #region fix device information about other file 
                // Files that were not sent keep the device details from the last run. They are
                // matched by name, size and volume.
                foreach (FileObject metaFile in m_FileSyncBaseData.MetaFileList)
                {
                    // This pass runs after the UPDATE pass, so where a file matches in both, the
                    // saved record's values are the ones kept.
                    FileObject localFile = m_FileSyncBaseData.LocalFileList.Find(
                            delegate(FileObject p)
                            {
                                return p.FileName == metaFile.FileName &&
                                       p.FileSize == metaFile.FileSize &&
                                       p.DeviceFileInfo == metaFile.DeviceFileInfo;
                            });
                    if (!ReferenceEquals(localFile, null))
                    {
                        localFile.DeviceFileInfo = metaFile.DeviceFileInfo;
                        localFile.DeviceFilePath = metaFile.DeviceFilePath;
                        localFile.DeviceFileName = metaFile.DeviceFileName;
                        localFile.DeviceFileSize = metaFile.DeviceFileSize;
                        localFile.DevicePUOID = metaFile.DevicePUOID;
                        // Tag is kept from the saved record for every contents type except Other.
                        if (m_SyncInfo.ContentsType != EContentsType.Other)
                        {
                            localFile.Tag = metaFile.Tag;
                        }
                    }
                }
                #endregion
            }
            catch (Exception) { FileSyncProvider_Aborted(m_SyncInfo.TaskProvider); }
        }

        /// <summary>
        /// Serialize sync information and save it.
        /// </summary>
        protected virtual void MetaDataSerialize()
        {
            try
            {
                // Merges first, so the saved list holds device details for both sent and unchanged
                // files.
                MetaDataMerge();

                // Nothing is written when there is no local list or no path.
                if (ReferenceEquals(m_FileSyncBaseData.LocalFileList, null))
                {
                    return;
                }
                if (string.IsNullOrEmpty(m_SyncInfo.MetaDataPath))
                {
                    return;
                }
                // The folder is created on the first run for a device.
                if (!Directory.Exists(Path.GetDirectoryName(m_SyncInfo.MetaDataPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(m_SyncInfo.MetaDataPath));
                }

                // The whole local list is written as XML. It becomes MetaFileList on the next run,
                // replacing the previous file.
                XmlSerializer serializer = new XmlSerializer(typeof(List<FileObject>));
                using (StreamWriter wr = new StreamWriter(m_SyncInfo.MetaDataPath))
                {
                    serializer.Serialize(wr, m_FileSyncBaseData.LocalFileList);
                    wr.Close();
                }
            }
            catch (Exception) { FileSyncProvider_Aborted(m_SyncInfo.TaskProvider); }
        }

        /// <summary>
        /// Loading list file.
        /// </summary>
        private List<FileObject> MetaDataDeserialize(string metaPath)
        {
            try
            {
                SyncHelper.DebugPrint(" =====> MetaDeSeRL", LogType);
                List<FileObject> fileList = new List<FileObject>();

                // No saved file means a first sync, and an empty list makes CheckUpdateList send
                // everything.
                if (!File.Exists(metaPath))
                {
                    return fileList;
                }

                // The type must match what MetaDataSerialize writes, a List<FileObject>.
                XmlSerializer deserializer = new XmlSerializer(typeof(List<FileObject>));
                // Opened only for reading, and closed by the using block before returning.
                using (FileStream xmlStream = new FileStream(metaPath, FileMode.Open))
                {
                    fileList = (List<FileObject>)deserializer.Deserialize(xmlStream);
                }
                return fileList;
            }
            catch (Exception e)
            {
                // Errors go back to PCFileSyncBase's caller, whose catch aborts the run.
                throw e;
            }
        }

        #endregion

        #region Required Class and public property
        /// <summary>
        /// Class member by Queue, for job and data information
        /// </summary>
        protected class FileSyncJob
        {
            /// <summary>
            /// Either DeviceDelete or DeviceUpdate. SyncDeQueue calls it once, and the memory-error
            /// handler may call it again on another connection.
            /// </summary>
            public FileSyncFunc Func;
            public FileObject FileInfo;
        }

        /// <summary>
        /// Class member by Queue, for device connection information
        /// </summary>
        protected class FileSyncConnInfo
        {
            /// <summary>
            /// A target connection paired with its default folder. TransferConnInfo holds the
            /// current one, and DeviceUpdate sends files into its DefaultPath.
            /// </summary>
            public IDeviceConnectionInfo ConnInfo;
            public string DefaultPath;
        }
        #endregion
    }
}
