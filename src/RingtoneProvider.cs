/*
 * Synchronizes ringtone files between the PC and the device through the shared PC file provider.
 * It supplies only the ringtone filter, the content type, the metadata file name, the
 * per-connection default folders and the progress texts.
 */
using System.Collections.Generic;
using Evvinor.Interface.Device;
using Evvinor.Interface.Framework;
using Evvinor.Interface.Multimedia;
using Evvinor.Interface.Sync;


namespace Evvinor.Plugin.SyncProviderLib
{
    public class RingtoneProvider : PCFileProvider
    {
        public RingtoneProvider(IDeviceHelper device, IPluginHost pluginhost, Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfo
                            , SyncJob job, int deviceID)
            : base(device, pluginhost, connInfo, deviceID)
        {
            // The log type tags this provider's debug output and must be set before any logging
            // happens.
            LogType = SYNC_TYPE.Multimedia_Ringtone;
            // Stores the sync job and its task provider so the base provider can report progress
            // and status for this run.
            this.m_SyncInfo.SyncJob = job;
            this.m_SyncInfo.TaskProvider = job.provider;
        }

        protected override PCFileBaseInfo.FileSyncBaseInfo SetFileSyncInfo()
        {
            // Metadata is kept in Ringtone.xml under the provider's metadata folder, separate from
            // other content types.
            return new PCFileBaseInfo.FileSyncBaseInfo
            {
                Filter = PCFileFilter.Ringtone,
                ContentsType = EContentsType.RINGTONE,
                MetaDataPath = m_MetaDataPath + "Ringtone.xml",
                DefaultPath = GetDeviceDefualtPath()
            };
        }

        protected override Dictionary<FileSyncConnectionOrder, string> GetDeviceDefualtPath()
        {
            Dictionary<FileSyncConnectionOrder, string> DefaultPathDict = new Dictionary<FileSyncConnectionOrder, string>();
            foreach (KeyValuePair<FileSyncConnectionOrder, IDeviceConnectionInfo> info in this.m_ConnInfoDict)
            {
                string DefaultDirectory = this.GetDefaultFolder(info.Value, EMediaType.RINGTONE) + @"\";
                // Every connection gets an entry. A folder reported as "Sounds/" becomes
                // "Sounds/\", then "Sounds\\", then "Sounds\"; the second replace collapses the
                // doubled separator.
                DefaultPathDict.Add(info.Key, DefaultDirectory.Replace('/', '\\').Replace(@"\\", @"\"));
            }
            return DefaultPathDict;
        }

        protected override string GetProgressMessage(FileSyncProgressMessage flag)
        {
            switch (flag)
            {
                case FileSyncProgressMessage.Start:
                    // Only the Start message names the content type; the other messages name just
                    // the device.
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_SyncReady, this.m_DeviceHelper.DeviceName, Evvinor.Locale.Resources.Res.MNU_Ringtone);
                case FileSyncProgressMessage.Sync:
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_SyncRingtoneDevice, this.m_DeviceHelper.DeviceName);
                case FileSyncProgressMessage.Complete:
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_CompleteSyncRingtoneDevice, this.m_DeviceHelper.DeviceName);
                case FileSyncProgressMessage.Cancel:
                    return string.Format(Evvinor.Locale.Resources.Res.MSG_CancelSyncRingtoneDevice, this.m_DeviceHelper.DeviceName);
                default:
                    return string.Empty;
            }
        }
    }
}
