using System;
using System.IO;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    /// <summary>
    /// Where the suite keeps its PIM data: the phone's mirror database ("{DeviceConnectionID:D8}.dat") and
    /// its in-memory database files live in _appDataPath. The host may point it elsewhere before it
    /// creates a phone provider.
    /// </summary>
    public static class PimsEnvironment
    {
        /// <summary>
        /// The PIM data folder. Default: Quavilor/Evvinor2.0/PIMS under the user's application data folder,
        /// created when missing.
        /// </summary>
        public static string _appDataPath = DefaultAppDataPath();

        private static string DefaultAppDataPath()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(root))
            {
                root = Path.GetTempPath();
            }

            string path = Path.Combine(Path.Combine(Path.Combine(root, "Quavilor"), "Evvinor2.0"), "PIMS");
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return path;
        }
    }
}
