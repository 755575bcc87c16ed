using System.Collections.Generic;

namespace CalsaVel.Vegas.Bratara.Request
{
    public class AudioDownload
    {
        public long ItemId { get; set; }
    }

    public class AudioDownloadResponse : Dictionary<string, string>
    {
        public static AudioDownloadResponse FromJson(string json) => SerializeAsJson.Parse<AudioDownloadResponse>(json);

        public AudioDownloadResponse() : base() { }

        public AudioDownloadResponse(IDictionary<string, string> dictionary) : base(dictionary) { }
    }

    // Response is a string url.
    // A dictionary of download responses.
    // eg.
    /**
    {
        "WAV": "<download url>"
    }
    */
    public class AudioDownloadEntry
    {
        /***
         * Possible values
         * AAC
         * WAV
        */
        public string Format { get; set; }

        /** 
         Indicates where to download audio file from.
        */
        public string Url { get; set; }
    }
}
