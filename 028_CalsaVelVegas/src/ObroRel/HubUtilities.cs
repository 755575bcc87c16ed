/*
 * Looks up target URLs from the hub URL provider, which replies with a JSON object whose "link"
 * entry is the address. The text-to-speech lookup blocks its caller until the reply arrives. The
 * online help lookup is async and hands the link to the host on the UI thread. Both build their
 * provider query through HubLoginState.Instance.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace CalsaVel.Vegas.ObroRel
{
    public static class HubUtilities
    {
        /// <summary>
        /// Created on first use and then shared by every lookup.
        /// </summary>
        static HttpClient refHttpClient;
        /// <summary>
        /// Returns the "link" value. It returns null when the reply lacks that key, since
        /// TryGetValue clears its out argument. It returns an empty string when the request or the
        /// parse fails, including replies that are not a flat string-to-string object.
        /// </summary>
        static async Task<string> GetUrlFromUrlProviderAsync(string urlProviderString)
        {
            if (refHttpClient == null)
            {
                refHttpClient = new HttpClient();
            }
            string url = string.Empty;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                string str = await refHttpClient.GetStringAsync(urlProviderString);
                var resultJObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(str);
                resultJObject.TryGetValue("link", out url);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetUrlFromUrlProviderAsync failed for " + urlProviderString + ": " + ex);
            }
            return url;
        }

        public static string GetText2SpeechUrlFromUrlProvider()
        {
            var queryURL = HubLoginState.Instance.GetText2SpeechQueryUrlProviderString();
            // Task.Run keeps the async lookup off the caller's context, and .Result blocks until
            // it finishes.
            var task = Task.Run(() => GetUrlFromUrlProviderAsync(queryURL));
            return task.Result;
        }

        public static async Task GetOnlineHelpUrlFromUrlProvider()
        {
            var queryUrl = HubLoginState.Instance.GetOnlineHelpUrlProviderString();
            var concreteHelpURL = await GetUrlFromUrlProviderAsync(queryUrl);
            await RunOnUiThread(() =>
            {
                var _vegas = DomainManager.VegasDomainManager.GetVegas();
                // The host receives whatever the lookup produced, including null or an empty
                // string.
                _vegas.SetOnlineHelpURL(concreteHelpURL);
            });
        }

        // On the host's WPF dispatcher; where WPF is not there (the stand-in host under Mono), on this thread.
        static async Task RunOnUiThread(Action action)
        {
            try { await InvokeOnApplicationDispatcher(action); }
            catch (System.IO.FileNotFoundException) { action(); }
        }

        /// <summary>
        /// The returned task completes once the dispatcher has run the action.
        /// </summary>
        static Task InvokeOnApplicationDispatcher(Action action) => Application.Current.Dispatcher.InvokeAsync(action).Task;
    }
}
