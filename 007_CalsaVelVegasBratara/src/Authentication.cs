namespace CalsaVel.Vegas.Bratara
{
    public class Authentication
    {
        public string APIKEY {get; set; }
        public long EXPIRES { get; set; }
        public string HMAC { get; set; }

        public string user_id { get; set; }
        public string project_id { get; set; }
    }
}
