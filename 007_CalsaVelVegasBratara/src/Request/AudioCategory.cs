using System.Collections.Generic;
using RestSharp;
using RestSharp.Serializers;
// using SimpleJSON; (outside JSON library, not here; nothing of it is used)

namespace CalsaVel.Vegas.Bratara.Request
{
    public class AudioCategories
    {

    }

    public class AudioCategoriesResponse : List<AudioCategory>
    {
        public static AudioCategoriesResponse FromJson(string json) => new AudioCategoriesResponse(SerializeAsJson.Parse<List<AudioCategory>>(json));

        public AudioCategoriesResponse(List<AudioCategory> list) : base(list)
        {
            
        }
    }

    public class AudioCategory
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

        /// <summary>
        /// Nested object detailing the parent category group.
        /// </summary>
        [SerializeAs(Name = "category_group")]
        public string CategoryGroup { get; set; }
    }
}
