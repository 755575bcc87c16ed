/*
 * Builds hub URLs from a base URL plus product key, culture and three version numbers, checking
 * each value as it is set. Build keeps any query or fragment parameters already in the base. It
 * then adds or overwrites the five product parameters and joins them after a single '/', with '#'
 * for App URLs and '?' otherwise. Every setter returns the same instance, so one builder is
 * configured in a chain and reused; its values persist until replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalsaVel.Vegas.ObroRel
{
    public class HubUrlBuilder
    {
        private string productKey = string.Empty;
        private string baseUrl = string.Empty;
        private string major = string.Empty;
        private string minor = string.Empty;
        private string patch = string.Empty;
        private string culture = string.Empty;
        public HubUrlBuilder WithProductKey(string productKey)
        {
            if (string.IsNullOrEmpty(productKey))
                throw new ArgumentException("Product key must not be null or empty");
            this.productKey = productKey;
            return this;
        }
        public HubUrlBuilder WithBaseUrl(string baseUrl)
        {
            if (string.IsNullOrEmpty(baseUrl))
                throw new ArgumentException("Base url must not be null or empty");
            this.baseUrl = baseUrl;
            return this;
        }
        public HubUrlBuilder WithMajor(string major)
        {
            if (string.IsNullOrEmpty(major))
                throw new ArgumentException("Major must not be null or empty");
            // int.TryParse also rejects values beyond int.MaxValue, so a version part like
            // "4294967295" throws here.
            if (!int.TryParse(major, out _))
                throw new ArgumentException("Major must be a number");
            this.major = major;
            return this;
        }
        public HubUrlBuilder WithMinor(string minor)
        {
            if (string.IsNullOrEmpty(minor))
                throw new ArgumentException("Minor must not be null or empty");
            if (!int.TryParse(minor, out _))
                throw new ArgumentException("Minor must be a number");
            this.minor = minor;
            return this;
        }
        public HubUrlBuilder WithPatch(string patch)
        {
            if (string.IsNullOrEmpty(patch))
                throw new ArgumentException("Patch must not be null or empty");
            if (!int.TryParse(patch, out _))
                throw new ArgumentException("Patch must be a number");
            this.patch = patch;
            return this;
        }
        public HubUrlBuilder WithCulture(string culture)
        {
            if (string.IsNullOrEmpty(culture))
                throw new ArgumentException("Culture must not be null or empty");
            // Exactly two dash-separated parts must be two characters long. "en-US" passes, while
            // "en" and "de-DE-xx" fail. "zh-Hans-CN" passes because only its first and last parts
            // count.
            if (culture
                .Split('-')
                .Count(p => p.Length == 2) != 2)
            {
                throw new ArgumentException("Culture must be in the format of xx-XX");
            }
            this.culture = culture;
            return this;
        }
        public enum eUrlType
        {
            App = 0,
            Backend = 1,
            EDIT = 2
        }
        public string Build(eUrlType urlType)
        {
            if (string.IsNullOrEmpty(productKey) || string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(major) || string.IsNullOrEmpty(minor) || string.IsNullOrEmpty(patch) || string.IsNullOrEmpty(culture))
                throw new InvalidOperationException("All properties must be set before calling Build()");

            string resultBaseUrl = string.Empty;
            var urlParameters = new Dictionary<string, string>();
            int positionFragment = baseUrl.IndexOf('#');
            int positionQuery = baseUrl.IndexOf('?');
            int position = (positionQuery > -1) ? positionQuery : positionFragment;
            if (position > -1)
            {
                resultBaseUrl = baseUrl.Substring(0, position);
                string baseUrlFragment = baseUrl.Substring(position + 1);
                string[] baseUrlFragmentParts = baseUrlFragment.Split(new[] { '&', '#' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string baseUrlFragmentPart in baseUrlFragmentParts)
                {
                    string[] baseUrlFragmentPartParts = baseUrlFragmentPart.Split(new[] { '=' }, 2);
                    urlParameters[baseUrlFragmentPartParts[0]] = (baseUrlFragmentPartParts.Length > 1) ? baseUrlFragmentPartParts[1] : string.Empty;
                }
            }
            else
            {
                resultBaseUrl = baseUrl;
            }

            // Only the part before '?' or '#' is checked, and only the https scheme is accepted.
            if (!Uri.TryCreate(resultBaseUrl, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException("Base url must be a valid https url");
            urlParameters["productkey"] = productKey;
            urlParameters["major"] = major;
            urlParameters["minor"] = minor;
            urlParameters["patch"] = patch;
            urlParameters["culture"] = culture;
            // Only the first pair gets the '#' or '?' prefix, and the rest join with '&'. Values
            // are not URL-encoded here.
            return resultBaseUrl.TrimEnd('/') + "/" + string.Join("&", urlParameters.Select((kv, i) => (i == 0) ? ((urlType == eUrlType.App) ? "#" : "?") + kv.Key + "=" + kv.Value : kv.Key + "=" + kv.Value));
        }
    }
}
