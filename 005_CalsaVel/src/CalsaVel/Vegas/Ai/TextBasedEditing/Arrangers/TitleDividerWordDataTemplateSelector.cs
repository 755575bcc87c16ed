/*
 * Picks a display template for each transcript item by its word type, looking the template up by
 * key from the item's container element.
 */
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public class TitleDividerWordDataTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is SubtitleWordItem subtitleWord)
            {
                switch (subtitleWord.WordType)
                {
                    case SubtitleWordType.Title:
                        return FindResource(container, "TitleItem");
                    case SubtitleWordType.Divider:
                        return FindResource(container, "DividerItem");
                    // Any word type other than Title or Divider gets the ordinary word template.
                    default:
                        return FindResource(container, "WordItem");
                }
            }

            // Items of other types get no template, leaving WPF to present them its default way.
            return null;
        }

        private DataTemplate FindResource(DependencyObject container, string resourceKey)
        {
            // FindResource searches the container, its ancestors and application resources, and
            // throws if the key is missing; a container that isn't a FrameworkElement yields null.
            return (container as FrameworkElement)?.FindResource(resourceKey) as DataTemplate;
        }
    }
}
