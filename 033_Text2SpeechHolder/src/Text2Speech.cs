/*
 * The text-to-speech pane the holder view hosts, in its plainest
 * working form: the hub's text-to-speech page (HubLoginState.GetTtsUrlString) in a WebView2.
 * The holder refreshes it when the hub login changes and hides it while the hub pane is open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using CalsaVel.Vegas.Browser;
using CalsaVel.Vegas.ObroRel;

namespace CalsaVel.Vegas.Text2Speech
{
    public class Text2Speech : UserControl
    {
        private readonly Vegas _vegas;
        private readonly bool _isLoadingDockview;
        private readonly WebView2 _browser = new WebView2();
        private bool _started;

        public Text2Speech(Vegas vegas, bool isLoadingDockview)
        {
            _vegas = vegas;
            _isLoadingDockview = isLoadingDockview;
            Content = _browser;
            Loaded += (s, e) => RefreshBrowser(true);
        }

        /// <summary>
        /// While the host restores its dock layout nobody is asked to install the runtime; the page
        /// then waits for the next refresh.
        /// </summary>
        private async void StartBrowser()
        {
            WebView2Runtime runtime = new WebView2Runtime(_vegas, Vegas.LRZ("Text2Speech.Text2SpeechTitle"));
            bool available = _isLoadingDockview ? runtime.IsWebView2RuntimeAvailable(this) : runtime.EnsureWebView2RuntimeAvailable(this);
            if (!available)
                return;
            _started = true;
            try
            {
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, await runtime.GetCacheFolder());
                await _browser.EnsureCoreWebView2Async(environment);
                Navigate();
            }
            catch (Exception e)
            {
                _vegas.LogEvent("Text2Speech browser start failed: " + e.Message);
            }
        }

        private void Navigate()
        {
            string url = HubLoginState.Instance.GetTtsUrlString();
            if (!string.IsNullOrEmpty(url))
                _browser.Source = new Uri(url);
        }

        /// <summary>Loads the page again (after a login or a logout the page shows the new state).</summary>
        public void RefreshBrowser(bool isLoginAction)
        {
            if (!_started)
                StartBrowser();
            else if (_browser.CoreWebView2 != null)
                Navigate();
        }

        public void SetBrowserVisible(bool visible)
        {
            _browser.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Close()
        {
            _browser.Dispose();
        }
    }
}
