/*
 * Holds one shared static reference for each connector interface. Nothing here assigns them, so
 * each stays null until a caller sets it, and every reader sees whichever value was set last.
 */
using CalsaVel.Vegas.SolreLio.Connector;
using CalsaVel.Vegas.SolreLio.HubEventArgs;

namespace CalsaVel.Vegas.SolreLio
{
    public class HubIntegration
    {
        public static IAuthentication Authentication { get; set; }
        public static IContainer Container { get; set; }
        public static ISettings Settings { get; set; }
        public static IBaseEvents BaseEvents { get; set; }
        public static ICaptureConnector CaptureConnector { get; set; }
        public static IServicesConnector ServicesConnector { get; set; }
        public static IPreviewInfoConnector PreviewInfoConnector { get; set; }
    }
}
