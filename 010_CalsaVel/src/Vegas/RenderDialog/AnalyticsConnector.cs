/*
 * Subscribes Track.CloseDialog to the controller's Finished event, so each raise records one
 * dialog-close event.
 */
using CalsaVel.Vegas;

namespace CalsaVel.Vegas.RenderDialog
{
	public static class AnalyticsConnector
	{
		public static void Connect(RenderDialogController controller)
		{
			controller.Finished += CalsaVel.Vegas.RenderDialog.Analytics.Track.CloseDialog;
		}
	}
}
