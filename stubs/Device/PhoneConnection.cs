// Stand-in for the phone, written for this project: the host's connection to the phone. There is no real
// phone; Parent (a PhoneModel) describes the simulated model, and the phone's data lives in the mirror
// database PimsEnvironment._appDataPath\{DeviceConnectionID:D8}.dat (see DeviceDataProvider).
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Interface.Device;

namespace Evvinor.Common.DeviceServiceLib.DeviceManagement
{
    /// <summary>
    /// A connection to the stand-in phone. DeviceConnectionID names the phone's data files
    /// ("{ID:D8}.dat", "{ID:D8}.TABLE.xml" in PimsEnvironment._appDataPath).
    /// </summary>
    public class PhoneConnection : IDeviceConnection
    {
        public PhoneConnection(int deviceConnectionId)
            : this(deviceConnectionId, new PhoneModel())
        {
        }

        public PhoneConnection(int deviceConnectionId, IDeviceInfo model)
        {
            DeviceConnectionID = deviceConnectionId;
            Parent = model ?? new PhoneModel();
            ConnectionMode = ConnectionMode.Connection_Mode_New;
        }

        public int DeviceConnectionID { get; private set; }

        public IDeviceInfo Parent { get; private set; }

        public ConnectionMode ConnectionMode { get; set; }

        /// <summary>The phone's data is on its internal memory; the connection has no drive (no files go through it).</summary>
        public VolumeInfo VolumeInfo { get; set; }

        public int HardwareIndex { get; set; }

        public string Drive { get; set; }

        /// <summary>Parent as the stand-in's model (null if the host gave another IDeviceInfo).</summary>
        public PhoneModel Model
        {
            get { return Parent as PhoneModel; }
        }
    }
}
