namespace Evvinor.Interface.Device
{
    /// <summary>
    /// A storage volume of the phone. volumPhone is the music provider's name for the internal memory.
    /// </summary>
    public enum VolumeInfo
    {
        Internal = 0,
        volumPhone = Internal,
        External = 1,
        External_SD = 2,
    }
}
