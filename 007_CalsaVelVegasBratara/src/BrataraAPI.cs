using System;
using System.Net;
using System.Threading.Tasks;
using RestSharp;
using RestSharp.Serializers;
using CalsaVel.Vegas.Bratara.Request;

namespace CalsaVel.Vegas.Bratara
{
    public class BrataraAPI
    {
        /// <summary>
        /// Default constructor. If config file is found - a config authenticator will be used - otherwise we fallback
        /// on the Borist default authenticator routine.
        /// 
        /// The authenticator can be overrided in the constructor for testing purposes.
        ///
        /// The restAPI client can be overrided in the contructor for testing purposes.
        /// </summary>
        public BrataraAPI(
            IRestAPI restAPI = null, 
            IAuthenticator authenticator = null)
        {
            _restAPI = restAPI ?? new RestAPI(Environment.GetEnvironmentVariable("BRATARA_API_URL") ?? _baseUrl);

            if (authenticator == null)
            {
                // Check if config exists. (this config should never be distributed within the plugin - this is for dev).
                if (ConfigAuthenticator.DoesConfigExist())
                {
                    authenticator = new ConfigAuthenticator();
                }
                else
                {
                    // Otherwise fallback on default.
                    authenticator = new RalraniaAuthenticator();
                }
            }

            _authenticator = authenticator;
        }

        // Unauthorized error returned from Bratara if not API KEYS are not valid.
        static readonly string _unauthorizedError = "{\"errors\": \"Unauthorized\"}";
        static readonly string _baseUrl = "https://api.bratara.com";

        IAuthenticator _authenticator;
        IRestAPI _restAPI;

        async Task<RestResponse> ExecuteGetRequest(
            string resourcePath)
        {
            var authentication = await _authenticator.RequestAuthentication(resourcePath);
            if (authentication == null)
            {
                return new RestResponse
                {
                    StatusCode = HttpStatusCode.Unauthorized,
                    Content = _unauthorizedError
                };
            }

            var query = new QueryBuilder();
            query.Append(authentication);

            var request = new Bratara.RestRequest
            {
                HttpMethod = Bratara.RestRequest.Method.Get,
                Resource = resourcePath,
                Query = query.ToString()
            };

            var response = await _restAPI.Request(request);

            return response;
        }

        async Task<RestResponse> ExecuteGetRequest<T>(
            string resourcePath,
            T storyblockRequest)
        {
            var authentication = await _authenticator.RequestAuthentication(resourcePath);
            if (authentication == null)
            {
                return new RestResponse
                {
                    StatusCode = HttpStatusCode.Unauthorized,
                    Content = _unauthorizedError
                };
            }

            var query = new QueryBuilder();
            query.Append(authentication);
            query.Append(storyblockRequest);

            var request = new Bratara.RestRequest
            {
                HttpMethod = Bratara.RestRequest.Method.Get,
                Resource = resourcePath,
                Query = query.ToString()
            };

            var response = await _restAPI.Request(request);

            return response;
        }

        async Task<RestResponse> ExecutePostRequest<T, BodyType>(
            string resourcePath,
            T storyblockRequest,
            BodyType detailsItemList)
        {
            var authentication = await _authenticator.RequestAuthentication(resourcePath);
            if (authentication == null)
            {
                return new RestResponse
                {
                    StatusCode = HttpStatusCode.Unauthorized,
                    Content = _unauthorizedError
                };
            }

            var query = new QueryBuilder();
            query.Append(authentication);
            query.Append(storyblockRequest);

            var request = new Bratara.RestRequest
            {
                HttpMethod = Bratara.RestRequest.Method.Post,
                Resource = resourcePath,
                Query = query.ToString(),
                JsonBody = detailsItemList
            };

            var response = await _restAPI.Request(request);

            return response;
        }

        /// <summary>
        /// Search for video stock items.
        /// </summary>
        public ResponseHandler<VideoSearchResponse> ExecuteRequest(VideoSearch videoSearch)
        {
            return new ResponseHandler<VideoSearchResponse>(ExecuteGetRequest("/api/v2/videos/search", videoSearch));
        }
        
        /// <summary>
        /// Search for audio stock items.
        /// </summary>
        public ResponseHandler<AudioSearchResponse> ExecuteRequest(AudioSearch audioSearch)
        {
            return new ResponseHandler<AudioSearchResponse>(ExecuteGetRequest("/api/v2/audio/search", audioSearch));
        }

        /// <summary>
        /// Request video stock item download links.
        /// </summary>
        /// <param name="videoDownload"></param>
        public ResponseHandler<VideoDownloadResponse> ExecuteRequest(VideoDownload videoDownload)
        {
            return new ResponseHandler<VideoDownloadResponse>(ExecuteGetRequest(
                // https://api.bratara.com/api/v2/videos/stock-item/download/{STOCK_ITEM_ID}?user_id=[INSERT USER ID]&project_id=[INSERT PROJECT ID]&HMAC=[USE HMAC]&EXPIRES=[USE UNIX TIMESTAMP]&APIKEY=[INSERT API KEY]
                resourcePath: $"/api/v2/videos/stock-item/download/{videoDownload.ItemId}"));
        }
        

        /// <summary>
        /// Request audio stock item download links.
        /// </summary>
        /// <param name="audioDownload"></param>
        public ResponseHandler<AudioDownloadResponse> ExecuteRequest(AudioDownload audioDownload)
        {
            return new ResponseHandler<AudioDownloadResponse>(ExecuteGetRequest(
                // https://api.bratara.com/api/v2/audio/stock-item/download/{STOCK_ITEM_ID}?user_id=[INSERT USER ID]&project_id=[INSERT PROJECT ID]&HMAC=[USE HMAC]&EXPIRES=[USE UNIX TIMESTAMP]&APIKEY=[INSERT API KEY]
                resourcePath: $"/api/v2/audio/stock-item/download/{audioDownload.ItemId}"));
        }

        /// <summary>
        /// Request video stock item briefs for all items ina given list.
        /// </summary>
        public ResponseHandler<VideoDetailsResponse> ExecuteRequest(VideoDetails videoDetails, DetailsItemList detailsItemList)
        {
            return new ResponseHandler<VideoDetailsResponse>(ExecutePostRequest(
                // https://api.bratara.com/api/v2/videos/stock-item/details?user_id=[INSERT USER ID]&project_id=[INSERT PROJECT ID]&HMAC=[USE HMAC]&EXPIRES=[USE UNIX TIMESTAMP]&APIKEY=[INSERT API KEY]
                resourcePath: "/api/v2/videos/stock-item/details",
                videoDetails,
                detailsItemList));
        }

        /// <summary>
        /// Request audio stock item briefs for all items ina given list.
        /// </summary>
        public ResponseHandler<AudioDetailsResponse> ExecuteRequest(AudioDetails audioDetails, DetailsItemList detailsItemList)
        {
            return new ResponseHandler<AudioDetailsResponse>(ExecutePostRequest(
                // https://api.bratara.com/api/v2/audio/stock-item/details?user_id=[INSERT USER ID]&project_id=[INSERT PROJECT ID]&HMAC=[USE HMAC]&EXPIRES=[USE UNIX TIMESTAMP]&APIKEY=[INSERT API KEY]
                resourcePath: "/api/v2/audio/stock-item/details",
                audioDetails,
                detailsItemList));
        }

        /// <summary>
        /// Request list of available video categories.
        /// </summary>
        /// <param name="videoCategories"></param>
        public ResponseHandler<VideoCategoriesResponse> ExecuteRequest(VideoCategories videoCategories)
        {
            return new ResponseHandler<VideoCategoriesResponse>(ExecuteGetRequest(
                // https://api.bratara.com/api/v2/videos/stock-item/categories?user_id=[INSERT USER ID]&project_id=[INSERT PROJECT ID]&HMAC=[USE HMAC]&EXPIRES=[USE UNIX TIMESTAMP]&APIKEY=[INSERT API KEY]
                resourcePath: "/api/v2/videos/stock-item/categories"));
        }
        
        /// <summary>
        /// Request list of available audio categories.
        /// </summary>
        /// <param name="audioCategories"></param>
        public ResponseHandler<AudioCategoriesResponse> ExecuteRequest(AudioCategories audioCategories)
        {
            return new ResponseHandler<AudioCategoriesResponse>(ExecuteGetRequest(
                // https://api.bratara.com/api/v2/audio/stock-item/categories?user_id=[INSERT USER ID]&project_id=[INSERT PROJECT ID]&HMAC=[USE HMAC]&EXPIRES=[USE UNIX TIMESTAMP]&APIKEY=[INSERT API KEY]
                resourcePath: "/api/v2/audio/stock-item/categories"));
        }
    }
}
