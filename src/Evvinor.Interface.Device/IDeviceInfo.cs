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

        // For the file syncs: the platform, default folders and media formats.
        /// <summary>"android", "bada", "windows mobile".</summary>
        string Platform { get; }
        DevFileSystemInfo DevFileSystemInfo { get; }
        MusicInfo MusicInfo { get; }
        VideoInfo VideoInfo { get; }

        /// <summary>Whether the media formats come from the model's phone info rather than from the phone.</summary>
        bool IsUsedPhoneinfo();

        /// <summary>The value of an entry of a device profile category, or null.</summary>
        string GetPropertyValueFromProfile(string category, int key);

        /// <summary>A model database property of the named model, or null.</summary>
        string GetModelDBProperty(string model, string key);
    }
}
