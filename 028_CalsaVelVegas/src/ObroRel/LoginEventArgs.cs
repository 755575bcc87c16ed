/*
 * Event data with logged-in and cancelled flags, both false by default.
 */
using System;


namespace CalsaVel.Vegas.ObroRel
{
    public class LoginEventArgs : EventArgs
    {
        public bool bLoggedIn = false;
        public bool bCancelled = false;

    }
}
