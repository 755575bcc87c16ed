using log4net;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using static CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.SpeechEvent;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public class WordPauseDataTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var eventWordItem = item as EventWordItem;
            if (eventWordItem != null && eventWordItem.Word.IsPause)
            {
                return (container as FrameworkElement)?.FindResource("PauseItem") as DataTemplate;
            }
            return (container as FrameworkElement)?.FindResource("WordItem") as DataTemplate;
        }
    }

    public partial class SpeechEventControl : UserControl, IDisposable
    {

        internal Vegas vegas;
        public EventWordItem CurrentWord { get; set; }
        public void Dispose()
        {

        }

        public bool IsBusy { get; set; } = false;

        public ObservableCollection<SpeechEventItem> SpeechEventList { get; set; } = new ObservableCollection<SpeechEventItem>();
        private string _lastCursorEventId;

        public SpeechEventControl()
        {
            DataContext = this;
            InitializeComponent();
            
            vegas = DomainManager.VegasDomainManager.GetVegas();
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(SpeechEvent_IsVisibleChanged);
            SpeechEventPanel.ItemsSource = SpeechEventList;
        }

        private void SpeechEvent_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                ArrangersUserControl.ArrangersUserControlInstance?.UpdateFullUserControls();
            }
        }

        public void AddSpeechEvent(string fileName, string eventID, int trackNr, SolidColorBrush trackColor, Core.TimeCode inPoint, Core.TimeCode outPoint, Core.TimeCode offset, ObservableCollection<WordItem> wordList)
        {
            SpeechEventItem speechEventItem = new SpeechEventItem
            {
                FileName = fileName,
                EventID = eventID,
                TrackNr = trackNr,
                TrackColor = trackColor,
                InPoint = inPoint,
                OutPoint = outPoint,
                Offset = offset,
                EventWordList = new ObservableCollection<EventWordItem>(),
                ShowNames = ArrangersUserControl.ArrangersUserControlInstance.ShowNames.IsChecked,
                ShowTimecodes = ArrangersUserControl.ArrangersUserControlInstance.ShowTimecodes.IsChecked
            };

            SpeechEventList.Add(speechEventItem);

            if (wordList != null)
            {
                FillEventWordList(speechEventItem, wordList);
            }
        }

        private void FillEventWordList(SpeechEventItem speechEventItem, ObservableCollection<WordItem> wordList)
        {
            SpeechEvent.AddWordsToEventWordList(speechEventItem, wordList);

            ApplyPauseFilter(speechEventItem);
        }

        private void ApplyPauseFilter(SpeechEventItem speechEventItem)
        {
            foreach (var item in speechEventItem.EventWordList)
            {
                item.IsPauseVisible = PauseFilter(item);
            }
        }

        /* metodi za ToggleButtons v glavi okna */
        public void Refresh()
        {
            CollectionViewSource.GetDefaultView(SpeechEventList).Refresh();
        }

        public void ShowNames()
        {
            foreach (var item in SpeechEventList)
            {
                item.ShowNames = ArrangersUserControl.ArrangersUserControlInstance.ShowNames.IsChecked;
            }

        }

        public void ShowTimeCodes()
        {
            foreach (var item in SpeechEventList)
            {
                item.ShowTimecodes = ArrangersUserControl.ArrangersUserControlInstance.ShowTimecodes.IsChecked;
            }
        }

        public void RefreshEventWorItemPauseFilter()
        {
            foreach (SpeechEventItem item in SpeechEventPanel.Items)
            {
                foreach (var eventWordItem in item.EventWordList)
                {
                    eventWordItem.IsPauseVisible = PauseFilter(eventWordItem);
                }
            }
        }

        public void RefreshPauseFilter()
        {
            RefreshEventWorItemPauseFilter();
        }

        private bool PauseFilter(object item)
        {
            // Preverimo, ?e je element tipa EventWordItem in ?e je vrsta WordPause
            if (item is EventWordItem eventWordItem && eventWordItem.Word.IsPause)
            {
                // Preverimo, ali obstaja pause in ali je izbran v slider-ju
                var timecodeLenght = Core.TimeCode.FromTimecode(Timecode.FromFrames((long)ArrangersUserControl.ArrangersUserControlInstance.ShowPausesMenuSlider.Value));
                if (ArrangersUserControl.ArrangersUserControlInstance.ShowPausesMenuItem.IsChecked)
                {
                    // Preverimo, ali je WordLength >= dol?ine, izbrane v slider-ju
                    if (eventWordItem?.WordLength >= timecodeLenght)
                    {
                        // to se zgodi samo, ?e je pause checkan
                        return true; // Prika?e, ?e je vrsta WordPause in ima ustrezen WordLength
                    }
                }
                return false; // ?e ne ustreza pogojem za WordPause, ga skrije

            }
            return true; // Vse druge vrste podatkov se prika?ejo

        }


        /* metoda, ki vrne posamezen RTESpeechEvent kontroln, v kateri je element speechEventItem (speechEvent).
           * potrebujem kontroln, da lahko refreshamo fokus na editorju.*/
        private RTESpeechEvent GetRTESpeechEventBySpeechEventItem(SpeechEventItem item)
        {
            // Preveri, ?e je 'item' null, in ?e je, vrni null
            if (item == null)
            {
                return null;
            }

            // Pridobi 'ContentPresenter' za posamezen 'SpeechEventItem' v 'ItemsControl' listi 'SpeechEventPanel'
            var container = SpeechEventPanel.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;
            if (container != null)
            {
                container.ApplyTemplate();  // Zagotovite, da je dataTemplate aplicirana
                                            // Uporabi 'FindName' z 'container' kot 'parent' za iskanje 'RTESpeechEvent'
                var rteSpeechEvent = container.ContentTemplate.FindName("WordWrapPanel", container) as RTESpeechEvent;
                if (rteSpeechEvent != null)
                {
                    return rteSpeechEvent;
                }
            }

            return null;
        }


        public void TimeCursorPositionChanged()
        {
            var cursorTime = Core.TimeCode.FromTimecode(vegas.Cursor);

            // Poi??i speechEvent, ki vsebuje vrednost vegas.Cursor v intervalu med InPoint in OutPoint
            SpeechEventItem FoundEvent = SpeechEventList.FirstOrDefault(e => cursorTime >= e.InPoint && cursorTime < e.OutPoint);
            /* Pred??asnje skakanje na SpeechEvent se zgodi zato, ker je OutPoint speechEvent-a enak InPoint-u drugega elementa. ?e tega ne uredim
               se pojavlja to pred??asno skakanje s konca enega speechEvent-a na za?etek drugega speechEvent-a */
            if (FoundEvent != null && FoundEvent.EventID != _lastCursorEventId)
            {
                // Odstrani Border iz prej?njega speechEvent-a
                if (_lastCursorEventId != null)
                {
                    SpeechEventItem lastFoundEvent = SpeechEventList.FirstOrDefault(e => e.EventID == _lastCursorEventId);
                    if (lastFoundEvent != null)
                    {
                        // Uporabi metodo GetRTESpeechEventBySpeechEventItem za pridobitev trenutnega RTESpeechEvent kontrolna
                        var lastRTESpeechEventControl = GetRTESpeechEventBySpeechEventItem(lastFoundEvent);

                        if (lastRTESpeechEventControl != null)
                        {
                            lastRTESpeechEventControl.TimeCursorPositionChanged();
                        }
                    }
                }

                // Posodobi zadnji najden EventID
                _lastCursorEventId = FoundEvent.EventID;
            }

            if (FoundEvent != null)
            {
                // Uporabi metodo GetRTESpeechEventBySpeechEventItem za pridobitev trenutnega RTESpeechEvent kontrolna
                var rteSpeechEventControl = GetRTESpeechEventBySpeechEventItem(FoundEvent);

                if (rteSpeechEventControl != null)
                {
                    rteSpeechEventControl.TimeCursorPositionChanged();
                }
            }
        }

        public void HandlePerformAction()
        {
            if (CurrentWord != null)
            {
                var speechEvent = GetSpeechEventByEventWordItem(SpeechEventList, CurrentWord);
                // ?e je speechEvent izbran, izberi njegov prvi vidni element
                if (speechEvent != null && speechEvent.EventWordList.Any())
                {
                    // Najdi prvi EventWordItem v speechEvent.EventWordList, ki ustreza SpeechEvent.IsPauseVisible
                    var firstVisibleItem = speechEvent.EventWordList.FirstOrDefault(item => item.IsPauseVisible);

                    // Postavi isSelected na true, ?e je item najden
                    if (firstVisibleItem != null)
                    {
                        firstVisibleItem.IsSelected = true;
                        firstVisibleItem.IsFirstSelectedItem = true;
                    }

                }

                var RTESpeechEventControl = speechEvent != null
                                ? GetRTESpeechEventBySpeechEventItem(speechEvent)
                                : null;
                if (RTESpeechEventControl != null)
                {
                    // set focus to find needed word to perform action at
                    RTESpeechEventControl.Focusable = true;
                    RTESpeechEventControl.Focus();
                    RTESpeechEventControl.RichTextBox.Focusable = true;
                    RTESpeechEventControl.RichTextBox.Focus();
                    Keyboard.Focus(RTESpeechEventControl.RichTextBox);
                }
                CurrentWord = null;
            }
        }

        public void RemoveSpeechEvent(List<TrackEvent> trackEvents)
        {
            var targetIds = new HashSet<long>(
                trackEvents.Select(trackEvent => trackEvent.EventID)
            );

            // Brisanje neveljavnih SpeechEvent-ov iz SpeechEventList
            for (var i = 0; i < SpeechEventList.Count; i++)
            {
                var currentEvent = SpeechEventList[i];

                // Preverimo, ?e je element z doti?nim EventID-jem med trackEvents
                if (targetIds.Contains(long.Parse(currentEvent.EventID)))
                {
                    continue; // Ta SpeechEvent se obdr?i
                }

                // Odstranitev SpeechEvent iz SpeechEventList
                SpeechEventList.RemoveAt(i);
                i--; // Nastavimo indeks nazaj, saj smo element odstranili
            }
        }

    }
}
