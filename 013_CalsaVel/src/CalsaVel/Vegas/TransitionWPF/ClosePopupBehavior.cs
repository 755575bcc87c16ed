/*
 * Closes a popup when the user presses a mouse button anywhere in a chosen container outside the
 * popup. Setting PopupContainer on a Popup hooks the popup's Opened and Closed events. On opening,
 * the container's PreviewMouseDown is watched, and the container holds a private attached link
 * back to the popup so the handler can find it. Closing, whether by that click or otherwise,
 * removes the handler and the link.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CalsaVel.Vegas.TransitionWPF
{
    public static class ClosePopupBehavior
    {
        public static readonly DependencyProperty PopupContainerProperty = DependencyProperty.RegisterAttached("PopupContainer", typeof(ContentControl), typeof(ClosePopupBehavior), new PropertyMetadata(null, OnPopupContainerChanged));
        private static readonly DependencyProperty AssociatedPopupProperty = DependencyProperty.RegisterAttached("AssociatedPopup", typeof(Popup), typeof(ClosePopupBehavior));

        public static ContentControl GetPopupContainer(DependencyObject obj)
        {
            return (ContentControl)obj.GetValue(PopupContainerProperty);
        }

        public static void SetPopupContainer(DependencyObject obj, ContentControl value)
        {
            obj.SetValue(PopupContainerProperty, value);
        }

        static void OnPopupContainerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Popup popup)
            {
                // Detaching first keeps a second assignment from adding the handlers twice; a null
                // or non-ContentControl value leaves them detached.
                popup.Opened -= Popup_Opened;
                popup.Closed -= Popup_Closed;

                if (e.NewValue is ContentControl container)
                {
                    SetAssociatedPopup(container, popup);
                    popup.Opened += Popup_Opened;
                    popup.Closed += Popup_Closed;
                }
            }
        }

        static void Popup_Opened(object sender, EventArgs e)
        {
            Popup popup = (Popup)sender;
            var container = GetPopupContainer(popup);
            if (container == null)
                return;

            // Set again here because Popup_Closed clears the link, and a reopened popup would
            // otherwise have none.
            SetAssociatedPopup(container, popup);
            container.PreviewMouseDown += Container_PreviewMouseDown;
        }

        static void Popup_Closed(object sender, EventArgs e)
        {
            Popup popup = (Popup)sender;
            var container = GetPopupContainer(popup);

            if (container != null)
            {
                container.PreviewMouseDown -= Container_PreviewMouseDown;
                ClearAssociatedPopup(container);
            }
        }

        /// <summary>
        /// The tunnelling preview event reaches the container before its children handle the click.
        /// A press over the popup keeps it open; otherwise, setting IsOpen to false raises Closed,
        /// which also clears the link.
        /// </summary>
        static void Container_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement container = (FrameworkElement)sender;
            Popup popup = GetAssociatedPopup(container);
            if (popup != null && !popup.IsMouseOver)
            {
                popup.IsOpen = false;
                container.PreviewMouseDown -= Container_PreviewMouseDown;
            }
        }

        static void SetAssociatedPopup(DependencyObject obj, Popup value)
        {
            obj.SetValue(AssociatedPopupProperty, value);
        }

        static Popup GetAssociatedPopup(DependencyObject obj)
        {
            return (Popup)obj.GetValue(AssociatedPopupProperty);
        }

        static void ClearAssociatedPopup(DependencyObject obj)
        {
            obj.ClearValue(AssociatedPopupProperty);
        }
    }
}
