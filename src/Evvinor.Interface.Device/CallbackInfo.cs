using System;

namespace Evvinor.Interface.Device
{
    /// <summary>
    /// How far a phone operation is: an entry of a listing (DIR_DATA), a file created (CR), progress (PRGS),
    /// cancelled (CNC), the end (ED). Progress and Complete are the names the photo backup uses.
    /// </summary>
    public enum CallStatus
    {
        DIR_DATA = 0,
        CR = 1,
        PRGS = 2,
        Progress = PRGS,
        ED = 3,
        Complete = ED,
        CNC = 4,
    }

    /// <summary>
    /// Why a phone operation failed (NONE: it did not).
    /// </summary>
    public enum CallError
    {
        NONE = 0,
        FAIL = 1,
        NOT_INSTALLED_CODEC = 2,
        NOT_ENOUGH_MEMORY = 3,
        DUPLICATE = 4,
    }

    /// <summary>
    /// The phone's answer to an operation. The caller's return value says whether the phone goes on.
    /// </summary>
    public delegate bool ExecCallback(CallbackInfo info);

    /// <summary>
    /// One answer of the phone to a file operation.
    /// </summary>
    public class CallbackInfo
    {
        public CallStatus Status { get; set; }
        public CallError Error { get; set; }

        /// <summary>Progress of the operation, 0 to 100.</summary>
        public long Current { get; set; }

        /// <summary>The file or folder the answer is about.</summary>
        public CallbackFileInfo FileInfo { get; set; }
    }

    /// <summary>
    /// A file or folder of the phone as an answer describes it.
    /// </summary>
    public class CallbackFileInfo
    {
        /// <summary>The phone path (drive, folders and name, separated by '\').</summary>
        public string Path { get; set; }
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public DateTime ModifiedTime { get; set; }

        /// <summary>The volume the file is on.</summary>
        public IDeviceConnectionInfo ConInfo { get; set; }

        /// <summary>The phone's persistent id of the object.</summary>
        public string PUOID { get; set; }
    }
}
