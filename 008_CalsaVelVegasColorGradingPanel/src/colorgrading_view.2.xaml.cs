/*
 * A partial WPF view class that exposes its host Vegas object as a read-only property and keeps
 * two static observable lists of LUTs shared by all instances. It also declares two parameterless
 * delegate types for undo and redo notifications.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.TextFormatting;
using CalsaVel.Vegas;
using CalsaVel.Vegas.ColorGradingPanel.Controls;

namespace CalsaVel.Vegas.ColorGradingPanel
{
    /// <summary>
    /// Interaction logic for ColorGrading_View.xaml
    /// </summary>
    public partial class ColorGrading_View : UserControl
    {
        #region fields
        public Vegas Vegas { get; }

        /// <summary>
        /// Static, so every view instance and anything bound to it sees the same list, and
        /// additions raise collection-change notifications.
        /// </summary>
        public static ObservableCollection<LUT> cameraLuts = new ObservableCollection<LUT>();

        public static ObservableCollection<LUT> lookLuts = new ObservableCollection<LUT>();
        #endregion

        #region events
        public delegate void PerformUndoEventHandler();

        public delegate void PerformRedoEventHandler();
        #endregion
    }
}
