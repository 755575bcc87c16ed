/*
 * A toggle button for one plugin in the picker. It carries a group, a unique ID and a favourite
 * flag as bindable dependency properties, and keeps a plugin node in a plain field. The node is
 * reached only through GetNode and SetNode, so bindings and styles can't see it.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace CalsaVel.Vegas.TransitionWPF
{
    public class PluginButton : ToggleButton
    {
        private PlugInNode node;

        /// <summary>
        /// Group and UniqueID default to null, and IsFavorited defaults to false.
        /// </summary>
        public static readonly DependencyProperty GroupProperty = DependencyProperty.Register(
            "Group", typeof(String), typeof(PluginButton), new UIPropertyMetadata(null));

        public static readonly DependencyProperty UniqueIDProperty = DependencyProperty.Register(
            "UniqueID", typeof(String), typeof(PluginButton), new UIPropertyMetadata(null));

        public static readonly DependencyProperty IsFavoritedProperty = DependencyProperty.Register(
            "IsFavorited", typeof(Boolean), typeof(PluginButton), new UIPropertyMetadata(false));

        static PluginButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PluginButton), new FrameworkPropertyMetadata(typeof(PluginButton)));
        }

        public PluginButton(bool isFxPackage = false) { IsPackage = isFxPackage; }

        /// <summary>
        /// Copies Group, Content, UniqueID and the node, and names the copy after the source, so
        /// "Blur" becomes "Blur_Cloned". IsFavorited keeps its default of false, and IsPackage is
        /// false.
        /// </summary>
        public PluginButton(PluginButton pluginButton)
        {
            Group = pluginButton.Group;
            Content = pluginButton.Content;
            Name = pluginButton.Name + "_Cloned";
            UniqueID = pluginButton.UniqueID;
            node = pluginButton.node;

        }

        public PlugInNode GetNode()
        {
            return node;
        }

        public void SetNode(PlugInNode value)
        {
            node = value;
        }

        /// <summary>
        /// Reports UniqueID, so it is null until an ID is set.
        /// </summary>
        public string AutomationId {
            get { return UniqueID; }
        }

        public bool IsPackage { get; }

        public String Group
        {
            get { return (String)GetValue(GroupProperty); }
            set { SetValue(GroupProperty, value); }
        }

        public string UniqueID
        {
            get { return (string)GetValue(UniqueIDProperty); }
            set { SetValue(UniqueIDProperty, value); }
        }

        public bool IsFavorited
        {
            get { return (bool)GetValue(IsFavoritedProperty); }
            set { SetValue(IsFavoritedProperty, value); }
        }
    }
}
