/*
 * Runs transcript analysis from two buttons, either for every event in the shared script event
 * list or only for those whose track event is selected. Both paths snapshot the event IDs first,
 * then await PerformAnalyzeAsync for one event at a time. Any exception is logged rather than
 * escaping the async void click handlers.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public partial class ButtonList : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ButtonList()
        {
            DataContext = this;

            InitializeComponent();
        }

        private ScriptEventControl ScriptEventControl => ArrangersUserControl.ArrangersUserControlInstance.ScriptEventControl;

        private async void AnalyzeAll_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await PerformAnalyzeAllAsync();
            }
            catch (System.Exception ex)
            {
                TbeUndo.Log("ButtonList.AnalyzeAll_OnClick", ex);
            }
        }

        private async Task PerformAnalyzeAllAsync()
        {
            // IDs are copied first and each event is looked up again before its analysis, so the
            // loop never enumerates the list while an awaited analysis may change it, and an event
            // removed in the meantime is skipped.
            List<long> ids = new List<long>();
            foreach (var scriptEvent in ScriptEventControl.ScriptEventList)
            {
                ids.Add(scriptEvent.EventID);
            }

            foreach (var id in ids)
            {
                var scriptEvent = ScriptEventControl.ScriptEventList.FirstOrDefault(scriptEvent => scriptEvent != null && scriptEvent.EventID == id);
                if (scriptEvent != null)
                {
                    await ScriptEventControl.PerformAnalyzeAsync(scriptEvent);
                }
            }
        }

        private async void AnalyzeSelected_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await PerformAnalyzeSelectedAsync();
            }
            catch (System.Exception ex)
            {
                TbeUndo.Log("ButtonList.AnalyzeSelected_OnClick", ex);
            }
        }

        private async Task PerformAnalyzeSelectedAsync()
        {
            List<long> ids = ScriptEventControl.ScriptEventList.Select(item => item.EventID).ToList();

            foreach (var id in ids)
            {
                var scriptEvent = ScriptEventControl.ScriptEventList.FirstOrDefault(scriptEvent => scriptEvent != null && scriptEvent.EventID == id);
                // The track event is found by the ID in string form; events whose track event is
                // missing or not selected are skipped, e.g. with five listed events and two
                // selected, only two analyses run.
                var trackEvent = SpeechEvent.GetTrackEventByID(id.ToString());
                if (scriptEvent != null && trackEvent != null && Arrangers.IsTrackEventSelected(trackEvent))
                {
                    await ScriptEventControl.PerformAnalyzeAsync(scriptEvent);
                }
            }
        }
    }
}
