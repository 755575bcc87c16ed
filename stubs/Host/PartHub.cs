// Host stand-in (namespace CalsaVel.Vegas): the members the hub parts (015) call.
namespace CalsaVel.Vegas
{
    public partial class Vegas
    {
        /// <summary>The hub sign-in state the host shows.</summary>
        public bool VEGASHubIsLoggedIn { get; private set; }
        public void SetVEGASHubIsLoggedIn(bool loggedIn) { VEGASHubIsLoggedIn = loggedIn; LogEvent("VEGAS Hub signed in: " + loggedIn); }
    }
}
