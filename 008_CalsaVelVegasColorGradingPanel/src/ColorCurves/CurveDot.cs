/*
 * A curve control point holding Left, Top, the BezHOut/BezVOut and BezHIn/BezVIn values, and
 * selection and lock flags. Each value is a plain field behind a property.
 */
using System.ComponentModel;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves
{
    public class CurveDot
    {
        private double _left;
        private double _top;
        private double _bezHOut;
        private double _bezVOut;
        private double _bezHIn;
        private double _bezVIn;
        private bool _isSelected;
        private bool _isLocked;

        public double Left { get { return _left; } set { _left = value; } }
        public double Top { get { return _top; } set { _top = value; } }
        public double BezHOut { get { return _bezHOut; } set { _bezHOut = value; } }
        public double BezVOut { get { return _bezVOut; } set { _bezVOut = value; } }
        public double BezHIn { get { return _bezHIn; } set { _bezHIn = value; } }
        public double BezVIn { get { return _bezVIn; } set { _bezVIn = value; } }

        public bool IsSelected { get { return _isSelected; } set { _isSelected = value; } }
        public bool IsLocked { get { return _isLocked; } set { _isLocked = value; } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The ?. operator means that raising the event with no subscribers does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        public CurveDot() { }
        /// <summary>
        /// Copies all eight fields. They are doubles and bools, so the new dot shares no state with
        /// x and can be edited without changing the source dot.
        /// </summary>
        public CurveDot(CurveDot x)
        {
            Left = x.Left;
            Top = x.Top;
            BezHOut = x.BezHOut;
            BezVOut = x.BezVOut;
            BezHIn = x.BezHIn;
            BezVIn = x.BezVIn;
            IsSelected = x.IsSelected;
            IsLocked = x.IsLocked;
        }
    }
}
