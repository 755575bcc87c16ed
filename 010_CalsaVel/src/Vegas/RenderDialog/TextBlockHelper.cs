/*
 * Provides an attached property for a TextBlock that takes a list of filename parts and shows each
 * part as its own Run. A part marked as a token is shown in bold and the other parts in normal
 * weight. The text is built again from scratch each time the property is set to a new list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.Generic;

namespace CalsaVel.Vegas.RenderDialog 
{
    public static class TextBlockHelper
    {
        /// <summary>
        /// The default value is null, and OnFormattedPartsChanged runs each time the value changes,
        /// rebuilding the inlines.
        /// </summary>
        public static readonly DependencyProperty FormattedPartsProperty = DependencyProperty.RegisterAttached(
                "FormattedParts", typeof(IList<FilenameRunPart>), typeof(TextBlockHelper),
                new PropertyMetadata(null, OnFormattedPartsChanged));
        
        public static IList<FilenameRunPart> GetFormattedParts(DependencyObject obj)
        {
            return (IList<FilenameRunPart>)obj.GetValue(FormattedPartsProperty);
        }

        public static void SetFormattedParts(DependencyObject obj, IList<FilenameRunPart> value)
        {
            obj.SetValue(FormattedPartsProperty, value);
        }

        private static void OnFormattedPartsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Setting the property on anything other than a TextBlock stores the value but changes
            // nothing on screen.
            if (d is not TextBlock textBlock)
            {
                return;
            }

            // The old inlines are cleared first, so setting null or a non-list value leaves the
            // TextBlock empty.
            textBlock.Inlines.Clear();

            // Changes inside the same list instance do not call this handler; the text only
            // changes when a new value is set.
            if (e.NewValue is not IList<FilenameRunPart> parts)
            {
                return;
            }

            foreach (var part in parts)
            {
                // Parts are added in list order, and a Run is created for every part, including
                // one whose text is empty.
                textBlock.Inlines.Add(new Run(part.Text)
                {
                    FontWeight = part.IsToken ? FontWeights.Bold : FontWeights.Normal
                });
            }
        }
    }
}
