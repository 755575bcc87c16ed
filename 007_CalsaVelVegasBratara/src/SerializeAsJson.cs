/*
 * Deserializes JSON into T with Newtonsoft, using a contract resolver that renames each member to
 * its RestSharp SerializeAs name; members without that attribute keep the default name.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestSharp.Serializers;

namespace CalsaVel.Vegas.Bratara
{
    /// <summary>
    /// Reads the JSON replies behind the FromJson methods; a member's SerializeAs name is its JSON key.
    /// </summary>
    static class SerializeAsJson
    {
        class SerializeAsResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // A missing attribute or a null Name falls back to the name the default resolver
                // chose.
                property.PropertyName = member.GetCustomAttribute<SerializeAsAttribute>()?.Name ?? property.PropertyName;
                return property;
            }
        }

        /// <summary>
        /// Built once and shared by every Parse call, so the resolver's contracts are reused.
        /// </summary>
        static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { ContractResolver = new SerializeAsResolver() };

        public static T Parse<T>(string json) => JsonConvert.DeserializeObject<T>(json, _settings);
    }
}
