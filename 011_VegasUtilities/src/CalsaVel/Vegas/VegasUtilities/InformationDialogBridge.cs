using System.Runtime.CompilerServices;

namespace CalsaVel.Vegas.VegasUtilities
{
    /// <summary>
    /// The message boxes the plain commands show through the WPF InformationDialog. Kept out of
    /// the commands' own methods (and never inlined into them), so a command still runs where the
    /// WPF assemblies cannot load; there the box's text goes to the host's event log instead.
    /// </summary>
    public static class InformationDialogBridge
    {
        public static void ShowDialogOk(string title, string description)
        {
            try
            {
                ShowWpfDialogOk(title, description);
            }
            catch (System.IO.FileNotFoundException)
            {
                Vegas.COM.LogEvent(title + ": " + description);
            }
            catch (System.TypeLoadException)
            {
                Vegas.COM.LogEvent(title + ": " + description);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowWpfDialogOk(string title, string description)
        {
            InformationDialog.ShowDialogOk(title, description);
        }
    }
}
