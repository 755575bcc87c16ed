/*
 * Sends render dialog usage events to the tracker given to Initialize; the default tracker
 * forwards each one to Vegas.COM.VATrack. Track.CloseDialog goes through TrackEvent, which fixes
 * the category to 'RenderDialog' and takes the caller's member name as the action.
 */
using CalsaVel.Vegas;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace CalsaVel.Vegas.RenderDialog
{
	public static class Analytics
	{
		/// <summary>
		/// Default tracker instance used by built-in analytics connector.
		/// </summary>
		public static ITracker CreateDefaultTracker()
		{
			return new GoogleAnalyticsTracker();
		}

		/// <summary>
		/// Initializes the analytics subsystem with a tracker implementation.
		/// </summary>
		/// <param name="tracker">Tracker used by analytics events.</param>
		public static void Initialize(ITracker tracker)
		{
			_tracker = tracker;
		}

		/// <summary>
		/// Through CallerMemberName, a call from Track.CloseDialog reports action 'CloseDialog';
		/// Initialize must have set _tracker first.
		/// </summary>
		private static void TrackEvent(string value, [CallerMemberName] string action = "")
		{
			_tracker.Track(trackingCategory, action, value);
		}

		/// <summary>
		/// Minimal tracking abstraction used across render dialog controllers.
		/// </summary>
		public interface ITracker
		{
			void Track(string category, string action, string value);
		}

		private class GoogleAnalyticsTracker : ITracker
		{
			public void Track(string category, string action, string value)
			{
				// The fourth argument is always passed empty.
				Vegas.COM.VATrack(category, action, value, "");
			}
		}

		public static class Track
		{
			public static void CloseDialog()
			{
				TrackEvent("");
			}
		}

		private static CultureInfo culture = new CultureInfo("en-US");
		private const string trackingCategory = "RenderDialog";
		private static ITracker _tracker = null;
	}
}
