using System.Runtime.CompilerServices;

namespace CalsaVel.Vegas.VegasUtilities
{
    /// <summary>
    /// The message boxes the plain commands show through the WPF InformationDialog. Kept out of
    /// the commands' own methods (and never inlined into them), so a command still runs where the
    /// WPF assemblies cannot load, up to the point where it really shows a box.
    /// </summary>
    public static class InformationDialogBridge
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowDialogOk(string title, string description)
        {
            InformationDialog.ShowDialogOk(title, description);
        }
    }
}
