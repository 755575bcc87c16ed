/*
 * Routes input-method composition from a host control to its focused widget. WndProc passes on
 * everything but the three composition messages. For those it finds the focused widget through the
 * control's Host property, reads the in-progress or finished string through imm32 and hands it to
 * the widget. A true return means the message was consumed. False leaves the message to the
 * control, which is also what happens when no widget has focus. The shared Instance holds no
 * state.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// Routes the input-method (IME) messages of a widget host control to its focused widget:
    /// composition start, change and end. Other messages are left to the control.
    /// </summary>
    public class ImeManager
    {
        /// <summary>
        /// Win32 IME message ids; WndProc returns false for every other message without touching
        /// it.
        /// </summary>
        private const int WM_IME_STARTCOMPOSITION = 0x010D;
        private const int WM_IME_ENDCOMPOSITION = 0x010E;
        private const int WM_IME_COMPOSITION = 0x010F;
        /// <summary>
        /// Bits in the composition message's lParam that say which string changed; the same value
        /// is passed to ImmGetCompositionStringW to pick that string.
        /// </summary>
        private const int GCS_COMPSTR = 0x0008;
        private const int GCS_RESULTSTR = 0x0800;
        private const int GCS_CURSORPOS = 0x0080;

        /// <summary>
        /// One shared instance serves every host control, since nothing per control is stored.
        /// </summary>
        private static readonly ImeManager instance = new ImeManager();

        public static ImeManager Instance
        {
            get { return instance; }
        }

        /// <summary>Returns true when the message was an IME message handled for the focused widget.</summary>
        public bool WndProc(Control control, ref Message m)
        {
            if (m.Msg != WM_IME_STARTCOMPOSITION && m.Msg != WM_IME_COMPOSITION && m.Msg != WM_IME_ENDCOMPOSITION)
            {
                return false;
            }
            // With no focused widget the message is not consumed, so the control's own handling
            // still runs.
            Widget focus = FocusWidget(control);
            if (focus == null)
            {
                return false;
            }
            switch (m.Msg)
            {
                case WM_IME_STARTCOMPOSITION:
                    focus.OnImeCompositionStart();
                    break;
                case WM_IME_COMPOSITION:
                    // A finished result takes priority over an in-progress string: with both
                    // 0x0800 and 0x0008 set, the widget gets only OnImeCompositionEnd.
                    int flags = m.LParam.ToInt32();
                    if ((flags & GCS_RESULTSTR) != 0)
                    {
                        focus.OnImeCompositionEnd(CompositionString(control, GCS_RESULTSTR));
                    }
                    else if ((flags & GCS_COMPSTR) != 0)
                    {
                        string text = CompositionString(control, GCS_COMPSTR);
                        // The widget gets a zero-filled byte array with one entry per character,
                        // plus the text length: "abc" gives a 3-byte array and 3.
                        focus.OnImeCompositionChange(text, new byte[text.Length], text.Length);
                    }
                    break;
                // The end message calls nothing on the widget but still returns true, so the
                // control does not process it as well.
                case WM_IME_ENDCOMPOSITION:
                    break;
            }
            return true;
        }

        /// <summary>
        /// Reflection lets any control type with a public Host property work; a missing property,
        /// or a value that is not a WidgetHost, gives null.
        /// </summary>
        private static Widget FocusWidget(Control control)
        {
            // The host control exposes its WidgetHost as "Host".
            var property = control.GetType().GetProperty("Host");
            WidgetHost host = property == null ? null : property.GetValue(control, null) as WidgetHost;
            return host == null ? null : host.Focus;
        }

        private static string CompositionString(Control control, int kind)
        {
            try
            {
                IntPtr context = ImmGetContext(control.Handle);
                try
                {
                    // The first call, with no buffer and length 0, returns the size in bytes. The
                    // second call fills a buffer of that size. The bytes are UTF-16, so 6 bytes
                    // decode to 3 characters.
                    int bytes = ImmGetCompositionStringW(context, kind, null, 0);
                    // A zero or negative size (no string, or an error) gives an empty string
                    // instead of an empty buffer read.
                    if (bytes <= 0) return String.Empty;
                    byte[] buffer = new byte[bytes];
                    ImmGetCompositionStringW(context, kind, buffer, bytes);
                    return System.Text.Encoding.Unicode.GetString(buffer);
                }
                finally
                {
                    // Released in finally so the context is returned even if reading or decoding
                    // throws.
                    ImmReleaseContext(control.Handle, context);
                }
            }
            catch (DllNotFoundException)
            {
                return String.Empty;
            }
            catch (EntryPointNotFoundException)
            {
                return String.Empty;
            }
        }

        [DllImport("imm32.dll")]
        private static extern IntPtr ImmGetContext(IntPtr hWnd);

        [DllImport("imm32.dll")]
        private static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);

        [DllImport("imm32.dll", CharSet = CharSet.Unicode)]
        private static extern int ImmGetCompositionStringW(IntPtr hIMC, int dwIndex, byte[] lpBuf, int dwBufLen);
    }
}
