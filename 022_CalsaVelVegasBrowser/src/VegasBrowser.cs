/*
 * Declares two event-handler delegate types in the browser namespace: one passes a
 * HubDownloadEventArgs argument and one passes plain EventArgs.
 */
using System;

using CalsaVel.Vegas.Utilities;
using System.Windows;

using CalsaVel.Vegas;
using System.Windows.Media;
using System.Security.Policy;
using System.Timers;
using System.CodeDom;
using Microsoft.WindowsAPICodePack.Taskbar;
using Microsoft.Web.WebView2.Core;
using System.Net.NetworkInformation;

using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using CalsaVel.RaldaVo;
using CalsaVel.RaldaVo.Skins;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Interop;
using System.Collections.Concurrent;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace CalsaVel.Vegas.Browser
{
    /// <summary>
    /// Subscribers get the raising object as sender, plus a HubDownloadEventArgs instance for event
    /// data.
    /// </summary>
    public delegate void HubDownloadEventHandler(Object sender, HubDownloadEventArgs e);
    /// <summary>
    /// Because the second parameter is plain EventArgs, handlers get no event data beyond the
    /// sender.
    /// </summary>
    public delegate void VEGASLoginHandler(Object sender, EventArgs args);

}
