using System;

namespace Evvinor.Interface.Multimedia
{
    /// <summary>
    /// The kind of content a file sync handles. Video and CONTENTS_VIDEO are one kind under two names.
    /// </summary>
    public enum EContentsType
    {
        Other = 0,
        MUSIC = 1,
        USER_PLAYLIST = 2,
        CONTENTS_PHOTO = 3,
        CONTENTS_VIDEO = 4,
        Video = CONTENTS_VIDEO,
        Podcast = 5,
        INAPPORTABLE = 6,
        RINGTONE = 7,
    }

    /// <summary>
    /// The media type of a file or of a default folder of the phone (flags: a file format can be of several).
    /// </summary>
    [Flags]
    public enum EMediaType
    {
        MUSIC = 0x01,
        CATEGORY_PHOTO = 0x02,
        CATEGORY_VIDEO = 0x04,
        Podcast = 0x08,
        AB_FILE = 0x10,
        RINGTONE = 0x20,
    }
}
