using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace CalsaVel.Vegas.Browser
{
    /// <summary>
    /// Checks for the WebView2 runtime the browser windows need and gives them their cache folder.
    /// </summary>
    public class WebView2Runtime
    {
        private readonly Vegas _vegas;
        private readonly string _title;

        public WebView2Runtime(Vegas vegas, string title)
        {
            _vegas = vegas;
            _title = title;
        }

        /// <summary>
        /// True when a WebView2 runtime is installed.
        /// </summary>
        public bool IsWebView2RuntimeAvailable(Window owner)
        {
            try
            {
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when a WebView2 runtime is installed; else tells the user and returns false.
        /// </summary>
        public bool EnsureWebView2RuntimeAvailable(Window owner)
        {
            if (IsWebView2RuntimeAvailable(owner))
                return true;
            _vegas.LogEvent("WebView2 runtime not found");
            MessageBox.Show(owner, Vegas.LRZ("VEGASHub.ErrWebView2Init"), _title);
            return false;
        }

        /// <summary>
        /// The browser's user-data folder under the host's local application data (created when missing).
        /// </summary>
        public Task<string> GetCacheFolder()
        {
            return Task.Run(() =>
            {
                string folder = Path.Combine(_vegas.GetApplicationDataPath(Environment.SpecialFolder.LocalApplicationData), "WebView2");
                Directory.CreateDirectory(folder);
                return folder;
            });
        }
    }
}
