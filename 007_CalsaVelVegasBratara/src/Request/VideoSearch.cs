/*
 * Video search query and response. Results deserialize into VideoItem, which adds nothing to the
 * shared BaseItem fields.
 */
using System.Collections.Generic;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara.Request
{
    public class VideoSearch : BaseSearch
    {
        
    }

    public class VideoSearchResponse : BaseSearchResponse
    {
        [SerializeAs(Name = "results")]
        public List<VideoItem> Results { get; set; }
    }

    public class VideoItem : BaseItem
    {
    }
}
