/*
 * Implements ISyncJob on top of DeviceJob with two plain settable properties: an ITaskProvider and
 * an untyped Parameter object. No other behavior is added here, so everything else the job does
 * comes from DeviceJob.
 */
using Evvinor.Common.Util;
using Evvinor.Interface;
using Evvinor.Interface.Device;
using Evvinor.Interface.MainUI;
using Microsoft.Synchronization;
using ADB =System.Data.OleDb;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.Bio;
using System.Data.OleDb;

namespace Evvinor.Plugin.SyncProviderLib
{
    public class SyncJob : DeviceJob, ISyncJob
    {
        #region ISyncJob Members

        public ITaskProvider provider
        {
            get;
            set;
        }

        public object Parameter
        {
            get;
            set;
        }
        #endregion
    }


}
