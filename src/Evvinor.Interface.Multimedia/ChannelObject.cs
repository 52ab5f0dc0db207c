using System.Collections.Generic;

namespace Evvinor.Interface.Multimedia
{
    /// <summary>
    /// A podcast channel: its title, its id and its posts.
    /// </summary>
    public class ChannelObject
    {
        public ChannelObject()
        {
            Post = new List<PostObject>();
        }

        public string Title { get; set; }
        public string NID { get; set; }
        public List<PostObject> Post { get; set; }
    }

    /// <summary>
    /// A post (episode) of a podcast channel: its media file, its guid and its id.
    /// </summary>
    public class PostObject
    {
        public string FilePath { get; set; }
        public string PostGuid { get; set; }
        public string NID { get; set; }
    }
}
