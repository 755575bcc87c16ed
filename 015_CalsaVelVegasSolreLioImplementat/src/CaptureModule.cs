/*
 * Stores the Vegas object, builds a VEGASCaptureImport for it and forwards each capture-finished
 * message raised by HubIntegration.CaptureConnector to that importer.
 */
using CalsaVel.Vegas.SolreLio.Connector;
using CalsaVel.Vegas.VegasUtilities;

namespace CalsaVel.Vegas.SolreLio.Implementation
{
    public class CaptureModule
    {
        private Vegas _vegas;
        private VEGASCaptureImport _VEGASCaptureImport;

        public void Initialize(Vegas vegas)
        {
            _vegas = vegas;
            _VEGASCaptureImport = new VEGASCaptureImport(_vegas);

            RegisterEventHandler();
        }

        /// <summary>
        /// HubIntegration.CaptureConnector must be set before this runs, and each call adds another
        /// subscription.
        /// </summary>
        private void RegisterEventHandler()
        {
            HubIntegration.CaptureConnector.CaptureFinishedEventInvoked += (s, e) => _VEGASCaptureImport.HandleCaptureFinishedEvent(e.Message);
        }
    }
}
