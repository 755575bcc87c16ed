/*
 * Maps a requested result type to the FromJson method that parses it. Generic callers such as
 * ResponseHandler use this to turn response text into a typed object. Only types registered in the
 * table can be parsed.
 */
using System;
using System.Collections.Generic;
using CalsaVel.Vegas.Bratara.Request;
using RestSharp.Deserializers;

namespace CalsaVel.Vegas.Bratara
{
    public class JsonParser
    {
        /// <summary>
        /// Parses a json string as the specified type.
        /// </summary>
        /// <param name="json">Json string to parse</param>
        /// <typeparam name="C">The type to parse the json string into.</typeparam>
        public static C CreateFrom<C>(string json)
        {
            // The lookup uses the exact type, so a subclass or base class of a registered type
            // does not match.
            if (_typeParsers.TryGetValue(typeof(C), out var parser))
            {
                return (C) parser(json);
            }

            // Unregistered types throw instead of returning default. ResponseHandler catches this
            // and reports a deserialization error through OnError.
            throw new NotSupportedException("Type " + typeof(C).FullName + " is not supported for JSON parsing.");
        }

        /// <summary>
        /// Each response type that a ResponseHandler is built for needs an entry here. Without one,
        /// its success path always ends in OnError.
        /// </summary>
        static Dictionary<Type, Func<string, object>> _typeParsers = new Dictionary<Type, Func<string, object>>
        {
            // Authentication
            { typeof(Authentication), (json) => Authentication.FromJson(json) },

            // Responses
            { typeof(VideoSearchResponse), (json) => VideoSearchResponse.FromJson(json) },
            { typeof(AudioSearchResponse), (json) => AudioSearchResponse.FromJson(json) },
            { typeof(VideoDownloadResponse), (json) => VideoDownloadResponse.FromJson(json) },
            { typeof(AudioDownloadResponse), (json) => AudioDownloadResponse.FromJson(json) },
            { typeof(VideoDetailsResponse), (json) => VideoDetailsResponse.FromJson(json) },
            { typeof(AudioDetailsResponse), (json) => AudioDetailsResponse.FromJson(json) },

            { typeof(VideoCategoriesResponse), (json) => VideoCategoriesResponse.FromJson(json) },
            { typeof(AudioCategoriesResponse), (json) => AudioCategoriesResponse.FromJson(json) },
            
            // For error parsing
            { typeof(ErrorResponse), (json) => ErrorResponse.FromJson(json) }
        };
    }
}
