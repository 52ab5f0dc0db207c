using System.Collections.Generic;
using Evvinor.Interface.Device;
using Evvinor.Interface.Framework;

using Evvinor.Interface.Sync;


namespace Evvinor.Plugin.SyncProviderLib
{
    public class RingtoneProvider : PCFileProvider
    {
        public RingtoneProvider(IDeviceHelper device, IPluginHost pluginhost, Dictionary<FileSyncConnectionOrder, IDeviceConnectionInfo> connInfo
                            , SyncJob job, int deviceID)
            : base(device, pluginhost, connInfo, deviceID)
        {
            this.m_SyncInfo.SyncJob = job;
            this.m_SyncInfo.TaskProvider = job.provider;
        }
    }
}
