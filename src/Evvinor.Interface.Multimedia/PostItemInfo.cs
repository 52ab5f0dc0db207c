namespace Evvinor.Interface.Multimedia
{
    /// <summary>
    /// What happens to a post in a channel file: it is added (UPDATE) or removed (DELETE).
    /// </summary>
    public enum MergeFlag
    {
        DELETE = 0,
        UPDATE = 1,
    }

    /// <summary>
    /// One change to a channel file: the post's guid, the channel title and whether the post comes or goes.
    /// </summary>
    public class PostItemInfo
    {
        public MergeFlag Flag { get; set; }
        public string PostGuid { get; set; }
        public string PodcastTitle { get; set; }
    }
}
