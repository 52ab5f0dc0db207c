using Evvinor.Interface.MainUI;
using Evvinor.Interface.Multimedia;

namespace Evvinor.Interface.Framework
{
    /// <summary>
    /// The suite's main application as a plug-in sees it: its progress UI, its file format table and the
    /// user's settings.
    /// </summary>
    public interface IPluginHost
    {
        IProgressManager ProgressManager { get; }
        IFileFormatManager FileFormatManager { get; }
        IEnvironVar EnvironVar { get; }
    }

    /// <summary>
    /// The host's list of running tasks in its progress UI.
    /// </summary>
    public interface IProgressManager
    {
        void DeRegisterTask(ITaskProvider task);
    }

    /// <summary>
    /// The host's table of file formats.
    /// </summary>
    public interface IFileFormatManager
    {
        /// <summary>The media type(s) of a file, by its extension.</summary>
        EMediaType RetrieveFileMediaType(string path);
    }

    /// <summary>
    /// The user's settings of the host.
    /// </summary>
    public interface IEnvironVar
    {
        /// <summary>The PC folder photos are copied into.</summary>
        string DefaultPhotoFolder { get; }

        /// <summary>The user asked not to be told again that converting videos is slow.</summary>
        bool IsNotAskConvertDelay { get; }
    }
}
