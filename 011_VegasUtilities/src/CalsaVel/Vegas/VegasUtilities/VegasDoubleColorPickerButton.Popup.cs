using System;
using System.Windows;

namespace CalsaVel.Vegas.VegasUtilities
{
	public partial class VegasDoubleColorPickerButton
	{
		/// <summary>
		/// Opens the picker for one channel: a visible popup of that channel is raised, a hidden one
		/// is torn down and rebuilt; a failure to open shows its message.
		/// </summary>
		private void OpenPicker(bool isForeground)
		{
			try
			{
				System.Windows.Forms.Form active = isForeground ? _activeForegroundPopup : _activeBackgroundPopup;
				if (active != null && !active.IsDisposed)
				{
					if (active.Visible)
					{
						active.Activate();
						active.BringToFront();
						return;
					}

					DisposePopup(isForeground);
				}

				ShowVegasColorPicker(isForeground);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Color Picker", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}

		/// <summary>
		/// Unhooks and disposes the popup of one channel; safe to call any number of times.
		/// </summary>
		private void DisposePopup(bool isForeground)
		{
			System.Windows.Forms.Form popup = isForeground ? _activeForegroundPopup : _activeBackgroundPopup;
			System.Reflection.EventInfo valueChanged = isForeground ? _activeForegroundValueChangedEvent : _activeBackgroundValueChangedEvent;
			Delegate handler = isForeground ? _activeForegroundValueChangedHandler : _activeBackgroundValueChangedHandler;

			if (isForeground)
			{
				_activeForegroundPopup = null;
				_activeForegroundValueChangedEvent = null;
				_activeForegroundValueChangedHandler = null;
			}
			else
			{
				_activeBackgroundPopup = null;
				_activeBackgroundValueChangedEvent = null;
				_activeBackgroundValueChangedHandler = null;
			}

			if (popup != null)
			{
				if (valueChanged != null && handler != null)
				{
					valueChanged.RemoveEventHandler(popup, handler);
				}

				if (!popup.IsDisposed)
				{
					popup.Dispose();
				}
			}
		}
	}
}
