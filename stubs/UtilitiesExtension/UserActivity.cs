// Stand-in for the maker's global input hook UserActivity (CalsaVel.Vegas.Utilities.Extension.CSharp,
// not here). A system-wide hook is Windows-only; this one filters the input messages of this
// process's WinForms message loop and raises the same events from them.
using System;
using System.Windows.Forms;

namespace CalsaVel.Vegas.Utilities.Extension.CSharp
{
    public class UserActivity : IMessageFilter
    {
        const int WM_KEYDOWN = 0x100, WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202,
            WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205;
        readonly bool mouse, keyboard;
        bool running;

        public event MouseEventHandler OnMouseActivity;
        public event KeyEventHandler KeyDown;

        public UserActivity(bool installMouseHook, bool installKeyboardHook)
        {
            mouse = installMouseHook;
            // The picker listens for Escape even when it asks for the mouse only, so keys pass too.
            keyboard = installKeyboardHook || installMouseHook;
            Application.AddMessageFilter(this);
            running = true;
        }

        public void Stop()
        {
            if (!running) return;
            Application.RemoveMessageFilter(this);
            running = false;
        }

        public bool PreFilterMessage(ref Message m)
        {
            int msg = m.Msg;
            if (mouse && msg >= WM_MOUSEMOVE && msg <= WM_RBUTTONUP)
            {
                MouseButtons button = msg == WM_LBUTTONDOWN ? MouseButtons.Left : msg == WM_RBUTTONDOWN ? MouseButtons.Right : MouseButtons.None;
                var p = Cursor.Position;
                OnMouseActivity?.Invoke(this, new MouseEventArgs(button, button == MouseButtons.None ? 0 : 1, p.X, p.Y, 0));
            }
            else if (keyboard && msg == WM_KEYDOWN)
                KeyDown?.Invoke(this, new KeyEventArgs((Keys)(int)m.WParam | Control.ModifierKeys));
            return false;
        }
    }
}
