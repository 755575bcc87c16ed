/*
 * Plain holder of string properties for hub URLs, a user token, product and version fields,
 * language codes, serial number and product key, with no behaviour.
 */
namespace CalsaVel.Vegas.ObroRel
{
    public class BelrinorId2
    {
        public string AutoLoginUrlString { get; set; }
        public string VegasHubWebURL { get; set; }
        public string VegasUrlProviderUrl { get; set; }
        public string Message { get; set; }
        public string UserHubtoken { get; set; }
        public string Product { get; set; }
        public string Build { get; set; }
        public string Major { get; set; }
        public string Minor { get; set; }
        public string TwoLetterLanguage { get; set; }
        public string Language { get; set; }
        public string Serialnumber { get; set; }
        public string ProductKey { get; set; }
    }
}
