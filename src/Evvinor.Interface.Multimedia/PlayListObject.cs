using System.Collections.Generic;
using Evvinor.Interface.Sync;

namespace Evvinor.Interface.Multimedia
{
    /// <summary>
    /// A playlist of the PC: its name and its files. Written to the music sync's playlist XML as it is.
    /// </summary>
    public class PlayListObject
    {
        public PlayListObject()
        {
            PlayListItem = new List<FileObject>();
        }

        public string PlayListName { get; set; }
        public List<FileObject> PlayListItem { get; set; }
    }
}
