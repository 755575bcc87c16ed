using System.Collections.Generic;
using RestSharp;
using RestSharp.Serializers;
// using SimpleJSON; (outside JSON library, not here; nothing of it is used)

namespace CalsaVel.Vegas.Bratara.Request
{
    public class VideoCategories
    {

    }

    public class VideoCategoriesResponse : List<VideoCategory>
    {
        public static VideoCategoriesResponse FromJson(string json) => new VideoCategoriesResponse(SerializeAsJson.Parse<List<VideoCategory>>(json));

        public VideoCategoriesResponse(List<VideoCategory> list) : base(list)
        {
            
        }
    }

    public class VideoCategory
    {
        /// <summary>
        /// Category numerical identifier.
        /// </summary>
        [SerializeAs(Name = "id")]
        public int? ID { get; set; }

        /// <summary>
        /// Category name.
        /// </summary>
        [SerializeAs(Name = "name")]
        public string Name { get; set; }
        
        /// <summary>
        /// The content type. 
        /// </summary>
        [SerializeAs(Name = "content_type")]
        public string ContentType { get; set; }
    }
}
