namespace Evvinor.Interface.Device
{
    /// <summary>
    /// The connected phone model: its device profiles and model database properties.
    /// </summary>
    public interface IDeviceInfo
    {
        bool TwoPhoneSupport { get; }
        bool TwoPhoneService { get; }
        TwoPhoneMode CurrentTwoPhoneMode { get; }

        IDeviceProfile GetDeviceProfile(string category);
        string GetModelDBProperty(string key);
    }
}
