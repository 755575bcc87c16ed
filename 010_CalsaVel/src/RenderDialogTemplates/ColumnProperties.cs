/*
 * Holds one list column's saved index, visibility and width as XML attributes, with change
 * notifications for each. ResultingWidth folds visibility and width into one value and is
 * re-announced whenever either changes.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenderDialogTemplates {
	[Serializable]
	public class ColumnProperties : INotifyPropertyChanged {

		private int _index = -1;
		[XmlAttribute]
		public int Index {
			get {
				return _index;
			}
			set {
				if (_index != value) {
					_index = value;
					NotifyPropertyChanged();
				}
			}
		}

		private bool _visible = true;
		[XmlAttribute]
		public bool Visible {
			get {
				return _visible;
			}
			set {
				if (_visible != value) {
					_visible = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Because NaN never equals itself, setting NaN always passes the inequality check and
		/// raises a notification even when the width is already NaN.
		/// </summary>
		private double _width = double.NaN;
		[XmlAttribute]
		public double Width {
			get {
				return _width;
			}
			set {
				if (_width != value) {
					_width = value;
					NotifyPropertyChanged();
				}
			}
		}

		[XmlIgnore]
		public double ResultingWidth {
			// A hidden column gives 0 and a zero width gives NaN; a visible column with Width 120
			// gives 120.
			get {
				if (!Visible)
					return 0;
				return Width == 0 ? double.NaN : Width;
			}
			set {
				// Setting 0 hides the column and resets Width to NaN; any other value shows it
				// with that width.
				Visible = value != 0;
				Width = value != 0 ? value : double.NaN;
			}
		}

		public ColumnProperties() {
			// When 'Visible' or 'Width' property changes, raise a notify on 'ResultingWidth' because the value resulting from this property
			// will change as well, without the 'ResultingWidth' property notifying about the change.
			PropertyChanged += (sender, args) => {
				// The ResultingWidth notification also passes through this handler, but its name
				// matches neither check, so it does not loop.
				if (args.PropertyName == nameof(Visible) || args.PropertyName == nameof(Width)) {
					NotifyPropertyChanged(nameof(ResultingWidth));
				}
			};
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged([CallerMemberName] string name = null) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
