/*
 * Authentication values sent as query parameters. None of the properties has a SerializeAs name,
 * so each property name, such as APIKEY or user_id, becomes the query key.
 */
namespace CalsaVel.Vegas.Bratara
{
    public class Authentication
    {
        public static Authentication FromJson(string json) => SerializeAsJson.Parse<Authentication>(json);

        public string APIKEY {get; set; }
        public long EXPIRES { get; set; }
        public string HMAC { get; set; }

        public string user_id { get; set; }
        public string project_id { get; set; }
    }
}
