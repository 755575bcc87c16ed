/*
 * Walks the WPF visual tree to find controls by type, optionally narrowed by a text fragment.
 * FindParent climbs from a control through its visual parents, and FindChild searches depth-first
 * through its visual descendants. Both are extension methods, and both return null when nothing
 * matches.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalsaVel.Vegas.UI
{

    public static class Helper
    {
        /// <summary>
        /// Climbs one visual parent per pass. A parent of the right type whose Tag text lacks the
        /// fragment is passed over, so the search goes on to higher ancestors; for example, tag
        /// "Fx" matches a Tag of "VideoFx".
        /// </summary>
        public static Type FindParent<Type>(this DependencyObject child, string tag = "") where Type : DependencyObject
        {
            while (true)
            {
                var parentObject = VisualTreeHelper.GetParent(child);

                if (parentObject == null)
                    return null;

                if (parentObject is Type parent)
                {
                    if (!string.IsNullOrEmpty(tag))
                    {
                        if (parentObject is FrameworkElement element && element.Tag != null && element.Tag.ToString().Contains(tag))
                        {
                            return parent;
                        }
                    }
                    else
                    {
                        return parent;
                    }
                }

                child = parentObject;
            }
        }

        /// <summary>
        /// A child of another type is searched recursively. A child of the right type that matches
        /// neither by Name nor by Tag is skipped together with its descendants, and the next
        /// sibling is tried.
        /// </summary>
        public static Type FindChild<Type>(this DependencyObject parent, string childName = "") where Type : DependencyObject
        {
            if (parent == null)
                return null;

            Type foundChild = null;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (!(child is Type childType))
                {
                    foundChild = child.FindChild<Type>(childName);
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    if (!(child is FrameworkElement frameworkElement))
                        continue;

                    // Both tests are case-sensitive substring matches, so "List" finds an element
                    // named "PresetList".
                    if (frameworkElement.Name != null && frameworkElement.Name.Contains(childName))
                    {
                        foundChild = (Type)child;
                        break;
                    }
                    else if (frameworkElement.Tag != null && frameworkElement.Tag.ToString().Contains(childName))
                    {
                        foundChild = (Type)child;
                        break;
                    }

                }
                else
                {
                    foundChild = (Type)child;
                    break;
                }
            }
            return foundChild;
        }
    }
}
