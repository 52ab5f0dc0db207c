namespace Evvinor.Interface.Device
{
    /// <summary>
    /// One category ("Phonebook", "Calendar", "Memo", "Device") of the phone model's profile:
    /// its &lt;Data category=... /&gt; entries and its properties.
    /// </summary>
    public interface IDeviceProfile
    {
        DataFieldInfo GetFieldInfo(int category);
        DataFieldInfo GetFieldInfo(int category, string subCategory);
        bool CheckItem(int category);
        string GetPropertyValue(string path);
    }
}
