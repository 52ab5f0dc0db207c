using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Interface.Device;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Phonebook
{
    /// <summary>
    /// The phonebook part of the phone model's profile, as the contact providers see it.
    /// </summary>
    public class PhonebookProfile
    {
        private IDeviceProfile _phonebookProfile;
        private IDeviceProfile _deviceProfile;
        private IDeviceInfo _device;
        private SIMType _simType;

        public PhonebookProfile(IDeviceProfile phonebookProfile, object simProfile, SIMType simType, IDeviceProfile deviceProfile, IDeviceInfo device)
        {
            _phonebookProfile = phonebookProfile;
            _deviceProfile = deviceProfile;
            _device = device;
            _simType = simType;
        }

        /// <summary>
        /// The phone's name layout: "DOMESTIC" puts the last name first (Korean models).
        /// </summary>
        public string GuiTemplate
        {
            get
            {
                string template = _phonebookProfile == null ? null : _phonebookProfile.GetPropertyValue("Phonebook/GuiTemplate");
                return template ?? string.Empty;
            }
        }
    }
}
